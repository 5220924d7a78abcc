/*
 * Keeps a rolling window of profiler samples in memory and writes it to disk in several forms,
 * with one lock object guarding the in-memory lists. Each AddSnapshot call trims the window,
 * updates a longer baseline table of seven core figures and, depending on config, appends to a
 * daily CSV file, rewrites a Prometheus text file and a fleet JSON status file. The same call
 * writes flight-recorder CSVs for started incidents once their after-window has passed. The
 * constructor reloads baseline rows from earlier daily CSV files so that baselines survive a
 * restart. Incidents and named snapshots are also saved as JSON files, and Prune deletes these
 * files after their retention days.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using EvtaNia.Configuration;
using EvtaNia.Models;
using Newtonsoft.Json;

namespace EvtaNia.Services
{
    /// <summary>Rolling sample history, history files, incidents, named snapshots and markers; safe for the sampler and commands at once.</summary>
    public sealed class ProfilerDataStore
    {
        /// <summary>
        /// Row writes its values in this column order. The constructor reads columns one to seven
        /// back as baseline figures, so moving any of the first eight columns breaks reloading of
        /// older files.
        /// </summary>
        private const string CsvHeader = "TimestampUtc,SimulationSpeed,ProcessCpuPercent,WorkingSetMb,EntityCount,FloatingObjectCount,GridCount,BlockCount,ManagedMemoryMb,ProcessThreads,OnlinePlayers,CharacterCount,VoxelEntityCount,StaticGridCount,MobileGridCount,TotalPcu,HealthScore,Health,GridPressureScore,EntityPressureScore,PhysicsPressureScore,ScriptPressureScore,MechanicalPressureScore,ProductionPressureScore,MiningPressureScore,AutomationPressureScore,WorldHealthScore";
        /// <summary>
        /// Every public method that reads or changes the lists below takes this lock, so the whole
        /// method sees one consistent state.
        /// </summary>
        private readonly object sync = new object();
        private readonly ProfilerPlusConfig config;
        /// <summary>
        /// Kept in the order added. AddSnapshot trims it to HistoryMinutes, measured back from the
        /// newest sample's timestamp.
        /// </summary>
        private readonly List<ProfilerSnapshot> history = new List<ProfilerSnapshot>();
        /// <summary>
        /// Maps a timestamp to the figures speed, CPU, working set, entities, floating objects,
        /// grids and blocks, in that index order. Keeping it sorted lets the oldest rows be dropped
        /// from the front, and a repeated timestamp overwrites its row.
        /// </summary>
        private readonly SortedDictionary<DateTime, double[]> baselineRows = new SortedDictionary<DateTime, double[]>();
        private readonly List<NamedDiagnosticSnapshot> namedSnapshots = new List<NamedDiagnosticSnapshot>();
        private readonly List<ProfilerIncident> incidents = new List<ProfilerIncident>();
        /// <summary>
        /// Started incidents whose flight-recorder CSV has not been written yet.
        /// </summary>
        private readonly List<ProfilerIncident> pendingRecordings = new List<ProfilerIncident>();
        /// <summary>
        /// Held only in memory; CreateSupportBundle is the only place these are written out.
        /// </summary>
        private readonly List<OperationalMarker> markers = new List<OperationalMarker>();
        /// <summary>
        /// Lets AddSnapshot run Prune at most once an hour; the constructor's Prune call sets it to
        /// the start time.
        /// </summary>
        private DateTime lastPruneUtc = DateTime.MinValue;

        public ProfilerDataStore(ProfilerPlusConfig config)
        {
            this.config = config;
            DataDirectory = config.DataDirectory;
            // Pruning first deletes expired history files, so their rows are never loaded into the
            // baseline.
            Prune();
            if (!Directory.Exists(Folder("History"))) return;
            // Line one of each file is the header and is skipped.
            foreach (string file in Directory.GetFiles(Folder("History"), "history-*.csv"))
                foreach (string line in File.ReadLines(file).Skip(1))
                {
                    string[] cells = line.Split(',');
                    DateTime timestamp;
                    double value = 0;
                    // This works because LINQ pulls each cell through TakeWhile and then Select
                    // before reading the next cell, so value still holds that cell's number. A bad
                    // cell stops the row early. For example, cells "t,1,55.5,x,…" give a row of
                    // length 2, which the next line rejects.
                    double[] row = cells.Skip(1).Take(7).TakeWhile(cell => double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out value)).Select(cell => value).ToArray();
                    // Timestamps written in "o" format parse back with their UTC kind. Loaded rows
                    // are not cut to BaselineHours here; the first AddSnapshot drops the old ones.
                    if (row.Length == 7 && DateTime.TryParse(cells[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out timestamp)) baselineRows[timestamp] = row;
                }
        }

        public string DataDirectory { get; }

        public void AddSnapshot(ProfilerSnapshot snapshot)
        {
            lock (sync)
            {
                history.Add(snapshot);
                // The cutoff follows the new sample's own time rather than the clock. With
                // HistoryMinutes 60, a sample at 12:00 removes everything before 11:00.
                history.RemoveAll(item => item.TimestampUtc < snapshot.TimestampUtc.AddMinutes(-config.HistoryMinutes));
                while (baselineRows.Count > 0 && baselineRows.Keys.First() < snapshot.TimestampUtc.AddHours(-config.BaselineHours)) baselineRows.Remove(baselineRows.Keys.First());
                // The loop just above removed baseline rows older than BaselineHours from the
                // front of the sorted map before this row is added.
                baselineRows[snapshot.TimestampUtc] = new[] { snapshot.SimulationSpeed, snapshot.ProcessCpuPercent, snapshot.WorkingSetMb, snapshot.EntityCount, snapshot.FloatingObjectCount, snapshot.GridCount, snapshot.BlockCount };
                if (config.EnableCsvHistory)
                {
                    // The file name comes from the sample's UTC date, so a new file starts at UTC
                    // midnight and the header is written only into a file that does not exist yet.
                    string path = Path.Combine(Folder("History"), "history-" + snapshot.TimestampUtc.ToString("yyyy-MM-dd") + ".csv");
                    File.AppendAllText(path, (File.Exists(path) ? string.Empty : CsvHeader + "\n") + Row(snapshot) + "\n");
                }
                // Overwritten on every sample, so the file always holds only the latest values.
                if (config.EnablePrometheusExport) File.WriteAllText(Path.Combine(DataDirectory, "profilerplus.prom"), Prometheus(snapshot));
                if (!string.IsNullOrWhiteSpace(config.FleetDirectory))
                {
                    Directory.CreateDirectory(config.FleetDirectory);
                    // One file per server instance, overwritten on every sample. SafeName turns
                    // the instance name into a usable file name.
                    File.WriteAllText(Path.Combine(config.FleetDirectory, SafeName(config.ServerInstanceName) + ".json"), JsonConvert.SerializeObject(new { Server = config.ServerInstanceName, snapshot.TimestampUtc, snapshot.Health, snapshot.HealthScore, snapshot.SimulationSpeed, snapshot.ProcessCpuPercent, snapshot.WorkingSetMb, snapshot.OnlinePlayers, snapshot.EntityCount, snapshot.GridCount, snapshot.BlockCount, snapshot.GridPressureScore, snapshot.EntityPressureScore }, Formatting.Indented));
                }
                // ToList is needed because the loop removes items from the list it iterates. For
                // example, an incident at 12:00 with 5 minutes before and 3 after is written at
                // the first sample at or after 12:03, holding samples from 11:55 to 12:03 that are
                // still in history.
                foreach (ProfilerIncident incident in pendingRecordings.Where(item => snapshot.TimestampUtc >= item.TimestampUtc.AddMinutes(config.FlightRecorderMinutesAfter)).ToList())
                {
                    pendingRecordings.Remove(incident);
                    File.WriteAllText(Path.Combine(Folder("Incidents"), "flight-" + incident.Id + ".csv"), Csv(history.Where(item => item.TimestampUtc >= incident.TimestampUtc.AddMinutes(-config.FlightRecorderMinutesBefore) && item.TimestampUtc <= incident.TimestampUtc.AddMinutes(config.FlightRecorderMinutesAfter))));
                }
                // Uses the wall clock, not the sample time, to decide whether an hour has passed.
                if (DateTime.UtcNow - lastPruneUtc >= TimeSpan.FromHours(1)) Prune();
            }
        }

        public ProfilerSnapshot GetLatest()
        {
            // Null when no sample has been added yet.
            lock (sync) return history.LastOrDefault();
        }

        public List<ProfilerSnapshot> GetHistory(int minutes)
        {
            // Measured back from the current clock, not from the newest sample's time.
            lock (sync) return history.Where(item => item.TimestampUtc >= DateTime.UtcNow.AddMinutes(-minutes)).ToList();
        }

        public SnapshotComparison CompareLatest()
        {
            // Null with fewer than two samples; otherwise compares the last two.
            lock (sync) return history.Count < 2 ? null : Compare(history[history.Count - 2], history[history.Count - 1]);
        }

        /// <summary>Averages over the samples of the last hours, including rows that earlier runs wrote to the CSV history.</summary>
        public HistoricalBaseline GetBaseline(int hours)
        {
            lock (sync)
            {
                // Only rows within BaselineHours are kept, so asking for more hours than that
                // returns no extra samples. An empty window gives a new, unfilled
                // HistoricalBaseline.
                List<double[]> rows = baselineRows.Where(item => item.Key >= DateTime.UtcNow.AddHours(-hours)).Select(item => item.Value).ToList();
                if (rows.Count == 0) return new HistoricalBaseline();
                return new HistoricalBaseline
                {
                    Samples = rows.Count,
                    AverageSimulationSpeed = rows.Average(row => row[0]),
                    AverageCpuPercent = rows.Average(row => row[1]),
                    AverageWorkingSetMb = rows.Average(row => row[2]),
                    AverageEntities = rows.Average(row => row[3]),
                    AverageFloatingObjects = rows.Average(row => row[4]),
                    AverageGrids = rows.Average(row => row[5]),
                    AverageBlocks = rows.Average(row => row[6])
                };
            }
        }

        public List<PerformanceTimelineEvent> GetTimeline(int minutes, int max)
        {
            // Flattens the timeline events of every sample in the window, newest first, and keeps
            // at most max of them.
            return GetHistory(minutes).SelectMany(item => item.Timeline).OrderByDescending(item => item.TimestampUtc).Take(max).ToList();
        }

        public NamedDiagnosticSnapshot CreateNamedSnapshot(string name)
        {
            lock (sync)
            {
                ProfilerSnapshot latest = history.LastOrDefault();
                if (latest == null) return null;
                // The Id is the first eight hex digits of a new GUID in upper case. Nothing checks
                // it against existing Ids.
                var named = new NamedDiagnosticSnapshot { Id = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant(), Name = name, TimestampUtc = DateTime.UtcNow, Snapshot = latest };
                namedSnapshots.Add(named);
                // The file name joins the Id with the cleaned name; for example, name "before
                // restart" becomes "<Id>-before_restart.json".
                if (config.EnableJsonSnapshots) WriteJson(Path.Combine(Folder("Snapshots"), named.Id + "-" + SafeName(name) + ".json"), named);
                return named;
            }
        }

        public List<NamedDiagnosticSnapshot> GetNamedSnapshots(int count)
        {
            // Newest first.
            lock (sync) return Enumerable.Reverse(namedSnapshots).Take(count).ToList();
        }

        public SnapshotComparison CompareNamed(string first, string second)
        {
            lock (sync)
            {
                // Each argument may be an Id or a name; a match on Id is tried first.
                NamedDiagnosticSnapshot earlier = FindNamed(first), later = FindNamed(second);
                return earlier == null || later == null ? null : Compare(earlier.Snapshot, later.Snapshot);
            }
        }

        public void StartIncident(ProfilerIncident incident)
        {
            lock (sync)
            {
                incidents.Add(incident);
                // AddSnapshot writes this incident's flight-recorder CSV later, once enough
                // samples have followed it.
                pendingRecordings.Add(incident);
                SaveIncident(incident);
            }
        }

        public void CompleteIncident(ProfilerIncident incident)
        {
            // Only rewrites the incident's JSON file; the lists are left unchanged.
            lock (sync) SaveIncident(incident);
        }

        public List<ProfilerIncident> GetIncidents(int count)
        {
            lock (sync) return Enumerable.Reverse(incidents).Take(count).ToList();
        }

        public ProfilerIncident UpdateIncident(string id, string actor, string note, bool acknowledge, bool escalate)
        {
            lock (sync)
            {
                // The Id match ignores case, and the first match in the list wins.
                ProfilerIncident incident = incidents.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
                if (incident == null) return null;
                // A blank note is ignored. Each note is stored as "<UTC time in u format> <actor>:
                // <note>".
                if (!string.IsNullOrWhiteSpace(note)) incident.AdminNotes.Add(DateTime.UtcNow.ToString("u") + " " + actor + ": " + note);
                if (acknowledge)
                {
                    incident.Acknowledged = true;
                    incident.AcknowledgedBy = actor;
                    incident.AcknowledgedUtc = DateTime.UtcNow;
                }
                if (escalate) incident.Escalated = true;
                // The file is rewritten on every call, even when nothing changed.
                SaveIncident(incident);
                return incident;
            }
        }

        public OperationalMarker RecordOperationalMarker(string type, string detail, string actor)
        {
            lock (sync)
            {
                // Before holds the latest sample at the time of the marker, or null if there is
                // none.
                var marker = new OperationalMarker { TimestampUtc = DateTime.UtcNow, Type = type, Detail = detail, Actor = actor, Before = history.LastOrDefault() };
                markers.Add(marker);
                return marker;
            }
        }

        public List<OperationalMarker> GetOperationalMarkers(int count)
        {
            lock (sync) return Enumerable.Reverse(markers).Take(count).ToList();
        }

        /// <summary>Records a startup marker when the loaded plugin/mod fingerprint differs from the one saved by the last start.</summary>
        public void CheckRuntimeFingerprint(Assembly assembly)
        {
            // The plugin's own references are collected so the filter below leaves them out.
            var referenced = new HashSet<string>(assembly.GetReferencedAssemblies().Select(item => item.Name));
            // Keeps the plugin itself and any non-dynamic, non-GAC assembly that the plugin does
            // not reference. Each line holds the name, the version and the module version id, so a
            // rebuild with an unchanged version still counts as a change. Distinct and sorting
            // make the load order irrelevant.
            List<string> current = AppDomain.CurrentDomain.GetAssemblies()
                .Where(item => item == assembly || (!item.IsDynamic && !item.GlobalAssemblyCache && !referenced.Contains(item.GetName().Name)))
                .Select(item => item.GetName().Name + " " + item.GetName().Version + " " + item.ManifestModule.ModuleVersionId).Distinct().OrderBy(item => item).ToList();
            string path = Path.Combine(DataDirectory, "runtime-fingerprint.txt");
            // On the first start there is no saved file, so previous stays null and no marker is
            // recorded.
            List<string> previous = File.Exists(path) ? File.ReadAllLines(path).ToList() : null;
            if (previous != null && !previous.SequenceEqual(current) && config.EnableAutomaticRegressionMarkers)
                RecordOperationalMarker("STARTUP", "Plugin/mod fingerprint changed. Added: " + Join(current.Except(previous)) + ". Removed: " + Join(previous.Except(current)) + ".", "SYSTEM");
            // Saved on every call, so the next start compares against this one.
            File.WriteAllLines(path, current);
        }

        public string Export(int minutes)
        {
            List<ProfilerSnapshot> window = GetHistory(minutes);
            // Returns null and writes no file when the window holds no samples.
            if (window.Count == 0) return null;
            // Milliseconds in the name keep two exports in the same second from sharing a file.
            string path = Path.Combine(Folder("Exports"), "export-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".csv");
            File.WriteAllText(path, Csv(window));
            return path;
        }

        /// <summary>Creates a diagnostic ZIP without any webhook URL and returns its path.</summary>
        public string CreateSupportBundle(int minutes)
        {
            string path = Path.Combine(Folder("Support"), "support-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".zip");
            // A JSON round trip copies the config, so blanking the URLs below leaves the live
            // config unchanged.
            var settings = JsonConvert.DeserializeObject<ProfilerPlusConfig>(JsonConvert.SerializeObject(config));
            // The original URLs are kept so that they can be scrubbed from the log text.
            string[] urls = { config.DiscordWebhookUrl, config.DiscordServerHealthWebhookUrl, config.DiscordPerformanceAlertWebhookUrl, config.DiscordWorldHealthWebhookUrl, config.DiscordAdministrativeWebhookUrl };
            settings.DiscordWebhookUrl = settings.DiscordServerHealthWebhookUrl = settings.DiscordPerformanceAlertWebhookUrl = settings.DiscordWorldHealthWebhookUrl = settings.DiscordAdministrativeWebhookUrl = string.Empty;
            string log = Path.Combine(DataDirectory, "Diagnostics.log");
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // The lock covers only the in-memory reads; the log file is read after it is
                // released.
                lock (sync)
                {
                    Entry(zip, "settings.json", JsonConvert.SerializeObject(settings, Formatting.Indented));
                    Entry(zip, "history.csv", Csv(history.Where(item => item.TimestampUtc >= DateTime.UtcNow.AddMinutes(-minutes))));
                    Entry(zip, "incidents.json", JsonConvert.SerializeObject(incidents, Formatting.Indented));
                    Entry(zip, "markers.json", JsonConvert.SerializeObject(markers, Formatting.Indented));
                    Entry(zip, "latest.json", JsonConvert.SerializeObject(history.LastOrDefault(), Formatting.Indented));
                }
                // Each non-blank webhook URL is replaced in the log text before it is zipped; the
                // log file on disk is left unchanged.
                if (File.Exists(log)) Entry(zip, "Diagnostics.log", urls.Where(url => !string.IsNullOrWhiteSpace(url)).Aggregate(File.ReadAllText(log), (text, url) => text.Replace(url, "[webhook removed]")));
            }
            return path;
        }

        /// <summary>
        /// One file per incident Id, overwritten on each save.
        /// </summary>
        private void SaveIncident(ProfilerIncident incident) => WriteJson(Path.Combine(Folder("Incidents"), "incident-" + incident.Id + ".json"), incident);

        /// <summary>
        /// For duplicates the last entry wins, and an Id match always beats a name match.
        /// </summary>
        private NamedDiagnosticSnapshot FindNamed(string value) =>
            namedSnapshots.LastOrDefault(item => string.Equals(item.Id, value, StringComparison.OrdinalIgnoreCase))
            ?? namedSnapshots.LastOrDefault(item => string.Equals(item.Name, value, StringComparison.OrdinalIgnoreCase));

        private void Prune()
        {
            // Set before the deletes, so the hourly check in AddSnapshot restarts even if a delete
            // throws.
            lastPruneUtc = DateTime.UtcNow;
            PruneFolder("History", config.RawHistoryRetainDays);
            PruneFolder("Incidents", config.IncidentRetainDays);
            PruneFolder("Snapshots", config.SnapshotRetainDays);
        }

        private void PruneFolder(string name, int days)
        {
            // Goes by last write time. With days set to 7, any file not written for seven days is
            // deleted. A daily history file that is still being appended keeps a fresh write time.
            foreach (string file in Directory.GetFiles(Folder(name)).Where(file => File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-days)))
                File.Delete(file);
        }

        private string Folder(string name)
        {
            string path = Path.Combine(DataDirectory, name);
            // Creates the folder on every call if it is missing, so every writer can use the path
            // directly.
            Directory.CreateDirectory(path);
            return path;
        }

        private string Prometheus(ProfilerSnapshot snapshot)
        {
            var builder = new StringBuilder();
            // Backslashes and quotes are escaped for the Prometheus label, so a name My "A" gives
            // {server="My \"A\""}.
            string label = "{server=\"" + config.ServerInstanceName.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"} ";
            foreach (var gauge in new Dictionary<string, double> { { "simulation_speed", snapshot.SimulationSpeed }, { "process_cpu_percent", snapshot.ProcessCpuPercent }, { "working_set_mb", snapshot.WorkingSetMb }, { "health_score", snapshot.HealthScore }, { "online_players", snapshot.OnlinePlayers }, { "entities", snapshot.EntityCount }, { "floating_objects", snapshot.FloatingObjectCount }, { "grids", snapshot.GridCount }, { "blocks", snapshot.BlockCount }, { "pcu", snapshot.TotalPcu }, { "grid_pressure_score", snapshot.GridPressureScore }, { "entity_pressure_score", snapshot.EntityPressureScore }, { "world_health_score", snapshot.WorldHealth.Score } })
                builder.Append("# TYPE profilerplus_").Append(gauge.Key).Append(" gauge\nprofilerplus_").Append(gauge.Key).Append(label).Append(gauge.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
            return builder.ToString();
        }

        private static SnapshotComparison Compare(ProfilerSnapshot earlier, ProfilerSnapshot later) => new SnapshotComparison
        {
            EarlierUtc = earlier.TimestampUtc,
            LaterUtc = later.TimestampUtc,
            SimulationSpeedChangePercent = Change(earlier.SimulationSpeed, later.SimulationSpeed),
            EntityChangePercent = Change(earlier.EntityCount, later.EntityCount),
            FloatingObjectChangePercent = Change(earlier.FloatingObjectCount, later.FloatingObjectCount),
            GridChangePercent = Change(earlier.GridCount, later.GridCount),
            BlockChangePercent = Change(earlier.BlockCount, later.BlockCount),
            CpuChangePercent = Change(earlier.ProcessCpuPercent, later.ProcessCpuPercent),
            MemoryChangePercent = Change(earlier.WorkingSetMb, later.WorkingSetMb)
        };

        /// <summary>
        /// Percent change relative to the size of before: 0.8 to 0.6 gives -25. A before value near
        /// zero gives 0 instead of dividing by it.
        /// </summary>
        private static double Change(double before, double after) => Math.Abs(before) < .00001 ? 0 : (after - before) / Math.Abs(before) * 100;

        private static string Csv(IEnumerable<ProfilerSnapshot> snapshots) => CsvHeader + "\n" + string.Concat(snapshots.Select(item => Row(item) + "\n"));

        /// <summary>
        /// Values are formatted with the invariant culture, and any comma inside a value becomes a
        /// space so it cannot add a column. A null WorldHealth gives an empty last cell.
        /// </summary>
        private static string Row(ProfilerSnapshot s) => string.Join(",", new object[] { s.TimestampUtc.ToString("o"), s.SimulationSpeed, s.ProcessCpuPercent, s.WorkingSetMb, s.EntityCount, s.FloatingObjectCount, s.GridCount, s.BlockCount, s.ManagedMemoryMb, s.ProcessThreads, s.OnlinePlayers, s.CharacterCount, s.VoxelEntityCount, s.StaticGridCount, s.MobileGridCount, s.TotalPcu, s.HealthScore, s.Health, s.GridPressureScore, s.EntityPressureScore, s.PhysicsPressureScore, s.ScriptPressureScore, s.MechanicalPressureScore, s.ProductionPressureScore, s.MiningPressureScore, s.AutomationPressureScore, s.WorldHealth?.Score }
            .Select(value => Convert.ToString(value, CultureInfo.InvariantCulture).Replace(",", " ")));

        private static void WriteJson(string path, object value) => File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));

        private static void Entry(ZipArchive zip, string name, string content)
        {
            // Disposing the writer flushes the text and closes the entry stream before the next
            // entry is created.
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(content);
        }

        /// <summary>
        /// Replaces every character that is invalid in a file name, and every space, with '_'; null
        /// gives an empty string. For example, "Main Server" becomes "Main_Server".
        /// </summary>
        private static string SafeName(string value) => string.Concat((value ?? string.Empty).Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c));

        /// <summary>
        /// Returns "none" for an empty set, so the marker text never shows a blank list.
        /// </summary>
        private static string Join(IEnumerable<string> values) => values.Any() ? string.Join("; ", values) : "none";
    }
}

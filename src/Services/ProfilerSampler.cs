/*
 * Samples process CPU and memory plus the loaded world's entities and grids on a timer, scores the
 * result, stores it, and opens, updates, escalates or closes incidents with Discord notifications.
 * Each timer tick goes through the overlap guard in Sample, then CaptureNow: process figures are
 * read on the timer thread, grid enumeration runs through the plugin's game-thread invoker, and
 * StoreAndEvaluate persists the snapshot and drives incident state. Shared state across samples
 * includes the last CPU reading, the previous snapshot, a cache and rotating cursor for the costly
 * per-block analysis, and the open incident. Reflection helpers read game members and fall back to
 * zero or empty values on any failure.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Sandbox.Game.Entities;
using Sandbox.Game.World;
using EvtaNia.Models;
using VRage.Game.Entity;

namespace EvtaNia.Services
{
    public sealed class ProfilerSampler : IDisposable
    {
        private readonly EvtaNiaPlugin plugin;
        private readonly Process process;
        private Timer timer;
        /// <summary>
        /// Wall-clock time and total processor time from the previous reading; CPU percent is
        /// computed from the change between readings.
        /// </summary>
        private DateTime previousCpuUtc;
        private TimeSpan previousCpuTime;
        /// <summary>
        /// Overlap flag: 1 while a sample is in progress, 0 otherwise, switched only through
        /// Interlocked.
        /// </summary>
        private int sampleRunning;
        /// <summary>
        /// Count of consecutive unhealthy samples, reset to zero by the first healthy one.
        /// </summary>
        private int unhealthySamples;
        /// <summary>
        /// Time the last incident was opened; it gates the alert cooldown.
        /// </summary>
        private DateTime lastAlertUtc = DateTime.MinValue;
        private DateTime lastScheduledReportUtc = DateTime.MinValue;
        private DateTime lastDetailedAnalysisUtc = DateTime.MinValue;
        /// <summary>
        /// Last full block analysis per grid entity id, copied onto grids that are not re-analysed
        /// in a given sample.
        /// </summary>
        private readonly Dictionary<long, GridMetric> detailCache = new Dictionary<long, GridMetric>();
        /// <summary>
        /// Per grid entity id, how many opened incidents had that grid among the top three; fed
        /// into finding confidence.
        /// </summary>
        private readonly Dictionary<long, int> repeatedGridMatches = new Dictionary<long, int>();
        /// <summary>
        /// The last evaluated snapshot, used for SimSpeed worsening, for halving the detail budget
        /// after a slow collection, and as the incident's initial SimSpeed.
        /// </summary>
        private ProfilerSnapshot previousSnapshot;
        private ProfilerIncident activeIncident;
        /// <summary>
        /// Running total of timer ticks dropped because a sample was still running, reported in
        /// profiler overhead.
        /// </summary>
        private int skippedSamples;
        private bool startupSent;
        /// <summary>
        /// Position in grid enumeration order where the next detailed-analysis pass starts; it is
        /// positional, not tied to particular grids.
        /// </summary>
        private int detailedGridCursor;
        private DateTime lastIncidentReminderUtc = DateTime.MinValue;
        private DateTime lastCleanupMarkerUtc = DateTime.MinValue;

        /// <summary>
        /// Seeds the CPU baseline here, so the first sample measures usage since construction.
        /// </summary>
        public ProfilerSampler(EvtaNiaPlugin plugin)
        {
            this.plugin = plugin;
            process = Process.GetCurrentProcess();
            previousCpuUtc = DateTime.UtcNow;
            previousCpuTime = process.TotalProcessorTime;
        }

        public bool IsRunning { get { return timer != null; } }

        /// <summary>
        /// Stopping first prevents a restart from leaving two timers alive; a due time of zero
        /// takes the first sample immediately.
        /// </summary>
        public void Start()
        {
            Stop();
            if (!plugin.Config.Enabled) return;
            TimeSpan interval = TimeSpan.FromSeconds(plugin.Config.SampleIntervalSeconds);
            timer = new Timer(Sample, null, TimeSpan.Zero, interval);
        }

        public void Stop()
        {
            // Exchange makes sure only one caller gets and disposes the timer; a callback already
            // in flight can still finish.
            Timer current = Interlocked.Exchange(ref timer, null);
            if (current != null) current.Dispose();
        }

        /// <summary>
        /// The snapshot is stored and evaluated only when the game-thread delegate has set it by
        /// the time InvokeOnGameThread returns; otherwise null is returned and nothing is recorded.
        /// </summary>
        public ProfilerSnapshot CaptureNow()
        {
            ProcessMetric processMetric = CaptureProcessMetric();
            ProfilerSnapshot snapshot = null;
            plugin.InvokeOnGameThread(delegate { snapshot = CaptureGameMetric(processMetric); });
            if (snapshot != null) StoreAndEvaluate(snapshot);
            return snapshot;
        }

        private void Sample(object state)
        {
            // When a previous tick still holds the flag, this tick is counted as skipped and
            // dropped instead of queuing behind it.
            if (Interlocked.Exchange(ref sampleRunning, 1) != 0) { Interlocked.Increment(ref skippedSamples); return; }
            try { CaptureNow(); }
            catch (Exception ex) { plugin.WriteDiagnostic("Sampling failed: " + ex); }
            finally { Interlocked.Exchange(ref sampleRunning, 0); }
        }

        /// <summary>
        /// Refresh is needed so TotalProcessorTime, WorkingSet64 and thread count reflect the
        /// current moment rather than cached values.
        /// </summary>
        private ProcessMetric CaptureProcessMetric()
        {
            Stopwatch clock = Stopwatch.StartNew();
            process.Refresh();
            DateTime now = DateTime.UtcNow;
            TimeSpan cpuNow = process.TotalProcessorTime;
            // The 1 ms floor avoids dividing by zero when two readings land almost together.
            double elapsedMs = Math.Max(1.0, (now - previousCpuUtc).TotalMilliseconds);
            double cpuMs = Math.Max(0.0, (cpuNow - previousCpuTime).TotalMilliseconds);
            // Usage is normalised across all cores: 3000 ms of CPU over 2000 ms wall time on 4
            // cores gives 3000 / (2000 × 4) × 100 = 37.5%, then clamped to 0–100.
            double cpuPercent = cpuMs / (elapsedMs * Math.Max(1, Environment.ProcessorCount)) * 100.0;
            previousCpuUtc = now;
            previousCpuTime = cpuNow;
            // Byte counts are divided by 1048576 to report MiB; managed memory is read without
            // forcing a collection.
            ProcessMetric metric = new ProcessMetric { TimestampUtc = now, CpuPercent = Math.Max(0.0, Math.Min(100.0, cpuPercent)), WorkingSetMb = process.WorkingSet64 / 1048576.0, ManagedMemoryMb = GC.GetTotalMemory(false) / 1048576.0, Threads = process.Threads.Count };
            clock.Stop(); metric.CollectionMs = clock.Elapsed.TotalMilliseconds;
            return metric;
        }

        private ProfilerSnapshot CaptureGameMetric(ProcessMetric processMetric)
        {
            Stopwatch clock = Stopwatch.StartNew();
            ProfilerSnapshot snapshot = new ProfilerSnapshot { TimestampUtc = processMetric.TimestampUtc, ProcessCpuPercent = processMetric.CpuPercent, WorkingSetMb = processMetric.WorkingSetMb, ManagedMemoryMb = processMetric.ManagedMemoryMb, ProcessThreads = processMetric.Threads, SimulationSpeed = plugin.GetSimulationSpeed(), OnlinePlayers = GetOnlinePlayerCount() };
            snapshot.ProfilerOverhead.ProcessCollectionMs = processMetric.CollectionMs;
            snapshot.ProfilerOverhead.SkippedSamples = skippedSamples;
            snapshot.ProfilerOverhead.DiscordQueueDepth = DiscordProfilerWebhook.QueueDepth;

            // Without a session, a snapshot with only process figures, health "Waiting for world"
            // and score 0 is returned, skipping grid collection and analysis.
            if (MySession.Static == null)
            {
                snapshot.Health = "Waiting for world";
                snapshot.HealthScore = 0;
                return snapshot;
            }
            List<GridMetric> grids = new List<GridMetric>();
            int startIndex = detailedGridCursor;
            int detailsBuilt = 0;
            int gridIndex = 0;
            // Detailed block analysis refreshes on the shorter incident interval while an incident
            // is open.
            TimeSpan detailInterval = TimeSpan.FromSeconds(activeIncident == null ? plugin.Config.NormalDetailedAnalysisSeconds : plugin.Config.IncidentDetailedAnalysisSeconds);
            bool refreshDetails = DateTime.UtcNow - lastDetailedAnalysisUtc >= detailInterval;
            // After a previous collection exceeded the slow-collector budget, the detail budget is
            // halved but kept at least 1: a maximum of 20 becomes 10, a maximum of 1 stays 1.
            int maxDetails = previousSnapshot != null && previousSnapshot.ProfilerOverhead.GameCollectionMs > plugin.Config.SlowCollectorWarningMs ? Math.Max(1, plugin.Config.MaximumDetailedGridsPerSample / 2) : plugin.Config.MaximumDetailedGridsPerSample;

            foreach (MyEntity entity in MyEntities.GetEntities())
            {
                // Entity kinds are inferred from runtime type-name substrings, checked in order;
                // the first match wins, so a name containing both FloatingObject and Character
                // counts only as a floating object.
                if (entity == null || entity.Closed || entity.MarkedForClose) continue;
                snapshot.EntityCount++;
                string typeName = entity.GetType().Name;
                if (typeName.IndexOf("FloatingObject", StringComparison.OrdinalIgnoreCase) >= 0) snapshot.FloatingObjectCount++;
                else if (typeName.IndexOf("Character", StringComparison.OrdinalIgnoreCase) >= 0) snapshot.CharacterCount++;
                else if (typeName.IndexOf("Voxel", StringComparison.OrdinalIgnoreCase) >= 0 || typeName.IndexOf("Planet", StringComparison.OrdinalIgnoreCase) >= 0) snapshot.VoxelEntityCount++;

                MyCubeGrid grid = entity as MyCubeGrid;
                if (grid == null) continue;
                snapshot.GridCount++;
                snapshot.BlockCount += grid.BlocksCount;
                if (grid.IsStatic) snapshot.StaticGridCount++; else snapshot.MobileGridCount++;
                float linear = grid.Physics == null ? 0f : grid.Physics.LinearVelocity.Length();
                float angular = grid.Physics == null ? 0f : grid.Physics.AngularVelocity.Length();
                // PCU comes from a reflected property; zero or a missing property marks the value
                // as estimated rather than direct.
                int pcu = ReadIntProperty(grid, "BlocksPCU");
                GridMetric metric = new GridMetric { EntityId = grid.EntityId, Name = string.IsNullOrWhiteSpace(grid.DisplayName) ? "Unnamed Grid" : grid.DisplayName, Blocks = grid.BlocksCount, Pcu = pcu, IsStatic = grid.IsStatic, LinearSpeed = linear, AngularSpeed = angular, OwnerIdentityId = ReadFirstLong(grid, "BigOwners"), MassKg = ReadDoubleProperty(grid.Physics, "Mass"), Position = FormatPosition(grid), PcuQuality = pcu > 0 ? DataQuality.Direct : DataQuality.Estimated };
                ResolveOwner(metric);
                metric.SubgridCount = ReadSubgridCount(grid);
                // Only grids at or after the cursor, while budget remains, get a fresh block
                // analysis; all others reuse their cached details, if any.
                if (refreshDetails && gridIndex >= startIndex && detailsBuilt < maxDetails)
                {
                    AnalyzeFatBlocks(grid, metric);
                    detailsBuilt++;
                    detailCache[metric.EntityId] = metric;
                }
                else
                {
                    CopyDetail(detailCache.ContainsKey(metric.EntityId) ? detailCache[metric.EntityId] : null, metric);
                }
                metric.Pressure = DiagnosticScoring.ScoreGrid(metric, plugin.Config);
                metric.PressureScore = metric.Pressure.Value;
                snapshot.TotalPcu += Math.Max(0, pcu);
                grids.Add(metric);
                gridIndex++;
            }
            // The cursor moves past the grids analysed and wraps to 0 at the end: 50 grids, start
            // 40, budget 20 analyses 40–49 and resets to 0; start 0 with budget 20 moves to 20.
            // With no refresh it stays put unless the grid count shrank below it.
            detailedGridCursor = grids.Count == 0 || startIndex + detailsBuilt >= grids.Count ? 0 : startIndex + detailsBuilt;
            // The analysis time only advances when at least one grid was analysed, so an empty
            // pass retries on the next sample.
            if (refreshDetails && detailsBuilt > 0) lastDetailedAnalysisUtc = DateTime.UtcNow;
            snapshot.AllGrids = grids;
            // Game collection time excludes the analysis below; this is the figure the next sample
            // compares against the slow-collector budget.
            clock.Stop(); snapshot.ProfilerOverhead.GameCollectionMs = clock.Elapsed.TotalMilliseconds;

            Stopwatch analysisClock = Stopwatch.StartNew();
            snapshot.Baseline = plugin.DataStore.GetBaseline(plugin.Config.BaselineHours);
            AdvancedDiagnosticEngine.Analyze(snapshot, previousSnapshot, plugin.Config);
            ProfilerHealthEvaluator.Evaluate(snapshot, plugin.Config);
            analysisClock.Stop();
            snapshot.ProfilerOverhead.AnalysisMs = analysisClock.Elapsed.TotalMilliseconds;
            return snapshot;
        }

        /// <summary>
        /// Persistence time covers storing the snapshot and the cleanup-marker check, but not the
        /// notifications that follow.
        /// </summary>
        private void StoreAndEvaluate(ProfilerSnapshot snapshot)
        {
            Stopwatch persistenceClock = Stopwatch.StartNew();
            plugin.DataStore.AddSnapshot(snapshot);
            EvaluateOperationalSchedule();
            persistenceClock.Stop();
            snapshot.ProfilerOverhead.PersistenceMs = persistenceClock.Elapsed.TotalMilliseconds;
            // The startup lifecycle message is sent once, on the first stored snapshot.
            if (!startupSent) { startupSent = true; DiscordProfilerWebhook.EnqueueLifecycle(plugin.Config, true, snapshot, TimeSpan.Zero); }
            // With the last-report time starting at MinValue, the first sample after start sends a
            // scheduled report; later ones follow every configured number of minutes, summarising
            // history over that same window.
            if (plugin.Config.DiscordScheduledReportMinutes > 0 && DateTime.UtcNow - lastScheduledReportUtc >= TimeSpan.FromMinutes(plugin.Config.DiscordScheduledReportMinutes))
            {
                lastScheduledReportUtc = DateTime.UtcNow;
                ProfilerReport report = ProfilerReport.Create(plugin.DataStore.GetHistory(plugin.Config.DiscordScheduledReportMinutes));
                DiscordProfilerWebhook.EnqueueScheduledReport(plugin.Config, snapshot, report, plugin.DataStore.GetIncidents(1000).Count);
            }
            if (snapshot.ProfilerOverhead.GameCollectionMs >= plugin.Config.SlowCollectorWarningMs)
                plugin.WriteDiagnostic("Slow collector warning: game collection required " + snapshot.ProfilerOverhead.GameCollectionMs.ToString("0") + "ms; budget " + plugin.Config.SlowCollectorWarningMs + "ms.");
            // A null reason means the snapshot is healthy.
            string reason = ProfilerHealthEvaluator.BuildReason(snapshot, plugin.Config);
            if (reason == null)
            {
                // A healthy sample closes any open incident as recovered and clears the
                // consecutive count.
                unhealthySamples = 0;
                if (activeIncident != null)
                {
                    activeIncident.EndedUtc = snapshot.TimestampUtc;
                    activeIncident.Recovered = true;
                    plugin.DataStore.CompleteIncident(activeIncident);
                    if (plugin.Config.DiscordRecoveryAlertsEnabled) DiscordProfilerWebhook.EnqueueRecovery(plugin.Config, activeIncident, snapshot);
                    activeIncident = null;
                }
                previousSnapshot = snapshot;
                return;
            }

            // Every unhealthy sample raises the count, even while an incident is open or the
            // cooldown blocks a new one.
            unhealthySamples++;
            if (activeIncident != null)
            {
                // Running minimum and mean over incident samples: an average of 0.8 over 2 samples
                // plus a 0.5 sample gives (0.8 × 2 + 0.5) / 3 = 0.7.
                activeIncident.MinimumSimulationSpeed = activeIncident.Samples == 0 ? snapshot.SimulationSpeed : Math.Min(activeIncident.MinimumSimulationSpeed, snapshot.SimulationSpeed);
                activeIncident.AverageSimulationSpeed = ((activeIncident.AverageSimulationSpeed * activeIncident.Samples) + snapshot.SimulationSpeed) / (activeIncident.Samples + 1);
                activeIncident.Samples++;
                // Escalation fires at most once per incident, once it stays unacknowledged past
                // the window measured from its start.
                if (plugin.Config.EnableIncidentEscalation && !activeIncident.Acknowledged && !activeIncident.Escalated && DateTime.UtcNow - activeIncident.TimestampUtc >= TimeSpan.FromMinutes(plugin.Config.IncidentEscalationMinutes))
                {
                    activeIncident.Escalated = true;
                    plugin.DataStore.UpdateIncident(activeIncident.Id, "SYSTEM", "Incident remained unacknowledged beyond the configured escalation window.", false, true);
                    DiscordProfilerWebhook.EnqueueIncident(plugin.Config, activeIncident, snapshot);
                }
                // Reminders repeat at the reminder interval from when the incident was opened; in
                // the sample that escalates, a reminder can also go out.
                if (DateTime.UtcNow - lastIncidentReminderUtc >= TimeSpan.FromMinutes(plugin.Config.PersistentAlertReminderMinutes))
                {
                    lastIncidentReminderUtc = DateTime.UtcNow;
                    DiscordProfilerWebhook.EnqueueIncident(plugin.Config, activeIncident, snapshot);
                }
                previousSnapshot = snapshot;
                return;
            }
            // A new incident needs the configured number of consecutive unhealthy samples and an
            // elapsed cooldown: with 3 required, the third unhealthy sample in a row opens one.
            // Because the count keeps rising during cooldown, the first unhealthy sample after it
            // ends opens an incident.
            if (unhealthySamples < plugin.Config.ConsecutiveAlertSamples || DateTime.UtcNow - lastAlertUtc < TimeSpan.FromMinutes(plugin.Config.AlertCooldownMinutes))
            {
                previousSnapshot = snapshot;
                return;
            }
            lastAlertUtc = DateTime.UtcNow;
            // The id is the first 10 hex digits of a new GUID in upper case; a health score under
            // 40 makes the incident Critical, otherwise Warning.
            activeIncident = new ProfilerIncident { Id = Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant(), TimestampUtc = snapshot.TimestampUtc, InitialSimulationSpeed = previousSnapshot == null ? snapshot.SimulationSpeed : previousSnapshot.SimulationSpeed, MinimumSimulationSpeed = snapshot.SimulationSpeed, AverageSimulationSpeed = snapshot.SimulationSpeed, Samples = 1, Severity = snapshot.HealthScore < 40 ? "Critical" : "Warning", Reason = reason, HealthScore = snapshot.HealthScore, SimulationSpeed = snapshot.SimulationSpeed, CpuPercent = snapshot.ProcessCpuPercent, WorkingSetMb = snapshot.WorkingSetMb };
            // Findings are built before the repeat counts below are raised, so confidence reflects
            // only earlier incidents.
            AddFindings(activeIncident, snapshot, previousSnapshot);
            foreach (var grid in snapshot.TopGrids.Take(3)) repeatedGridMatches[grid.EntityId] = repeatedGridMatches.ContainsKey(grid.EntityId) ? repeatedGridMatches[grid.EntityId] + 1 : 1;
            lastIncidentReminderUtc = DateTime.UtcNow;
            plugin.DataStore.StartIncident(activeIncident);
            DiscordProfilerWebhook.EnqueueIncident(plugin.Config, activeIncident, snapshot);
            previousSnapshot = snapshot;
        }

        /// <summary>
        /// Records a pre-cleanup marker at most once per cleanup interval when the next expected
        /// cleanup is near.
        /// </summary>
        private void EvaluateOperationalSchedule()
        {
            int interval = plugin.Config.EssentialsCleanupIntervalMinutes;
            if (!plugin.Config.EnableOperationalCorrelation || interval <= 0) return;
            // Expected cleanups are modelled as every multiple of the interval in whole minutes
            // since the Unix epoch, in UTC.
            long minutes = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMinutes;
            // Remaining minutes range from 1 to the interval: with interval 60 and minutes % 60 =
            // 55, remaining is 5, which records a marker when the pre-cleanup window is 10 or
            // more.
            long remaining = interval - (minutes % interval);
            if (remaining <= plugin.Config.PreCleanupProfileMinutes && DateTime.UtcNow - lastCleanupMarkerUtc >= TimeSpan.FromMinutes(interval))
            {
                lastCleanupMarkerUtc = DateTime.UtcNow;
                plugin.DataStore.RecordOperationalMarker("PRE_CLEANUP", "Expected Essentials cleanup window in approximately " + remaining + " minute(s).", "SYSTEM");
            }
        }

        /// <summary>
        /// Adds a finding for each of the current top three grids and, when floating objects
        /// jumped, one entity-pressure finding.
        /// </summary>
        private void AddFindings(ProfilerIncident incident, ProfilerSnapshot current, ProfilerSnapshot previous)
        {
            // Worsening is the SimSpeed drop since the previous sample, clamped at 0 when speed
            // improved or there is no previous sample.
            double worsening = previous == null ? 0 : Math.Max(0, previous.SimulationSpeed - current.SimulationSpeed);
            foreach (var grid in current.TopGrids.Take(3))
            {
                // The same grid is looked up in the previous snapshot's top grids by entity id;
                // null when it wasn't ranked there.
                GridMetric before = previous != null ? previous.TopGrids.FirstOrDefault(item => item.EntityId == grid.EntityId) : null;
                int repeats = repeatedGridMatches.ContainsKey(grid.EntityId) ? repeatedGridMatches[grid.EntityId] : 0;
                int confidence = DiagnosticScoring.Confidence(grid, before, worsening, repeats);
                // Evidence joins the three highest-scoring pressure components of the grid.
                incident.Findings.Add(new DiagnosticFinding { Subject = grid.Name, Category = "Grid-associated pressure", Impact = grid.Pressure.Value, Confidence = confidence, ConfidenceLevel = DiagnosticScoring.ConfidenceLevel(confidence), Evidence = string.Join("; ", grid.Pressure.Components.OrderByDescending(component => component.Points).Take(3).Select(component => component.Evidence)), Recommendation = "Inspect the listed active systems and compare SimSpeed with the grid stationary or its activity paused.", Estimated = true });
            }
            // Fires when floating objects grew beyond 1.5 times the previous count: 100 to 151
            // qualifies, 100 to 150 does not; any rise from 0 qualifies.
            if (current.FloatingObjectCount > 0 && previous != null && current.FloatingObjectCount > previous.FloatingObjectCount * 1.5)
                incident.Findings.Add(new DiagnosticFinding { Subject = "Floating objects", Category = "Entity pressure", Impact = Math.Min(100, current.EntityPressureScore), Confidence = 65, ConfidenceLevel = "MODERATE", Evidence = "Floating objects increased from " + previous.FloatingObjectCount + " to " + current.FloatingObjectCount + ".", Recommendation = "Review cleanup settings and active mining or grinding operations.", Estimated = true });
        }

        /// <summary>
        /// Counts block categories into the metric. Any exception ends the pass with the counts
        /// reached so far and leaves the mechanical total uncomputed.
        /// </summary>
        private static void AnalyzeFatBlocks(MyCubeGrid grid, GridMetric metric)
        {
            try
            {
                // Finds a parameterless, non-generic GetFatBlocks method by reflection and treats
                // its result as a plain sequence.
                IEnumerable blocks = grid.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).FirstOrDefault(item => item.Name == "GetFatBlocks" && !item.IsGenericMethod && item.GetParameters().Length == 0)?.Invoke(grid, null) as IEnumerable;
                if (blocks == null) return;
                foreach (object block in blocks)
                {
                    if (block == null) continue;
                    string typeName = block.GetType().Name;
                    string definitionType = ReadDefinitionType(block);
                    metric.FunctionalBlocks++;
                    // Powered counts blocks that are working or enabled; active needs working and,
                    // where an Enabled property exists, enabled too.
                    if (ReadBoolProperty(block, "IsWorking") || ReadBoolProperty(block, "Enabled")) metric.PoweredBlocks++;
                    bool active = ReadBoolProperty(block, "IsWorking") && (!HasProperty(block, "Enabled") || ReadBoolProperty(block, "Enabled"));

                    MechanicalBlockKind mechanical = BlockClassification.Mechanical(definitionType, typeName);
                    switch (mechanical)
                    {
                        case MechanicalBlockKind.Rotor: metric.RotorBlocks++; break;
                        case MechanicalBlockKind.Piston: metric.PistonBlocks++; break;
                        case MechanicalBlockKind.Suspension: metric.SuspensionBlocks++; break;
                        case MechanicalBlockKind.Wheel: metric.WheelBlocks++; break;
                        case MechanicalBlockKind.Connector: metric.ConnectorBlocks++; break;
                        case MechanicalBlockKind.LandingGear: metric.LandingGearBlocks++; break;
                    }
                    AutomationBlockKind automation = BlockClassification.Automation(definitionType, typeName);
                    if (automation == AutomationBlockKind.Programmable) metric.ScriptBlocks++;
                    else if (automation != AutomationBlockKind.None) metric.AutomationBlocks++;

                    // Tool and production matches use case-insensitive substrings of the block's
                    // type name, so one block can add to several counters.
                    if (active && ContainsAny(typeName, "ShipDrill")) { metric.ActiveDrills++; metric.ActiveTools++; }
                    if (active && ContainsAny(typeName, "ShipWelder")) { metric.ActiveWelders++; metric.ActiveTools++; }
                    if (active && ContainsAny(typeName, "ShipGrinder")) { metric.ActiveGrinders++; metric.ActiveTools++; }
                    if (active && ContainsAny(typeName, "Assembler", "Refinery")) metric.ActiveProductionBlocks++;
                }
                metric.MechanicalBlocks = metric.RotorBlocks + metric.PistonBlocks + metric.SuspensionBlocks + metric.WheelBlocks + metric.ConnectorBlocks + metric.LandingGearBlocks;
            }
            catch { }
        }

        /// <summary>
        /// Reads BlockDefinition.Id.TypeId as text; a missing link in the chain yields an empty
        /// string through Convert.ToString(null).
        /// </summary>
        private static string ReadDefinitionType(object block)
        {
            try
            {
                object definition = block.GetType().GetProperty("BlockDefinition", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(block, null);
                object id = definition?.GetType().GetProperty("Id", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(definition, null);
                return Convert.ToString(id?.GetType().GetProperty("TypeId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(id, null));
            }
            catch { return string.Empty; }
        }
        /// <summary>
        /// Case-insensitive substring test, true when any term matches.
        /// </summary>
        private static bool ContainsAny(string value, params string[] terms) { return terms.Any(term => value.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0); }
        private static bool HasProperty(object value, string name) { return value.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) != null; }
        /// <summary>
        /// A missing property gives Convert.ToBoolean(null), which is false, as do read failures.
        /// </summary>
        private static bool ReadBoolProperty(object value, string name) { try { return Convert.ToBoolean(value.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(value, null)); } catch { return false; } }
        /// <summary>
        /// Returns the first element of an enumerable property as a long, or 0 when it is missing,
        /// empty or not convertible; for BigOwners this picks the first listed owner.
        /// </summary>
        private static long ReadFirstLong(object instance, string name)
        {
            try
            {
                IEnumerable values = instance.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(instance, null) as IEnumerable;
                if (values == null) return 0;
                foreach (object value in values) return Convert.ToInt64(value);
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// A null instance, such as a grid without physics, or a missing property gives 0.
        /// </summary>
        private static double ReadDoubleProperty(object instance, string name)
        {
            if (instance == null) return 0;
            try { return Convert.ToDouble(instance.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(instance, null)); }
            catch { return 0; }
        }

        /// <summary>
        /// Coordinates with NaN or infinity give "Invalid"; a failure reading the position gives
        /// "N/A".
        /// </summary>
        private static string FormatPosition(MyCubeGrid grid)
        {
            try
            {
                VRageMath.Vector3D position = grid.PositionComp.GetPosition();
                if (double.IsNaN(position.X) || double.IsNaN(position.Y) || double.IsNaN(position.Z) || double.IsInfinity(position.X) || double.IsInfinity(position.Y) || double.IsInfinity(position.Z)) return "Invalid";
                return position.X.ToString("0.0") + ", " + position.Y.ToString("0.0") + ", " + position.Z.ToString("0.0");
            }
            catch { return "N/A"; }
        }

        /// <summary>
        /// Quality is set to Derived before any lookup, so it stays Derived even when the name,
        /// Steam id or faction cannot be resolved.
        /// </summary>
        private static void ResolveOwner(GridMetric metric)
        {
            if (metric.OwnerIdentityId == 0 || MySession.Static == null) return;
            metric.OwnerQuality = DataQuality.Derived;
            try
            {
                object players = MySession.Static.Players;
                // Picks the first TryGetIdentity or GetIdentity method taking a single long; when
                // none exists, the owner name ends up empty.
                System.Reflection.MethodInfo identityMethod = players.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).FirstOrDefault(method => (method.Name == "TryGetIdentity" || method.Name == "GetIdentity") && method.GetParameters().Length == 1 && method.GetParameters()[0].ParameterType == typeof(long));
                object identity = identityMethod?.Invoke(players, new object[] { metric.OwnerIdentityId });
                metric.OwnerName = Convert.ToString(identity?.GetType().GetProperty("DisplayName")?.GetValue(identity, null));
                System.Reflection.MethodInfo steamMethod = players.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).FirstOrDefault(method => method.Name == "TryGetSteamId" && method.GetParameters().Length == 1 && method.GetParameters()[0].ParameterType == typeof(long));
                if (steamMethod != null) metric.OwnerSteamId = Convert.ToUInt64(steamMethod.Invoke(players, new object[] { metric.OwnerIdentityId }));
                object factions = MySession.Static.Factions;
                // An exception in any earlier lookup skips the faction lookup, leaving the tag
                // unset.
                object faction = factions.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).FirstOrDefault(method => method.Name == "TryGetPlayerFaction" && method.GetParameters().Length == 1)?.Invoke(factions, new object[] { metric.OwnerIdentityId });
                metric.FactionTag = Convert.ToString(faction?.GetType().GetProperty("Tag")?.GetValue(faction, null));
            }
            catch { }
        }

        /// <summary>
        /// The grid's physical group includes the grid itself, so 3 nodes give 2 subgrids; a
        /// missing group gives 0.
        /// </summary>
        private static int ReadSubgridCount(MyCubeGrid grid)
        {
            try
            {
                object groups = typeof(MyCubeGrid).Assembly.GetType("Sandbox.Game.Entities.MyCubeGridGroups")?.GetProperty("Static", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(null, null);
                object physical = groups?.GetType().GetProperty("Physical", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(groups, null);
                object group = physical?.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).FirstOrDefault(method => method.Name == "GetGroup" && method.GetParameters().Length == 1)?.Invoke(physical, new object[] { grid });
                ICollection nodes = group?.GetType().GetProperty("Nodes", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(group, null) as ICollection;
                return nodes == null ? 0 : Math.Max(0, nodes.Count - 1);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Copies only the block-analysis counters; pressure and identity fields on the target are
        /// kept, and a grid never analysed keeps its defaults.
        /// </summary>
        private static void CopyDetail(GridMetric source, GridMetric target)
        {
            if (source == null || target == null) return;
            target.FunctionalBlocks = source.FunctionalBlocks; target.PoweredBlocks = source.PoweredBlocks; target.MechanicalBlocks = source.MechanicalBlocks;
            target.RotorBlocks = source.RotorBlocks; target.PistonBlocks = source.PistonBlocks; target.SuspensionBlocks = source.SuspensionBlocks; target.WheelBlocks = source.WheelBlocks; target.ConnectorBlocks = source.ConnectorBlocks; target.LandingGearBlocks = source.LandingGearBlocks;
            target.ScriptBlocks = source.ScriptBlocks; target.AutomationBlocks = source.AutomationBlocks; target.ActiveTools = source.ActiveTools; target.ActiveDrills = source.ActiveDrills; target.ActiveWelders = source.ActiveWelders; target.ActiveGrinders = source.ActiveGrinders; target.ActiveProductionBlocks = source.ActiveProductionBlocks;
        }

        /// <summary>
        /// Reads the online player count through a reflected GetOnlinePlayerCount; 0 when there is
        /// no session, no method or a failure.
        /// </summary>
        private int GetOnlinePlayerCount()
        {
            try
            {
                object players = MySession.Static?.Players;
                if (players == null) return 0;
                System.Reflection.MethodInfo method = players.GetType().GetMethod("GetOnlinePlayerCount", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (method != null) return Convert.ToInt32(method.Invoke(players, null));
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// A missing property or unconvertible value gives 0, which the caller treats as estimated
        /// PCU.
        /// </summary>
        private static int ReadIntProperty(object instance, string name)
        {
            try
            {
                var property = instance.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                return property == null ? 0 : Convert.ToInt32(property.GetValue(instance, null));
            }
            catch { return 0; }
        }

        /// <summary>
        /// Stops the timer before releasing the process object the sampler reads from.
        /// </summary>
        public void Dispose() { Stop(); process.Dispose(); }

        /// <summary>
        /// Carries the process figures from the calling thread into the game-thread snapshot build.
        /// </summary>
        private sealed class ProcessMetric
        {
            public DateTime TimestampUtc { get; set; }
            public double CpuPercent { get; set; }
            public double WorkingSetMb { get; set; }
            public double ManagedMemoryMb { get; set; }
            public int Threads { get; set; }
            public double CollectionMs { get; set; }
        }
    }
}

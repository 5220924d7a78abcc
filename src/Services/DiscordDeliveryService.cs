/*
 * Turns profiler incidents, recoveries, health snapshots, grid and player metrics, world-health
 * findings, scheduled reports and server start/stop events into Discord webhook embed JSON, then
 * posts them from one background worker. Each public Enqueue method builds a list of embed fields
 * and hands it to Enqueue. Enqueue picks the webhook URL, serialises the payload at once, queues
 * it and releases the semaphore. The first Enqueue call lazily starts the worker, which sends
 * queued deliveries one at a time and retries each failed one. The shared pending counter is read
 * by QueueDepth and FlushAsync. SendTestAsync skips the queue and makes a single direct attempt.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvtaNia.Configuration;
using EvtaNia.Models;
using Newtonsoft.Json;

namespace EvtaNia.Services
{
    /// <summary>Builds Discord webhook embeds and delivers them in order from one background worker.</summary>
    public static class DiscordDeliveryService
    {
        /// <summary>
        /// The client itself never times out, so each request can use its own limit: SendAsync
        /// cancels it through a token built from the delivery's TimeoutSeconds. One client is
        /// shared by every send.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        /// <summary>
        /// Each Enqueue adds one item here and releases the semaphore below exactly once, so the
        /// semaphore count tracks the number of queued items the worker has not yet taken.
        /// </summary>
        private static readonly ConcurrentQueue<Delivery> queue = new ConcurrentQueue<Delivery>();
        private static readonly SemaphoreSlim signal = new SemaphoreSlim(0);
        /// <summary>
        /// Holds incident ids whose "INCIDENT ESCALATED" embed has already been built; TryAdd
        /// succeeds only the first time for an id. Nothing in this class removes entries, so the
        /// set grows by one per escalated incident id.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> escalations = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Counts deliveries that are queued or still being attempted: it is raised before the item
        /// is queued and lowered only after the worker has finished with it, whether it succeeded
        /// or not.
        /// </summary>
        private static int pending;
        /// <summary>
        /// Holds 0 until the first Enqueue swaps it to 1; the swap decides which single caller
        /// starts the worker.
        /// </summary>
        private static int workerStarted;

        public static int QueueDepth => Volatile.Read(ref pending);

        /// <summary>
        /// Sends directly and awaits the result, so the caller gets the outcome in the returned
        /// message. Delivery.Retries is left at 0, so only one attempt is made.
        /// </summary>
        public static async Task<string> SendTestAsync(ProfilerPlusConfig config)
        {
            if (!config.EnableDiscordWebhook) return "Discord test embed not sent: Discord profiler alerts are disabled.";
            // Uses the administrative webhook if one is set, otherwise the general webhook URL
            // (see Resolve).
            string url = Resolve(config, config.DiscordAdministrativeWebhookUrl);
            if (url == null) return "Discord test embed not sent: no webhook URL is configured.";
            string error = await SendAsync(new Delivery { Kind = "test", Url = url, TimeoutSeconds = config.DiscordTimeoutSeconds, Json = Payload(config, "PROFILER TEST", "DORTATIA Profiler+ can reach this Discord channel.", DiagnosticSeverity.Informational, new List<object>()) }).ConfigureAwait(false);
            return error == null ? "Discord test embed delivered." : "Discord test embed failed: " + error;
        }

        public static void EnqueueIncident(ProfilerPlusConfig config, ProfilerIncident incident, ProfilerSnapshot snapshot)
        {
            // Title choice, traced: the first call for an escalated incident gives "INCIDENT
            // ESCALATED" because TryAdd succeeds; later calls for the same id give "INCIDENT
            // REMINDER". A non-escalated incident with Samples 3 also gives "REMINDER", and one
            // with Samples 1 gives "PERFORMANCE INCIDENT".
            string title = incident.Escalated && escalations.TryAdd(incident.Id, true) ? "INCIDENT ESCALATED" : incident.Samples > 1 || incident.Escalated ? "INCIDENT REMINDER" : "PERFORMANCE INCIDENT";
            var fields = new List<object>
            {
                Field("Incident", incident.Id + " • " + incident.Severity, true),
                Field("Health", Gauge(config, incident.HealthScore), true),
                Field("SimSpeed now / min / avg", incident.SimulationSpeed.ToString("0.000") + " / " + incident.MinimumSimulationSpeed.ToString("0.000") + " / " + incident.AverageSimulationSpeed.ToString("0.000"), false),
                Field("CPU / Memory", incident.CpuPercent.ToString("0.0") + "% / " + incident.WorkingSetMb.ToString("0") + " MB", true),
                Field("Samples / Acknowledged", incident.Samples + " / " + (incident.Acknowledged ? "yes, " + incident.AcknowledgedBy : "no"), true)
            };
            // The snapshot is optional here; without one, the current-health field is simply left
            // out.
            if (snapshot != null) fields.Add(Field("Current health", Gauge(config, snapshot.HealthScore) + " " + snapshot.Health, false));
            // At most DiscordMaximumOffenders findings are listed, taken in the order the incident
            // holds them. Confidence and recommendation lines are appended only when their config
            // switches are on.
            foreach (DiagnosticFinding finding in incident.Findings.Take(config.DiscordMaximumOffenders))
                fields.Add(Field(finding.Subject + " • " + finding.Category, Gauge(config, finding.Impact) + "\n" + finding.Evidence
                    + (config.DiscordIncludeConfidence ? "\nConfidence: " + finding.Confidence + "% " + finding.ConfidenceLevel : string.Empty)
                    + (config.DiscordIncludeRecommendations ? "\nRecommendation: " + finding.Recommendation : string.Empty), false));
            // Only the exact, case-sensitive string "Critical" gives Critical severity; every
            // other severity string is sent with Warning colour.
            Enqueue(config, config.DiscordPerformanceAlertWebhookUrl, title, incident.Reason, incident.Severity == "Critical" ? DiagnosticSeverity.Critical : DiagnosticSeverity.Warning, fields);
        }

        public static void EnqueueRecovery(ProfilerPlusConfig config, ProfilerIncident incident, ProfilerSnapshot snapshot)
        {
            Enqueue(config, config.DiscordPerformanceAlertWebhookUrl, "INCIDENT RECOVERED", "Incident " + incident.Id + " recovered: " + incident.Reason, DiagnosticSeverity.Recovery, new List<object>
            {
                Field("Duration", ((incident.EndedUtc ?? DateTime.UtcNow) - incident.TimestampUtc).ToString(@"d\.hh\:mm\:ss"), true),
                Field("Samples", incident.Samples, true),
                Field("SimSpeed min / avg / now", incident.MinimumSimulationSpeed.ToString("0.000") + " / " + incident.AverageSimulationSpeed.ToString("0.000") + " / " + snapshot.SimulationSpeed.ToString("0.000"), false),
                Field("Health", Gauge(config, snapshot.HealthScore) + " " + snapshot.Health, false)
            });
        }

        public static void EnqueueHealth(ProfilerPlusConfig config, ProfilerSnapshot snapshot)
        {
            Enqueue(config, config.DiscordServerHealthWebhookUrl, "SERVER HEALTH", snapshot.Health + " • " + snapshot.TimestampUtc.ToString("u"), Severity(snapshot.Health), HealthFields(config, snapshot));
        }

        public static void EnqueueGrid(ProfilerPlusConfig config, GridMetric grid)
        {
            var fields = new List<object>
            {
                Field("Grid pressure", Gauge(config, grid.Pressure.Value) + " " + grid.Pressure.Level, false),
                Field("Physics", Gauge(config, grid.PressureBreakdown.Physics), true),
                Field("Scripts", Gauge(config, grid.PressureBreakdown.Scripts), true),
                Field("Mechanical", Gauge(config, grid.PressureBreakdown.Mechanical), true),
                Field("Production", Gauge(config, grid.PressureBreakdown.Production), true),
                Field("Mining", Gauge(config, grid.PressureBreakdown.Mining), true),
                Field("Blocks / PCU", grid.Blocks + " / " + (grid.Pcu > 0 ? grid.Pcu.ToString() : "N/A"), true),
                Field("Owner", (grid.OwnerName ?? "None") + (string.IsNullOrWhiteSpace(grid.FactionTag) ? string.Empty : " [" + grid.FactionTag + "]"), true)
            };
            // The pressure components with the most points are listed first, capped at
            // DiscordMaximumOffenders. Each field name shows the points, for example "+40
            // Scripts".
            foreach (ScoreComponent component in grid.Pressure.Components.OrderByDescending(item => item.Points).Take(config.DiscordMaximumOffenders))
                fields.Add(Field("+" + component.Points + " " + component.Name, component.Evidence, false));
            Enqueue(config, config.DiscordPerformanceAlertWebhookUrl, "GRID ANALYSIS", grid.Name + " • ID " + grid.EntityId, Severity(grid.Pressure.Level), fields);
        }

        public static void EnqueuePlayer(ProfilerPlusConfig config, PlayerPressureMetric player)
        {
            var fields = new List<object>
            {
                Field("Associated pressure", Gauge(config, player.AssociatedPressure), false),
                Field("Identity / Steam", player.IdentityId + " / " + player.SteamId, true),
                Field("Grids / Blocks / PCU", player.ActiveGrids + " / " + player.OwnedBlocks + " / " + player.OwnedPcu, true),
                Field("Scripts / Mechanical / Tools", player.ActiveScripts + " / " + player.MechanicalSystems + " / " + player.ActiveTools, true)
            };
            if (config.DiscordIncludeConfidence) fields.Add(Field("Confidence", Gauge(config, player.Confidence), true));
            Enqueue(config, config.DiscordPerformanceAlertWebhookUrl, "PLAYER ANALYSIS", player.Name + " • " + player.FactionTag + "\n" + player.Finding, DiagnosticSeverity.Informational, fields);
        }

        public static void EnqueueWorldHealth(ProfilerPlusConfig config, WorldHealthSnapshot world)
        {
            var fields = new List<object> { Field("World health", Gauge(config, world.Score) + " " + world.Status, false) };
            foreach (WorldHealthFinding finding in world.Findings.Take(config.DiscordMaximumOffenders))
                fields.Add(Field(finding.Severity + " • " + finding.Code, finding.Evidence + (config.DiscordIncludeRecommendations ? "\nRecommendation: " + finding.Recommendation : string.Empty), false));
            // An empty findings list still produces an embed, with a "no indicators" description;
            // the colour comes from the status label via Severity.
            Enqueue(config, config.DiscordWorldHealthWebhookUrl, "WORLD HEALTH", world.Findings.Count == 0 ? "No supported indicators were detected in the current sample." : world.Findings.Count + " finding(s).", Severity(world.Status), fields);
        }

        public static void EnqueueTopPressure(ProfilerPlusConfig config, ProfilerSnapshot snapshot)
        {
            // The index from Select numbers the grids from 1 in the order TopGrids supplies them.
            // A PCU of 0 or less is shown as "N/A".
            var fields = snapshot.TopGrids.Take(config.DiscordMaximumOffenders).Select((grid, index) => Field("#" + (index + 1) + " " + grid.Name, Gauge(config, grid.Pressure.Value) + " " + grid.Pressure.Level
                + "\nBlocks / PCU / ID: " + grid.Blocks + " / " + (grid.Pcu > 0 ? grid.Pcu.ToString() : "N/A") + " / " + grid.EntityId + "\nOwner: " + (grid.OwnerName ?? "None"), false)).ToList();
            // The colour is chosen by turning the snapshot's grid pressure score into a level
            // label with DiagnosticScoring.Level and then mapping that label through Severity.
            Enqueue(config, config.DiscordPerformanceAlertWebhookUrl, "TOP GRID PRESSURE", fields.Count == 0 ? "No grid metrics are available." : "Estimated indicators, not proof of causation.", Severity(DiagnosticScoring.Level(snapshot.GridPressureScore, config)), fields);
        }

        public static void EnqueueScheduledReport(ProfilerPlusConfig config, ProfilerSnapshot snapshot, ProfilerReport report, int incidentCount)
        {
            // HealthFields returns a new list on every call, so adding report fields here does not
            // affect other embeds.
            var fields = HealthFields(config, snapshot);
            fields.Add(Field("Incidents this session", incidentCount, true));
            // Without a report, the embed carries only the health fields and the incident count.
            if (report != null)
            {
                fields.Add(Field("Samples", report.Samples, true));
                fields.Add(Field("SimSpeed avg / min", report.AverageSimulationSpeed.ToString("0.000") + " / " + report.MinimumSimulationSpeed.ToString("0.000"), true));
                fields.Add(Field("CPU avg / peak", report.AverageCpuPercent.ToString("0.0") + "% / " + report.MaximumCpuPercent.ToString("0.0") + "%", true));
                fields.Add(Field("Peak memory / lowest health", report.MaximumWorkingSetMb.ToString("0") + " MB / " + report.MinimumHealthScore, true));
            }
            Enqueue(config, config.DiscordServerHealthWebhookUrl, "SCHEDULED REPORT", config.DiscordScheduledReportMinutes + " minute report", Severity(snapshot.Health), fields);
        }

        public static void EnqueueLifecycle(ProfilerPlusConfig config, bool online, ProfilerSnapshot snapshot, TimeSpan sessionDuration)
        {
            // With no snapshot, the embed has no health fields. Only the offline message gets the
            // session duration, placed first in the field list.
            var fields = snapshot == null ? new List<object>() : HealthFields(config, snapshot);
            if (!online) fields.Insert(0, Field("Session duration", sessionDuration.ToString(@"d\.hh\:mm\:ss"), false));
            Enqueue(config, config.DiscordAdministrativeWebhookUrl, online ? "SERVER ONLINE" : "SERVER OFFLINE", config.ServerInstanceName + (online ? " is sampling." : " is shutting down."), online ? DiagnosticSeverity.Healthy : DiagnosticSeverity.Informational, fields);
        }

        /// <summary>
        /// Polls every 25 ms until every queued and in-flight delivery has finished or the time
        /// runs out. It neither cancels work nor reports which of the two happened. Zero or
        /// negative milliseconds return at once.
        /// </summary>
        public static async Task FlushAsync(int milliseconds)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (QueueDepth > 0 && DateTime.UtcNow < until) await Task.Delay(25).ConfigureAwait(false);
        }

        private static void Enqueue(ProfilerPlusConfig config, string specialisedUrl, string title, string description, DiagnosticSeverity severity, List<object> fields)
        {
            // The URL is resolved before the enabled check, but a disabled webhook or a missing
            // URL both drop the embed silently, without touching pending.
            string url = Resolve(config, specialisedUrl);
            if (!config.EnableDiscordWebhook || url == null) return;
            // Raising the count before queuing means QueueDepth cannot read 0 while this item sits
            // in the queue.
            Interlocked.Increment(ref pending);
            // The payload, including its embed timestamp, is serialised now, so the timestamp
            // shows when the event was queued, not when it was delivered.
            queue.Enqueue(new Delivery { Kind = title, Url = url, TimeoutSeconds = config.DiscordTimeoutSeconds, Retries = config.DiscordRetryCount, Json = Payload(config, title, description, severity, fields) });
            signal.Release();
            // Only the call that swaps 0 to 1 starts the worker. The task is not awaited and runs
            // for the life of the process.
            if (Interlocked.Exchange(ref workerStarted, 1) == 0) Task.Run(Work);
        }

        private static async Task Work()
        {
            while (true)
            {
                // Wakes once per release made in Enqueue.
                await signal.WaitAsync().ConfigureAwait(false);
                Delivery delivery;
                // If nothing can be dequeued, this wake-up is used up and the loop waits again.
                if (!queue.TryDequeue(out delivery)) continue;
                string error = null;
                // Makes Retries + 1 attempts. The pause before each retry grows by 500 ms, so with
                // Retries 2 the sends happen at once, then after 500 ms, then after a further 1000
                // ms.
                for (int attempt = 0; attempt <= delivery.Retries; attempt++)
                {
                    if (attempt > 0) await Task.Delay(500 * attempt).ConfigureAwait(false);
                    error = await SendAsync(delivery).ConfigureAwait(false);
                    if (error == null) break;
                }
                // After the last failed attempt, the delivery is dropped; it is only reported, and
                // only when a plugin instance exists.
                if (error != null) EvtaNiaPlugin.Instance?.WriteDiagnostic("Discord " + delivery.Kind + " embed failed after " + (delivery.Retries + 1) + " attempt(s): " + error);
                // Lowered on both success and final failure, so FlushAsync is not left waiting on
                // a delivery that was given up.
                Interlocked.Decrement(ref pending);
            }
        }

        /// <summary>Posts one payload; returns null when delivered, else the reason.</summary>
        private static async Task<string> SendAsync(Delivery delivery)
        {
            try
            {
                // Each attempt gets a fresh token, so the limit applies per attempt: three
                // attempts of 10 s can take about 30 s plus the retry pauses.
                using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(delivery.TimeoutSeconds)))
                using (HttpResponseMessage response = await client.PostAsync(delivery.Url, new StringContent(delivery.Json, Encoding.UTF8, "application/json"), cancel.Token).ConfigureAwait(false))
                    return response.IsSuccessStatusCode ? null : "HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase;
            }
            catch (OperationCanceledException) { return "timed out after " + delivery.TimeoutSeconds + "s"; }
            catch (Exception ex) { return ex.GetBaseException().Message; }
        }

        private static string Resolve(ProfilerPlusConfig config, string specialisedUrl)
        {
            // A blank specialised URL falls back to the general DiscordWebhookUrl. If both are
            // blank, the result is null and callers treat that as "do not send".
            string url = string.IsNullOrWhiteSpace(specialisedUrl) ? config.DiscordWebhookUrl : specialisedUrl;
            return string.IsNullOrWhiteSpace(url) ? null : url.Trim();
        }

        private static List<object> HealthFields(ProfilerPlusConfig config, ProfilerSnapshot snapshot) => new List<object>
        {
            Field("Health", Gauge(config, snapshot.HealthScore) + " " + snapshot.Health, false),
            Field("Simulation speed", Gauge(config, (int)Math.Round(snapshot.SimulationSpeed * 100)) + " (" + snapshot.SimulationSpeed.ToString("0.000") + ")", false),
            Field("Process CPU", Gauge(config, (int)Math.Round(snapshot.ProcessCpuPercent)), true),
            Field("Grid pressure", Gauge(config, snapshot.GridPressureScore), true),
            Field("Entity pressure", Gauge(config, snapshot.EntityPressureScore), true),
            Field("RAM / Threads", snapshot.WorkingSetMb.ToString("0") + " MB / " + snapshot.ProcessThreads, true),
            Field("Players / Entities", snapshot.OnlinePlayers + " / " + snapshot.EntityCount, true),
            Field("Grids / Blocks / Floating", snapshot.GridCount + " / " + snapshot.BlockCount + " / " + snapshot.FloatingObjectCount, true)
        };

        /// <summary>
        /// With progress bars off, the value is clamped to 0 through 100 and shown as a percent:
        /// 130 gives "100%", -5 gives "0%" and null gives "N/A". With bars on,
        /// DiagnosticScoring.Progress formats the value.
        /// </summary>
        private static string Gauge(ProfilerPlusConfig config, int? value) =>
            config.DiscordIncludeProgressBars ? DiagnosticScoring.Progress(value) : value.HasValue ? Math.Max(0, Math.Min(100, value.Value)) + "%" : "N/A";

        /// <summary>
        /// The lower-case member names become the JSON keys name, value and inline of a Discord
        /// embed field. Null or blank values are replaced with "N/A", so a field is never sent
        /// empty.
        /// </summary>
        private static object Field(string name, object value, bool inline) => new { name, value = string.IsNullOrWhiteSpace(Convert.ToString(value)) ? "N/A" : Convert.ToString(value), inline };

        private static DiagnosticSeverity Severity(string label)
        {
            // Matching ignores case, and null becomes Unknown. Several labels share one level:
            // "Low" counts as Healthy, and "High load" and "Possible corruption" count as High.
            switch ((label ?? string.Empty).ToUpperInvariant())
            {
                case "HEALTHY": case "LOW": return DiagnosticSeverity.Healthy;
                case "INFORMATIONAL": return DiagnosticSeverity.Informational;
                case "MODERATE": return DiagnosticSeverity.Moderate;
                case "WARNING": return DiagnosticSeverity.Warning;
                case "HIGH": case "HIGH LOAD": case "POSSIBLE CORRUPTION": return DiagnosticSeverity.High;
                case "CRITICAL": return DiagnosticSeverity.Critical;
                default: return DiagnosticSeverity.Unknown;
            }
        }

        /// <summary>
        /// Returns the embed's color as a 24-bit RGB integer. Healthy and Recovery share one value,
        /// and Unknown or any unmapped severity takes the default.
        /// </summary>
        private static int Colour(DiagnosticSeverity severity)
        {
            switch (severity)
            {
                case DiagnosticSeverity.Healthy: case DiagnosticSeverity.Recovery: return 0x2ECC71;
                case DiagnosticSeverity.Informational: return 0x3498DB;
                case DiagnosticSeverity.Moderate: return 0xF1C40F;
                case DiagnosticSeverity.Warning: return 0xE67E22;
                case DiagnosticSeverity.High: return 0xE74C3C;
                case DiagnosticSeverity.Critical: return 0x992D22;
                default: return 0x95A5A6;
            }
        }

        /// <summary>
        /// Sends a single embed per message. Its title is prefixed with the profiler name, the
        /// timestamp uses round-trip ISO 8601 ("o"), the footer shows the instance name and
        /// username overrides the webhook's display name.
        /// </summary>
        private static string Payload(ProfilerPlusConfig config, string title, string description, DiagnosticSeverity severity, List<object> fields) =>
            JsonConvert.SerializeObject(new { username = config.DiscordWebhookName, embeds = new[] { new { title = "DORTATIA PROFILER+ • " + title, description, color = Colour(severity), fields, timestamp = DateTime.UtcNow.ToString("o"), footer = new { text = config.ServerInstanceName } } } });

        /// <summary>
        /// One queued post. Kind appears only in the failure log line: it holds the embed title, or
        /// "test" for SendTestAsync.
        /// </summary>
        private sealed class Delivery
        {
            public string Kind { get; set; }
            public string Url { get; set; }
            public string Json { get; set; }
            public int TimeoutSeconds { get; set; }
            /// <summary>
            /// The number of extra attempts after the first one; 0 means a single try.
            /// </summary>
            public int Retries { get; set; }
        }
    }
}

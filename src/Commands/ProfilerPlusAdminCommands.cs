/*
 * Torch chat commands under the "profilerplusadmin" category let administrators run the profiler
 * plugin: the sampler, configuration, Discord embeds, support bundles, experiments, incidents and
 * operational markers. Every command requires the Admin promotion level and reaches shared state
 * through the `EvtaNiaPlugin.Instance` singleton: its `Config`, `Sampler`, `DataStore` and
 * `ActiveExperiment`. Most commands read the latest sample from the data store, act on it, and
 * answer with text built by `CommandPresentation`. Experiments need two calls in order:
 * `experiment start` stores a baseline snapshot on the plugin, and `experiment end` compares it
 * with the newest sample and clears it.
 */
using System;
using System.Linq;
using EvtaNia.Services;
using Torch.Commands;
using Torch.Commands.Permissions;
using VRage.Game.ModAPI;

namespace EvtaNia.Commands
{
    [Category("profilerplusadmin")]
    public sealed class ProfilerPlusAdminCommands : CommandModule
    {
        [Command("help", "Shows DORTATIA Profiler+ administrator commands")]
        [Permission(MyPromoteLevel.Admin)]
        public void Help()
        {
            // The command list is plain text and is not generated from the attributes, so it must
            // be edited by hand when a command is added, renamed or given a new argument range,
            // such as the 2-300 limit that `Interval` enforces.
            Context.Respond(CommandPresentation.Header("ADMIN CONTROL", "Service, Discord, exports, and experiments") + "\n" +
                CommandPresentation.Commands("!profilerplusadmin status - sampler and configuration status", "!profilerplusadmin start - start runtime sampling\n" + "!profilerplusadmin stop - pause runtime sampling\n" + "!profilerplusadmin reload - validate and reload configuration\n" + "!profilerplusadmin interval <seconds> - set 2-300 second interval\n" + "!profilerplusadmin webhook status - validate Discord alert settings\n" + "!profilerplusadmin webhook test - queue a test embed\n" + "!profilerplusadmin webhook health - queue server-health gauges\n" + "!profilerplusadmin webhook top - queue top-pressure gauges\n" + "!profilerplusadmin webhook grid <name-or-id> - queue grid-analysis gauges\n" + "!profilerplusadmin webhook player <name-or-id> - queue player-associated gauges\n" + "!profilerplusadmin webhook world - queue world-health evidence\n" + "!profilerplusadmin supportbundle <minutes> - create a sanitized diagnostic ZIP\n" + "!profilerplusadmin experiment start <name> - capture a controlled-test baseline\n" + "!profilerplusadmin experiment end - compare the controlled test\n" + "!profilerplusadmin incident ack <id> [note] - acknowledge an incident\n" + "!profilerplusadmin incident note <id> <note> - add an audit note\n" + "!profilerplusadmin incident escalate <id> [note] - escalate an incident\n" + "!profilerplusadmin marker <save|cleanup|update|config> <detail> - record an event\n" + "!profilerplusadmin markers <count> - list operational events") +
                "\n" + CommandPresentation.Footer("Administrative commands require Admin promotion level."));
        }

        [Command("status", "Shows profiler service status")]
        [Permission(MyPromoteLevel.Admin)]
        public void Status()
        {
            // Both reads below come from the plugin singleton, so the reply shows whatever
            // configuration and sampler are live at the moment the command runs.
            var plugin = EvtaNiaPlugin.Instance;
            Context.Respond(CommandPresentation.Header("ADMIN STATUS", "DORTATIA Profiler+ v1.0.0-alpha.7") + "\n" +
                CommandPresentation.Status("Configuration", plugin.Config.Enabled, plugin.Config.Enabled ? "Enabled" : "Disabled") + "\n" +
                CommandPresentation.Status("Runtime sampler", plugin.Sampler.IsRunning, plugin.Sampler.IsRunning ? "Sampling" : "Stopped") + "\n" +
                CommandPresentation.Metric("Interval / History", plugin.Config.SampleIntervalSeconds + "s / " + plugin.Config.HistoryMinutes + "m") + "\n" +
                CommandPresentation.Metric("Discord", DiscordProfilerWebhook.GetStatus(plugin.Config)));
        }

        [Command("start", "Starts profiler sampling")]
        [Permission(MyPromoteLevel.Admin)]
        public void Start()
        {
            EvtaNiaPlugin.Instance.Sampler.Start();
            // The running state is read after `Start` returns; if it is still false, the reply
            // blames the configuration's Enabled flag rather than showing an error.
            Context.Respond(CommandPresentation.Header("SAMPLER CONTROL") + "\n" + CommandPresentation.Status("Sampling", EvtaNiaPlugin.Instance.Sampler.IsRunning, EvtaNiaPlugin.Instance.Sampler.IsRunning ? "Started" : "Enabled is false in configuration"));
        }

        [Command("stop", "Stops profiler sampling")]
        [Permission(MyPromoteLevel.Admin)]
        public void Stop()
        {
            EvtaNiaPlugin.Instance.Sampler.Stop();
            // The status flag is passed as true in every case, so this reply always renders as a
            // success line.
            Context.Respond(CommandPresentation.Header("SAMPLER CONTROL") + "\n" + CommandPresentation.Status("Sampling", true, "Stopped; configuration unchanged"));
        }

        [Command("reload", "Reloads and validates DORTATIA-ProfilerPlus.cfg")]
        [Permission(MyPromoteLevel.Admin)]
        public void Reload()
        {
            // When reload fails, the message from `ReloadConfiguration` is passed to the player
            // unchanged and the Discord status is not shown.
            if (!EvtaNiaPlugin.Instance.ReloadConfiguration(out string message)) { Context.Respond(message); return; }
            Context.Respond(CommandPresentation.Header("CONFIGURATION RELOAD") + "\n" + CommandPresentation.Status("Configuration", true, "Reloaded and validated") + "\n" + CommandPresentation.Metric("Discord", DiscordProfilerWebhook.GetStatus(EvtaNiaPlugin.Instance.Config)));
        }

        [Command("interval", "Sets the profiler sample interval in seconds")]
        [Permission(MyPromoteLevel.Admin)]
        public void Interval(int seconds)
        {
            // The bounds are inclusive: 2 and 300 are accepted, while 1 or 301 are rejected before
            // the configuration is touched.
            if (seconds < 2 || seconds > 300) { Context.Respond("Sample interval must be between 2 and 300 seconds."); return; }
            var plugin = EvtaNiaPlugin.Instance;
            plugin.Config.SampleIntervalSeconds = seconds;
            // The new value is saved before the sampler is started, so the setting persists even
            // if the sampler does not end up running.
            plugin.SaveConfiguration();
            // `Start` is called whether or not sampling was already running; the reply says
            // "Restarted" only if `IsRunning` is true afterwards.
            plugin.Sampler.Start();
            Context.Respond(CommandPresentation.Header("SAMPLE INTERVAL") + "\n" + CommandPresentation.Status("Updated", true, seconds + " seconds") + "\n" + CommandPresentation.Status("Sampler", plugin.Sampler.IsRunning, plugin.Sampler.IsRunning ? "Restarted" : "Stopped"));
        }

        [Command("webhook status", "Shows Discord profiler webhook status")]
        [Permission(MyPromoteLevel.Admin)]
        public void WebhookStatus()
        {
            string status = DiscordProfilerWebhook.GetStatus(EvtaNiaPlugin.Instance.Config);
            // The success flag is found by a case-insensitive search for the substring "valid"
            // anywhere in the status text from `GetStatus`; the full text is shown either way.
            Context.Respond(CommandPresentation.Header("DISCORD STATUS") + "\n" + CommandPresentation.Status("Webhook", status.IndexOf("valid", StringComparison.OrdinalIgnoreCase) >= 0, status));
        }

        [Command("webhook test", "Sends a Discord profiler test embed")]
        [Permission(MyPromoteLevel.Admin)]
        public void WebhookTest()
        {
            var plugin = EvtaNiaPlugin.Instance;
            // The send runs on a thread-pool task and its task is discarded, so the reply below
            // goes out at once; the delivery result is written to diagnostics only when
            // `SendTestAsync` completes.
            _ = System.Threading.Tasks.Task.Run(async () => plugin.WriteDiagnostic(await DiscordProfilerWebhook.SendTestAsync(plugin.Config)));
            Context.Respond(CommandPresentation.Header("DISCORD DELIVERY") + "\n" + CommandPresentation.Status("Test embed", true, "Queued off the simulation thread") + "\n" + CommandPresentation.Footer("Check Discord or Diagnostics.log for delivery confirmation."));
        }

        [Command("webhook health", "Queues the current Discord server-health embed")]
        [Permission(MyPromoteLevel.Admin)]
        public void WebhookHealth()
        {
            var snapshot = EvtaNiaPlugin.Instance.DataStore.GetLatest();
            // Without any sample there is nothing to report, so nothing is queued; the
            // top-pressure command below uses the same guard.
            if (snapshot == null) { Context.Respond("No profiler sample is available."); return; }
            DiscordProfilerWebhook.EnqueueHealth(EvtaNiaPlugin.Instance.Config, snapshot);
            // The queue depth is read after enqueueing, so it includes the embed just added.
            Context.Respond(Queued("Server-health embed", DiscordProfilerWebhook.QueueDepth));
        }

        [Command("webhook top", "Queues the current top-pressure embed")]
        [Permission(MyPromoteLevel.Admin)]
        public void WebhookTop()
        {
            var snapshot = EvtaNiaPlugin.Instance.DataStore.GetLatest();
            if (snapshot == null) { Context.Respond("No profiler sample is available."); return; }
            DiscordProfilerWebhook.EnqueueTopPressure(EvtaNiaPlugin.Instance.Config, snapshot);
            Context.Respond(Queued("Top-pressure embed", DiscordProfilerWebhook.QueueDepth));
        }

        [Command("webhook grid", "Queues a grid-analysis embed")]
        [Permission(MyPromoteLevel.Admin)]
        public void WebhookGrid(string query)
        {
            // The raw argument text goes to the parser along with the bound `query` argument, and
            // the parsed `Value` is what is matched. The error text below lists the forms it
            // accepts.
            var parsed = GridQueryResolver.Parse(Context.RawArgs, query, false);
            var grid = FindGrid(parsed.Value);
            if (grid == null) { Context.Respond("No sampled grid matched '" + parsed.Value + "'. Use a topgrids rank, full grid name, quoted grid name, or entity ID."); return; }
            DiscordProfilerWebhook.EnqueueGrid(EvtaNiaPlugin.Instance.Config, grid);
            Context.Respond(Queued("Grid analysis • " + grid.Name, DiscordProfilerWebhook.QueueDepth));
        }

        [Command("webhook player", "Queues a player-associated workload embed")]
        [Permission(MyPromoteLevel.Admin)]
        public void WebhookPlayer(string query)
        {
            // Candidates are checked in the latest snapshot's player order, and the first one
            // matching wins. A match is an exact identity ID string, an exact Steam ID string, or
            // a case-insensitive part of the name: "ab" matches "Gabriel". A null query becomes an
            // empty string, which every name contains, so the first player is taken. If no
            // snapshot exists, the `?.` yields null and the same not-found reply is sent.
            var player = EvtaNiaPlugin.Instance.DataStore.GetLatest()?.Players.FirstOrDefault(item => item.IdentityId.ToString() == query || item.SteamId.ToString() == query || item.Name.IndexOf(query ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0);
            if (player == null) { Context.Respond("No sampled player matched '" + query + "'."); return; }
            DiscordProfilerWebhook.EnqueuePlayer(EvtaNiaPlugin.Instance.Config, player);
            Context.Respond(Queued("Player analysis • " + player.Name, DiscordProfilerWebhook.QueueDepth));
        }

        [Command("webhook world", "Queues the current world-health embed")]
        [Permission(MyPromoteLevel.Admin)]
        public void WebhookWorld()
        {
            // The `?.` chain folds two cases into one reply: no snapshot at all, and a snapshot
            // without world-health data.
            var world = EvtaNiaPlugin.Instance.DataStore.GetLatest()?.WorldHealth;
            if (world == null) { Context.Respond("No world-health sample is available."); return; }
            DiscordProfilerWebhook.EnqueueWorldHealth(EvtaNiaPlugin.Instance.Config, world);
            Context.Respond(Queued("World-health embed", DiscordProfilerWebhook.QueueDepth));
        }

        [Command("supportbundle", "Creates a sanitized profiler support bundle")]
        [Permission(MyPromoteLevel.Admin)]
        public void SupportBundle(int minutes = 60)
        {
            // The minutes are clamped to at least 1, so 0 or -5 become 1, while the default is 60.
            // The string returned by `CreateSupportBundle` is shown as the status detail. Any
            // exception it throws is caught and only its message is returned to the player.
            try { Context.Respond(CommandPresentation.Header("SUPPORT BUNDLE") + "\n" + CommandPresentation.Status("Created", true, EvtaNiaPlugin.Instance.DataStore.CreateSupportBundle(Math.Max(1, minutes)))); }
            catch (Exception ex) { Context.Respond("Support bundle failed: " + ex.Message); }
        }

        [Command("experiment start", "Starts a controlled before/after diagnostic experiment")]
        [Permission(MyPromoteLevel.Admin)]
        public void ExperimentStart(string name = "Controlled test")
        {
            var plugin = EvtaNiaPlugin.Instance;
            var snapshot = plugin.DataStore.GetLatest();
            if (snapshot == null) { Context.Respond("No profiler sample is available."); return; }
            // Starting again replaces any active experiment, so its earlier baseline is lost. The
            // baseline is the snapshot object itself, taken at this moment, and its timestamp is
            // echoed so the admin can see which sample it is.
            plugin.ActiveExperiment = new EvtaNia.Models.ProfilerExperiment { Name = name, StartedUtc = DateTime.UtcNow, Before = snapshot };
            Context.Respond(CommandPresentation.Header("EXPERIMENT STARTED", name) + "\n" + CommandPresentation.Status("Baseline", true, snapshot.TimestampUtc.ToString("u")) + "\n" + CommandPresentation.Footer("Make one controlled change, wait for new samples, then run experiment end."));
        }

        [Command("experiment end", "Ends and compares a controlled diagnostic experiment")]
        [Permission(MyPromoteLevel.Admin)]
        public void ExperimentEnd()
        {
            var plugin = EvtaNiaPlugin.Instance;
            var experiment = plugin.ActiveExperiment;
            var latest = plugin.DataStore.GetLatest();
            // A missing latest sample also produces "No active experiment exists", and in that
            // case the stored experiment is left in place for a later try.
            if (experiment == null || latest == null) { Context.Respond("No active experiment exists."); return; }
            // The experiment is cleared before the reply is built, so each baseline can be
            // compared once; a second `end` reports that no experiment exists.
            plugin.ActiveExperiment = null;
            // SimSpeed, CPU and entity count are shown as percentage changes through `DeltaValue`.
            // Grid and physics pressure scores are shown raw, as "before → after". If no new
            // sample has arrived since the start, every delta is 0.
            Context.Respond(CommandPresentation.Header("EXPERIMENT COMPLETE", experiment.Name) + "\n" + CommandPresentation.DeltaGauge("SimSpeed", DeltaValue(experiment.Before.SimulationSpeed, latest.SimulationSpeed)) + "\n" + CommandPresentation.DeltaGauge("CPU", DeltaValue(experiment.Before.ProcessCpuPercent, latest.ProcessCpuPercent)) + "\n" + CommandPresentation.DeltaGauge("Entities", DeltaValue(experiment.Before.EntityCount, latest.EntityCount)) + "\n" + CommandPresentation.Metric("Grid pressure", experiment.Before.GridPressureScore + " → " + latest.GridPressureScore) + "\n" + CommandPresentation.Metric("Physics pressure", experiment.Before.PhysicsPressureScore + " → " + latest.PhysicsPressureScore) + "\n" + CommandPresentation.Footer("Controlled comparison strengthens evidence but does not prove sole causation."));
        }

        [Command("incident ack", "Acknowledges an incident")]
        [Permission(MyPromoteLevel.Admin)]
        public void IncidentAcknowledge(string id, string note = "Acknowledged in game")
        {
            // The last two arguments are the acknowledge and escalate flags. Acknowledge sets only
            // the first, a note sets neither, and escalate sets only the second. A null result
            // means no incident matched the ID.
            var incident = EvtaNiaPlugin.Instance.DataStore.UpdateIncident(id, Actor(), note, true, false);
            // The owner shown is the incident's `AcknowledgedBy` as returned by the store, not the
            // caller's name.
            Context.Respond(incident == null ? CommandPresentation.Status("Incident", false, "No matching incident ID") : CommandPresentation.Header("INCIDENT ACKNOWLEDGED", incident.Id) + "\n" + CommandPresentation.Status("Owner", true, incident.AcknowledgedBy) + "\n" + CommandPresentation.Metric("Note", note));
        }

        [Command("incident note", "Adds an administrator note to an incident")]
        [Permission(MyPromoteLevel.Admin)]
        public void IncidentNote(string id, string note)
        {
            var incident = EvtaNiaPlugin.Instance.DataStore.UpdateIncident(id, Actor(), note, false, false);
            // `Actor` is evaluated again for the reply; it gives the same name that was passed to
            // the store.
            Context.Respond(incident == null ? CommandPresentation.Status("Incident", false, "No matching incident ID") : CommandPresentation.Header("INCIDENT NOTE", incident.Id) + "\n" + CommandPresentation.Status("Recorded", true, Actor()) + "\n" + CommandPresentation.Metric("Note", note));
        }

        [Command("incident escalate", "Escalates an incident")]
        [Permission(MyPromoteLevel.Admin)]
        public void IncidentEscalate(string id, string note = "Manually escalated in game")
        {
            var incident = EvtaNiaPlugin.Instance.DataStore.UpdateIncident(id, Actor(), note, false, true);
            Context.Respond(incident == null ? CommandPresentation.Status("Incident", false, "No matching incident ID") : CommandPresentation.Header("INCIDENT ESCALATED", incident.Id) + "\n" + CommandPresentation.Status("Escalation", true, Actor()) + "\n" + CommandPresentation.Metric("Note", note));
        }

        [Command("marker", "Records an operational correlation marker")]
        [Permission(MyPromoteLevel.Admin)]
        public void Marker(string type, string detail = "Manual operational marker")
        {
            // The type is checked case-insensitively, and a null type counts as empty, so it is
            // rejected. The original casing is what gets stored: "SAVE" passes and is recorded as
            // "SAVE".
            if (!new[] { "save", "cleanup", "update", "config" }.Contains((type ?? string.Empty).ToLowerInvariant())) { Context.Respond(CommandPresentation.Status("Marker", false, "Type must be save, cleanup, update, or config")); return; }
            var marker = EvtaNiaPlugin.Instance.DataStore.RecordOperationalMarker(type, detail, Actor());
            Context.Respond(CommandPresentation.Header("OPERATIONAL MARKER", marker.Type) + "\n" + CommandPresentation.Status("Recorded", true, marker.TimestampUtc.ToString("u")) + "\n" + CommandPresentation.Metric("Detail", marker.Detail));
        }

        [Command("markers", "Lists recent operational markers")]
        [Permission(MyPromoteLevel.Admin)]
        public void Markers(int count = 10)
        {
            // The count is clamped to 1..30: 50 becomes 30, and 0 or -3 become 1. Each marker is
            // rendered as a timestamp-and-type line followed by an indented detail line.
            var markers = EvtaNiaPlugin.Instance.DataStore.GetOperationalMarkers(Math.Max(1, Math.Min(30, count)));
            Context.Respond(markers.Count == 0 ? CommandPresentation.Status("Markers", false, "No operational markers in this session") : CommandPresentation.Header("OPERATIONAL TIMELINE", markers.Count + " recent markers") + "\n" + string.Join("\n", markers.Select(item => "◆ " + item.TimestampUtc.ToString("u") + " • " + item.Type + "\n  " + item.Detail)));
        }

        /// <summary>
        /// The query is resolved against the latest snapshot, so only grids in the newest sample
        /// can match; that snapshot may be null when nothing has been sampled.
        /// </summary>
        private static EvtaNia.Models.GridMetric FindGrid(string query) => GridQueryResolver.Resolve(EvtaNiaPlugin.Instance.DataStore.GetLatest(), query);
        private static string Queued(string name, int depth) => CommandPresentation.Header("DISCORD QUEUE") + "\n" + CommandPresentation.Status(name, true, "Queued") + "\n" + CommandPresentation.Metric("Queue depth", depth);
        /// <summary>
        /// Commands issued without a player, such as from the server console, are attributed to
        /// "SERVER" in incident and marker records.
        /// </summary>
        private string Actor() => Context.Player != null ? Context.Player.DisplayName : "SERVER";

        /// <summary>
        /// This is the percentage change relative to the magnitude of the baseline. For a baseline
        /// of 0.8 and a result of 1.0, (1.0 - 0.8) / 0.8 * 100 = 25. Taking the absolute value
        /// keeps the sign for negative baselines: -2 to -1 gives +50. A baseline within 0.00001 of
        /// zero returns 0 instead of dividing by zero.
        /// </summary>
        private static double DeltaValue(double before, double after) => Math.Abs(before) < .00001 ? 0 : (after - before) / Math.Abs(before) * 100;
    }
}

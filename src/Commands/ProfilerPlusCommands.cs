/*
 * Registers the moderator and admin chat commands that read profiler data and turn it into
 * formatted text replies. Each handler reaches the plugin singleton's data store, sampler or
 * config, clamps any numeric argument, and answers with a short plain message when the data is
 * null or empty. Otherwise it builds one reply from CommandPresentation header, gauge, metric and
 * footer pieces and sends it with a single Respond call. Grid commands first parse the argument
 * with GridQueryResolver.Parse and then look the grid up in the latest stored snapshot through
 * FindGrid. The handlers keep no state of their own between calls, and overhead, export and data
 * require Admin rather than Moderator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Torch.Commands;
using Torch.Commands.Permissions;
using VRage.Game.ModAPI;
using EvtaNia.Models;
using EvtaNia.Services;

namespace EvtaNia.Commands
{
    /// <summary>
    /// The category is the first word of every command in this module, so the help text lists each
    /// one as "!profilerplus &lt;name&gt;".
    /// </summary>
    [Category("profilerplus")]
    public sealed class ProfilerPlusCommands : CommandModule
    {
        /// <summary>
        /// The command list below is hard-coded text, not built from the Command attributes, so it
        /// has to be edited by hand whenever a command is added, renamed or removed.
        /// </summary>
        [Command("help", "Shows DORTATIA Profiler+ commands")]
        [Permission(MyPromoteLevel.Moderator)]
        public void Help()
        {
            // All sections are joined with "\n" into one string, so the whole help block goes out
            // in a single chat response.
            Context.Respond(
                CommandPresentation.Header("COMMAND CENTER", "Moderator and administrator diagnostics") + "\n" +
                CommandPresentation.Commands(
                    "!profilerplus status — live server gauges",
                    "!profilerplus snapshot — fresh sample",
                    "!profilerplus report <minutes> — rolling gauges",
                    "!profilerplus topgrids <count> — ranked pressure",
                    "!profilerplus grid <name-or-id> [detailed]",
                    "!profilerplus why <name-or-id>",
                    "!profilerplus compare",
                    "!profilerplus baseline",
                    "!profilerplus entities",
                    "!profilerplus players <count>",
                    "!profilerplus player <name-or-id>",
                    "!profilerplus worldhealth",
                    "!profilerplus timeline <minutes>",
                    "!profilerplus snapshot save <name>",
                    "!profilerplus snapshot list",
                    "!profilerplus compare snapshots <first> <second>",
                    "!profilerplus incidents <count>",
                    "!profilerplus overhead",
                    "!profilerplus export <minutes>",
                    "!profilerplus data",
                    "!profilerplusadmin help — service and Discord controls") + "\n" +
                CommandPresentation.Footer("Measure → Correlate → Diagnose → Explain → Recommend → Alert"));
        }

        /// <summary>
        /// Status only reads the most recent stored sample and never captures a new one. Use
        /// snapshot for a fresh reading.
        /// </summary>
        [Command("status", "Shows current server health")]
        [Permission(MyPromoteLevel.Moderator)]
        public void Status()
        {
            RespondSnapshot(EvtaNiaPlugin.Instance.DataStore.GetLatest());
        }

        /// <summary>
        /// Shares RespondSnapshot with status, so a null capture gets the same "no sample" reply
        /// and a successful one gets the same layout.
        /// </summary>
        [Command("snapshot", "Captures a new server health sample")]
        [Permission(MyPromoteLevel.Moderator)]
        public void Snapshot()
        {
            // CaptureNow samples on demand at the moment the command runs, instead of reading what
            // the data store already holds.
            RespondSnapshot(EvtaNiaPlugin.Instance.Sampler.CaptureNow());
        }

        [Command("report", "Shows a rolling server health report")]
        [Permission(MyPromoteLevel.Moderator)]
        public void Report(int minutes = 15)
        {
            // Clamps the window to the range 1 through Config.HistoryMinutes. With HistoryMinutes
            // = 60, a request for 240 becomes 60 and a request for 0 or -5 becomes 1. Max is
            // applied last, so a HistoryMinutes of 0 still gives 1.
            minutes = Math.Max(1,
                Math.Min(EvtaNiaPlugin.Instance.Config.HistoryMinutes, minutes));
            // The code treats a null report as "no samples in the window" and replies with a plain
            // message instead of building gauges.
            ProfilerReport report = ProfilerReport.Create(
                EvtaNiaPlugin.Instance.DataStore.GetHistory(minutes));
            if (report == null)
            {
                Context.Respond("No profiler samples are available yet.");
                return;
            }

            // The header shows the clamped minutes, so it reports the window actually queried
            // rather than the one requested. The CPU averages are rounded to int for Gauge.
            // Math.Round rounds to even, so 47.5 shows as 48 and 46.5 as 46.
            Context.Respond(
                CommandPresentation.Header(minutes.ToString() + " MINUTE REPORT",
                    report.Samples.ToString() + " retained samples") + "\n" +
                CommandPresentation.RatioGauge("Average SimSpeed",
                    report.AverageSimulationSpeed) + "\n" +
                CommandPresentation.RatioGauge("Minimum SimSpeed",
                    report.MinimumSimulationSpeed) + "\n" +
                CommandPresentation.Gauge("Average CPU",
                    (int)Math.Round(report.AverageCpuPercent)) + "\n" +
                CommandPresentation.Gauge("Peak CPU",
                    (int)Math.Round(report.MaximumCpuPercent)) + "\n" +
                CommandPresentation.Gauge("Lowest Health",
                    report.MinimumHealthScore) + "\n" +
                CommandPresentation.Metric("Peak Memory",
                    report.MaximumWorkingSetMb.ToString("0") + " MB"));
        }

        [Command("topgrids", "Lists the highest-pressure grids")]
        [Permission(MyPromoteLevel.Moderator)]
        public void TopGrids(int count = 10)
        {
            // Reads the latest stored snapshot. Both a missing snapshot and an empty TopGrids list
            // lead to the same reply.
            ProfilerSnapshot snapshot = EvtaNiaPlugin.Instance.DataStore.GetLatest();
            if (snapshot == null || snapshot.TopGrids.Count == 0)
            {
                Context.Respond("No grid metrics are available yet.");
                return;
            }

            // Caps the rows at 20 and floors them at 1. The header then shows the smaller of the
            // cap and the grids available, so asking for 20 when only 7 grids exist prints
            // "Showing 7".
            count = Math.Max(1, Math.Min(20, count));
            StringBuilder sb = new StringBuilder(
                CommandPresentation.Header("TOP GRID PRESSURE",
                    "Showing " + Math.Min(count, snapshot.TopGrids.Count).ToString() + " ranked grids"))
                .Append('\n');
            int rank = 1;
            // Rows are taken in the order TopGrids already holds, and rank numbers come only from
            // each row's position in that order.
            foreach (GridMetric item in snapshot.TopGrids.Take(count))
            {
                // Post-increment gives the first row rank 1, then 2, and so on.
                sb.Append(CommandPresentation.Ranked(rank++, item.Name, item.Pressure.Value, item.Pressure.Level)).Append('\n');
                // A PCU of zero or less is printed as "N/A" instead of a number.
                sb.Append(CommandPresentation.Metric("Blocks / PCU / ID",
                    item.Blocks.ToString() + " / " +
                    (item.Pcu > 0 ? item.Pcu.ToString() : "N/A") + " / " +
                    item.EntityId.ToString())).Append('\n');
            }
            sb.Append(CommandPresentation.Footer("Inspect by rank, full name, quoted name, or entity ID: !profilerplus grid 1"));
            // TrimEnd removes any trailing whitespace or newline left after the footer.
            Context.Respond(sb.ToString().TrimEnd());
        }

        [Command("incidents", "Lists recent profiler incidents")]
        [Permission(MyPromoteLevel.Moderator)]
        public void Incidents(int count = 5)
        {
            // The count is clamped to 1 through 20 before it reaches the data store, so the store
            // never gets zero, a negative number or a large request from chat.
            List<ProfilerIncident> incidents = EvtaNiaPlugin.Instance.DataStore.GetIncidents(
                Math.Max(1, Math.Min(20, count)));
            if (incidents.Count == 0)
            {
                Context.Respond("No profiler incidents have been recorded during this plugin session.");
                return;
            }

            StringBuilder sb = new StringBuilder(
                CommandPresentation.Header("INCIDENT ARCHIVE", "Recent confirmed performance transitions")).Append('\n');
            foreach (ProfilerIncident item in incidents)
            {
                // The "u" format writes the timestamp in universal sortable form ending in "Z", so
                // entries line up and sort as plain text.
                sb.Append("◆ ").Append(item.TimestampUtc.ToString("u")).Append(" • ").Append(item.Severity).Append('\n');
                sb.Append(CommandPresentation.RatioGauge("SimSpeed", item.SimulationSpeed)).Append('\n');
                sb.Append("  ").Append(item.Reason).Append('\n');
            }
            Context.Respond(sb.ToString().TrimEnd());
        }

        /// <summary>
        /// The optional detail argument defaults to "quick", which leaves the detailed section off
        /// unless the parser or the second argument asks for it.
        /// </summary>
        [Command("grid", "Analyzes a grid by exact ID or partial name")]
        [Permission(MyPromoteLevel.Moderator)]
        public void Grid(string query, string detail = "quick")
        {
            // Parse receives the full raw argument text as well as the bound query. Its Value is
            // what gets looked up and echoed back on failure, and its Detailed flag can switch on
            // the detailed section below.
            GridQuery parsed = GridQueryResolver.Parse(Context.RawArgs, query, true);
            // FindGrid looks only at the latest stored snapshot, so a grid that exists in the
            // world but was not in that sample is reported as unmatched.
            GridMetric metric = FindGrid(parsed.Value);
            if (metric == null)
            {
                Context.Respond("No sampled grid matched '" + parsed.Value +
                    "'. Use a topgrids rank, full grid name, quoted grid name, or entity ID. Example: !profilerplus grid 1");
                return;
            }

            StringBuilder sb = new StringBuilder(
                CommandPresentation.Header("GRID ANALYSIS", metric.Name + " • ID " + metric.EntityId.ToString())).Append('\n');
            // The overall pressure gauge carries the metric's own level label. The breakdown
            // gauges that follow are all labelled "Estimated".
            sb.Append(CommandPresentation.Gauge("Grid Pressure", metric.Pressure.Value, metric.Pressure.Level)).Append('\n');
            sb.Append(CommandPresentation.Gauge("Physics", metric.PressureBreakdown.Physics, "Estimated")).Append('\n');
            sb.Append(CommandPresentation.Gauge("Block Updates", metric.PressureBreakdown.BlockUpdates, "Estimated")).Append('\n');
            sb.Append(CommandPresentation.Gauge("Scripts", metric.PressureBreakdown.Scripts, "Estimated")).Append('\n');
            sb.Append(CommandPresentation.Gauge("Mechanical", metric.PressureBreakdown.Mechanical, "Estimated")).Append('\n');
            sb.Append(CommandPresentation.Gauge("Production", metric.PressureBreakdown.Production, "Estimated")).Append('\n');
            sb.Append(CommandPresentation.Gauge("Mining", metric.PressureBreakdown.Mining, "Estimated")).Append('\n');
            // As in topgrids, a PCU of zero or less is printed as "N/A".
            sb.Append(CommandPresentation.Metric("Blocks / PCU", metric.Blocks.ToString() + " / " + (metric.Pcu > 0 ? metric.Pcu.ToString() : "N/A"))).Append('\n');
            sb.Append(CommandPresentation.Metric("Motion", metric.LinearSpeed.ToString("0.0") + " m/s • " + metric.AngularSpeed.ToString("0.00") + " rad/s")).Append('\n');
            sb.Append(CommandPresentation.Metric("Mechanical / Scripts / Automation",
                metric.MechanicalBlocks.ToString() + " / " + metric.ScriptBlocks.ToString() + " / " + metric.AutomationBlocks.ToString())).Append('\n');
            // This line ends without a newline. Each following section starts with its own "\n",
            // and the footer at the end is preceded by one.
            sb.Append(CommandPresentation.Metric("Drills / Welders / Grinders / Production",
                metric.ActiveDrills.ToString() + " / " + metric.ActiveWelders.ToString() + " / " + metric.ActiveGrinders.ToString() + " / " + metric.ActiveProductionBlocks.ToString()));
            // The detailed view turns on if the parser flagged it or if the second bound argument
            // equals "detailed" in any letter case. Any other value, including the default
            // "quick", leaves it off.
            if (parsed.Detailed || string.Equals(detail, "detailed", StringComparison.OrdinalIgnoreCase))
            {
                // A mass of zero or less is shown as "N/A". Position is appended as whatever text
                // its type produces.
                sb.Append("\nMass: ").Append(metric.MassKg > 0.0 ? metric.MassKg.ToString("0") + " kg" : "N/A")
                    .Append(" | Position: ").Append(metric.Position).Append("\nScore explanation:");
                // Components are listed from the most points to the fewest, so the largest
                // contributor comes first. OrderByDescending is stable, so tied components keep
                // their stored order.
                foreach (ScoreComponent item in metric.Pressure.Components.OrderByDescending(x => x.Points))
                {
                    sb.Append("\n+").Append(item.Points).Append(' ').Append(item.Name).Append(" — ").Append(item.Evidence);
                }
                sb.Append("\nRecommendation: investigate the highest scoring active systems first and compare SimSpeed before/after controlled changes.");
            }
            sb.Append('\n').Append(CommandPresentation.Footer("Estimated diagnostic indicators do not automatically prove causation."));
            Context.Respond(sb.ToString());
        }

        [Command("why", "Explains a grid pressure score")]
        [Permission(MyPromoteLevel.Moderator)]
        public void Why(string query)
        {
            // Unlike grid, this passes false to Parse, and the command has no detail argument. The
            // component list is always shown in full here.
            GridQuery parsed = GridQueryResolver.Parse(Context.RawArgs, query, false);
            GridMetric metric = FindGrid(parsed.Value);
            if (metric == null)
            {
                Context.Respond("No sampled grid matched '" + parsed.Value +
                    "'. Use a topgrids rank, full grid name, quoted grid name, or entity ID.");
                return;
            }

            StringBuilder sb = new StringBuilder(
                CommandPresentation.Header("WHY THIS SCORE?", metric.Name)).Append('\n');
            sb.Append(CommandPresentation.Gauge("Grid Pressure", metric.Pressure.Value, metric.Pressure.Level)).Append('\n');
            // Uses the same descending-points order as the detailed grid view, so both commands
            // explain a score in the same sequence.
            foreach (ScoreComponent component in metric.Pressure.Components.OrderByDescending(x => x.Points))
            {
                sb.Append('+').Append(component.Points).Append(' ').Append(component.Name)
                    .Append(" — ").Append(component.Evidence).Append('\n');
            }
            // The total printed here is Pressure.Value over 100, together with its level. It is
            // not recomputed from the component lines above.
            sb.Append(CommandPresentation.Footer(
                "Total " + metric.Pressure.Value.ToString() + "/100 • " +
                metric.Pressure.Level + " • Estimated"));
            Context.Respond(sb.ToString());
        }

        [Command("compare", "Compares the two latest profiler samples")]
        [Permission(MyPromoteLevel.Moderator)]
        public void Compare()
        {
            // A null comparison is treated as "fewer than two samples stored", which is what the
            // reply tells the user.
            SnapshotComparison comparison =
                EvtaNiaPlugin.Instance.DataStore.CompareLatest();
            if (comparison == null)
            {
                Context.Respond("At least two profiler samples are required.");
                return;
            }

            // Both timestamps are shown as HH:mm:ss only, so comparing samples from different days
            // would not show the date. Each change is a percentage passed to DeltaGauge.
            Context.Respond(
                CommandPresentation.Header("LATEST COMPARISON",
                    comparison.EarlierUtc.ToString("HH:mm:ss") + " → " +
                    comparison.LaterUtc.ToString("HH:mm:ss")) + "\n" +
                CommandPresentation.DeltaGauge("SimSpeed",
                    comparison.SimulationSpeedChangePercent) + "\n" +
                CommandPresentation.DeltaGauge("Entities",
                    comparison.EntityChangePercent) + "\n" +
                CommandPresentation.DeltaGauge("Floating Objects",
                    comparison.FloatingObjectChangePercent) + "\n" +
                CommandPresentation.DeltaGauge("Grids",
                    comparison.GridChangePercent) + "\n" +
                CommandPresentation.DeltaGauge("Blocks",
                    comparison.BlockChangePercent) + "\n" +
                CommandPresentation.DeltaGauge("CPU",
                    comparison.CpuChangePercent) + "\n" +
                CommandPresentation.DeltaGauge("Memory",
                    comparison.MemoryChangePercent));
        }

        [Command("baseline", "Shows the current learned performance baseline")]
        [Permission(MyPromoteLevel.Moderator)]
        public void Baseline()
        {
            // The window comes from Config.BaselineHours, so it is measured in hours, not minutes.
            // The code does not check for null here and relies on Samples == 0 to detect an empty
            // baseline.
            HistoricalBaseline baseline = EvtaNiaPlugin.Instance.DataStore.GetBaseline(
                EvtaNiaPlugin.Instance.Config.BaselineHours);
            // The reply described as "across restarts" is decided only by the sample count. The
            // averages are formatted with "0", which rounds them to whole numbers.
            Context.Respond(baseline.Samples == 0
                ? "No baseline samples are available yet."
                : CommandPresentation.Header("PERSISTENT BASELINE",
                    baseline.Samples.ToString() + " samples across restarts") + "\n" +
                    CommandPresentation.RatioGauge("Average SimSpeed",
                        baseline.AverageSimulationSpeed) + "\n" +
                    CommandPresentation.Gauge("Average CPU",
                        (int)Math.Round(baseline.AverageCpuPercent)) + "\n" +
                    CommandPresentation.Metric("Average RAM",
                        baseline.AverageWorkingSetMb.ToString("0") + " MB") + "\n" +
                    CommandPresentation.Metric("Entities / Floating / Grids / Blocks",
                        baseline.AverageEntities.ToString("0") + " / " +
                        baseline.AverageFloatingObjects.ToString("0") + " / " +
                        baseline.AverageGrids.ToString("0") + " / " +
                        baseline.AverageBlocks.ToString("0")));
        }

        [Command("entities", "Shows entity and floating-object pressure")]
        [Permission(MyPromoteLevel.Moderator)]
        public void Entities()
        {
            // Entity figures all come from the latest stored sample. Nothing new is captured.
            ProfilerSnapshot snapshot = EvtaNiaPlugin.Instance.DataStore.GetLatest();
            if (snapshot == null)
            {
                Context.Respond("No profiler sample is available.");
                return;
            }

            Context.Respond(
                CommandPresentation.Header("ENTITY DIAGNOSTICS", "Measured world population") + "\n" +
                CommandPresentation.Gauge("Entity Pressure",
                    snapshot.EntityPressureScore, "Estimated") + "\n" +
                CommandPresentation.Metric("Total / Floating",
                    snapshot.EntityCount.ToString() + " / " +
                    snapshot.FloatingObjectCount.ToString()) + "\n" +
                CommandPresentation.Metric("Characters / Voxels",
                    snapshot.CharacterCount.ToString() + " / " +
                    snapshot.VoxelEntityCount.ToString()) + "\n" +
                CommandPresentation.Footer("Entity presence alone does not prove performance impact."));
        }

        [Command("players", "Lists player-associated sampled workload")]
        [Permission(MyPromoteLevel.Moderator)]
        public void Players(int count = 10)
        {
            ProfilerSnapshot snapshot = EvtaNiaPlugin.Instance.DataStore.GetLatest();
            // A missing snapshot and an empty player list both lead to the same reply.
            if (snapshot == null || snapshot.Players.Count == 0)
            {
                Context.Respond("No player-associated grid data is available.");
                return;
            }

            StringBuilder sb = new StringBuilder(
                CommandPresentation.Header("PLAYER PRESSURE", "Associated workload ranking")).Append('\n');
            int rank = 1;
            // The count is clamped to 1 through 20 inline. Asking for more players than were
            // sampled simply returns fewer rows.
            foreach (PlayerPressureMetric item in snapshot.Players.Take(Math.Max(1, Math.Min(20, count))))
            {
                // The confidence value is passed as the row label with a "%" suffix, while
                // AssociatedPressure is the ranked value.
                sb.Append(CommandPresentation.Ranked(rank++, item.Name, item.AssociatedPressure,
                    item.Confidence.ToString() + "% confidence")).Append('\n');
                sb.Append(CommandPresentation.Metric("Grids / Blocks / Identity",
                    item.ActiveGrids.ToString() + " / " + item.OwnedBlocks.ToString() +
                    " / " + item.IdentityId.ToString())).Append('\n');
            }
            sb.Append(CommandPresentation.Footer("Ownership association is evidence, not proof of causation."));
            Context.Respond(sb.ToString());
        }

        [Command("player", "Shows player-associated sampled workload")]
        [Permission(MyPromoteLevel.Moderator)]
        public void Player(string query)
        {
            ProfilerSnapshot snapshot = EvtaNiaPlugin.Instance.DataStore.GetLatest();
            // Returns the first player in stored order whose identity ID or Steam ID text equals
            // the query exactly, or whose name contains it in any letter case. With "Alpha7"
            // stored before "Alpha", the query "Alpha" returns "Alpha7". A null snapshot yields
            // null, and a null or empty query is contained in every name, so it matches the first
            // player.
            PlayerPressureMetric player = snapshot?.Players.FirstOrDefault(item =>
                item.IdentityId.ToString() == query || item.SteamId.ToString() == query ||
                item.Name.IndexOf(query ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0);
            if (player == null)
            {
                Context.Respond("No sampled player matched '" + query + "'.");
                return;
            }
            // The footer shows the player's own Finding text instead of a fixed disclaimer.
            Context.Respond(
                CommandPresentation.Header("PLAYER ANALYSIS", player.Name + " • " + player.FactionTag) + "\n" +
                CommandPresentation.Gauge("Pressure", player.AssociatedPressure, "Associated") + "\n" +
                CommandPresentation.Gauge("Confidence", player.Confidence) + "\n" +
                CommandPresentation.Metric("Identity / Steam",
                    player.IdentityId.ToString() + " / " + player.SteamId.ToString()) + "\n" +
                CommandPresentation.Metric("Grids / Blocks / PCU",
                    player.ActiveGrids.ToString() + " / " + player.OwnedBlocks.ToString() +
                    " / " + player.OwnedPcu.ToString()) + "\n" +
                CommandPresentation.Metric("Scripts / Mechanical / Tools",
                    player.ActiveScripts.ToString() + " / " + player.MechanicalSystems.ToString() +
                    " / " + player.ActiveTools.ToString()) + "\n" +
                CommandPresentation.Footer(player.Finding));
        }

        [Command("worldhealth", "Shows non-destructive world-health findings")]
        [Permission(MyPromoteLevel.Moderator)]
        public void WorldHealth()
        {
            // The null-conditional chain makes a missing snapshot and a missing WorldHealth both
            // end in the same reply.
            WorldHealthSnapshot health = EvtaNiaPlugin.Instance.DataStore.GetLatest()?.WorldHealth;
            if (health == null)
            {
                Context.Respond("No world-health sample is available.");
                return;
            }
            StringBuilder sb = new StringBuilder(
                CommandPresentation.Header("WORLD HEALTH", health.Status)).Append('\n');
            sb.Append(CommandPresentation.Gauge("Health", health.Score, health.Status)).Append('\n');
            // Only the first ten findings are printed. The empty check below uses the full list,
            // so its message appears only when there are no findings at all.
            foreach (WorldHealthFinding finding in health.Findings.Take(10))
            {
                sb.Append("◆ ").Append(finding.Severity).Append(" — ")
                    .Append(finding.Evidence).Append("\n  ↳ ")
                    .Append(finding.Recommendation).Append('\n');
            }
            if (health.Findings.Count == 0)
            {
                sb.Append("No supported indicators were detected in the current sample.\n");
            }
            sb.Append(CommandPresentation.Footer("Read-only diagnostics: no automatic repair or deletion."));
            Context.Respond(sb.ToString());
        }

        [Command("timeline", "Shows recent measured and estimated changes")]
        [Permission(MyPromoteLevel.Moderator)]
        public void Timeline(int minutes = 15)
        {
            // The window is floored at 1 but has no upper cap here, unlike report. The header
            // below prints the minutes exactly as requested.
            List<PerformanceTimelineEvent> events =
                EvtaNiaPlugin.Instance.DataStore.GetTimeline(Math.Max(1, minutes), 30);
            if (events.Count == 0)
            {
                Context.Respond("No meaningful timeline changes were recorded in that window.");
                return;
            }
            StringBuilder sb = new StringBuilder(
                CommandPresentation.Header("PERFORMANCE TIMELINE",
                    minutes.ToString() + " minute window")).Append('\n');
            foreach (PerformanceTimelineEvent item in events)
            {
                sb.Append("◆ ").Append(item.TimestampUtc.ToString("HH:mm:ss")).Append(" • ")
                    .Append(item.DataQuality).Append("\n  ").Append(item.Message).Append('\n');
            }
            Context.Respond(sb.ToString().TrimEnd());
        }

        /// <summary>
        /// Torch matches the two-word name "snapshot save" as its own command, separate from the
        /// plain snapshot capture. When no name is given, "Manual" is used.
        /// </summary>
        [Command("snapshot save", "Saves a named diagnostic snapshot")]
        [Permission(MyPromoteLevel.Moderator)]
        public void SaveSnapshot(string name = "Manual")
        {
            NamedDiagnosticSnapshot snapshot =
                EvtaNiaPlugin.Instance.DataStore.CreateNamedSnapshot(name);
            // A null result means no sample was available to save, and the reply reports a failed
            // status. On success it shows the saved name and the Id the store assigned.
            Context.Respond(snapshot == null
                ? CommandPresentation.Status("Snapshot", false, "No sample is available to save.")
                : CommandPresentation.Header("SNAPSHOT SAVED", snapshot.Name) + "\n" +
                    CommandPresentation.Status("Capture", true, snapshot.Id));
        }

        [Command("snapshot list", "Lists named diagnostic snapshots")]
        [Permission(MyPromoteLevel.Moderator)]
        public void ListSnapshots()
        {
            // The request is limited to 20 snapshots. Each one is printed as a name line, followed
            // by an indented line with its Id and its "u" timestamp.
            List<NamedDiagnosticSnapshot> snapshots = EvtaNiaPlugin.Instance.DataStore.GetNamedSnapshots(20);
            Context.Respond(snapshots.Count == 0 ? CommandPresentation.Status("Snapshots", false,
                "No named snapshots exist in this session.") : CommandPresentation.Header("NAMED SNAPSHOTS",
                snapshots.Count.ToString() + " recent captures") + "\n" +
                string.Join("\n", snapshots.Select(item => "◆ " + item.Name + "\n  " +
                    item.Id + " • " + item.TimestampUtc.ToString("u"))));
        }

        [Command("compare snapshots", "Compares two named diagnostic snapshots")]
        [Permission(MyPromoteLevel.Moderator)]
        public void CompareSnapshots(string first, string second)
        {
            // The two names are passed in the order given, and the header prints them as first →
            // second. The code treats a null comparison as either snapshot missing from the
            // current session.
            SnapshotComparison comparison =
                EvtaNiaPlugin.Instance.DataStore.CompareNamed(first, second);
            Context.Respond(comparison == null
                ? CommandPresentation.Status("Comparison", false, "Both named snapshots must exist in the current session.")
                : CommandPresentation.Header("SNAPSHOT COMPARISON", first + " → " + second) + "\n" +
                    CommandPresentation.DeltaGauge("SimSpeed", comparison.SimulationSpeedChangePercent) + "\n" +
                    CommandPresentation.DeltaGauge("Entities", comparison.EntityChangePercent) + "\n" +
                    CommandPresentation.DeltaGauge("Floating", comparison.FloatingObjectChangePercent) + "\n" +
                    CommandPresentation.DeltaGauge("Grids", comparison.GridChangePercent) + "\n" +
                    CommandPresentation.DeltaGauge("Blocks", comparison.BlockChangePercent) + "\n" +
                    CommandPresentation.DeltaGauge("CPU", comparison.CpuChangePercent) + "\n" +
                    CommandPresentation.DeltaGauge("Memory", comparison.MemoryChangePercent));
        }

        [Command("overhead", "Shows profiler collection overhead")]
        [Permission(MyPromoteLevel.Admin)]
        public void Overhead()
        {
            // Overhead figures come from the latest stored sample, so they describe the most
            // recent collection pass, not this command.
            ProfilerSnapshot snapshot = EvtaNiaPlugin.Instance.DataStore.GetLatest();
            if (snapshot == null)
            {
                Context.Respond("No profiler sample is available.");
                return;
            }
            ProfilerOverheadMetric item = snapshot.ProfilerOverhead;
            // Timings are shown in milliseconds with one decimal place. The skipped-sample and
            // queue-depth counts are printed as whole numbers.
            Context.Respond(
                CommandPresentation.Header("SELF MONITORING", "Profiler collection overhead") + "\n" +
                CommandPresentation.Metric("Process / Game", item.ProcessCollectionMs.ToString("0.0") + " / " + item.GameCollectionMs.ToString("0.0") + " ms") + "\n" +
                CommandPresentation.Metric("Analysis / Persistence", item.AnalysisMs.ToString("0.0") + " / " + item.PersistenceMs.ToString("0.0") + " ms") + "\n" +
                CommandPresentation.Metric("Skipped / Discord Queue", item.SkippedSamples.ToString() + " / " + item.DiscordQueueDepth.ToString()));
        }

        [Command("export", "Exports rolling profiler history to CSV")]
        [Permission(MyPromoteLevel.Admin)]
        public void Export(int minutes = 60)
        {
            // The window is floored at 1 minute. A null path means nothing was exported, and any
            // other value is echoed back as the file location.
            string path = EvtaNiaPlugin.Instance.DataStore.Export(Math.Max(1, minutes));
            Context.Respond(path == null
                ? "No profiler samples are available to export."
                : "Profiler history exported to: " + path);
        }

        [Command("data", "Shows the active profiler data directory")]
        [Permission(MyPromoteLevel.Admin)]
        public void Data()
        {
            // Prints the store's DataDirectory as given, without checking that it exists.
            Context.Respond("DORTATIA Profiler+ data: " +
                EvtaNiaPlugin.Instance.DataStore.DataDirectory);
        }

        /// <summary>
        /// Shared by status and snapshot, so both commands produce the same layout and the same
        /// null reply.
        /// </summary>
        private void RespondSnapshot(ProfilerSnapshot snapshot)
        {
            if (snapshot == null)
            {
                Context.Respond("No profiler sample is available. Confirm a world is loaded and sampling is enabled.");
                return;
            }

            // Process CPU is rounded to int before it goes to Gauge. The grid and entity pressure
            // gauges are labelled "Estimated".
            Context.Respond(
                CommandPresentation.Header("SERVER HEALTH", snapshot.Health + " • " + snapshot.TimestampUtc.ToString("u")) + "\n" +
                CommandPresentation.Gauge("Health", snapshot.HealthScore, snapshot.Health) + "\n" +
                CommandPresentation.RatioGauge("Simulation Speed", snapshot.SimulationSpeed) + "\n" +
                CommandPresentation.Gauge("Process CPU", (int)Math.Round(snapshot.ProcessCpuPercent)) + "\n" +
                CommandPresentation.Gauge("Grid Pressure", snapshot.GridPressureScore, "Estimated") + "\n" +
                CommandPresentation.Gauge("Entity Pressure", snapshot.EntityPressureScore, "Estimated") + "\n" +
                CommandPresentation.Metric("RAM / Threads", snapshot.WorkingSetMb.ToString("0") + " MB / " + snapshot.ProcessThreads.ToString()) + "\n" +
                CommandPresentation.Metric("Players / Entities", snapshot.OnlinePlayers.ToString() + " / " + snapshot.EntityCount.ToString()) + "\n" +
                CommandPresentation.Metric("Grids / Blocks / Floating",
                    snapshot.GridCount.ToString() + " / " +
                    snapshot.BlockCount.ToString() + " / " +
                    snapshot.FloatingObjectCount.ToString()) + "\n" +
                CommandPresentation.Metric("Static / Mobile",
                    snapshot.StaticGridCount.ToString() + " / " +
                    snapshot.MobileGridCount.ToString()));
        }

        /// <summary>
        /// Every grid and why lookup goes through here and runs against the latest stored snapshot.
        /// Matching the query to a grid is left to GridQueryResolver.Resolve.
        /// </summary>
        private GridMetric FindGrid(string query)
        {
            return GridQueryResolver.Resolve(
                EvtaNiaPlugin.Instance.DataStore.GetLatest(), query);
        }
    }
}

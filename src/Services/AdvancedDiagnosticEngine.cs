/*
 * Derives per-grid pressure breakdowns and snapshot-wide scores from a sampled world snapshot, and
 * writes all results back into the current snapshot, reading the previous one only for comparison.
 * Analyze must fill each grid's breakdown first, because the category scores read it. Every score
 * lands in 0..100 through Normalize and Clamp, and the aggregates use WeightedTop, a top-five
 * weighted average. It then ranks owners by associated pressure, penalizes world-health findings,
 * and lists notable changes since the previous snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvtaNia.Configuration;
using EvtaNia.Models;

namespace EvtaNia.Services
{
    public static class AdvancedDiagnosticEngine
    {
        public static void Analyze(ProfilerSnapshot current, ProfilerSnapshot previous, ProfilerPlusConfig config)
        {
            // This must run before the category scores below, which read PressureBreakdown; grid
            // Pressure.Value itself is only read here, not computed.
            foreach (var grid in current.AllGrids)
                PopulateBreakdown(grid, config);
            current.TopGrids = current.AllGrids.Where(item => item.Blocks >= config.MinimumTopGridBlocks).OrderByDescending(item => item.Pressure.Value).Take(config.TopGridCount).ToList();
            current.GridPressureScore = WeightedTop(current.AllGrids.Select(item => item.Pressure.Value));
            current.PhysicsPressureScore = WeightedTop(current.AllGrids.Select(item => item.PressureBreakdown.Physics));
            current.ScriptPressureScore = WeightedTop(current.AllGrids.Select(item => item.PressureBreakdown.Scripts));
            current.MechanicalPressureScore = WeightedTop(current.AllGrids.Select(item => item.PressureBreakdown.Mechanical));
            current.ProductionPressureScore = WeightedTop(current.AllGrids.Select(item => item.PressureBreakdown.Production));
            current.MiningPressureScore = WeightedTop(current.AllGrids.Select(item => item.PressureBreakdown.Mining));
            current.AutomationPressureScore = WeightedTop(current.AllGrids.Select(item => item.PressureBreakdown.Automation));
            // Floating objects weigh 80 and entities 20, with Max(1, ...) guarding against a zero
            // divisor; for example, 250 of 500 critical floating objects gives 40 and 3000 of 6000
            // critical entities gives 10, for a score of 50, capped at 100.
            current.EntityPressureScore = Math.Min(100, (int)Math.Round(current.FloatingObjectCount / (double)Math.Max(1, config.FloatingObjectsCritical) * 80 + current.EntityCount / (double)Math.Max(1, config.EntitiesCritical) * 20));
            current.Players = BuildPlayers(current.AllGrids);
            current.WorldHealth = ScanWorld(current, config);
            current.Timeline = BuildTimeline(current, previous, config);
        }

        private static void PopulateBreakdown(GridMetric grid, ProfilerPlusConfig config)
        {
            // Each field is a count normalized against its configured high threshold and scaled to
            // 100. Physics mixes linear speed at 55 with angular speed at 45, so half the linear
            // high plus the full angular high gives 27.5+45=72.5, which rounds to even as 72.
            // BlockUpdates uses a quarter of GridBlocksHigh, subgrids count double on both sides
            // of Mechanical, and Automation shares the script threshold.
            grid.PressureBreakdown = new PressureBreakdown
            {
                Physics = Clamp(Normalize(grid.LinearSpeed, config.GridLinearSpeedHigh) * 55 + Normalize(grid.AngularSpeed, config.GridAngularSpeedHigh) * 45),
                BlockUpdates = Clamp(Normalize(grid.PoweredBlocks, Math.Max(1, config.GridBlocksHigh / 4)) * 100),
                Pcu = grid.Pcu <= 0 ? 0 : Clamp(Normalize(grid.Pcu, config.GridPcuHigh) * 100),
                Scripts = Clamp(Normalize(grid.ScriptBlocks, config.GridScriptsHigh) * 100),
                Mechanical = Clamp(Normalize(grid.MechanicalBlocks + grid.SubgridCount * 2, config.GridMechanicalBlocksHigh + config.GridSubgridsHigh * 2) * 100),
                Production = Clamp(Normalize(grid.ActiveProductionBlocks, config.GridProductionBlocksHigh) * 100),
                Mining = Clamp(Normalize(grid.ActiveDrills, config.GridActiveToolsHigh) * 100),
                Automation = Clamp(Normalize(grid.AutomationBlocks, config.GridScriptsHigh) * 100),
                Quality = DataQuality.Estimated
            };
        }

        private static List<PlayerPressureMetric> BuildPlayers(IEnumerable<GridMetric> grids)
        {
            // Grids with owner identity 0 are excluded, so ownerless grids never appear in the
            // player list.
            return grids.Where(item => item.OwnerIdentityId != 0).GroupBy(item => item.OwnerIdentityId).Select(group =>
            {
                var pressure = WeightedTop(group.Select(item => item.Pressure.Value));
                // SteamId, name and faction take the first non-empty value in the group, falling
                // back to 0, "Identity <id>" and "N/A". Confidence is 25, plus 20 with any active
                // tool, plus 15 with any mechanical block, plus the integer pressure/3, capped at
                // 90. For example, pressure 60 with tools but no mechanical blocks gives
                // 25+20+20=65.
                return new PlayerPressureMetric
                {
                    IdentityId = group.Key,
                    SteamId = group.Select(item => item.OwnerSteamId).FirstOrDefault(item => item != 0),
                    Name = group.Select(item => item.OwnerName).FirstOrDefault(item => !string.IsNullOrWhiteSpace(item)) ?? "Identity " + group.Key,
                    FactionTag = group.Select(item => item.FactionTag).FirstOrDefault(item => !string.IsNullOrWhiteSpace(item)) ?? "N/A",
                    ActiveGrids = group.Count(),
                    OwnedBlocks = group.Sum(item => (long)item.Blocks),
                    OwnedPcu = group.Sum(item => (long)Math.Max(0, item.Pcu)),
                    ActiveScripts = group.Sum(item => item.ScriptBlocks),
                    MechanicalSystems = group.Sum(item => item.MechanicalBlocks),
                    ActiveTools = group.Sum(item => item.ActiveTools),
                    AssociatedPressure = pressure,
                    Confidence = Math.Min(90, 25 + (group.Any(item => item.ActiveTools > 0) ? 20 : 0) + (group.Any(item => item.MechanicalBlocks > 0) ? 15 : 0) + pressure / 3),
                    Finding = "Activity associated with this player's sampled grids currently has " + pressure + "/100 estimated pressure. Ownership alone is not treated as causation."
                };
            }).OrderByDescending(item => item.AssociatedPressure).ToList();
        }

        private static WorldHealthSnapshot ScanWorld(ProfilerSnapshot snapshot, ProfilerPlusConfig config)
        {
            var result = new WorldHealthSnapshot();
            // Counts groups, not grids: three grids sharing one ID add 1, and ID 0 is flagged even
            // for a single grid.
            var duplicates = snapshot.AllGrids.GroupBy(item => item.EntityId).Where(group => group.Key == 0 || group.Count() > 1).ToList();
            if (duplicates.Count > 0)
                AddWorldFinding(result, "ENTITY_ID", "Critical", duplicates.Count + " invalid or duplicate sampled grid entity IDs.", "Stop destructive administration, verify a recent backup, and inspect the Torch/Keen logs.", 40);
            var invalidPositions = snapshot.AllGrids.Count(item => item.Position == "Invalid");
            if (invalidPositions > 0)
                AddWorldFinding(result, "POSITION", "Warning", invalidPositions + " grids reported invalid coordinates.", "Verify backups and inspect these entities before manual repair.", 20);
            var ownerless = snapshot.AllGrids.Count(item => item.OwnerIdentityId == 0);
            if (ownerless > config.OwnerlessGridWarningCount)
                AddWorldFinding(result, "OWNERLESS", "Informational", ownerless + " sampled grids have no major owner.", "Review whether these are NPC, economy, abandoned, or intentionally unowned grids.", 5);
            if (snapshot.ProfilerOverhead.GameCollectionMs >= config.SlowCollectorWarningMs * 2)
                AddWorldFinding(result, "PROFILER_BUDGET", "Warning", "World collection exceeded twice the configured profiler budget.", "Increase sampling/detail intervals or lower the detailed-grid budget.", 10);
            // Each finding lowers Score by its penalty (40, 20, 5 or 10), and the final score then
            // selects the first band it reaches, from Healthy at 90 down to Critical below 20.
            result.Status = result.Score >= 90 ? "Healthy" : result.Score >= 70 ? "Informational" : result.Score >= 45 ? "Warning" : result.Score >= 20 ? "Possible Corruption" : "Critical";
            return result;
        }

        private static List<PerformanceTimelineEvent> BuildTimeline(ProfilerSnapshot current, ProfilerSnapshot previous, ProfilerPlusConfig config)
        {
            var events = new List<PerformanceTimelineEvent>();
            // The first analyzed snapshot has no baseline, so it produces an empty timeline.
            if (previous == null) return events;
            // SimSpeed uses a fixed 0.03 threshold, while the counts use a relative one with a
            // floor; for example, 200 previous floating objects need a change of 40, and 50 need
            // the floor of 10.
            AddDelta(events, current.TimestampUtc, "SimSpeed", previous.SimulationSpeed, current.SimulationSpeed, 0.03, "Direct");
            AddDelta(events, current.TimestampUtc, "Floating objects", previous.FloatingObjectCount, current.FloatingObjectCount, Math.Max(10, previous.FloatingObjectCount * 0.2), "Direct");
            AddDelta(events, current.TimestampUtc, "Entities", previous.EntityCount, current.EntityCount, Math.Max(20, previous.EntityCount * 0.1), "Direct");
            foreach (var grid in current.AllGrids)
            {
                // This is a linear lookup per grid, matched by entity ID; grids that disappeared
                // since the previous sample produce no event.
                var before = previous.AllGrids.FirstOrDefault(item => item.EntityId == grid.EntityId);
                if (before == null) events.Add(Event(current.TimestampUtc, "Grid", "Grid appeared in sampling: " + grid.Name + " (" + grid.EntityId + ")", "Direct"));
                else if (Math.Abs(grid.Pressure.Value - before.Pressure.Value) >= config.TimelinePressureChange)
                    events.Add(Event(current.TimestampUtc, "Grid pressure", grid.Name + " changed from " + before.Pressure.Value + " to " + grid.Pressure.Value + "/100.", "Estimated"));
            }
            // The cap keeps insertion order, so the world-level deltas survive first and later
            // grids in AllGrids order are dropped.
            return events.Take(config.MaximumTimelineEventsPerSample).ToList();
        }

        private static void AddDelta(List<PerformanceTimelineEvent> events, DateTime timestamp, string category, double before, double after, double threshold, string quality)
        {
            // The threshold is inclusive, and values are shown with up to three decimals.
            if (Math.Abs(after - before) >= threshold) events.Add(Event(timestamp, category, category + " changed from " + before.ToString("0.###") + " to " + after.ToString("0.###") + ".", quality));
        }

        private static PerformanceTimelineEvent Event(DateTime timestamp, string category, string message, string quality) =>
            new PerformanceTimelineEvent { TimestampUtc = timestamp, Category = category, Message = message, DataQuality = quality };

        private static void AddWorldFinding(WorldHealthSnapshot result, string code, string severity, string evidence, string recommendation, int penalty)
        {
            result.Findings.Add(new WorldHealthFinding { Code = code, Severity = severity, Evidence = evidence, Recommendation = recommendation });
            // The score is floored at 0, so multiple severe findings cannot push it negative.
            result.Score = Math.Max(0, result.Score - penalty);
        }

        private static int WeightedTop(IEnumerable<int> values)
        {
            // Takes the top five values weighted 5,4,3,2,1 and divides by the sum of the weights
            // actually used; for example, [100,50] gives (500+200)/9, about 77.8, which rounds to
            // 78, and an empty input gives 0.
            var sorted = values.OrderByDescending(item => item).Take(5).ToList();
            if (sorted.Count == 0) return 0;
            return (int)Math.Round((double)sorted.Select((value, index) => value * (5 - index)).Sum() / sorted.Select((_, index) => 5 - index).Sum());
        }
        /// <summary>
        /// Rounding uses the default to-even mode before clamping to 0..100.
        /// </summary>
        private static int Clamp(double value) => Math.Max(0, Math.Min(100, (int)Math.Round(value)));
        /// <summary>
        /// A non-positive threshold disables the metric by returning 0; otherwise the ratio is
        /// clamped to 0..1.
        /// </summary>
        private static double Normalize(double value, double high) => high <= 0 ? 0 : Math.Max(0, Math.Min(1, value / high));
    }
}

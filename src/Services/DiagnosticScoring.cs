/*
 * Rates how heavily a grid loads the simulation. It builds a 0–100 pressure score, turns it into a
 * level, and separately computes a confidence value. Each score component divides a grid metric by
 * a configured high threshold, clamps the result to 0..1 and multiplies it by a weight. The
 * weights add up to 110, so the sum is capped at 100. Confidence reads the Pressure values already
 * held on the current and previous metrics, so those must be scored first.
 */
using System;
using System.Linq;
using EvtaNia.Configuration;
using EvtaNia.Models;

namespace EvtaNia.Services
{
    public static class DiagnosticScoring
    {
        public static PressureScore ScoreGrid(GridMetric grid, ProfilerPlusConfig config)
        {
            PressureScore result = new PressureScore();
            // Motion splits 26 points between linear and angular speed. For example, linear speed
            // at half its threshold with no rotation gives 0.5 × 14 = 7 points.
            Add(result, "Physics motion", Normalize(grid.LinearSpeed, config.GridLinearSpeedHigh) * 14d + Normalize(grid.AngularSpeed, config.GridAngularSpeedHigh) * 12d, grid.LinearSpeed + grid.AngularSpeed,
                "Linear " + grid.LinearSpeed.ToString("0.0") + " m/s; angular " + grid.AngularSpeed.ToString("0.00") + " rad/s");
            Add(result, "Mechanical systems", Normalize(grid.MechanicalBlocks, config.GridMechanicalBlocksHigh) * 18d, grid.MechanicalBlocks, MechanicalEvidence(grid));
            Add(result, "Subgrids", Normalize(grid.SubgridCount, config.GridSubgridsHigh) * 14d, grid.SubgridCount, grid.SubgridCount + " mechanically connected subgrids");
            Add(result, "Scripts and automation", Normalize(grid.ScriptBlocks + grid.AutomationBlocks, config.GridScriptsHigh) * 14d, grid.ScriptBlocks + grid.AutomationBlocks,
                grid.ScriptBlocks + " programmable blocks; " + grid.AutomationBlocks + " automation blocks");
            Add(result, "Active tools", Normalize(grid.ActiveTools, config.GridActiveToolsHigh) * 13d, grid.ActiveTools,
                grid.ActiveDrills + " drills; " + grid.ActiveWelders + " welders; " + grid.ActiveGrinders + " grinders");
            Add(result, "Production", Normalize(grid.ActiveProductionBlocks, config.GridProductionBlocksHigh) * 9d, grid.ActiveProductionBlocks,
                grid.ActiveProductionBlocks + " active production blocks");
            Add(result, "Grid complexity", Normalize(grid.Blocks, config.GridBlocksHigh) * 10d, grid.Blocks, grid.Blocks + " blocks");
            // A PCU of zero or less gives 0 points, and Add then leaves the component out
            // entirely.
            Add(result, "PCU signal", grid.Pcu <= 0 ? 0d : Normalize(grid.Pcu, config.GridPcuHigh) * 6d, grid.Pcu,
                grid.Pcu <= 0 ? "PCU unavailable" : grid.Pcu + " PCU");
            // The cap matters because all components at full strength reach 110.
            result.Value = Math.Min(100, result.Components.Sum(item => item.Points));
            result.Level = Level(result.Value, config);
            return result;
        }

        public static int Confidence(GridMetric current, GridMetric previous, double simulationDrop, int repeatedMatches)
        {
            // The base of 10 plus every bonus at its maximum adds up to exactly 100. For example,
            // a 0.25 drop, pressure 65, no previous metric, active tools and 2 repeated matches
            // give 10+15+10+15+10+10 = 70, which is HIGH.
            int score = 10;
            if (simulationDrop >= 0.05) score += 15;
            if (simulationDrop >= 0.20) score += 10;
            if (current.Pressure.Value >= 60) score += 15;
            // Without a previous metric, the 20-point bonus for a rise in pressure cannot apply.
            if (previous != null && current.Pressure.Value - previous.Pressure.Value >= 15) score += 20;
            if (current.ActiveTools > 0 || current.MechanicalBlocks > 0) score += 10;
            score += Math.Min(20, repeatedMatches * 5);
            return Math.Min(100, score);
        }

        public static string ConfidenceLevel(int value)
        {
            return value >= 85 ? "VERY HIGH" : value >= 70 ? "HIGH" : value >= 45 ? "MODERATE" : "LOW";
        }

        public static string Level(int score, ProfilerPlusConfig config)
        {
            // The tiers are tested from highest to lowest, so a score meeting several thresholds
            // gets the highest tier it meets.
            return score >= config.GridPressureCritical ? "CRITICAL" : score >= config.GridPressureHigh ? "HIGH" : score >= config.GridPressureModerate ? "MODERATE" : "LOW";
        }

        public static string Progress(int? value)
        {
            if (!value.HasValue) return "N/A";
            int clamped = Math.Max(0, Math.Min(100, value.Value));
            // The bar is always 10 cells wide, regardless of the width set on CommandPresentation.
            int filled = (int)Math.Round(clamped / 10d, MidpointRounding.AwayFromZero);
            return new string('█', filled) + new string('░', 10 - filled) + " " + clamped + "%";
        }

        private static void Add(PressureScore result, string name, double points, double rawValue, string evidence)
        {
            // Points are rounded away from zero, so 0.5 becomes 1. Negative totals are floored at
            // zero.
            int rounded = Math.Max(0, (int)Math.Round(points, MidpointRounding.AwayFromZero));
            // Components that round to zero are dropped, so Components lists only factors that
            // actually contributed.
            if (rounded <= 0) return;
            result.Components.Add(new ScoreComponent { Name = name, Points = rounded, RawValue = rawValue, Evidence = evidence, Estimated = true });
        }

        private static double Normalize(double value, double high)
        {
            // A threshold of zero or less disables the component instead of dividing by zero.
            return high <= 0d ? 0d : Math.Max(0d, Math.Min(1d, value / high));
        }

        internal static string MechanicalEvidence(GridMetric grid)
        {
            return grid.MechanicalBlocks + " mechanical blocks (rotors/hinges " + grid.RotorBlocks
                + ", pistons " + grid.PistonBlocks + ", suspensions " + grid.SuspensionBlocks + ", wheels " + grid.WheelBlocks
                + ", connectors " + grid.ConnectorBlocks + ", landing gear " + grid.LandingGearBlocks + ")";
        }
    }
}

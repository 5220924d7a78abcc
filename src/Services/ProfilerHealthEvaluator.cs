/*
 * Scores a profiler snapshot's health from simulation speed, CPU, memory, grid pressure and entity
 * pressure against configured limits, and writes the score and a label back onto the snapshot.
 * Evaluate changes the snapshot, while BuildReason only reads it. BuildReason's checks follow only
 * Evaluate's full-penalty branches, so a snapshot can lose points and still get no reason, for
 * example when CPU is in the near-warning band.
 */
using System.Collections.Generic;
using EvtaNia.Configuration;
using EvtaNia.Models;

namespace EvtaNia.Services
{
    public static class ProfilerHealthEvaluator
    {
        public static void Evaluate(ProfilerSnapshot snapshot, ProfilerPlusConfig config)
        {
            // Starts at 100 and subtracts one penalty per signal. The worst case removes
            // 55+25+20+15+10 = 125, so the total can fall below zero before the clamp further
            // down.
            var score = 100;

            // A SimulationSpeed of zero or below counts as no reading and costs nothing here or in
            // the label.
            if (snapshot.SimulationSpeed > 0 && snapshot.SimulationSpeed < config.CriticalSimulationThreshold)
            {
                score -= 55;
            }
            else if (snapshot.SimulationSpeed > 0 && snapshot.SimulationSpeed < config.SlowSimulationThreshold)
            {
                score -= 30;
            }

            if (snapshot.ProcessCpuPercent >= config.CpuWarningPercent)
            {
                score -= 25;
            }
            else if (snapshot.ProcessCpuPercent >= config.CpuWarningPercent * 0.85)
            {
                // The near-warning band starts at 85% of the limit. With an 80% CPU warning, for
                // example, usage from 68% up to just under 80% costs 10.
                score -= 10;
            }

            if (snapshot.WorkingSetMb >= config.MemoryWarningMb)
            {
                score -= 20;
            }
            else if (snapshot.WorkingSetMb >= config.MemoryWarningMb * 0.85)
            {
                score -= 8;
            }

            if (snapshot.GridPressureScore >= config.GridPressureCritical)
            {
                score -= 15;
            }
            else if (snapshot.GridPressureScore >= config.GridPressureHigh)
            {
                score -= 8;
            }

            // Entity pressure uses fixed cutoffs of 90 and 70 instead of config values.
            if (snapshot.EntityPressureScore >= 90)
            {
                score -= 10;
            }
            else if (snapshot.EntityPressureScore >= 70)
            {
                score -= 5;
            }

            snapshot.HealthScore = score < 0 ? 0 : score;
            snapshot.ServerHealthScore = snapshot.HealthScore;
            // A positive speed below any of the three simulation thresholds sets the label
            // directly and overrides the score. For example, a speed under
            // CriticalSimulationThreshold gives "Critical" even though the score is still 45.
            // Otherwise the score decides the label: 85 or more is Healthy, 65 Warning, 40 High
            // Load, and anything lower is Critical.
            snapshot.Health = snapshot.SimulationSpeed > 0 && snapshot.SimulationSpeed < config.CriticalSimulationThreshold
                ? "Critical"
                : snapshot.SimulationSpeed > 0 && snapshot.SimulationSpeed < config.HighLoadSimulationThreshold
                    ? "High Load"
                    : snapshot.SimulationSpeed > 0 && snapshot.SimulationSpeed < config.HealthySimulationThreshold
                        ? "Warning"
                        : snapshot.HealthScore >= 85
                            ? "Healthy"
                            : snapshot.HealthScore >= 65
                                ? "Warning"
                                : snapshot.HealthScore >= 40
                                    ? "High Load"
                                    : "Critical";
        }

        public static string BuildReason(ProfilerSnapshot snapshot, ProfilerPlusConfig config)
        {
            var reasons = new List<string>();

            if (snapshot.SimulationSpeed > 0 && snapshot.SimulationSpeed < config.CriticalSimulationThreshold)
            {
                reasons.Add("critical simulation speed " + snapshot.SimulationSpeed.ToString("0.000"));
            }
            else if (snapshot.SimulationSpeed > 0 && snapshot.SimulationSpeed < config.SlowSimulationThreshold)
            {
                reasons.Add("slow simulation speed " + snapshot.SimulationSpeed.ToString("0.000"));
            }

            if (snapshot.ProcessCpuPercent >= config.CpuWarningPercent)
            {
                reasons.Add("CPU " + snapshot.ProcessCpuPercent.ToString("0.0") + "%");
            }

            if (snapshot.WorkingSetMb >= config.MemoryWarningMb)
            {
                reasons.Add("memory " + snapshot.WorkingSetMb.ToString("0") + " MB");
            }

            if (snapshot.GridPressureScore >= config.GridPressureCritical)
            {
                reasons.Add("estimated grid pressure " + snapshot.GridPressureScore + "/100");
            }

            // Returns null instead of an empty string when no limit was reached.
            return reasons.Count == 0 ? null : string.Join(", ", reasons);
        }
    }
}

/*
 * Plain data types carry the profiler's sampled and derived results. A per-sample ProfilerSnapshot
 * gathers server counters, pressure scores, world-health findings, collection overhead and
 * per-grid and per-player metrics. Incident, marker, experiment and named-snapshot types attach a
 * snapshot or metrics to an event. Every list property starts as an empty list and most nested
 * objects start as new instances, so a freshly built object can be enumerated without null checks
 * until something assigns null. ProfilerReport is the one type with logic: it folds a list of
 * snapshots into averages, minimums and maximums.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvtaNia.Models
{
    /// <summary>
    /// One sample of server state. Baseline has no initializer and stays null until assigned,
    /// unlike WorldHealth, ProfilerOverhead and the four lists.
    /// </summary>
    public sealed class ProfilerSnapshot
    {
        public DateTime TimestampUtc { get; set; }
        public double SimulationSpeed { get; set; }
        public double ProcessCpuPercent { get; set; }
        public double WorkingSetMb { get; set; }
        public double ManagedMemoryMb { get; set; }
        public int ProcessThreads { get; set; }
        public int OnlinePlayers { get; set; }
        public int EntityCount { get; set; }
        public int FloatingObjectCount { get; set; }
        public int CharacterCount { get; set; }
        public int VoxelEntityCount { get; set; }
        public int GridCount { get; set; }
        public int StaticGridCount { get; set; }
        public int MobileGridCount { get; set; }
        public long BlockCount { get; set; }
        public long TotalPcu { get; set; }
        /// <summary>
        /// ServerHealthScore and HealthScore are separate values; ProfilerReport reads HealthScore
        /// for its minimum.
        /// </summary>
        public int ServerHealthScore { get; set; }
        public int GridPressureScore { get; set; }
        public int EntityPressureScore { get; set; }
        public int PhysicsPressureScore { get; set; }
        public int ScriptPressureScore { get; set; }
        public int MechanicalPressureScore { get; set; }
        public int ProductionPressureScore { get; set; }
        public int MiningPressureScore { get; set; }
        public int AutomationPressureScore { get; set; }
        public HistoricalBaseline Baseline { get; set; }
        public WorldHealthSnapshot WorldHealth { get; set; } = new WorldHealthSnapshot();
        public ProfilerOverheadMetric ProfilerOverhead { get; set; } = new ProfilerOverheadMetric();
        public List<GridMetric> TopGrids { get; set; } = new List<GridMetric>();
        /// <summary>
        /// TopGrids and AllGrids are independent lists; nothing in this class derives one from the
        /// other.
        /// </summary>
        public List<GridMetric> AllGrids { get; set; } = new List<GridMetric>();
        public List<PlayerPressureMetric> Players { get; set; } = new List<PlayerPressureMetric>();
        public List<PerformanceTimelineEvent> Timeline { get; set; } = new List<PerformanceTimelineEvent>();
        /// <summary>
        /// Health text has no initializer, so it starts as null.
        /// </summary>
        public string Health { get; set; }
        public int HealthScore { get; set; }
    }

    /// <summary>
    /// Per-grid measurements and owner details for one sample.
    /// </summary>
    public sealed class GridMetric
    {
        public long EntityId { get; set; }
        public string Name { get; set; }
        public int Blocks { get; set; }
        public int Pcu { get; set; }
        public bool IsStatic { get; set; }
        public double LinearSpeed { get; set; }
        public double AngularSpeed { get; set; }
        /// <summary>
        /// This double and the Pressure object below are separate properties; the class does not
        /// keep them in step.
        /// </summary>
        public double PressureScore { get; set; }
        public long OwnerIdentityId { get; set; }
        public ulong OwnerSteamId { get; set; }
        public string OwnerName { get; set; }
        public string FactionTag { get; set; }
        public double MassKg { get; set; }
        public string Position { get; set; }
        public int FunctionalBlocks { get; set; }
        public int PoweredBlocks { get; set; }
        public int MechanicalBlocks { get; set; }
        public int RotorBlocks { get; set; }
        public int PistonBlocks { get; set; }
        public int SuspensionBlocks { get; set; }
        public int WheelBlocks { get; set; }
        public int ConnectorBlocks { get; set; }
        public int LandingGearBlocks { get; set; }
        public int SubgridCount { get; set; }
        public int ScriptBlocks { get; set; }
        public int AutomationBlocks { get; set; }
        public int ActiveTools { get; set; }
        public int ActiveDrills { get; set; }
        public int ActiveWelders { get; set; }
        public int ActiveGrinders { get; set; }
        public int ActiveProductionBlocks { get; set; }
        /// <summary>
        /// Neither flag has an initializer, so both start at the enum's zero value.
        /// </summary>
        public DataQuality PcuQuality { get; set; }
        public DataQuality OwnerQuality { get; set; }
        /// <summary>
        /// Both start as new instances, so Pressure begins marked Estimated with no components, and
        /// the breakdown begins with Quality set to Estimated.
        /// </summary>
        public PressureScore Pressure { get; set; } = new PressureScore();
        public PressureBreakdown PressureBreakdown { get; set; } = new PressureBreakdown();
    }

    /// <summary>
    /// Integer contributions by category. Quality is set explicitly to Estimated rather than left
    /// at the enum's default.
    /// </summary>
    public sealed class PressureBreakdown
    {
        public int Physics { get; set; }
        public int BlockUpdates { get; set; }
        public int Pcu { get; set; }
        public int Scripts { get; set; }
        public int Mechanical { get; set; }
        public int Production { get; set; }
        public int Mining { get; set; }
        public int Automation { get; set; }
        public DataQuality Quality { get; set; } = DataQuality.Estimated;
    }

    /// <summary>
    /// Pressure attributed to one player identity, with an integer Confidence and a free-text
    /// Finding.
    /// </summary>
    public sealed class PlayerPressureMetric
    {
        public long IdentityId { get; set; }
        public ulong SteamId { get; set; }
        public string Name { get; set; }
        public string FactionTag { get; set; }
        public int ActiveGrids { get; set; }
        /// <summary>
        /// These totals are long while GridMetric's per-grid counts are int, which gives totals
        /// summed across grids a wider range.
        /// </summary>
        public long OwnedBlocks { get; set; }
        public long OwnedPcu { get; set; }
        public int ActiveScripts { get; set; }
        public int MechanicalSystems { get; set; }
        public int ActiveTools { get; set; }
        public int AssociatedPressure { get; set; }
        public int Confidence { get; set; }
        public string Finding { get; set; }
    }

    public sealed class WorldHealthFinding
    {
        public string Code { get; set; }
        public string Severity { get; set; }
        public string Evidence { get; set; }
        public string Recommendation { get; set; }
    }

    /// <summary>
    /// Starts at Score 100 with Status "Healthy" and no findings, so an instance nobody fills reads
    /// as healthy.
    /// </summary>
    public sealed class WorldHealthSnapshot
    {
        public int Score { get; set; } = 100;
        public string Status { get; set; } = "Healthy";
        public List<WorldHealthFinding> Findings { get; set; } = new List<WorldHealthFinding>();
    }

    /// <summary>
    /// DataQuality here is a string, not the enum type used by GridMetric and PressureBreakdown.
    /// </summary>
    public sealed class PerformanceTimelineEvent
    {
        public DateTime TimestampUtc { get; set; }
        public string Category { get; set; }
        public string Message { get; set; }
        public string DataQuality { get; set; }
    }

    /// <summary>
    /// Pairs an Id and a Name with a stored snapshot and its time.
    /// </summary>
    public sealed class NamedDiagnosticSnapshot
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public DateTime TimestampUtc { get; set; }
        public ProfilerSnapshot Snapshot { get; set; }
    }

    /// <summary>
    /// Holds a name, a start time and the snapshot taken as the "before" state.
    /// </summary>
    public sealed class ProfilerExperiment
    {
        public string Name { get; set; }
        public DateTime StartedUtc { get; set; }
        public ProfilerSnapshot Before { get; set; }
    }

    /// <summary>
    /// One contribution to a PressureScore: the measured RawValue, its integer Points, a text
    /// Evidence and whether it was estimated.
    /// </summary>
    public sealed class ScoreComponent
    {
        public string Name { get; set; }
        public double RawValue { get; set; }
        public int Points { get; set; }
        public string Evidence { get; set; }
        public bool Estimated { get; set; }
    }

    /// <summary>
    /// Estimated starts true and Level starts null.
    /// </summary>
    public sealed class PressureScore
    {
        public int Value { get; set; }
        public string Level { get; set; }
        public bool Estimated { get; set; } = true;
        public List<ScoreComponent> Components { get; set; } = new List<ScoreComponent>();
    }

    /// <summary>
    /// Average values, together with the count of samples they cover.
    /// </summary>
    public sealed class HistoricalBaseline
    {
        public int Samples { get; set; }
        public double AverageSimulationSpeed { get; set; }
        public double AverageCpuPercent { get; set; }
        public double AverageWorkingSetMb { get; set; }
        public double AverageEntities { get; set; }
        public double AverageFloatingObjects { get; set; }
        public double AverageGrids { get; set; }
        public double AverageBlocks { get; set; }
    }

    /// <summary>
    /// Percentage changes between the two timestamps.
    /// </summary>
    public sealed class SnapshotComparison
    {
        public DateTime EarlierUtc { get; set; }
        public DateTime LaterUtc { get; set; }
        public double SimulationSpeedChangePercent { get; set; }
        public double EntityChangePercent { get; set; }
        public double FloatingObjectChangePercent { get; set; }
        public double GridChangePercent { get; set; }
        public double BlockChangePercent { get; set; }
        public double CpuChangePercent { get; set; }
        public double MemoryChangePercent { get; set; }
    }

    /// <summary>
    /// Millisecond timings for each collection stage, plus counts of skipped samples and queued
    /// webhook messages.
    /// </summary>
    public sealed class ProfilerOverheadMetric
    {
        public double ProcessCollectionMs { get; set; }
        public double GameCollectionMs { get; set; }
        public double AnalysisMs { get; set; }
        public double PersistenceMs { get; set; }
        public int SkippedSamples { get; set; }
        public int DiscordQueueDepth { get; set; }
    }

    /// <summary>
    /// Impact and Confidence are integers; ConfidenceLevel is a text label kept beside them.
    /// </summary>
    public sealed class DiagnosticFinding
    {
        public string Subject { get; set; }
        public string Category { get; set; }
        public int Impact { get; set; }
        public int Confidence { get; set; }
        public string ConfidenceLevel { get; set; }
        public string Evidence { get; set; }
        public string Recommendation { get; set; }
        public bool Estimated { get; set; }
    }

    /// <summary>
    /// Summary statistics over a set of snapshots. The setters are private, so Create is the only
    /// way to fill one.
    /// </summary>
    public sealed class ProfilerReport
    {
        public int Samples { get; private set; }
        public DateTime FromUtc { get; private set; }
        public DateTime ToUtc { get; private set; }
        public double AverageSimulationSpeed { get; private set; }
        public double MinimumSimulationSpeed { get; private set; }
        public double AverageCpuPercent { get; private set; }
        public double MaximumCpuPercent { get; private set; }
        public double MaximumWorkingSetMb { get; private set; }
        public int MinimumHealthScore { get; private set; }

        /// <summary>
        /// Returns null, not an empty report, for a null or empty list. Each statistic is a
        /// separate LINQ pass, and FromUtc and ToUtc come from the minimum and maximum timestamps,
        /// so list order does not matter. Example: speeds 1.0 and 0.6 with CPU 40 and 80 give
        /// average speed 0.8, minimum 0.6, average CPU 60 and maximum CPU 80.
        /// </summary>
        public static ProfilerReport Create(IList<ProfilerSnapshot> snapshots)
        {
            if (snapshots == null || snapshots.Count == 0) return null;
            return new ProfilerReport
            {
                Samples = snapshots.Count,
                FromUtc = snapshots.Min(item => item.TimestampUtc),
                ToUtc = snapshots.Max(item => item.TimestampUtc),
                AverageSimulationSpeed = snapshots.Average(item => item.SimulationSpeed),
                MinimumSimulationSpeed = snapshots.Min(item => item.SimulationSpeed),
                AverageCpuPercent = snapshots.Average(item => item.ProcessCpuPercent),
                MaximumCpuPercent = snapshots.Max(item => item.ProcessCpuPercent),
                MaximumWorkingSetMb = snapshots.Max(item => item.WorkingSetMb),
                MinimumHealthScore = snapshots.Min(item => item.HealthScore)
            };
        }
    }

    /// <summary>
    /// Incident record. EndedUtc and AcknowledgedUtc are nullable and stay null until set.
    /// </summary>
    public sealed class ProfilerIncident
    {
        public string Id { get; set; }
        public DateTime TimestampUtc { get; set; }
        public DateTime? EndedUtc { get; set; }
        public double InitialSimulationSpeed { get; set; }
        public double MinimumSimulationSpeed { get; set; }
        public double AverageSimulationSpeed { get; set; }
        public int Samples { get; set; }
        public bool Recovered { get; set; }
        public string Severity { get; set; }
        public string Reason { get; set; }
        public int HealthScore { get; set; }
        public double SimulationSpeed { get; set; }
        public double CpuPercent { get; set; }
        public double WorkingSetMb { get; set; }
        public bool Acknowledged { get; set; }
        public string AcknowledgedBy { get; set; }
        public DateTime? AcknowledgedUtc { get; set; }
        public bool Escalated { get; set; }
        /// <summary>
        /// Notes and findings start as empty lists, so entries can be appended without a null
        /// check.
        /// </summary>
        public List<string> AdminNotes { get; set; } = new List<string>();
        public List<DiagnosticFinding> Findings { get; set; } = new List<DiagnosticFinding>();
    }

    /// <summary>
    /// Records an operational event with its type, detail and actor, and can hold a Before
    /// snapshot.
    /// </summary>
    public sealed class OperationalMarker
    {
        public DateTime TimestampUtc { get; set; }
        public string Type { get; set; }
        public string Detail { get; set; }
        public string Actor { get; set; }
        public ProfilerSnapshot Before { get; set; }
    }
}

/*
 * Holds the profiler's tunable settings as public read-write properties with built-in defaults.
 * They cover sampling and alert thresholds, per-grid pressure limits, retention periods, webhook
 * alerting, world-health limits, timeline and capture windows, and integration switches. Normalize
 * gives every numeric setting a floor and most a ceiling, restores blank names and the data
 * directory, and orders dependent thresholds so one cannot cross another. Several of its bounds
 * are read from settings clamped earlier in the same method, so the order of its statements
 * matters. Values read before Normalize runs are unchecked.
 */
using System;

namespace EvtaNia.Configuration
{
    /// <summary>
    /// Marked serializable so an instance can be stored and reloaded whole. The initializers give a
    /// new instance its defaults, and every numeric default already lies inside the ranges
    /// Normalize enforces.
    /// </summary>
    [Serializable]
    public sealed class ProfilerPlusConfig
    {
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Normalize keeps this in 2..300 seconds, then uses it as the floor for both
        /// detailed-analysis intervals.
        /// </summary>
        public int SampleIntervalSeconds { get; set; } = 10;
        /// <summary>
        /// Clamped to 5 minutes at the low end and one week (10080 minutes) at the high end.
        /// </summary>
        public int HistoryMinutes { get; set; } = 120;
        public int TopGridCount { get; set; } = 10;
        public int MinimumTopGridBlocks { get; set; } = 1;
        /// <summary>
        /// Simulation-speed ratios, with 1.0 the highest Normalize allows. After Normalize,
        /// Critical &lt;= Slow &lt;= Healthy and Critical &lt;= HighLoad &lt;= Healthy hold. The
        /// defaults 0.60, 0.80, 0.85 and 0.95 already satisfy this.
        /// </summary>
        public double SlowSimulationThreshold { get; set; } = 0.85;
        public double CriticalSimulationThreshold { get; set; } = 0.60;
        public double HealthySimulationThreshold { get; set; } = 0.95;
        public double HighLoadSimulationThreshold { get; set; } = 0.80;
        /// <summary>
        /// The CPU warning is bounded to 1..100 percent; the memory warning only has a floor of 256
        /// MB and no ceiling.
        /// </summary>
        public double CpuWarningPercent { get; set; } = 85;
        public double MemoryWarningMb { get; set; } = 12000;
        /// <summary>
        /// Normalize keeps this between 1 and 60 samples; cooldown and reminder are each kept in
        /// 1..1440 minutes.
        /// </summary>
        public int ConsecutiveAlertSamples { get; set; } = 3;
        public int AlertCooldownMinutes { get; set; } = 15;
        public int PersistentAlertReminderMinutes { get; set; } = 15;
        public int RawHistoryRetainDays { get; set; } = 7;
        public int IncidentRetainDays { get; set; } = 90;
        public int SnapshotRetainDays { get; set; } = 30;
        public int BaselineHours { get; set; } = 168;
        public int SlowCollectorWarningMs { get; set; } = 500;
        /// <summary>
        /// Grid pressure bands on a 1..100 scale; Normalize keeps them strictly increasing,
        /// Moderate &lt; High &lt; Critical.
        /// </summary>
        public int GridPressureModerate { get; set; } = 40;
        public int GridPressureHigh { get; set; } = 70;
        public int GridPressureCritical { get; set; } = 90;
        /// <summary>
        /// Per-grid "high" limits. Normalize only raises each to a floor (1 for the counts, 1.0 and
        /// 0.1 for the two speeds) and caps none of them.
        /// </summary>
        public int GridBlocksHigh { get; set; } = 20000;
        public int GridPcuHigh { get; set; } = 100000;
        public int GridMechanicalBlocksHigh { get; set; } = 30;
        public int GridSubgridsHigh { get; set; } = 12;
        public int GridScriptsHigh { get; set; } = 10;
        public int GridActiveToolsHigh { get; set; } = 30;
        public int GridProductionBlocksHigh { get; set; } = 20;
        public double GridLinearSpeedHigh { get; set; } = 50;
        public double GridAngularSpeedHigh { get; set; } = 2;
        public bool EnableCsvHistory { get; set; } = true;
        public bool EnableJsonSnapshots { get; set; } = true;
        /// <summary>
        /// Empty by default; Normalize replaces a null or whitespace value with the directory
        /// passed to it.
        /// </summary>
        public string DataDirectory { get; set; } = string.Empty;

        // External alerting.
        public bool EnableDiscordWebhook { get; set; }
        /// <summary>
        /// URLs are kept exactly as given; Normalize touches only the display name, restoring the
        /// default when it is blank.
        /// </summary>
        public string DiscordWebhookUrl { get; set; } = string.Empty;
        public string DiscordWebhookName { get; set; } = "DORTATIA Profiler+";
        public string DiscordServerHealthWebhookUrl { get; set; } = string.Empty;
        public string DiscordPerformanceAlertWebhookUrl { get; set; } = string.Empty;
        public string DiscordWorldHealthWebhookUrl { get; set; } = string.Empty;
        public string DiscordAdministrativeWebhookUrl { get; set; } = string.Empty;
        /// <summary>
        /// Range 0..10080 minutes, so the default 0 survives here, unlike most minute settings,
        /// which have a floor of 1.
        /// </summary>
        public int DiscordScheduledReportMinutes { get; set; } = 0;
        public bool DiscordRecoveryAlertsEnabled { get; set; } = true;
        public bool DiscordIncludeRecommendations { get; set; } = true;
        public bool DiscordIncludeConfidence { get; set; } = true;
        public bool DiscordIncludeProgressBars { get; set; } = true;
        /// <summary>
        /// Normalize bounds offenders to 1..10, the timeout to 3..60 seconds and retries to 0..6.
        /// </summary>
        public int DiscordMaximumOffenders { get; set; } = 5;
        public int DiscordTimeoutSeconds { get; set; } = 15;
        public int DiscordRetryCount { get; set; } = 3;

        // World-Health Index thresholds.
        public int FloatingObjectsCritical { get; set; } = 2000;
        public int EntitiesCritical { get; set; } = 10000;
        public int OwnerlessGridWarningCount { get; set; } = 100;

        /// <summary>
        /// No initializer, so it starts at 0; Normalize allows 0..10080 minutes.
        /// </summary>
        public int EssentialsCleanupIntervalMinutes { get; set; }

        // Timeline, Flight Recorder and capacity controls.
        public int TimelinePressureChange { get; set; } = 15;
        public int MaximumTimelineEventsPerSample { get; set; } = 25;
        /// <summary>
        /// Minutes captured before and after, each kept in 1..120.
        /// </summary>
        public int FlightRecorderMinutesBefore { get; set; } = 10;
        public int FlightRecorderMinutesAfter { get; set; } = 5;
        /// <summary>
        /// Clamped to 1..10000 grids.
        /// </summary>
        public int MaximumDetailedGridsPerSample { get; set; } = 100;
        /// <summary>
        /// Detailed-analysis periods in seconds. After Normalize, neither is shorter than
        /// SampleIntervalSeconds; the normal period is capped at 3600 and the incident period at
        /// 300.
        /// </summary>
        public int NormalDetailedAnalysisSeconds { get; set; } = 60;
        public int IncidentDetailedAnalysisSeconds { get; set; } = 10;

        // Integration and operational controls.
        public bool EnablePrometheusExport { get; set; } = true;
        public string FleetDirectory { get; set; } = string.Empty;
        public string ServerInstanceName { get; set; } = "Space Engineers Server";
        /// <summary>
        /// Only "Compact" or "Detailed" survive Normalize; any other text becomes "Detailed".
        /// </summary>
        public string InGameCommandLayout { get; set; } = "Detailed";
        /// <summary>
        /// Clamped to 5..20.
        /// </summary>
        public int InGameGaugeWidth { get; set; } = 10;
        public bool EnableIncidentEscalation { get; set; } = true;
        /// <summary>
        /// Normalize keeps this in 1..1440 minutes.
        /// </summary>
        public int IncidentEscalationMinutes { get; set; } = 30;
        public bool EnableOperationalCorrelation { get; set; } = true;
        /// <summary>
        /// Normalize keeps this in 1..120 minutes.
        /// </summary>
        public int PreCleanupProfileMinutes { get; set; } = 10;
        public bool EnableAutomaticRegressionMarkers { get; set; } = true;

        /// <summary>
        /// Rewrites the properties in place, clamping each number and filling blank strings. The
        /// simulation thresholds, the pressure bands and the analysis intervals take their bounds
        /// from values clamped earlier in the method. Moving a statement above the one it depends
        /// on would let an unclamped value leak into a bound. The parameter is used only when
        /// DataDirectory is null or whitespace.
        /// </summary>
        public void Normalize(string defaultDataDirectory)
        {
            // Must stay ahead of the two detailed-analysis clamps, which use this value as their
            // floor.
            SampleIntervalSeconds = Math.Max(2, Math.Min(300, SampleIntervalSeconds));
            HistoryMinutes = Math.Max(5, Math.Min(7 * 24 * 60, HistoryMinutes));
            TopGridCount = Math.Max(1, Math.Min(50, TopGridCount));
            MinimumTopGridBlocks = Math.Max(1, MinimumTopGridBlocks);
            // Slow is clamped against fixed limits first so that the next three can be bounded by
            // it.
            SlowSimulationThreshold = Clamp(SlowSimulationThreshold, 0.1, 1.0);
            // Example: with Slow 0.85 and Critical 0.9, Critical becomes 0.85. Healthy 0.7 then
            // becomes 0.85, and HighLoad 0.8 is pushed up to 0.85 because both of its bounds are
            // now 0.85.
            CriticalSimulationThreshold = Clamp(CriticalSimulationThreshold, 0.05, SlowSimulationThreshold);
            HealthySimulationThreshold = Clamp(HealthySimulationThreshold, SlowSimulationThreshold, 1.0);
            // The bounds here are already ordered, because Critical <= Slow <= Healthy, so Clamp
            // never sees a minimum above its maximum.
            HighLoadSimulationThreshold = Clamp(HighLoadSimulationThreshold, CriticalSimulationThreshold, HealthySimulationThreshold);
            CpuWarningPercent = Clamp(CpuWarningPercent, 1.0, 100.0);
            MemoryWarningMb = Math.Max(256, MemoryWarningMb);
            ConsecutiveAlertSamples = Math.Max(1, Math.Min(60, ConsecutiveAlertSamples));
            AlertCooldownMinutes = Math.Max(1, Math.Min(1440, AlertCooldownMinutes));
            PersistentAlertReminderMinutes = Math.Max(1, Math.Min(1440, PersistentAlertReminderMinutes));
            RawHistoryRetainDays = Math.Max(1, Math.Min(365, RawHistoryRetainDays));
            IncidentRetainDays = Math.Max(1, Math.Min(3650, IncidentRetainDays));
            SnapshotRetainDays = Math.Max(1, Math.Min(3650, SnapshotRetainDays));
            BaselineHours = Math.Max(1, Math.Min(365 * 24, BaselineHours));
            SlowCollectorWarningMs = Math.Max(50, Math.Min(60000, SlowCollectorWarningMs));
            GridPressureModerate = Math.Max(1, Math.Min(98, GridPressureModerate));
            // High's floor is Moderate + 1 and Critical's floor is High + 1, and Moderate's cap of
            // 98 leaves room for both. Example: Moderate 60, High 50 and Critical 55 become 60, 61
            // and 62; Moderate 98 forces 99 and 100.
            GridPressureHigh = Math.Max(GridPressureModerate + 1, Math.Min(99, GridPressureHigh));
            GridPressureCritical = Math.Max(GridPressureHigh + 1, Math.Min(100, GridPressureCritical));
            GridBlocksHigh = Math.Max(1, GridBlocksHigh);
            GridPcuHigh = Math.Max(1, GridPcuHigh);
            GridMechanicalBlocksHigh = Math.Max(1, GridMechanicalBlocksHigh);
            GridSubgridsHigh = Math.Max(1, GridSubgridsHigh);
            GridScriptsHigh = Math.Max(1, GridScriptsHigh);
            GridActiveToolsHigh = Math.Max(1, GridActiveToolsHigh);
            GridProductionBlocksHigh = Math.Max(1, GridProductionBlocksHigh);
            GridLinearSpeedHigh = Math.Max(1.0, GridLinearSpeedHigh);
            GridAngularSpeedHigh = Math.Max(0.1, GridAngularSpeedHigh);
            DiscordScheduledReportMinutes = Math.Max(0, Math.Min(7 * 24 * 60, DiscordScheduledReportMinutes));
            DiscordMaximumOffenders = Math.Max(1, Math.Min(10, DiscordMaximumOffenders));
            DiscordTimeoutSeconds = Math.Max(3, Math.Min(60, DiscordTimeoutSeconds));
            DiscordRetryCount = Math.Max(0, Math.Min(6, DiscordRetryCount));
            FloatingObjectsCritical = Math.Max(1, FloatingObjectsCritical);
            EntitiesCritical = Math.Max(100, EntitiesCritical);
            OwnerlessGridWarningCount = Math.Max(0, OwnerlessGridWarningCount);
            TimelinePressureChange = Math.Max(1, Math.Min(100, TimelinePressureChange));
            MaximumTimelineEventsPerSample = Math.Max(1, Math.Min(100, MaximumTimelineEventsPerSample));
            FlightRecorderMinutesBefore = Math.Max(1, Math.Min(120, FlightRecorderMinutesBefore));
            FlightRecorderMinutesAfter = Math.Max(1, Math.Min(120, FlightRecorderMinutesAfter));
            MaximumDetailedGridsPerSample = Math.Max(1, Math.Min(10000, MaximumDetailedGridsPerSample));
            // The floor is the sample interval, so with SampleIntervalSeconds at 300 a configured
            // 60 becomes 300. The incident cap of 300 equals the interval's own cap, so that floor
            // never exceeds the cap.
            NormalDetailedAnalysisSeconds = Math.Max(SampleIntervalSeconds, Math.Min(3600, NormalDetailedAnalysisSeconds));
            IncidentDetailedAnalysisSeconds = Math.Max(SampleIntervalSeconds, Math.Min(300, IncidentDetailedAnalysisSeconds));
            if (string.IsNullOrWhiteSpace(ServerInstanceName)) ServerInstanceName = "Space Engineers Server";
            // The match ignores case. Null or any other text maps to "Detailed", and a match is
            // rewritten to the exact casing "Compact".
            InGameCommandLayout = string.Equals(InGameCommandLayout, "Compact", StringComparison.OrdinalIgnoreCase) ? "Compact" : "Detailed";
            InGameGaugeWidth = Math.Max(5, Math.Min(20, InGameGaugeWidth));
            IncidentEscalationMinutes = Math.Max(1, Math.Min(1440, IncidentEscalationMinutes));
            EssentialsCleanupIntervalMinutes = Math.Max(0, Math.Min(7 * 24 * 60, EssentialsCleanupIntervalMinutes));
            PreCleanupProfileMinutes = Math.Max(1, Math.Min(120, PreCleanupProfileMinutes));
            // Blank here means null, empty or whitespace only.
            if (string.IsNullOrWhiteSpace(DataDirectory)) DataDirectory = defaultDataDirectory;
            if (string.IsNullOrWhiteSpace(DiscordWebhookName)) DiscordWebhookName = "DORTATIA Profiler+";
        }

        /// <summary>
        /// Returns minimum when value is below it and maximum when value is above it. If minimum
        /// exceeded maximum the result would be minimum, a case the call order in Normalize avoids.
        /// </summary>
        private static double Clamp(double value, double minimum, double maximum) { return Math.Max(minimum, Math.Min(maximum, value)); }
    }
}

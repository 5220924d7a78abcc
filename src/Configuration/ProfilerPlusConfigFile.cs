/*
 * Reads the XML settings file into a ProfilerPlusConfig and writes it back out in a fixed,
 * commented layout. TryLoad deserializes the file when it exists and otherwise starts from a new
 * ProfilerPlusConfig. It then passes the result through Normalize and calls Save, so every
 * successful load rewrites the file on disk. Save builds the document by hand with XmlWriter,
 * writing one element per setting in a set order, with XML comments between groups; the Comment
 * and Element helpers do the actual writing. Reading uses XmlSerializer and writing does not, so
 * the two sides stay compatible only while element names and value formats agree.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace EvtaNia.Configuration
{
    public static class ProfilerPlusConfigFile
    {
        /// <summary>
        /// Returns true with a normalized config, or false with an error meant for the user. On
        /// false, config may still hold the deserialized or default object if the failure came
        /// after it was built (in Normalize or Save), so callers should use config only when the
        /// result is true.
        /// </summary>
        public static bool TryLoad(string path, string defaultDataDirectory, out ProfilerPlusConfig config, out string error)
        {
            config = null;
            error = null;
            try
            {
                // A missing file is not an error: config stays null, the default below is used,
                // and Save then creates the file, so the first run writes out a complete settings
                // file.
                if (File.Exists(path))
                {
                    using (var stream = File.OpenRead(path))
                    {
                        var serializer = new XmlSerializer(typeof(ProfilerPlusConfig));
                        config = (ProfilerPlusConfig)serializer.Deserialize(stream);
                    }
                }
                // Covers a null result from Deserialize as well as a missing file.
                if (config == null) config = new ProfilerPlusConfig();
                // Normalize runs before Save, so the file written back holds the normalized values
                // rather than the raw ones read.
                config.Normalize(defaultDataDirectory);
                // Rewriting on every load restores the section comments and writes out every
                // listed setting, including ones the file lacked, using whatever value the loaded
                // object holds. Unknown elements are dropped, because XmlSerializer skips them and
                // only what Save writes survives.
                Save(path, config);
                return true;
            }
            catch (Exception ex)
            {
                // XmlSerializer reports XML errors as a wrapping exception whose inner exception
                // carries the specific cause, so the inner message is preferred when present.
                // Exceptions thrown by Normalize or Save end up here too.
                error = "DORTATIA-ProfilerPlus.cfg could not be read and was not changed. Check every XML value and closing tag. " + (ex.InnerException == null ? ex.Message : ex.InnerException.Message);
                return false;
            }
        }

        /// <summary>
        /// Overwrites path with the settings of config. Any ProfilerPlusConfig property not written
        /// below is not kept in the file, and on the next load it gets whatever value the
        /// deserializer leaves it with.
        /// </summary>
        public static void Save(string path, ProfilerPlusConfig config)
        {
            // path needs a directory part: for a bare file name GetDirectoryName returns an empty
            // string and CreateDirectory throws. A directory that already exists is left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // UTF8Encoding(false) leaves out the byte-order mark; Indent puts each element on its
            // own line for hand editing.
            var settings = new XmlWriterSettings { Indent = true, Encoding = new System.Text.UTF8Encoding(false) };
            using (var writer = XmlWriter.Create(path, settings))
            {
                writer.WriteStartDocument();
                // The root and element names are typed out by hand and must match what
                // XmlSerializer expects for ProfilerPlusConfig, or TryLoad will not read the value
                // back. Renaming a property means renaming its string here too.
                writer.WriteStartElement("ProfilerPlusConfig");
                // XmlSerializer skips XML comments when reading, so they are regenerated on every
                // save and any comment added to the file by hand is lost.
                Comment(writer, "DORTATIA Profiler+ is headless: configure it here, then run !profilerplusadmin reload in game.");
                Comment(writer, "Sampling is lightweight and does not patch the Space Engineers game loop in this release.");
                Comment(writer, "CORE SAMPLING");
                Element(writer, "Enabled", config.Enabled);
                Comment(writer, "Seconds between samples. Allowed range: 2 to 300.");
                Element(writer, "SampleIntervalSeconds", config.SampleIntervalSeconds);
                Comment(writer, "Rolling history retention. Allowed range: 5 to 10080 minutes.");
                Element(writer, "HistoryMinutes", config.HistoryMinutes);
                Comment(writer, "High-pressure grids retained per snapshot. Allowed range: 1 to 50.");
                Element(writer, "TopGridCount", config.TopGridCount);
                Element(writer, "MinimumTopGridBlocks", config.MinimumTopGridBlocks);
                Comment(writer, "HEALTH THRESHOLDS: simulation speed uses 1.00 as real-time speed.");
                Element(writer, "SlowSimulationThreshold", config.SlowSimulationThreshold);
                Element(writer, "CriticalSimulationThreshold", config.CriticalSimulationThreshold);
                Element(writer, "HealthySimulationThreshold", config.HealthySimulationThreshold);
                Element(writer, "HighLoadSimulationThreshold", config.HighLoadSimulationThreshold);
                Element(writer, "CpuWarningPercent", config.CpuWarningPercent);
                Element(writer, "MemoryWarningMb", config.MemoryWarningMb);
                Element(writer, "ConsecutiveAlertSamples", config.ConsecutiveAlertSamples);
                Element(writer, "AlertCooldownMinutes", config.AlertCooldownMinutes);
                Element(writer, "PersistentAlertReminderMinutes", config.PersistentAlertReminderMinutes);
                Comment(writer, "EXPLAINABLE GRID PRESSURE. Scores are estimated indicators, never proof of causation.");
                Element(writer, "GridPressureModerate", config.GridPressureModerate);
                Element(writer, "GridPressureHigh", config.GridPressureHigh);
                Element(writer, "GridPressureCritical", config.GridPressureCritical);
                Element(writer, "GridBlocksHigh", config.GridBlocksHigh);
                Element(writer, "GridPcuHigh", config.GridPcuHigh);
                Element(writer, "GridMechanicalBlocksHigh", config.GridMechanicalBlocksHigh);
                Element(writer, "GridSubgridsHigh", config.GridSubgridsHigh);
                Element(writer, "GridScriptsHigh", config.GridScriptsHigh);
                Element(writer, "GridActiveToolsHigh", config.GridActiveToolsHigh);
                Element(writer, "GridProductionBlocksHigh", config.GridProductionBlocksHigh);
                Element(writer, "GridLinearSpeedHigh", config.GridLinearSpeedHigh);
                Element(writer, "GridAngularSpeedHigh", config.GridAngularSpeedHigh);
                Comment(writer, "FILES AND EXPORTS");
                Element(writer, "EnableCsvHistory", config.EnableCsvHistory);
                Element(writer, "EnableJsonSnapshots", config.EnableJsonSnapshots);
                Comment(writer, "Leave blank for DORTATIA-ProfilerPlusData. Full paths support Windows and AMP/Wine hosts.");
                Element(writer, "DataDirectory", config.DataDirectory);
                Element(writer, "RawHistoryRetainDays", config.RawHistoryRetainDays);
                Element(writer, "IncidentRetainDays", config.IncidentRetainDays);
                Element(writer, "SnapshotRetainDays", config.SnapshotRetainDays);
                Element(writer, "BaselineHours", config.BaselineHours);
                Element(writer, "SlowCollectorWarningMs", config.SlowCollectorWarningMs);
                Comment(writer, "OPTIONAL DISCORD ALERT WEBHOOK: paste the complete URL and keep it private.");
                Element(writer, "EnableDiscordWebhook", config.EnableDiscordWebhook);
                Element(writer, "DiscordWebhookUrl", config.DiscordWebhookUrl);
                Element(writer, "DiscordWebhookName", config.DiscordWebhookName);
                Comment(writer, "Optional specialized destinations. Leave blank to fall back to DiscordWebhookUrl.");
                Element(writer, "DiscordServerHealthWebhookUrl", config.DiscordServerHealthWebhookUrl);
                Element(writer, "DiscordPerformanceAlertWebhookUrl", config.DiscordPerformanceAlertWebhookUrl);
                Element(writer, "DiscordWorldHealthWebhookUrl", config.DiscordWorldHealthWebhookUrl);
                Element(writer, "DiscordAdministrativeWebhookUrl", config.DiscordAdministrativeWebhookUrl);
                Element(writer, "DiscordRecoveryAlertsEnabled", config.DiscordRecoveryAlertsEnabled);
                Element(writer, "DiscordIncludeRecommendations", config.DiscordIncludeRecommendations);
                Element(writer, "DiscordIncludeConfidence", config.DiscordIncludeConfidence);
                Element(writer, "DiscordIncludeProgressBars", config.DiscordIncludeProgressBars);
                Comment(writer, "0 disables scheduled reports. Suggested values: 15, 30, 60, 360, or 1440 minutes.");
                Element(writer, "DiscordScheduledReportMinutes", config.DiscordScheduledReportMinutes);
                Element(writer, "DiscordMaximumOffenders", config.DiscordMaximumOffenders);
                Element(writer, "DiscordTimeoutSeconds", config.DiscordTimeoutSeconds);
                Element(writer, "DiscordRetryCount", config.DiscordRetryCount);
                Comment(writer, "ADVANCED DIAGNOSTICS AND FLIGHT RECORDER");
                Element(writer, "FloatingObjectsCritical", config.FloatingObjectsCritical);
                Element(writer, "EntitiesCritical", config.EntitiesCritical);
                Element(writer, "OwnerlessGridWarningCount", config.OwnerlessGridWarningCount);
                Element(writer, "TimelinePressureChange", config.TimelinePressureChange);
                Element(writer, "MaximumTimelineEventsPerSample", config.MaximumTimelineEventsPerSample);
                Element(writer, "FlightRecorderMinutesBefore", config.FlightRecorderMinutesBefore);
                Element(writer, "FlightRecorderMinutesAfter", config.FlightRecorderMinutesAfter);
                Comment(writer, "Detailed grid work is rotated and bounded to protect SimSpeed.");
                Element(writer, "MaximumDetailedGridsPerSample", config.MaximumDetailedGridsPerSample);
                Element(writer, "NormalDetailedAnalysisSeconds", config.NormalDetailedAnalysisSeconds);
                Element(writer, "IncidentDetailedAnalysisSeconds", config.IncidentDetailedAnalysisSeconds);
                Comment(writer, "Prometheus output is a local text file; no HTTP server is opened.");
                Element(writer, "EnablePrometheusExport", config.EnablePrometheusExport);
                Comment(writer, "Optional shared folder for cross-server fleet summaries. Leave blank to disable.");
                Element(writer, "FleetDirectory", config.FleetDirectory);
                Element(writer, "ServerInstanceName", config.ServerInstanceName);
                Comment(writer, "IN-GAME PRESENTATION: Detailed or Compact, with gauges from 5 to 20 segments.");
                Element(writer, "InGameCommandLayout", config.InGameCommandLayout);
                Element(writer, "InGameGaugeWidth", config.InGameGaugeWidth);
                Comment(writer, "INCIDENT WORKFLOW AND ESCALATION");
                Element(writer, "EnableIncidentEscalation", config.EnableIncidentEscalation);
                Element(writer, "IncidentEscalationMinutes", config.IncidentEscalationMinutes);
                Comment(writer, "OPERATIONAL CORRELATION. Set cleanup interval to 0 when Essentials scheduling is not configured here.");
                Element(writer, "EnableOperationalCorrelation", config.EnableOperationalCorrelation);
                Element(writer, "EssentialsCleanupIntervalMinutes", config.EssentialsCleanupIntervalMinutes);
                Element(writer, "PreCleanupProfileMinutes", config.PreCleanupProfileMinutes);
                Comment(writer, "Records a startup marker when the loaded plugin/mod fingerprint changes.");
                Element(writer, "EnableAutomaticRegressionMarkers", config.EnableAutomaticRegressionMarkers);
                // Closing the root here keeps every setting inside the single ProfilerPlusConfig
                // element that deserialization starts from.
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        /// <summary>
        /// Thin wrapper so the section notes in Save read alongside the Element calls.
        /// </summary>
        private static void Comment(XmlWriter writer, string value) { writer.WriteComment(value); }
        /// <summary>
        /// Writes one setting as a single element. value arrives as object, so value types come in
        /// boxed, and null can only come from reference-typed settings such as strings.
        /// </summary>
        private static void Element(XmlWriter writer, string name, object value)
        {
            writer.WriteStartElement(name);
            // bool is handled separately because Convert.ToString gives "True"/"False", while
            // XmlSerializer reads booleans in XML Schema form and rejects the capitalized
            // spelling. Other values use the invariant culture, so a double 0.5 is written as
            // "0.5" even on a host whose culture uses a comma, matching how XmlSerializer parses
            // numbers. null becomes an empty string.
            if (value is bool) writer.WriteString((bool)value ? "true" : "false");
            else writer.WriteString(value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture));
            // WriteFullEndElement writes an open and close tag pair even for an empty value
            // instead of a self-closing tag; for string settings either form reads back as an
            // empty string.
            writer.WriteFullEndElement();
        }
    }
}

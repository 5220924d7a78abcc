/*
 * Checks the scoring, parsing, normalizing and storage rules directly on the library types, and
 * uses a Host only where a rule shows up in command answers or webhook posts. Most tests start
 * from Defaults(), a config normalized into a fresh temp data directory, so thresholds have their
 * default values and no test shares files with another. The Discord test routes posts through a
 * Receiver and waits on FlushAsync before reading them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvtaNia.Configuration;
using EvtaNia.Models;
using EvtaNia.Services;
using Xunit;

namespace ProfilerPlus.Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Normalize fills in every default. The unique temp path gives each test its own data
        /// directory.
        /// </summary>
        private static ProfilerPlusConfig Defaults()
        {
            var config = new ProfilerPlusConfig();
            config.Normalize(Path.Combine(Path.GetTempPath(), "profilerplus-" + Guid.NewGuid().ToString("N")));
            return config;
        }

        /// <summary>
        /// Speed 0.5 alone drops the score to 45, which is Critical. A speed of 0 scores Healthy,
        /// the same as 1.0. The cases with no speed penalty show that CPU, memory and the grid and
        /// entity pressures alone can push a sample from Warning to Critical.
        /// </summary>
        [Theory]
        [InlineData(1.0, 10, 100, 0, 0, 100, "Healthy")]
        [InlineData(0.0, 10, 100, 0, 0, 100, "Healthy")]
        [InlineData(0.9, 10, 100, 0, 0, 100, "Warning")]
        [InlineData(0.7, 10, 100, 0, 0, 70, "High Load")]
        [InlineData(0.5, 10, 100, 0, 0, 45, "Critical")]
        [InlineData(1.0, 80, 11000, 75, 75, 69, "Warning")]
        [InlineData(1.0, 80, 11000, 95, 95, 57, "High Load")]
        [InlineData(1.0, 90, 13000, 95, 95, 30, "Critical")]
        public void HealthScoreAndLabelFollowTheThresholds(double speed, double cpu, double memory, int grid, int entity, int score, string label)
        {
            var snapshot = new ProfilerSnapshot { SimulationSpeed = speed, ProcessCpuPercent = cpu, WorkingSetMb = memory, GridPressureScore = grid, EntityPressureScore = entity };
            ProfilerHealthEvaluator.Evaluate(snapshot, Defaults());
            Assert.Equal(score, snapshot.HealthScore);
            Assert.Equal(label, snapshot.Health);
        }

        [Fact]
        public void ReasonNamesEachUnhealthySignal()
        {
            var config = Defaults();
            // Speed 0.9 with CPU 84% gives no reason at all, so neither value crosses a threshold.
            Assert.Null(ProfilerHealthEvaluator.BuildReason(new ProfilerSnapshot { SimulationSpeed = 0.9, ProcessCpuPercent = 84 }, config));
            // Reasons are joined with ", " in the order speed, CPU, memory, grid pressure. A speed
            // of 0.8 is called slow, not critical.
            Assert.Equal("slow simulation speed 0.800, CPU 90.0%, memory 13000 MB, estimated grid pressure 95/100",
                ProfilerHealthEvaluator.BuildReason(new ProfilerSnapshot { SimulationSpeed = 0.8, ProcessCpuPercent = 90, WorkingSetMb = 13000, GridPressureScore = 95 }, config));
        }

        [Fact]
        public void GridPressureAddsCappedComponentsAndLevels()
        {
            var config = Defaults();
            // Each field is large enough to score its component. Applied to this grid, the capped
            // components add up to 26+18+14+14+13+9+10+6 = 110, and the total is capped at 100.
            var busy = new GridMetric { LinearSpeed = 50, AngularSpeed = 2, MechanicalBlocks = 30, SubgridCount = 12, ScriptBlocks = 10, ActiveTools = 30, ActiveProductionBlocks = 20, Blocks = 20000, Pcu = 100000 };
            PressureScore score = DiagnosticScoring.ScoreGrid(busy, config);
            Assert.Equal(new[] { 26, 18, 14, 14, 13, 9, 10, 6 }, score.Components.Select(item => item.Points));
            Assert.Equal(100, score.Value);
            Assert.Equal("CRITICAL", score.Level);
            // Only speed and block count are set, and together they score 12. With a PCU of 0 the
            // PCU component is left out entirely, not added as zero.
            PressureScore quiet = DiagnosticScoring.ScoreGrid(new GridMetric { LinearSpeed = 25, Blocks = 10000 }, config);
            Assert.Equal(12, quiet.Value);
            Assert.DoesNotContain(quiet.Components, item => item.Name == "PCU signal");
            // With default thresholds, below 40 is LOW, 40 to 69 is MODERATE, 70 to 89 is HIGH,
            // and 90 or more is CRITICAL.
            Assert.Equal(new[] { "LOW", "MODERATE", "MODERATE", "HIGH", "CRITICAL" }, new[] { 39, 40, 69, 70, 90 }.Select(value => DiagnosticScoring.Level(value, config)));
        }

        [Fact]
        public void ConfidenceGrowsWithEvidence()
        {
            var current = new GridMetric { ActiveTools = 1, Pressure = new PressureScore { Value = 60 } };
            var previous = new GridMetric { Pressure = new PressureScore { Value = 45 } };
            // An empty grid with no previous sample, a 0.04 speed drop and no samples scores the
            // minimum, 10.
            Assert.Equal(10, DiagnosticScoring.Confidence(new GridMetric(), null, 0.04, 0));
            // Full evidence scores 100: an active tool, a previous sample with pressure rising
            // from 45 to 60, a 0.2 drop and 5 samples.
            Assert.Equal(100, DiagnosticScoring.Confidence(current, previous, 0.2, 5));
            // The same evidence without a previous sample and with a smaller drop scores 70.
            Assert.Equal(70, DiagnosticScoring.Confidence(current, null, 0.05, 5));
            Assert.Equal(new[] { "LOW", "MODERATE", "HIGH", "VERY HIGH" }, new[] { 44, 45, 70, 85 }.Select(DiagnosticScoring.ConfidenceLevel));
            // 55% fills six of the ten bar cells.
            Assert.Equal("██████░░░░ 55%", DiagnosticScoring.Progress(55));
        }

        [Fact]
        public void GridQueryFindsByIdRankExactPartialAndQuotedName()
        {
            // These ids and names let the cases below tell an entity id apart from a rank: "1" is
            // Base's id, while "2" is only a rank.
            GridMetric alpha = new GridMetric { EntityId = 5, Name = "Alpha Base" }, baseGrid = new GridMetric { EntityId = 1, Name = "Base" }, beta = new GridMetric { EntityId = 77, Name = "Beta" };
            var snapshot = new ProfilerSnapshot { AllGrids = new List<GridMetric> { alpha, baseGrid, beta }, TopGrids = new List<GridMetric> { beta, alpha, baseGrid } };
            // An entity id is checked before a rank: "1" gives Base (id 1), not Beta, which is
            // rank 1.
            Assert.Same(beta, GridQueryResolver.Resolve(snapshot, "77"));
            Assert.Same(baseGrid, GridQueryResolver.Resolve(snapshot, "1"));
            // No grid has id 2, so "2" is read as rank 2 in TopGrids, which is Alpha. "4" is
            // neither an id nor a rank in a list of three.
            Assert.Same(alpha, GridQueryResolver.Resolve(snapshot, "2"));
            Assert.Null(GridQueryResolver.Resolve(snapshot, "4"));
            // An exact name match, without regard to case, wins over the partial match "Alpha
            // Base". "et" matches only Beta as a substring. Quotes are stripped before matching.
            Assert.Same(baseGrid, GridQueryResolver.Resolve(snapshot, "base"));
            Assert.Same(beta, GridQueryResolver.Resolve(snapshot, "et"));
            Assert.Same(alpha, GridQueryResolver.Resolve(snapshot, "\"alpha base\""));
            Assert.Null(GridQueryResolver.Resolve(null, "Beta"));
            // With the flag set, a trailing "detailed" is recognized in any case and split off,
            // and the quotes around the name are removed. With the flag cleared, "detailed" stays
            // part of the value. Blank text falls back to the given default.
            GridQuery parsed = GridQueryResolver.Parse("\"Alpha Base\" DETAILED", "ignored", true);
            Assert.Equal("Alpha Base", parsed.Value);
            Assert.True(parsed.Detailed);
            Assert.Equal("Base detailed", GridQueryResolver.Parse("Base detailed", null, false).Value);
            Assert.Equal("fallback", GridQueryResolver.Parse(" ", "fallback", true).Value);
        }

        [Fact]
        public void BlocksAreClassifiedByDefinitionThenRuntimeType()
        {
            // The definition id is checked first: PistonBase gives Piston even though the runtime
            // type is a rotor stator. If the definition is empty or null, the runtime type name is
            // used, with its namespace or "Outer+" prefix ignored.
            Assert.Equal(MechanicalBlockKind.Piston, BlockClassification.Mechanical("MyObjectBuilder_PistonBase", "MyMotorStator"));
            Assert.Equal(MechanicalBlockKind.Rotor, BlockClassification.Mechanical("", "Sandbox.Game.Entities.Blocks.MyMotorAdvancedStator"));
            Assert.Equal(MechanicalBlockKind.None, BlockClassification.Mechanical("MyObjectBuilder_Refinery", "MyRefinery"));
            Assert.Equal(AutomationBlockKind.Timer, BlockClassification.Automation("VRage.ObjectBuilders.MyObjectBuilder_TimerBlock", null));
            Assert.Equal(AutomationBlockKind.Sensor, BlockClassification.Automation(null, "Outer+MySensorBlock"));
            Assert.Equal(AutomationBlockKind.Ai, BlockClassification.Automation("", "Sandbox.MyOffensiveCombatBlock"));
            Assert.Equal(AutomationBlockKind.None, BlockClassification.Automation("MyObjectBuilder_ShipDrill", "MyShipDrill"));
        }

        [Fact]
        public void NormalizeClampsAndOrdersSettings()
        {
            // Every value here is outside its allowed range or out of order, so each assertion
            // below shows one correction.
            var config = new ProfilerPlusConfig { SampleIntervalSeconds = 1, GridPressureModerate = 80, GridPressureHigh = 50, GridPressureCritical = 60, CriticalSimulationThreshold = 0.9, NormalDetailedAnalysisSeconds = 1, InGameCommandLayout = "compact", DiscordWebhookName = " " };
            config.Normalize("default-data");
            // The interval is raised to its 2 second minimum. The grid levels are pushed to one
            // above the level before (80, 81, 82). The critical speed is capped at 0.85, the
            // detailed analysis time is raised to 2, the layout name is cased, an empty data
            // directory takes the default given to Normalize, and a blank webhook name takes the
            // default name.
            Assert.Equal(2, config.SampleIntervalSeconds);
            Assert.Equal(new[] { 80, 81, 82 }, new[] { config.GridPressureModerate, config.GridPressureHigh, config.GridPressureCritical });
            Assert.Equal(0.85, config.CriticalSimulationThreshold);
            Assert.Equal(2, config.NormalDetailedAnalysisSeconds);
            Assert.Equal("Compact", config.InGameCommandLayout);
            Assert.Equal("default-data", config.DataDirectory);
            Assert.Equal("DORTATIA Profiler+", config.DiscordWebhookName);
        }

        [Fact]
        public void TopGridsRankOnlyGridsWithMinimumBlocks()
        {
            using (var host = new Host())
            {
                // With a minimum of one block, all three grids are ranked.
                Assert.Contains("Showing 3 ranked grids", host.Run("!profilerplus snapshot", "!profilerplus topgrids 5"));
                // The config file is edited on disk, so the new minimum takes effect only after
                // reload.
                File.WriteAllText(host.Config, File.ReadAllText(host.Config).Replace("<MinimumTopGridBlocks>1<", "<MinimumTopGridBlocks>100<"));
                Assert.Contains("Showing 1 ranked grids\n#1 Big Miner", host.Run("!profilerplusadmin reload", "!profilerplus snapshot", "!profilerplus topgrids 5"));
                // Grids too small to be ranked can still be found by name, but "why 2" finds no
                // rank 2 because only one grid is ranked.
                Assert.Contains("Small Arm • ID 502", host.Run("!profilerplus grid Small Arm"));
                Assert.Contains("No sampled grid matched '2'", host.Run("!profilerplus why 2"));
            }
        }

        [Fact]
        public void DiscordFallsBackHonoursIncludeSettingsAndRetries()
        {
            using (var receiver = new Receiver())
            using (var host = new Host(receiver.Settings("<DiscordPerformanceAlertWebhookUrl>" + receiver.Url + "perf</DiscordPerformanceAlertWebhookUrl><DiscordIncludeRecommendations>false</DiscordIncludeRecommendations>"
                + "<DiscordIncludeConfidence>false</DiscordIncludeConfidence><DiscordIncludeProgressBars>false</DiscordIncludeProgressBars><DiscordMaximumOffenders>1</DiscordMaximumOffenders><OwnerlessGridWarningCount>0</OwnerlessGridWarningCount><DiscordRetryCount>2</DiscordRetryCount>")))
            {
                // World health has no URL of its own here, so it falls back to the main URL. Top
                // grids goes to the performance URL. Posts[0] comes before the three commands.
                host.Run("!profilerplus snapshot", "!profilerplusadmin webhook world", "!profilerplusadmin webhook top", "!profilerplusadmin webhook player Alice");
                DiscordProfilerWebhook.FlushAsync(10000).Wait();
                string[] posts = receiver.Posts.ToArray();
                Assert.StartsWith("/main", posts[0]);
                Assert.StartsWith("/main", posts[1]);
                // An ownerless warning count of 0 makes the world post report ownerless grids.
                // Recommendations are switched off.
                Assert.Contains("OWNERLESS", posts[1]);
                Assert.DoesNotContain("Recommendation", posts[1]);
                Assert.StartsWith("/perf", posts[2]);
                Assert.Contains("#1 Big Miner", posts[2]);
                // The maximum of one offender leaves only "#1" in the top grids post.
                Assert.DoesNotContain("#2 ", posts[2]);
                Assert.DoesNotContain("Confidence", posts[3]);
                // With progress bars off, no post anywhere contains a bar cell.
                Assert.DoesNotContain("█", receiver.All());

                // Every attempt now gets HTTP 500. A retry count of 2 means 3 attempts, so the
                // total goes from 4 posts to 7.
                receiver.Status = 500;
                host.Run("!profilerplusadmin webhook health");
                DiscordProfilerWebhook.FlushAsync(10000).Wait();
                Assert.Equal(7, receiver.Posts.Count);
                Assert.Contains("Discord SERVER HEALTH embed failed after 3 attempt(s): HTTP 500", File.ReadAllText(host.Data("Diagnostics.log")));
                // Reset before disposal so that any post made when the host shuts down is not
                // refused.
                receiver.Status = 204;
            }
        }

        [Fact]
        public void WebhookStatusIsValidOnlyForAnEnabledDiscordUrl()
        {
            var config = Defaults();
            // A Discord URL alone is not enough: the status says valid only when the webhook is
            // also enabled.
            config.DiscordWebhookUrl = "https://discord.com/api/webhooks/1/token";
            Assert.DoesNotContain("valid", DiscordProfilerWebhook.GetStatus(config));
            config.EnableDiscordWebhook = true;
            Assert.Contains("valid", DiscordProfilerWebhook.GetStatus(config));
            // A local http address is not accepted as a Discord URL, even with the webhook
            // enabled.
            config.DiscordWebhookUrl = "http://127.0.0.1/api/webhooks/1/token";
            Assert.DoesNotContain("valid", DiscordProfilerWebhook.GetStatus(config));
        }

        [Fact]
        public void FlightRecordingHoldsTheWindowAroundTheIncident()
        {
            var config = Defaults();
            // The window is the incident time ± 1 minute. The incident is at -2.5 minutes, so only
            // the samples at -3 and -2 minutes fall inside it.
            config.FlightRecorderMinutesBefore = config.FlightRecorderMinutesAfter = 1;
            var store = new ProfilerDataStore(config);
            DateTime now = DateTime.UtcNow;
            string flight = Path.Combine(config.DataDirectory, "Incidents", "flight-X1.csv");
            store.AddSnapshot(new ProfilerSnapshot { TimestampUtc = now.AddMinutes(-5), GridCount = 1 });
            store.AddSnapshot(new ProfilerSnapshot { TimestampUtc = now.AddMinutes(-3), GridCount = 2 });
            store.StartIncident(new ProfilerIncident { Id = "X1", TimestampUtc = now.AddMinutes(-2.5) });
            store.AddSnapshot(new ProfilerSnapshot { TimestampUtc = now.AddMinutes(-2), GridCount = 3 });
            // The window is still open at -2 minutes, so nothing is written yet.
            Assert.False(File.Exists(flight));
            // A sample after the window's end closes the recording. Column 6 is GridCount, so the
            // file holds the header, then 2 and 3.
            store.AddSnapshot(new ProfilerSnapshot { TimestampUtc = now, GridCount = 4 });
            Assert.Equal(new[] { "GridCount", "2", "3" }, File.ReadAllLines(flight).Select(line => line.Split(',')[6]));
            // The latest sample has 4 grids and the previous one 3, so the change is (4 − 3) / 3 =
            // 33.33%. Both samples leave the speed at its default, so the speed change is 0.
            Assert.Equal(100 / 3.0, store.CompareLatest().GridChangePercent, 6);
            Assert.Equal(0, store.CompareLatest().SimulationSpeedChangePercent);
            // The temp data directory from Defaults() is removed here, since no Host disposes it.
            Directory.Delete(config.DataDirectory, true);
        }
    }
}

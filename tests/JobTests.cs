/*
 * Drives the plugin end to end through a Host that runs chat and console lines and returns the
 * answer text, with a Receiver that records webhook posts. Each test builds a fresh Host from a
 * settings fragment or a raw config file, takes samples with "!profilerplus snapshot" or the
 * sampling timer, and then checks command answers, the files in the data directory, the
 * DataStore's state or the recorded posts. Webhook deliveries are queued, so tests call
 * DiscordProfilerWebhook.FlushAsync before reading receiver.Posts.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using EvtaNia.Services;
using Xunit;

namespace ProfilerPlus.Tests
{
    /// <summary>One test a job of JOBS.md, through the plugin as the stand-in server runs it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Each case is a pipe-separated list of lines run in order on a host that already holds
        /// one sample. For example, "simspeed 0.5|snapshot|compare" compares a 0.5 sample against
        /// the earlier 1.0 sample, so the SimSpeed bar shows 50% and a change of -50.0%. In the
        /// snapshot case, "a" is saved at 1.0 and "b" after 0.8, so comparing them gives -20.0%;
        /// the lookup of "A" shows that snapshot names are matched without regard to case.
        /// </summary>
        [Theory]
        [InlineData("!profilerplus help", "› !profilerplus compare snapshots <first> <second>")]
        [InlineData("!profilerplus status", "Grids / Blocks / Floating: 3 / 1215 / 2")]
        [InlineData("!profilerplus report 5", "1 retained samples")]
        [InlineData("!profilerplus topgrids 1", "#1 Big Miner")]
        [InlineData("!profilerplus grid \"Big Miner\" detailed", "Score explanation:\n+")]
        [InlineData("!profilerplus why 1", "WHY THIS SCORE?\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━\nBig Miner")]
        [InlineData("simspeed 0.5|!profilerplus snapshot|!profilerplus compare", "SimSpeed           █████░░░░░  50%  ▼ -50.0%")]
        [InlineData("!profilerplus entities", "Total / Floating: 7 / 2")]
        [InlineData("!profilerplus players 5", "Grids / Blocks / Identity: 2 / 1210 / 11")]
        [InlineData("!profilerplus player Alice", "Identity / Steam: 11 / 76561198000000011")]
        [InlineData("!profilerplus worldhealth", "No supported indicators were detected")]
        [InlineData("simspeed 0.5|!profilerplus snapshot|!profilerplus timeline 5", "SimSpeed changed from 1 to 0.5.")]
        [InlineData("!profilerplus snapshot save first|!profilerplus snapshot save second|!profilerplus snapshot list", "◆ second")]
        [InlineData("!profilerplus snapshot save a|simspeed 0.8|!profilerplus snapshot|!profilerplus snapshot save b|!profilerplus compare snapshots A b", "SimSpeed           ██░░░░░░░░  20%  ▼ -20.0%")]
        [InlineData("!profilerplus overhead", "Analysis / Persistence:")]
        [InlineData("!profilerplus data", "DORTATIA-ProfilerPlusData")]
        [InlineData("!profilerplusadmin help", "› !profilerplusadmin status")]
        [InlineData("!profilerplusadmin status", "DORTATIA Profiler+ v1.0.0-alpha.7")]
        [InlineData("!profilerplusadmin interval 30|!profilerplusadmin status", "Interval / History: 30s / 120m")]
        [InlineData("!profilerplusadmin reload", "✓ Configuration — Reloaded and validated")]
        [InlineData("!profilerplusadmin experiment start trial|simspeed 0.9|!profilerplus snapshot|!profilerplusadmin experiment end", "EXPERIMENT COMPLETE\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━\ntrial\n◆ SimSpeed           █░░░░░░░░░  10%  ▼ -10.0%")]
        [InlineData("!profilerplusadmin marker save \"before restart\"|!profilerplusadmin markers 5", "save\n  before restart")]
        public void CommandAnswersFromTheLatestSample(string lines, string expected)
        {
            // The Host is disposed at the end of each case, so no case sees another case's
            // samples, settings or files.
            using (var host = new Host())
            {
                // This first sample gives every command below something to answer from.
                host.Run("!profilerplus snapshot");
                Assert.Contains(expected, host.Run(lines.Split('|')));
            }
        }

        [Fact]
        public void StartAndStopControlTheSampler()
        {
            // Sampling is switched on in the settings so that stop and start act on a running
            // sampler.
            using (var host = new Host("<Enabled>true</Enabled>"))
            {
                // The answer checked is the one from start, which follows stop.
                Assert.Contains("✓ Sampling — Started", host.Run("!profilerplusadmin stop", "!profilerplusadmin start"));
                Assert.Contains("✗ Runtime sampler — Stopped", host.Run("!profilerplusadmin stop", "!profilerplusadmin status"));
            }
        }

        [Fact]
        public void LoadWritesCommentedConfigAndLeavesABrokenOneUnchanged()
        {
            // A host with no raw config writes a new config file, and that file must carry section
            // comments.
            using (var host = new Host())
                Assert.Contains("<!--CORE SAMPLING-->", File.ReadAllText(host.Config));
            // The value for the interval is not a number and the root element is not closed, so
            // the file cannot be read.
            using (var host = new Host(rawConfig: "<ProfilerPlusConfig><SampleIntervalSeconds>x</SampleIntervalSeconds>"))
            {
                // The unreadable file must stay exactly as written rather than be overwritten with
                // defaults.
                Assert.Equal("<ProfilerPlusConfig><SampleIntervalSeconds>x</SampleIntervalSeconds>", File.ReadAllText(host.Config));
                Assert.Contains("could not be read and was not changed", File.ReadAllText(host.Data("Diagnostics.log")));
                // Because the file could not be read, the defaults apply: a 10 second interval and
                // 120 minutes of history.
                Assert.Contains("Interval / History: 10s / 120m", host.Run("!profilerplusadmin status"));
            }
        }

        [Fact]
        public void TimerSamplesIntoHistoryFilesAndStopsOnUnload()
        {
            // A unique temp folder for fleet output. It is deleted at the end because it lies
            // outside the host's data directory.
            string fleet = Path.Combine(Path.GetTempPath(), "profilerplus-fleet-" + Guid.NewGuid().ToString("N"));
            // A 2 second interval keeps the wait for the timer short. The instance name contains a
            // space so the test can check how it appears in the fleet file name.
            using (var host = new Host("<Enabled>true</Enabled><SampleIntervalSeconds>2</SampleIntervalSeconds><FleetDirectory>" + fleet + "</FleetDirectory><ServerInstanceName>Alpha One</ServerInstanceName>"))
            {
                // Polls for up to 200 × 50 ms, which is 10 seconds, until the timer has stored a
                // sample. It returns quietly on timeout, so a sampler that never runs fails at the
                // asserts below.
                Action firstSample = () => { for (int i = 0; i < 200 && host.Plugin.DataStore.GetLatest() == null; i++) Thread.Sleep(50); };
                firstSample();
                // A history file dated 30 days back is planted so the test can check that reload
                // and the next sample prune it.
                string old = Path.Combine(host.Data("History"), "history-2000-01-01.csv");
                File.WriteAllText(old, "old");
                File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-30));
                host.Run("!profilerplusadmin reload");
                firstSample();
                Assert.Equal(3, host.Plugin.DataStore.GetLatest().GridCount);
                Assert.False(File.Exists(old));
                Assert.Contains(",3,1215,", File.ReadAllText(Path.Combine(host.Data("History"), "history-" + DateTime.UtcNow.ToString("yyyy-MM-dd") + ".csv")));
                Assert.Contains("profilerplus_grids{server=\"Alpha One\"} 3", File.ReadAllText(host.Data("profilerplus.prom")));
                // The space in "Alpha One" becomes an underscore in the fleet file name.
                Assert.Contains("\"BlockCount\": 1215", File.ReadAllText(Path.Combine(fleet, "Alpha_One.json")));
                host.Run("unload");
                // Unload must stop the timer, not just skip samples.
                Assert.False(host.Plugin.Sampler.IsRunning);
            }
            Directory.Delete(fleet, true);
        }

        [Fact]
        public void UnhealthySamplesOpenEscalateAndRecoverAnIncident()
        {
            // Two unhealthy samples in a row are required before an incident opens.
            using (var host = new Host("<ConsecutiveAlertSamples>2</ConsecutiveAlertSamples>"))
            {
                // One slow sample is not enough, so the incident list must still be empty.
                host.Run("simspeed 0.5", "!profilerplus snapshot");
                Assert.Contains("No profiler incidents", host.Run("!profilerplus incidents"));
                // The second slow sample reaches the threshold of 2 and opens the incident, which
                // names the 0.5 speed.
                Assert.Contains("critical simulation speed 0.500", host.Run("!profilerplus snapshot", "!profilerplus incidents"));
                var incident = host.Plugin.DataStore.GetIncidents(1)[0];
                Assert.Contains("Big Miner", incident.Findings[0].Subject);
                // Moving the incident's start back 31 minutes makes it old enough for the next
                // unhealthy sample to escalate it. Escalation also writes the flight recording
                // checked below.
                incident.TimestampUtc = incident.TimestampUtc.AddMinutes(-31);
                host.Run("!profilerplus snapshot");
                Assert.True(incident.Escalated);
                Assert.True(File.Exists(Path.Combine(host.Data("Incidents"), "flight-" + incident.Id + ".csv")));
                Thread.Sleep(300);
                // A healthy sample after escalation closes the incident, which is then saved as
                // recovered.
                host.Run("simspeed 1", "!profilerplus snapshot");
                Assert.Contains("\"Recovered\": true", File.ReadAllText(Path.Combine(host.Data("Incidents"), "incident-" + incident.Id + ".json")));
            }
        }

        [Fact]
        public void DiscordReceivesOnlineIncidentEscalationAndRecoveryEmbeds()
        {
            // Two using blocks, so the host is disposed before the receiver.
            using (var receiver = new Receiver())
            using (var host = new Host(receiver.Settings()))
            {
                // A healthy sample comes first, then three slow ones. With default settings, the
                // test expects these to open an incident.
                host.Run("!profilerplus snapshot", "simspeed 0.5", "!profilerplus snapshot", "!profilerplus snapshot", "!profilerplus snapshot");
                // The incident's start is moved back past the escalation age, so the next slow
                // sample escalates it.
                host.Plugin.DataStore.GetIncidents(1)[0].TimestampUtc -= TimeSpan.FromMinutes(31);
                host.Run("!profilerplus snapshot");
                Thread.Sleep(300);
                host.Run("simspeed 1", "!profilerplus snapshot");
                // Deliveries are queued, so the test waits up to 10 seconds for them to finish
                // before it reads the posts.
                DiscordProfilerWebhook.FlushAsync(10000).Wait();
                // Takes the text between "title":" and the next quote in each post's JSON body.
                // The order of titles is the order in which the posts arrived.
                string[] titles = receiver.Posts.Select(post => post.Split(new[] { "\"title\":\"" }, StringSplitOptions.None)[1].Split('"')[0]).ToArray();
                Assert.Equal(new[] { "DORTATIA PROFILER+ • SERVER ONLINE", "DORTATIA PROFILER+ • PERFORMANCE INCIDENT", "DORTATIA PROFILER+ • INCIDENT ESCALATED", "DORTATIA PROFILER+ • INCIDENT RECOVERED" }, titles);
                // Each post is recorded as its path followed by its body. Every one went to the
                // main URL and carries the configured username.
                Assert.All(receiver.Posts, post => Assert.StartsWith("/main {\"username\":\"DORTATIA Profiler+\"", post));
            }
        }

        [Fact]
        public void CleanupWindowAndChangedFingerprintRecordMarkers()
        {
            // A cleanup interval of one minute makes the first sample record a PRE_CLEANUP marker.
            using (var host = new Host("<EssentialsCleanupIntervalMinutes>1</EssentialsCleanupIntervalMinutes>"))
            {
                Assert.Contains("PRE_CLEANUP", host.Run("!profilerplus snapshot", "!profilerplusadmin markers"));
                // Overwriting the saved fingerprint with a different mod list makes the next start
                // see a change. The plugin's own assembly is then reported as added.
                File.WriteAllText(host.Data("runtime-fingerprint.txt"), "OtherMod 1.0.0.0");
                host.Restart();
                Assert.Contains("STARTUP\n  Plugin/mod fingerprint changed. Added: EvtaNia.ProfilerPlus", host.Run("!profilerplusadmin markers"));
                // On a second restart the fingerprint matches what the previous start saved, so no
                // STARTUP marker is expected.
                host.Restart();
                Assert.Contains("No operational markers", host.Run("!profilerplusadmin markers"));
            }
        }

        [Fact]
        public void DisposeDeliversTheOfflineEmbed()
        {
            using (var receiver = new Receiver())
            {
                // The host is disposed by hand, not in a using block, so the offline post can be
                // checked while the receiver is still alive.
                var host = new Host(receiver.Settings());
                host.Run("!profilerplus snapshot");
                host.Dispose();
                Assert.Contains("SERVER OFFLINE", receiver.Posts.Last());
            }
        }

        [Fact]
        public void BaselineCountsEarlierRunsOnce()
        {
            using (var host = new Host())
            {
                // Two samples are taken before the restart: one at 1.0 and one at 0.5.
                host.Run("!profilerplus snapshot", "simspeed 0.5", "!profilerplus snapshot");
                host.Restart();
                // The third sample comes after the restart, and the reload must not count the
                // earlier samples twice. The baseline covers exactly 3 samples.
                Assert.Contains("3 samples across restarts", host.Run("!profilerplus snapshot", "!profilerplusadmin reload", "!profilerplus baseline"));
                // The post-restart sample is at 1.0, so the average is (1.0 + 0.5 + 1.0) / 3 =
                // 0.833, shown as 83%.
                Assert.Contains("Average SimSpeed   ████████░░  83%  0.833", host.Run("!profilerplus baseline"));
            }
        }

        [Fact]
        public void ExportWritesTheWindowAsCsv()
        {
            using (var host = new Host())
            {
                // Export with no samples gives a plain message instead of a file path.
                Assert.Equal("No profiler samples are available to export.", host.Run("!profilerplus export 5"));
                string answer = host.Run("!profilerplus snapshot", "!profilerplus snapshot", "!profilerplus export 5");
                // The answer is the fixed prefix followed by the file path. The file holds a
                // header row and the two samples, which makes 3 lines.
                string[] lines = File.ReadAllLines(answer.Substring("Profiler history exported to: ".Length));
                Assert.Equal(3, lines.Length);
                Assert.StartsWith("TimestampUtc,SimulationSpeed,", lines[0]);
            }
        }

        [Fact]
        public void WebhookCommandsRouteToTheirUrlsWithValues()
        {
            // Only world health gets its own URL, the receiver's address with "world" appended.
            // The other webhook commands post to the main URL.
            using (var receiver = new Receiver())
            using (var host = new Host(receiver.Settings("<DiscordWorldHealthWebhookUrl>" + receiver.Url + "world</DiscordWorldHealthWebhookUrl>")))
            {
                host.Run("!profilerplus snapshot", "!profilerplusadmin webhook health", "!profilerplusadmin webhook top", "!profilerplusadmin webhook grid \"Small Arm\"",
                    "!profilerplusadmin webhook player Alice", "!profilerplusadmin webhook world", "!profilerplusadmin webhook test");
                // Waits up to 10 seconds until the diagnostics log exists and mentions a delivery.
                // The test embed is sent in the background, so the log line may arrive after the
                // command returns.
                for (int i = 0; i < 200 && !(File.Exists(host.Data("Diagnostics.log")) && File.ReadAllText(host.Data("Diagnostics.log")).Contains("delivered")); i++) Thread.Sleep(50);
                DiscordProfilerWebhook.FlushAsync(10000).Wait();
                Assert.Contains("Discord test embed delivered.", File.ReadAllText(host.Data("Diagnostics.log")));
                // All posts are read as one string, so each check below finds its embed wherever
                // it arrived.
                string all = receiver.All();
                Assert.Contains("Grids / Blocks / Floating\",\"value\":\"3 / 1215 / 2\"", all);
                Assert.Contains("#1 Big Miner", all);
                Assert.Contains("GRID ANALYSIS\",\"description\":\"Small Arm • ID 502\"", all);
                Assert.Contains("\"name\":\"Identity / Steam\",\"value\":\"11 / 76561198000000011\"", all);
                Assert.Contains("/world {\"username\":\"DORTATIA Profiler+\",\"embeds\":[{\"title\":\"DORTATIA PROFILER+ • WORLD HEALTH\"", all);
                // A grid name that matches nothing gives an answer in game instead of a post.
                Assert.Contains("No sampled grid matched 'Nothing'", host.Run("!profilerplusadmin webhook grid Nothing"));
            }
        }

        [Fact]
        public void SupportBundleHoldsNoWebhookUrl()
        {
            // The data directory is set outside the default location, so the test removes it after
            // the host is disposed.
            string data = Path.Combine(Path.GetTempPath(), "profilerplus-data-" + Guid.NewGuid().ToString("N"));
            using (var host = new Host("<DataDirectory>" + data + "</DataDirectory><DiscordWebhookUrl>https://discord.com/api/webhooks/1/secret</DiscordWebhookUrl>"))
            {
                // The webhook URL, token included, is written into the diagnostics log on purpose
                // so the bundle has to mask it.
                host.Plugin.WriteDiagnostic("posting to https://discord.com/api/webhooks/1/secret");
                string answer = host.Run("!profilerplus snapshot", "!profilerplusadmin supportbundle 5");
                // The bundle path follows the "Created — " marker in the answer.
                string path = answer.Substring(answer.IndexOf("Created — ") + "Created — ".Length);
                using (var zip = ZipFile.OpenRead(path))
                {
                    // The bundle must hold these six entries, in this order.
                    Assert.Equal(new[] { "settings.json", "history.csv", "incidents.json", "markers.json", "latest.json", "Diagnostics.log" }, zip.Entries.Select(entry => entry.Name));
                    // The token text must appear in no entry, including the log line written
                    // above.
                    foreach (var entry in zip.Entries)
                        using (var reader = new StreamReader(entry.Open())) Assert.DoesNotContain("secret", reader.ReadToEnd());
                }
            }
            Directory.Delete(data, true);
        }

        [Fact]
        public void IncidentCommandsAcknowledgeNoteAndEscalate()
        {
            // A threshold of 1 lets a single slow sample open the incident.
            using (var host = new Host("<ConsecutiveAlertSamples>1</ConsecutiveAlertSamples>"))
            {
                host.Run("simspeed 0.5", "!profilerplus snapshot");
                var incident = host.Plugin.DataStore.GetIncidents(1)[0];
                // An unknown ID is rejected.
                Assert.Contains("✗ Incident — No matching incident ID", host.Run("!profilerplusadmin incident ack NOPE"));
                // The ID is given in lower case, so a match shows that incident IDs are compared
                // without regard to case. The console acts as SERVER.
                Assert.Contains("✓ Owner — SERVER", host.Run("!profilerplusadmin incident ack " + incident.Id.ToLowerInvariant() + " \"on it\""));
                host.Run("!profilerplusadmin incident note " + incident.Id + " \"grinder found\"", "!profilerplusadmin incident escalate " + incident.Id);
                Assert.True(incident.Acknowledged && incident.Escalated);
                // Ack, note and escalate each add a note, so the escalation note sits at index 2.
                Assert.EndsWith("SERVER: Manually escalated in game", incident.AdminNotes[2]);
                // Notes are written to the incident's JSON file, not only kept in memory.
                Assert.Contains("SERVER: grinder found", File.ReadAllText(Path.Combine(host.Data("Incidents"), "incident-" + incident.Id + ".json")));
            }
        }
    }
}

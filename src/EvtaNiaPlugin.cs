/*
 * Torch plugin entry point. It loads settings from the plugin storage folder, or falls back to a
 * normalized default config and logs the load error. From that config it builds the data store,
 * the command presentation and the sampler, then starts and stops the sampler as game sessions
 * load and unload. A reload rebuilds every service from the new config and restarts sampling if a
 * session is already loaded. On dispose it queues a lifecycle webhook message with the latest data
 * and the session length, waits briefly for it to send, then tears the services down.
 */
using System;
using System.IO;
using System.Reflection;
using Torch;
using Torch.API;
using Torch.API.Session;
using EvtaNia.Services;

namespace EvtaNia
{
    public sealed class EvtaNiaPlugin : TorchPluginBase
    {
        /// <summary>
        /// Set only in Init, so ReloadConfiguration and SaveConfiguration depend on Init having run
        /// first.
        /// </summary>
        private string configPath;
        private string defaultDataDirectory;
        /// <summary>
        /// Stays default until a SessionLoaded event fires, in which case Dispose reports a zero
        /// session duration.
        /// </summary>
        private DateTime sessionStartedUtc;

        public static EvtaNiaPlugin Instance { get; private set; }
        public EvtaNia.Configuration.ProfilerPlusConfig Config { get; private set; }
        public ProfilerDataStore DataStore { get; private set; }
        public ProfilerSampler Sampler { get; private set; }
        public EvtaNia.Models.ProfilerExperiment ActiveExperiment { get; set; }

        public override void Init(ITorchBase torch)
        {
            base.Init(torch);
            Instance = this;
            configPath = Path.Combine(StoragePath, "DORTATIA-ProfilerPlus.cfg");
            defaultDataDirectory = Path.Combine(StoragePath, "DORTATIA-ProfilerPlusData");
            string error;
            EvtaNia.Configuration.ProfilerPlusConfig loaded;
            if (EvtaNia.Configuration.ProfilerPlusConfigFile.TryLoad(configPath, defaultDataDirectory, out loaded, out error))
            {
                Config = loaded;
            }
            else
            {
                Config = new EvtaNia.Configuration.ProfilerPlusConfig();
                Config.Normalize(defaultDataDirectory);
                // Config is assigned and normalized before this call because WriteDiagnostic reads
                // Config.DataDirectory; with a null Config the write would throw inside its own
                // catch and the error would be silently lost.
                WriteDiagnostic(error);
            }

            InitializeServices();
            Torch.SessionLoaded += OnSessionLoaded;
            Torch.SessionUnloaded += OnSessionUnloaded;

            // A plugin loaded into an already running session gets no SessionLoaded event, so
            // sampling starts here, and sessionStartedUtc stays default.
            if (Torch.CurrentSession != null && Torch.CurrentSession.State == TorchSessionState.Loaded)
            {
                Sampler.Start();
            }
        }

        public override void Dispose()
        {
            Torch.SessionLoaded -= OnSessionLoaded;
            Torch.SessionUnloaded -= OnSessionUnloaded;
            if (DataStore != null && Config != null)
            {
                DiscordProfilerWebhook.EnqueueLifecycle(Config, false, DataStore.GetLatest(), sessionStartedUtc == default(DateTime) ? TimeSpan.Zero : DateTime.UtcNow - sessionStartedUtc);
                // The flush wait is bounded and any failure is swallowed so that shutdown always
                // continues to dispose the sampler.
                try { DiscordProfilerWebhook.FlushAsync(750).GetAwaiter().GetResult(); } catch (Exception) { }
            }
            Sampler?.Dispose();
            Sampler = null;
            DataStore = null;
            // Cleared only if it still points at this object, so disposing a stale instance does
            // not wipe a newer one.
            if (Instance == this) Instance = null;
            base.Dispose();
        }

        public bool ReloadConfiguration(out string error)
        {
            EvtaNia.Configuration.ProfilerPlusConfig loaded;
            // On failure, Config and the running services are left untouched and the error goes to
            // the caller.
            if (!EvtaNia.Configuration.ProfilerPlusConfigFile.TryLoad(configPath, defaultDataDirectory, out loaded, out error))
                return false;
            Config = loaded;
            var wasRunning = Torch.CurrentSession != null && Torch.CurrentSession.State == TorchSessionState.Loaded;
            // InitializeServices disposes the old sampler and creates a new one without starting
            // it, so sampling resumes only through the explicit Start below.
            InitializeServices();
            if (wasRunning) Sampler.Start();
            return true;
        }

        public void SaveConfiguration() =>
            EvtaNia.Configuration.ProfilerPlusConfigFile.Save(configPath, Config);

        public void InvokeOnGameThread(Action action)
        {
            if (action != null) Torch.InvokeBlocking(action);
        }

        public double GetSimulationSpeed()
        {
            try
            {
                // Looks the property up by reflection, including non-public members; a missing
                // property or any exception yields 0, and a read value is clamped to 0..1, so 1.2
                // becomes 1.
                var property = Torch.GetType().GetProperty("SimulationRatio", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property == null) return 0;
                return Math.Max(0, Math.Min(1, Convert.ToDouble(property.GetValue(Torch, null))));
            }
            catch (Exception) { return 0; }
        }

        public void WriteDiagnostic(string message)
        {
            // Any failure, including a null Config, is swallowed so diagnostics never throw into
            // callers.
            try
            {
                Directory.CreateDirectory(Config.DataDirectory);
                File.AppendAllText(Path.Combine(Config.DataDirectory, "Diagnostics.log"), DateTime.UtcNow.ToString("o") + " | " + message + Environment.NewLine);
            }
            catch (Exception) { }
        }

        private void InitializeServices()
        {
            // The previous sampler is disposed before its replacement and a new data store are
            // built from the current Config.
            Sampler?.Dispose();
            Directory.CreateDirectory(Config.DataDirectory);
            CommandPresentation.Configure(Config.InGameCommandLayout, Config.InGameGaugeWidth);
            DataStore = new ProfilerDataStore(Config);
            DataStore.CheckRuntimeFingerprint(Assembly.GetExecutingAssembly());
            Sampler = new ProfilerSampler(this);
        }

        private void OnSessionLoaded()
        {
            sessionStartedUtc = DateTime.UtcNow;
            Sampler?.Start();
        }

        private void OnSessionUnloaded() => Sampler?.Stop();
    }
}

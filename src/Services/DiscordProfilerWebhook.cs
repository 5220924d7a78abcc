/*
 * Reports whether Discord profiler alerts can be delivered and forwards each alert, report and
 * flush request to DiscordDeliveryService, which owns the queue. GetStatus checks the enable flag
 * first and then the five configured webhook URLs with IsValid. The Enqueue methods only hand
 * their arguments on, so they return without waiting for delivery, and FlushAsync is the way to
 * wait for queued messages.
 */
using EvtaNia.Configuration;
using System;
using System.Threading.Tasks;
using EvtaNia.Models;

namespace EvtaNia.Services
{
    public static class DiscordProfilerWebhook
    {
        /// <summary>
        /// Reads the delivery service's queue on every access, so the value can change between two
        /// reads.
        /// </summary>
        public static int QueueDepth => DiscordDeliveryService.QueueDepth;

        public static string GetStatus(ProfilerPlusConfig config)
        {
            // The enable flag is checked first, so a disabled config reports as disabled even when
            // its URLs are valid.
            if (!config.EnableDiscordWebhook)
            {
                return "Discord profiler alerts are disabled.";
            }

            // One valid URL among the five is enough to pass; a config with only the world-health
            // URL set, for example, still reaches the enabled message.
            if (!IsValid(config.DiscordWebhookUrl) &&
                !IsValid(config.DiscordServerHealthWebhookUrl) &&
                !IsValid(config.DiscordPerformanceAlertWebhookUrl) &&
                !IsValid(config.DiscordWorldHealthWebhookUrl) &&
                !IsValid(config.DiscordAdministrativeWebhookUrl))
            {
                return "Discord profiler alerts are enabled, but no complete HTTPS Discord webhook URL is configured.";
            }

            // The queue depth is read once here, so the message shows the depth at the moment of
            // the call.
            return "Discord profiler alerts are enabled and the webhook URL is valid. Queue depth: " + QueueDepth + ".";
        }

        public static Task<string> SendTestAsync(ProfilerPlusConfig config)
        {
            return DiscordDeliveryService.SendTestAsync(config);
        }

        public static void EnqueueIncident(ProfilerPlusConfig config, ProfilerIncident incident, ProfilerSnapshot snapshot)
        {
            DiscordDeliveryService.EnqueueIncident(config, incident, snapshot);
        }

        public static void EnqueueRecovery(ProfilerPlusConfig config, ProfilerIncident incident, ProfilerSnapshot snapshot)
        {
            DiscordDeliveryService.EnqueueRecovery(config, incident, snapshot);
        }

        public static void EnqueueHealth(ProfilerPlusConfig config, ProfilerSnapshot snapshot)
        {
            DiscordDeliveryService.EnqueueHealth(config, snapshot);
        }

        public static void EnqueueGrid(ProfilerPlusConfig config, GridMetric grid)
        {
            DiscordDeliveryService.EnqueueGrid(config, grid);
        }

        public static void EnqueuePlayer(ProfilerPlusConfig config, PlayerPressureMetric player)
        {
            DiscordDeliveryService.EnqueuePlayer(config, player);
        }

        public static void EnqueueWorldHealth(ProfilerPlusConfig config, WorldHealthSnapshot world)
        {
            DiscordDeliveryService.EnqueueWorldHealth(config, world);
        }

        public static void EnqueueTopPressure(ProfilerPlusConfig config, ProfilerSnapshot snapshot)
        {
            DiscordDeliveryService.EnqueueTopPressure(config, snapshot);
        }

        public static void EnqueueScheduledReport(ProfilerPlusConfig config, ProfilerSnapshot snapshot, ProfilerReport report, int incidentCount)
        {
            DiscordDeliveryService.EnqueueScheduledReport(config, snapshot, report, incidentCount);
        }

        public static void EnqueueLifecycle(ProfilerPlusConfig config, bool online, ProfilerSnapshot snapshot, TimeSpan sessionDuration)
        {
            DiscordDeliveryService.EnqueueLifecycle(config, online, snapshot, sessionDuration);
        }

        public static Task FlushAsync(int milliseconds)
        {
            return DiscordDeliveryService.FlushAsync(milliseconds);
        }

        public static Task SendIncidentAsync(ProfilerPlusConfig config, ProfilerIncident incident)
        {
            // The incident is queued with a null snapshot and the task completes at once; awaiting
            // it does not wait for the message to be sent.
            EnqueueIncident(config, incident, null);
            return Task.CompletedTask;
        }

        private static bool IsValid(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) &&
                   uri.Scheme == Uri.UriSchemeHttps &&
                   (uri.Host.EndsWith("discord.com", StringComparison.OrdinalIgnoreCase) ||
                    uri.Host.EndsWith("discordapp.com", StringComparison.OrdinalIgnoreCase)) &&
                   uri.AbsolutePath.IndexOf("/api/webhooks/", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}

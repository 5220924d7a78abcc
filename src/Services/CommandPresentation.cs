/*
 * Formats the lines of command output: a header, gauges, status and metric lines, ranked entries,
 * command lists and a footer. Two static fields set by Configure shape every later call. They
 * control the divider length, gauge bar width, label padding and metric bullet. The fields are
 * shared by all callers, and until Configure runs the output uses a 10-cell bar in the wide
 * layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EvtaNia.Services
{
    public static class CommandPresentation
    {
        private static int gaugeWidth = 10;
        private static bool compact;

        public static string Divider => compact ? "━━━━━━━━━━━━━━━━━━" : "━━━━━━━━━━━━━━━━━━━━━━━━━━━━";

        public static void Configure(string layout, int width)
        {
            compact = string.Equals(layout, "Compact", StringComparison.OrdinalIgnoreCase);
            // The width is clamped to 5..20 cells. A requested 50 becomes 20, and 0 becomes 5.
            gaugeWidth = Math.Max(5, Math.Min(20, width));
        }

        public static string Header(string title, string subtitle = null)
        {
            StringBuilder builder = new StringBuilder().Append("▰ DORTATIA PROFILER+ ▰ ").Append((title ?? string.Empty).ToUpperInvariant()).Append('\n').Append(Divider);
            if (!string.IsNullOrWhiteSpace(subtitle)) builder.Append('\n').Append(subtitle);
            return builder.ToString();
        }

        public static string Gauge(string label, int? value, string suffix = null)
        {
            // The N/A line skips label padding, so it does not align with filled gauges in the
            // wide layout.
            if (!value.HasValue) return "◆ " + label + "  [ N/A ]" + Suffix(suffix);
            int clamped = Math.Max(0, Math.Min(100, value.Value));
            // Cells are rounded away from zero. With a 10-cell bar, 45% gives 4.5, which becomes 5
            // filled and 5 empty cells.
            int filled = (int)Math.Round(clamped / 100d * gaugeWidth, MidpointRounding.AwayFromZero);
            string paddedLabel = compact ? label : label.PadRight(18);
            return "◆ " + paddedLabel + " " + new string('█', filled) + new string('░', gaugeWidth - filled) + " " + clamped.ToString().PadLeft(3) + "%" + Suffix(suffix);
        }

        public static string RatioGauge(string label, double value, double maximum = 1d, string suffix = null)
        {
            // A non-positive maximum or a non-finite value produces the N/A gauge instead of a
            // bar.
            if (maximum <= 0d || double.IsNaN(value) || double.IsInfinity(value)) return Gauge(label, null, suffix);
            // The ratio is clamped to 0..1 before scaling. For example, 0.75 of 1.5 gives 50%, and
            // any value over the maximum shows 100%.
            int percent = (int)Math.Round(Math.Max(0d, Math.Min(1d, value / maximum)) * 100d);
            // Without a caller suffix, the raw value is shown with three decimals.
            return Gauge(label, percent, suffix ?? value.ToString("0.000"));
        }

        public static string DeltaGauge(string label, double percent)
        {
            // Changes within ±0.05 show the neutral square rather than an arrow.
            string direction = percent > 0.05 ? "▲" : percent < -0.05 ? "▼" : "■";
            // The bar shows only the size of the change, capped at 100. A -250.4 change fills the
            // bar and reads "▼ -250.4%".
            int magnitude = Math.Min(100, (int)Math.Round(Math.Abs(percent)));
            return Gauge(label, magnitude, direction + " " + percent.ToString("+0.0;-0.0;0.0") + "%");
        }

        public static string Status(string label, bool healthy, string detail)
        {
            return (healthy ? "✓ " : "✗ ") + label + (string.IsNullOrWhiteSpace(detail) ? string.Empty : " — " + detail);
        }

        public static string Metric(string label, object value)
        {
            return (compact ? "· " : "◇ ") + label + ": " + (value ?? "N/A");
        }

        public static string Ranked(int index, string name, int score, string level)
        {
            return "#" + index + " " + name + "\n" + Gauge("Pressure", score, level);
        }

        public static string Commands(params string[] commands)
        {
            return string.Join("\n", (commands ?? Enumerable.Empty<string>()).Select(command => "› " + command));
        }

        public static string Footer(string text)
        {
            return Divider + "\n" + text;
        }

        private static string Suffix(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : "  " + value;
        }
    }
}

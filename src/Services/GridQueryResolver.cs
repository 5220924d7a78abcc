/*
 * Turns command text into a grid selector and finds the matching grid in a profiler snapshot.
 * Parse strips an optional trailing " detailed" flag and surrounding quotes. Resolve then tries an
 * exact EntityId, then a one-based rank into TopGrids, and otherwise looks the grid up by name.
 */
using System;
using System.Linq;
using EvtaNia.Models;

namespace EvtaNia.Services
{
    /// <summary>Parse result with a grid selector and optional detailed mode.</summary>
    public sealed class GridQuery
    {
        public string Value { get; set; }
        public bool Detailed { get; set; }
    }

    /// <summary>Resolves grids supplied as exact EntityId, top-N rank, or name.</summary>
    public static class GridQueryResolver
    {
        public static GridQuery Parse(string rawArgs, string fallback, bool allowDetail)
        {
            // Blank input falls back to the fallback text, and a null fallback becomes an empty
            // string.
            string remainder = string.IsNullOrWhiteSpace(rawArgs) ? (fallback ?? string.Empty) : rawArgs.Trim();
            bool detailed = false;
            // The leading space means a bare "detailed" with nothing before it stays the selector
            // and is not read as the flag.
            if (allowDetail && remainder.EndsWith(" detailed", StringComparison.OrdinalIgnoreCase))
            {
                detailed = true;
                // "\"My Ship\" detailed" becomes Value My Ship with Detailed set to true.
                remainder = remainder.Substring(0, remainder.Length - " detailed".Length).Trim();
            }
            remainder = Unquote(remainder.Trim());
            return new GridQuery { Value = remainder, Detailed = detailed };
        }

        public static GridMetric Resolve(ProfilerSnapshot snapshot, string query)
        {
            if (snapshot == null || string.IsNullOrWhiteSpace(query)) return null;
            string value = Unquote(query.Trim());
            long id;
            if (long.TryParse(value, out id))
            {
                GridMetric exact = snapshot.AllGrids.FirstOrDefault(item => item.EntityId == id);
                if (exact != null) return exact;
                // A number that matches no EntityId is read as a one-based rank, so "3" returns
                // TopGrids[2].
                if (id >= 1 && id <= snapshot.TopGrids.Count) return snapshot.TopGrids[(int)id - 1];
                return null;
            }
            // An exact case-insensitive name match wins over the first grid whose name contains
            // the text.
            return snapshot.AllGrids.FirstOrDefault(item => string.Equals(item.Name, value, StringComparison.OrdinalIgnoreCase))
                ?? snapshot.AllGrids.FirstOrDefault(item => item.Name.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static string Unquote(string value)
        {
            // One pair of quotes is removed only when both ends are quoted, and the inner text is
            // trimmed.
            return value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"' ? value.Substring(1, value.Length - 2).Trim() : value;
        }
    }
}

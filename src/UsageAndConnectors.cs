using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;


namespace Lorledor.Work
{
    public sealed record Usage(double FiveHour, DateTime FiveHourResets, double SevenDay, DateTime SevenDayResets)
    {
        public static Usage? From(JsonElement e)
        {
            JsonElement root, w;
            // Only a missing object returns null; a missing window inside it still yields a Usage
            // with -1 fields.
            if (!e.TryGetProperty("rate_limits", out root)
                || !root.TryGetProperty("claude_work", out w)) return null;
            (double f, DateTime fr) = Window(w, "five_hour");
            (double d, DateTime dr) = Window(w, "seven_day");
            return new(f, fr, d, dr);
        }

        /// <summary>Reads one limit window; a missing share is -1 and a missing reset is DateTime.MinValue.</summary>
        private static (double, DateTime) Window(JsonElement w, string name)
        {
            if (!w.TryGetProperty(name, out JsonElement limit))
                return (-1, DateTime.MinValue);
            double used = limit.TryGetProperty("utilization", out JsonElement u) && u.TryGetDouble(out double value)
                ? value : -1;
            // A fractional resets_at fails TryGetInt64 and so reads as MinValue.
            DateTime resets = limit.TryGetProperty("resets_at", out JsonElement r) && r.TryGetInt64(out long seconds)
                ? DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime : DateTime.MinValue;
            return (used, resets);
        }

        public string FiveHourText => FiveHour < 0 ? "–"
            : $"5‑hour: {FiveHour:0.#}% used · resets {FiveHourResets:HH:mm}";
        public string SevenDayText => SevenDay < 0 ? "–"
            : $"Weekly: {SevenDay:0.#}% used · resets {SevenDayResets:ddd HH:mm}";
    }

    /// <summary>A claude.ai connector, as MCP lists it.</summary>
    sealed record Connector(string Name, string Target, string Status)
    {
        public bool ClaudeAi => Name.StartsWith("claude.ai ", StringComparison.Ordinal);
        public bool Connected => Status.Contains('✓');
        public bool NeedsSignIn => Status.Contains("auth", StringComparison.OrdinalIgnoreCase);
        public bool Pending => Status.Contains("Pending");
        public bool Rejected => Status.Contains("Rejected");

        /// <summary>Namespaces a connector's tools by its name — runs of non-alphanumerics fold to single underscores.</summary>
        public string ToolPrefix => "mcp__" + Regex.Replace(Name, "[^A-Za-z0-9]+", "_") + "__";

        /// <summary>
        /// `claude mcp list` prints "  name: target - status".
        /// The first ": " ends the name and the last " - " starts the status.
        /// </summary>
        public static List<Connector> Parse(string listed)
        {
            var all = new List<Connector>();
            foreach (string line in listed.Replace("\r", "").Split('\n'))
            {
                string l = line.Trim();
                int i = l.IndexOf(": ", StringComparison.Ordinal),
                    j = l.LastIndexOf(" - ", StringComparison.Ordinal);
                // Requiring i > 0 drops lines with an empty name or no ": ", and j > i means the
                // last " - " must come after the name.
                if (i > 0 && j > i && !l.StartsWith('!')) // "! Server 'x' does not support tools" is a warning, not a server
                    all.Add(new(l[..i], l[(i + 2)..j], l[(j + 3)..]));
            }
            return all;
        }
    }
}

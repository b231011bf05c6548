/*
 * Holds the state of one watched pull request and saves part of it as a single pipe-separated
 * line. ToLine writes the folder, session, auto-fix mark and the last 60 Seen URLs, and FromLine
 * reads such a line back. Last, Subscribed, Why, Pending and the send counters are not written, so
 * they return to their defaults after a round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Lorledor.Work;

/// <summary>One watched PR.</summary>
public sealed class CiWatchEntry
{
    /// <summary>
    /// AutoFix is stored as this mark or as an empty field, and any other third field reads back as
    /// false.
    /// </summary>
    private const string AutoFixMark = "1";

    public string Folder { get; set; } = "";

    /// <summary>Owning session.</summary>
    public string SessionId { get; set; } = "";

    /// <summary>Auto-fix opted in.</summary>
    public bool AutoFix { get; set; }

    public PrState? Last { get; set; }

    /// <summary>Comment URLs already relayed.</summary>
    public List<string> Seen { get; set; } = new();
    /// <summary>The kinds of CI event this watch reports; "*" is every kind.</summary>
    public List<string> Subscribed { get; set; } = ["*"];

    public string Why { get; set; } = "";

    /// <summary>Cap of sends per day.</summary>
    public const int MaxPerDay = 5;
    public DateTime LastLook { get; set; }
    public int SentToday { get; set; }
    public DateTime SentDay { get; set; }

    public string? Pending { get; set; }

    /// <summary>
    /// Reading this line back relies on no field holding '|' and no Seen entry holding ','.
    /// </summary>
    public string ToLine() =>
        string.Join('|', Folder, SessionId, AutoFix ? AutoFixMark : "", string.Join(',', Seen.TakeLast(60)));

    public static CiWatchEntry? FromLine(string line)
    {
        var parts = line.Split('|');
        // A line with fewer than three fields or an empty Folder gives null. For example, "a|b"
        // gives null, while "a|b|1" gives AutoFix true with an empty Seen list.
        if (parts.Length < 3 || parts[0].Length == 0) return null;
        return new CiWatchEntry
        {
            Folder = parts[0],
            SessionId = parts[1],
            AutoFix = parts[2] == AutoFixMark,
            Seen = parts.Length > 3 ? parts[3].Split(',', StringSplitOptions.RemoveEmptyEntries).ToList() : new List<string>()
        };
    }
}

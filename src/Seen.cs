using System.Text.Json;

namespace Lorledor.Work;

/// <summary>
/// Which sessions have been read: the last write time seen for each, kept in seen.json in the data
/// folder. A session written after it was last seen reads as unread.
/// </summary>
internal static class Seen
{
    static string FilePath => Path.Combine(WorkIndex.Folder, "seen.json");
    static Dictionary<string, DateTime>? seen;
    static Dictionary<string, DateTime> Map => seen ??= Load();

    /// <summary>True once a session list has been known, so later lists can bring unread sessions.</summary>
    internal static bool Started { get; private set; }

    static Dictionary<string, DateTime> Load()
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(FilePath)) ?? new(); }
        catch (Exception) { return new(); }
    }

    static void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(Map));
    }

    internal static bool Unread(SessionInfo s) => Map.TryGetValue(s.Id, out var at) && s.LastWrite > at;

    /// <summary>Marks the sessions read; false when none was unread.</summary>
    internal static bool MarkRead(IEnumerable<SessionInfo> sessions)
    {
        var changed = false;
        foreach (var s in sessions)
            if (!Map.TryGetValue(s.Id, out var at) || at < s.LastWrite) { Map[s.Id] = s.LastWrite; changed = true; }
        if (changed) Save();
        return changed;
    }

    internal static void MarkUnread(IEnumerable<SessionInfo> sessions)
    {
        foreach (var s in sessions) Map[s.Id] = DateTime.MinValue;
        Save();
    }

    /// <summary>Takes in a session list; asRead counts every session not seen before as read.</summary>
    internal static void Know(IEnumerable<SessionInfo> sessions, bool asRead)
    {
        foreach (var s in sessions)
            if (!Map.ContainsKey(s.Id)) Map[s.Id] = asRead ? s.LastWrite : DateTime.MinValue;
        Started = true;
        Save();
    }
}

/* Latest selection, remembered per session, so searching again puts you back where you were. */

using System.Text.Json;
using Lorledor.UI;

namespace Lorledor.Work;

/// <summary>Latest selection, remembered per session, so searching again puts you back where you were.</summary>
internal static class Selections
{
    const int Cap = 500;
    static Dictionary<string, Saved>? cache;
    static readonly string FilePath = Path.Combine(WorkIndex.Folder, "selections.json");

    /// <summary>
    /// A missing or unreadable file starts an empty set.
    /// </summary>
    static Dictionary<string, Saved> All =>
        cache ??= TryLoad() ?? new();

    record Saved(int Entry, string Start, DateTime At);

    static Dictionary<string, Saved>? TryLoad()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, Saved>>(File.ReadAllText(FilePath))
                : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>A fresh place at the line the user had, or null. Records are immutable, so open each one again.</summary>
    public static StratumConversationPlace? Of(string sessionId) =>
        All.TryGetValue(sessionId, out var s) ? new StratumConversationPlace(s.Entry, 0, s.Start) : null;

    public static void Set(string sessionId, StratumConversationPlace? selection)
    {
        bool changed;
        if (selection == null)
            changed = All.Remove(sessionId);
        else
        {
            // The same entry and start count as unchanged, so the new timestamp stays in memory
            // and nothing is written.
            changed = !All.TryGetValue(sessionId, out var cur) || cur.Entry != selection.Entry || cur.Start != selection.Start;
            All[sessionId] = new Saved(selection.Entry, selection.Start, DateTime.Now);
        }
        if (!changed) return;
        // ToList snapshots the keys first, because removing while enumerating the dictionary would
        // throw. Only the 500 newest by At survive.
        foreach (var id in All.OrderByDescending(kv => kv.Value.At).Skip(Cap).Select(kv => kv.Key).ToList())
            All.Remove(id);
        try
        {
            Directory.CreateDirectory(WorkIndex.Folder);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(All));
            // Writing a temp file and then replacing keeps a crash mid-write from leaving a
            // truncated selections file.
            File.Move(tmp, FilePath, true);
        }
        catch (Exception) { }
    }
}

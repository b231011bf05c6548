using System.Text.Json;
using Lorledor.UI;

namespace Lorledor.Work;

// `Places` — where each session tab was last looked at, kept in one JSON file in the work folder.
// Given a session's remembered place, its tab opens where it was last looked at.
//
// The saved record is the conversation place ({Entry, Into, Start}) plus when it was
// recorded (for pruning).
//
// Loaded once and held; Set writes only when the place really changed (a near-equal
// record is not written back) and prunes to the 500 most recently looked at.
internal static class Places
{
    private const int Keep = 500;
    private static Dictionary<string, Saved>? cache;
    private static Dictionary<string, Saved> All
    {
        get
        {
            if (cache != null) return cache;
            try
            {
                cache = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, Saved>>(File.ReadAllText(FilePath))
                    : null;
            }
            catch
            {
                cache = null;
            }
            // A missing, unreadable or malformed file, or one holding JSON null, leaves an empty
            // map; that map is cached too, so the file is read at most once.
            return cache ??= new Dictionary<string, Saved>();
        }
    }
    public static Lorledor.UI.StratumConversationPlace? Of(string sessionId)
    {
        if (!All.TryGetValue(sessionId, out Saved? saved)) return null;
        return new Lorledor.UI.StratumConversationPlace(saved.Entry, saved.Into, saved.Start);
    }
    public static void Set(string sessionId, Lorledor.UI.StratumConversationPlace? place)
    {
        bool changed;
        if (place is null)
            changed = All.Remove(sessionId);
        else
        {
            // Into counts as changed only past 0.001, so 0.5 and 0.5004 are the same place.
            changed = !All.TryGetValue(sessionId, out Saved? existing)
                || existing.Entry != place.Entry || Math.Abs(existing.Into - place.Into) > 0.001 || existing.Start != place.Start;
            // An unchanged place keeps the recorded Into, so small steps add up until they count;
            // its At is still refreshed in memory without a write.
            All[sessionId] = changed ? new Saved(place.Entry, place.Into, place.Start, DateTime.Now) : existing! with { At = DateTime.Now };
        }
        if (!changed) return;
        // Keys are listed first because removing while enumerating All would throw; everything
        // past the 500 newest by At goes.
        foreach (string? key in All.OrderByDescending(kv => kv.Value.At).Skip(Keep).Select(kv => kv.Key).ToList()) All.Remove(key);
        // Save failures are ignored; the in-memory map still holds the change.
        try
        {
            Directory.CreateDirectory(WorkIndex.Folder);
            // Written to a side file and then moved over the real one, so a write that fails part
            // way never replaces the previous file.
            string path = FilePath + Module.ʘ(975);
            File.WriteAllText(path, JsonSerializer.Serialize(All));
            File.Move(path, FilePath, overwrite: true);
        }
        catch { }
    }
    private static readonly string FilePath = Path.Combine(WorkIndex.Folder, Module.ʘ(1034));
    private sealed record Saved(int Entry, double Into, string? Start, DateTime At);
}

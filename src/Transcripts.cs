using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lorledor.Work;

/// <summary>
/// Reads Claude CLI transcripts (%USERPROFILE%\.claude\projects\**\*.jsonl).
/// Streaming line reads so huge transcripts are fine. Metadata is cached on
/// disk (path+size+mtime) so the list screen comes up instantly.
/// </summary>
public static class Transcripts
{
    /// <summary>Who a turn of the assistant is, in the turns read back.</summary>
    public const string Assistant = "Claude";

    public static string Root
    {
        get
        {
            var cfg = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
            // An empty CLAUDE_CONFIG_DIR is treated as unset.
            return Path.Combine(
                cfg is { Length: > 0 }
                    ? cfg
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude"),
                "projects");
        }
    }

    // --- metadata cache ----------------------------------------------------

    private sealed record CacheEntry(long Size, long Ticks, SessionInfo Info);

    private static string CachePath => Path.Combine(WorkIndex.Folder, "transcripts.json");

    private static Dictionary<string, CacheEntry> LoadCache()
    {
        try
        {
            if (File.Exists(CachePath))
            {
                var c = JsonSerializer.Deserialize<Dictionary<string, CacheEntry>>(File.ReadAllText(CachePath));
                // Rewrapped because the deserialized dictionary compares keys case-sensitively,
                // while Windows paths do not.
                if (c != null) return new Dictionary<string, CacheEntry>(c, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch (Exception) { } // best effort
        return new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
    }

    private static void SaveCache(Dictionary<string, CacheEntry> cache)
    {
        try
        {
            Directory.CreateDirectory(WorkIndex.Folder);
            // Writing to a temp file and then moving it over the cache means an interrupted write
            // leaves the old file whole. A corrupt cache loads as empty anyway.
            var tmp = CachePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(cache));
            File.Move(tmp, CachePath, overwrite: true);
        }
        catch (Exception) { } // best effort
    }

    /// <summary>Newest sessions first. Metadata cached so this stays cheap on each app open.</summary>
    public static List<SessionInfo> Scan()
    {
        var cache = LoadCache();
        var fresh = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
        var sessions = new List<SessionInfo>();
        if (!Directory.Exists(Root)) return sessions;

        // Only the root and its immediate subfolders are searched, not deeper levels.
        var files = Directory.EnumerateFiles(Root, "*.jsonl", SearchOption.TopDirectoryOnly)
            .Concat(Directory.EnumerateDirectories(Root).SelectMany(d => Directory.EnumerateFiles(d, "*.jsonl", SearchOption.TopDirectoryOnly)));

        foreach (var path in files)
        {
            try
            {
                var fi = new FileInfo(path);
                // An entry is reused only when both size and last-write ticks still match.
                // Otherwise the file is reread.
                if (!cache.TryGetValue(path, out var hit) || hit.Size != fi.Length || hit.Ticks != fi.LastWriteTimeUtc.Ticks)
                {
                    var info = Read(fi);
                    // Files with nothing to title are neither cached nor listed, so they are read
                    // again on every scan.
                    if (info == null) continue;
                    hit = new CacheEntry(fi.Length, fi.LastWriteTimeUtc.Ticks, info);
                }

                // Only files seen in this scan enter the new cache.
                fresh[path] = hit;
                // titles are re-cleaned on each read so story-cleaning changes
                // (and terminal-capture lines cached before a fix) take effect
                sessions.Add(hit.Info with { Title = CleanTitle(hit.Info.Title) });
            }
            catch (IOException) { }      // locked / vanished between enumerate and head
            catch (UnauthorizedAccessException) { }
        }

        SaveCache(fresh); // prunes entries for deleted files, refreshes changed ones
        return sessions.OrderByDescending(s => s.LastWrite).ToList();
    }

    /// <summary>
    /// Claude's internal hint markers → plain-English session titles. Derived from the on-disk
    /// originals: the inline idle-prompt suggestion preamble, the teammate-message attribute form,
    /// the task-notification wrapper, and the local-command caveat block.
    /// </summary>
    public static string CleanTitle(string title)
        => Regex.Replace(
            title,
            @"(?i)^\s*<(?:(?:[\w.-]+:)?local-command-caveat|teammate-message\b[^>]*|task-notification)>\s*|<[^>]*>",
            "");

    /// <summary>
    /// Session metadata from a streaming scan (metadata at top, later titles at
    /// bottom) — the transcript is never loaded whole, so a multi-hundred-MB file
    /// costs no memory and opens instantly.
    /// </summary>
    public static SessionInfo? Read(FileInfo fi)
    {
        string cwd = "", branch = "", firstPrompt = "", slug = "", terminalTitle = "";
        string customTitle = "", aiTitle = "";
        DateTime created = DateTime.MinValue;

        // ReadWrite and Delete sharing let the file be read while another process appends to it or
        // removes it.
        using (var fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            // HEAD -- metadata only appears near the top. Scan up to 512 KB
            // looking for a real user prompt: long sessions open with
            // multi-hundred-KB attachment blocks (files, MCP state) before
            // the first actual message.
            foreach (var line in ReadLines(fs, 0, (int)Math.Min(fs.Length, 512 * 1024), trimPartialFirst: false))
            {
                if (line.StartsWith("<064u ", StringComparison.Ordinal)) continue;  // injected tool-parameter schema
                if (!TryParse(line, out var d)) continue;
                // The first non-empty value wins for cwd, branch, slug and timestamp. Title lines
                // instead keep the last one seen.
                if (cwd.Length == 0) cwd = Str(d, "cwd");
                if (branch.Length == 0) branch = Str(d, "gitBranch");
                if (slug.Length == 0) slug = Str(d, "slug");
                if (created == DateTime.MinValue && DateTime.TryParse(Str(d, "timestamp"), out var ts))
                    created = ts.ToLocalTime();
                if (firstPrompt.Length == 0 && Str(d, "type") == "user" && Str(d, "isMeta") != "True" && Str(d, "isSidechain") != "True")
                    firstPrompt = FirstUserText(d);
                if (Str(d, "type") == "custom-title") customTitle = Str(d, "customTitle");
                if (Str(d, "type") == "ai-title") aiTitle = Str(d, "aiTitle");
                if (Str(d, "type") == "terminal-title") terminalTitle = Str(d, "terminalTitle");
            }

            // TAIL -- titles recorded later in the session are appended, so the
            // last 1 MB is checked as well. Files the head scan read whole are
            // already covered.
            long tailStart = Math.Max(0, fs.Length - 1024 * 1024);
            bool partial = tailStart > 0;
            // Files up to 512 KB were read whole by the head scan. Files between 512 KB and 1 MB
            // are reread from byte 0, so no first line is trimmed. Larger files read the last 1 MB
            // and drop its cut first line.
            if (partial || fs.Length > 512 * 1024)
            {
                foreach (var line in ReadLines(fs, tailStart, (int)(fs.Length - tailStart), partial))
                {
                    // Cheap substring gates before any JSON parse -- the tail is the
                    // bulk of a long transcript and Scan() runs on every rail refresh.
                    if (line.Contains("\"custom-title\"") || line.Contains("\"ai-title\"") || line.Contains("\"terminal-title\"") || line.Contains("<title>"))
                    {
                        if (!TryParse(line, out var d)) continue;

                        if (Str(d, "type") == "custom-title") customTitle = Str(d, "customTitle");
                        if (Str(d, "type") == "ai-title") aiTitle = Str(d, "aiTitle");
                        if (Str(d, "type") == "terminal-title") terminalTitle = Str(d, "terminalTitle");
                    }
                }
            }
        }

        // An AI title alone is not enough to list a session.
        if (firstPrompt.Length == 0 && terminalTitle.Length == 0 && customTitle.Length == 0) return null;

        var id = Path.GetFileNameWithoutExtension(fi.Name);
        // Title priority: custom, then AI, then the first prompt cut to 80 characters, then the
        // terminal title.
        var title = customTitle.Length > 0 ? customTitle
                  : aiTitle.Length > 0 ? aiTitle
                  : Shorten(firstPrompt.Length > 0 ? firstPrompt : terminalTitle, 80);
        var preview = Shorten(firstPrompt, 300);
        return new SessionInfo(id, fi.FullName, cwd, branch, title, preview,
            created == DateTime.MinValue ? fi.CreationTime : created, fi.LastWriteTime, fi.Length, slug);
    }

    public static List<Turn> ReadConversation(string path, int maxTurns = 600)
    {
        // A linked list gives cheap removal from the front for the turn budget and a backward walk
        // to match tool results.
        var turns = new LinkedList<Turn>();

        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var sr = new StreamReader(fs, Encoding.UTF8, true, 64 * 1024))  // 64 KB reads, not 1 KB default
        {
            string? line;
            while ((line = sr.ReadLine()) != null)
            {
                if (line.StartsWith("<064u ", StringComparison.Ordinal)) continue;  // injected tool-parameter schema
                // Cheap substring gates before the JSON parse: ReadConversation
                // runs on the UI thread at session switch, and transcripts here
                // reach tens of MB (a few thousand lines). Gates only skip lines
                // the full checks below would reject anyway, so turns match.
                if (!line.Contains("\"type\":\"user\"") && !line.Contains("\"type\":\"assistant\"")) continue;
                if (!TryParse(line, out var d)) continue;

                var type = Str(d, "type");
                if (type != "user" && type != "assistant") continue;
                if (Str(d, "isMeta") == "True" || Str(d, "isSidechain") == "True") continue;

                foreach (var t in TurnsOf(d))
                {
                    if (t.Who == "Tool result")
                    {
                        // A result is folded into the newest Tool turn with the same id. If that
                        // turn was already dropped by the budget, the result is discarded.
                        for (var n = turns.Last; n != null; n = n.Previous)
                        {
                            if (n.Value.Id != t.Id) continue;
                            n.Value = n.Value with { Detail = n.Value.Detail + t.Text };
                            break;
                        }
                    }
                    else Keep(t);
                }
            }
        }

        return turns.ToList();              // nearest the end kept when over budget

        void Keep(Turn t)
        {
            turns.AddLast(t);
            // Only kept turns count toward maxTurns. Merged tool results never add to the count.
            if (turns.Count > maxTurns) turns.RemoveFirst();
        }
    }

    /// <summary>
    /// Whether Claude is mid-turn, for the rail spinner.
    /// null = the file is missing or unreadable;
    /// true = working (the newest message turn is a user prompt, or an assistant
    /// turn with no stop reason yet or one that stopped for a tool);
    /// false = anything else, including no message turns at all.
    /// </summary>
    public static bool? Working(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) return null;
            // The cache is keyed on length only. A file with the same size is answered from the
            // cache without reading it.
            lock (workingCache) if (workingCache.TryGetValue(path, out var cached) && cached.Size == fi.Length) return cached.Working;

            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            bool? result = null;
            // Finished-turn files (interrupted, tool_use-only last turn) would
            // otherwise read the whole transcript to the start; cap the scan and
            // widen it only if the newest message turn isn't inside the window.
            long tail = 64 * 1024;
            // Each pass reads only the tail, eight times wider than the last: 64 KB, 512 KB, 4 MB,
            // 32 MB and so on. It stops once a message turn set a result or the whole file was
            // read.
            while (result == null)
            {
                long tailStart = Math.Max(0, fs.Length - tail);
                foreach (var line in ReadLines(fs, tailStart, (int)Math.Min(int.MaxValue, fs.Length - tailStart), tailStart > 0))
                {
                    // Gate before the JSON parse: this runs once per working tile per poll.
                    if (line.StartsWith("<064u ") || line.Contains("\"interrupted by user\"")
                        || line.Contains("Bash(")) continue;
                    if (!line.Contains("\"type\":\"user\"") && !line.Contains("\"type\":\"assistant\"")) continue;
                    if (!TryParse(line, out var d)) continue;
                    if (!d.TryGetProperty("message", out var msg)) continue;
                    var type = Str(d, "type");

                    if (type == "user")
                    {
                        string content;
                        if (msg.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String)
                            content = c.GetString() ?? "";
                        else
                            content = c.ValueKind == JsonValueKind.Array && c.GetArrayLength() > 0 ? Str(c[0], "text") : "";
                        // A user line whose first block has no "text", such as a tool result,
                        // gives "" here. It therefore counts as working. Only a "Caveat:" line
                        // counts as idle.
                        result = !content.StartsWith("Caveat:");
                        continue;
                    }

                    if (type != "assistant") continue;
                    var stop = Str(msg, "stop_reason");
                    // Each later message line overwrites the result, so the newest user or
                    // assistant turn in the window decides.
                    result = stop is "" or "tool_use" or "pause_turn";
                }
                if (tailStart == 0) break;
                tail *= 8;
            }

            // A file with no message turns at all is cached as not working.
            lock (workingCache) workingCache[path] = (fi.Length, result ?? false);
            return result ?? false;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Context window usage from the last assistant response recorded in the
    /// transcript: input + cache-read + cache-creation tokens (web_search,
    /// server_tool_use are excluded). Returns null when none present.
    /// </summary>
    public static (long Tokens, string Model)? LastContext(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            long tail = Math.Max(0, fs.Length - 1024 * 1024);
            (long Tokens, string Model)? best = null;

            foreach (var line in ReadLines(fs, tail, (int)(fs.Length - tail), tail > 0))
            {
                // Only lines containing both the "usage" and "isApiErrorMessage" keys are parsed.
                // The last one with a positive total wins.
                if (!line.Contains("\"usage\"") || !line.Contains("\"isApiErrorMessage\"")
                    || line.Contains("\"interrupted by user\"")) continue;
                if (!TryParse(line, out var d)) continue;
                if (Str(d, "type") != "assistant" || !d.TryGetProperty("message", out var msg)) continue;

                // Missing or zero usage keeps the earlier best instead of resetting it.
                var tokens = ContextOf(msg) ?? 0;

                if (tokens > 0)
                    best = (tokens, Str(msg, "model"));
            }
            return best;
        }
        catch (Exception) { return null; }
    }

    public static long? ContextOf(JsonElement message)
    {
        if (!message.TryGetProperty("usage", out var u) || u.ValueKind != JsonValueKind.Object)
            return null;

        // Missing or non-integer fields count as 0. Example: 1200 input + 45000 cache read + 800
        // cache creation = 47000.
        long Get(string name) => u.TryGetProperty(name, out var v) && v.TryGetInt64(out var x) ? x : 0;
        return Get("input_tokens") + Get("cache_read_input_tokens") + Get("cache_creation_input_tokens");
    }

    /// <summary>Content blocks in order: text, tool calls and their results, and a picture placeholder.</summary>
    public static IEnumerable<Turn> TurnsOf(JsonElement d)
    {
        if (!d.TryGetProperty("message", out var msg) || !msg.TryGetProperty("content", out var content)) yield break;

        var isUser = Str(d, "type") == "user";

        if (content.ValueKind == JsonValueKind.String)
        {
            var s = content.GetString() ?? "";
            // meta and command injections are never conversation
            if (isUser)
            {
                if (!IsHarness(s))
                    yield return new Turn("You", s.Trim(), null, null, null, null, null);
            }
            else yield return new Turn("Claude", s.Trim(), null, null, Str(msg, "model"), null, null);
            yield break;
        }
        if (content.ValueKind != JsonValueKind.Array) yield break;

        // The image note is prefixed to the first user text. With no text it is emitted on its own
        // after the blocks.
        var pictures = isUser ? content.EnumerateArray().Count(b => Str(b, "type") == "image") : 0;
        var pictureNoted = pictures == 0;
        foreach (var block in content.EnumerateArray())
        {
            switch (Str(block, "type"))
            {
                case "text":
                    var t = Str(block, "text").Trim();
                    if (t.Length == 0) break;

                    if (isUser)
                    {
                        if (IsHarness(t)) break;
                        yield return new Turn("You", pictureNoted ? t : PictureNote(pictures) + "\n" + t, null, null, null, null, null);
                        pictureNoted = true;
                    }
                    else yield return new Turn("Claude", t, null, null, Str(msg, "model"), null, null);
                    break;

                case "tool_use":
                {
                    yield return new Turn("Tool", ToolLine(block), ToolDetail.Input(block), Str(block, "id"),
                        null, Str(block, "name"),
                        block.TryGetProperty("input", out var input) ? input.GetRawText() : null);
                    break;
                }

                case "tool_result": // the human's side of the exchange, so it lives in the conversation
                    if (!isUser) break;
                    yield return new Turn("Tool result", ToolDetail.Output(block), null, Str(block, "tool_use_id"), null, null, null);
                    break;
            }
        }

        if (!pictureNoted) yield return new Turn("You", PictureNote(pictures), null, null, null, null, null);
    }

    public static string ToolLine(JsonElement block)
    {
        var tool = Str(block, "name");
        // "mcp__files__read" becomes "read". Everything up to the last double underscore is
        // removed.
        if (tool.StartsWith("mcp__", StringComparison.Ordinal)) tool = tool[(tool.LastIndexOf("__", StringComparison.Ordinal) + 2)..];

        var input = "";
        if (block.TryGetProperty("input", out var i) && i.ValueKind == JsonValueKind.Object)
        {
            // first meaningful field, in the order the CLI cares about
            foreach (var name in new[] { "command", "file_path", "path", "pattern", "query", "url", "prompt", "description" })
            {
                var v = Str(i, name);
                if (v.Length <= 0) continue;

                // Only the file name is shown for file_path, not its folders.
                input = name == "file_path" ? Path.GetFileName(v) : v;
                break;
            }
        }
        return Shorten((tool + " — " + input).Trim(), 140);
    }

    // --- helpers -----------------------------------------------------------

    public static string FriendlyFolder(string cwd)
    {
        if (string.IsNullOrWhiteSpace(cwd)) return "Chat";
        var p = cwd.TrimEnd('\\', '/').Split(['\\', '/']);

        // .claude\worktrees\<name> -> <owner> (<name>)
        var wt = Array.FindIndex(p, x => x.Equals("worktrees", StringComparison.OrdinalIgnoreCase));
        // Needs ".claude" exactly, case-sensitive, with a folder before it. Example:
        // C:\src\app\.claude\worktrees\fix-x gives "app (fix-x)".
        if (wt >= 2 && p[wt - 1] == ".claude" && wt + 1 < p.Length) return p[wt - 2] + " (" + p[wt + 1] + ")";

        // Short leaf names get their parent prefixed so sessions in sibling
        // repos with the same leaf name stay distinguishable.
        if (p.Length >= 2 && p[^1].Length < 4) return p[^2] + "/" + p[^1];

        return p[^1];
    }

    private static readonly Dictionary<string, (long Size, bool Working)> workingCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Metadata/instruction blocks that arrive as type:"user" prompts but are not conversation.</summary>
    private static bool IsHarness(string s)
    {
        var t = s.TrimStart();
        // Any prompt starting with '<' is treated as harness text and hidden, even one a person
        // typed.
        return t.StartsWith('<') || t.StartsWith("Caveat:", StringComparison.Ordinal) || t.StartsWith("Unshipped-work banner:", StringComparison.Ordinal);
    }

    private static string FirstUserText(JsonElement d) =>
        TurnsOf(d).FirstOrDefault(t => t.Who == "You")?.Text.Replace('\r', ' ').Replace('\n', ' ') ?? "";

    public static string Shorten(string s, int max)
    {
        s = s.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // The result may be max + 1 characters long because of the ellipsis. Example:
        // Shorten("abcdef", 3) gives "abc…".
        return s.Length <= max ? s : s[..max].TrimEnd() + "…";
    }

    /// <summary>
    /// Object and array values read as "", and a missing property reads as "". Other scalars are
    /// returned through their ToString form.
    /// </summary>
    public static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            && (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array) ? v.ToString() : "") is { } s
            ? s
            : "";

    private static bool TryParse(string line, out JsonElement e)
    {
        // Cloned so the element stays usable after the document is disposed.
        try { using var doc = JsonDocument.Parse(line); e = doc.RootElement.Clone(); return true; }
        catch (JsonException) { e = default; return false; }
    }

    /// <param name="trimPartialFirst">reading starts mid-file: skip up to the next newline</param>
    private static IEnumerable<string> ReadLines(FileStream fs, long start, int count, bool trimPartialFirst)
    {
        // The whole window is allocated at once, so callers bound count: 512 KB for the head and 1
        // MB for tails.
        var buf = new byte[count];
        fs.Seek(start, SeekOrigin.Begin);
        int total = 0;
        while (total < count)
        {
            var n = fs.Read(buf, total, count - total);
            if (n == 0) break;
            total += n;
        }

        var text = Encoding.UTF8.GetString(buf, 0, total);
        var parts = text.Split('\n');
        // a final newline leaves one empty tail entry to skip; a cap-cut
        // (the window ends mid-line beyond the total read) leaves a real one
        var last = start + total < fs.Length ? parts.Length - 1 : parts.Length;
        // Starting at piece 1 drops the fragment before the first newline. Any multibyte character
        // split at the window start decodes into that fragment and is discarded with it.
        for (int n = trimPartialFirst ? 1 : 0; n < last; n++)
        {
            if (parts[n].Length <= 0) continue;
            yield return parts[n].TrimEnd('\r');
        }
    }

    private static string PictureNote(int pictures) => pictures == 1 ? "[Pasted image]" : $"[{pictures} pasted images]";
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Lorledor.UI;

namespace Lorledor.Work;

/// <summary>
/// What sits under the caret as a mention. <i>Files</i>: under a folder (recursive file listing —
/// git, or a bounded walk that skips junk folders). <i>Commands</i>: Claude Code's own command list,
/// fetched once per folder (<see cref="ClaudeRunner.CommandsAsync"/>) and cached in memory.
/// A "/command" flows to the model verbatim.
/// </summary>
internal static class Mentions
{
    /// <summary>
    /// This caps both the git output and the folder walk.
    /// </summary>
    private const int MaxListed = 30000;     // don't enumerate a whole drive
    private const int MaxShown = 60;
    private static readonly Dictionary<string, Listing> cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Rows for the live "@…" popup: bare "@" → changed files first; typing
    /// ranks name-prefix ▸ contains-name ▸ path-contains ▸ subsequence. A row is its name with
    /// hint = its container path; its preview is read when asked for.</summary>
    public static IReadOnlyList<StratumCompletionItem> FileItems(string folder, string query)
    {
        if (folder == null || !Directory.Exists(folder))
            return [];
        Listing listing = ListingOf(folder);
        // The insert quotes paths that contain spaces, so the quotes are dropped before matching.
        query = query.Trim('"').Replace('\\', '/');
        IEnumerable<string> ranked = query.Length == 0
            ? listing.Changed.OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .Concat(listing.Paths.Where(p => !listing.Changed.Contains(p)))
            : listing.Paths.Union(listing.Changed, StringComparer.OrdinalIgnoreCase).Select(p => (p, Rank(p, query)))
                .Where(x => x.Item2 < 9)
                .OrderBy(x => x.Item2)
                .ThenBy(x => !listing.Changed.Contains(x.p))
                .ThenBy(x => x.p.Length).Select(x => x.p);
        // Only the first MaxShown rows are built, and each preview is read lazily.
        return ranked.Take(MaxShown).Select(p => FileItem(folder, p, listing.Changed.Contains(p))).ToList();
    }

    /// <summary>Resolve a clicked "@path" to (absolute path, 1-based line) — the line a
    /// file:line handle carried, else 0 on files and folders. Relative to the project, or absolute
    /// if the chip carried one. The tail match stays as a recovery for a path that isn't on
    /// disk as written — then the shortest path under the project that ends in it wins.</summary>
    public static (string Path, int Line)? Resolve(string folder, string target)
    {
        string rel = target.Trim().Trim('"');
        int line = 0;
        // A file:line handle peels off first — and shapes like .\x.cs:51 keep their backslashes:
        // only the trailing :digits are the line, the path is taken verbatim.
        if (Regex.Match(rel, @"^((?:[a-zA-Z]:)?[^\s:]+):(\d+)$") is {Success: true} h
            && (h.Groups[1].Value.Length != 1 || !char.IsLetter(h.Groups[1].Value[0])))
        {
            rel = h.Groups[1].Value;
            line = int.Parse(h.Groups[2].Value);
        }
        if (rel.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
            rel = Uri.UnescapeDataString(rel[8..]);      // a whole Windows file: URL → d:/…
        if (rel.StartsWith("~/") || rel.StartsWith(@"~\"))   // @~/… is home, not a folder literally named ~
            rel = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), rel[2..]);
        try
        {
            // Only a drive-rooted path counts as absolute here. "/x" is also rooted on Windows,
            // but it falls through to be read as project-relative.
            if (Path.IsPathRooted(rel) && !rel.StartsWith('/') && !rel.StartsWith('\\'))
                return (File.Exists(rel) || Directory.Exists(rel)) ? (Path.GetFullPath(rel), line) : null;
            if (folder == null || !Directory.Exists(folder))
                return null;
            // A leading separator is project-relative — never an absolute target, so strip it
            // before joining rather than let Path.Combine drop the project folder.
            string under = rel.TrimStart('/', '\\');
            string intended = Path.GetFullPath(Path.Combine(folder, under));
            if (File.Exists(intended) || Directory.Exists(intended))
                return (intended, line);
            // The leading "/" makes the match end on a whole segment, so "b.cs" matches "src/b.cs"
            // but not "src/ab.cs".
            string tail = "/" + under.Replace('\\', '/');
            Listing listing = ListingOf(folder);
            string best = listing.Paths
                .Where(p => !p.EndsWith('/') && ("/" + p).EndsWith(tail, StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => !listing.Changed.Contains(p)).ThenBy(p => p.Length).FirstOrDefault();
            return best == null ? null : (Path.GetFullPath(Path.Combine(folder, best)), line);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>0: the name starts with <paramref name="query"/>; 1: the name contains it; 2: the path
    /// contains it; 3: its letters appear in order in the path; 9: no match.</summary>
    internal static int Rank(string path, string query)
    {
        // A folder row "a/b/" ranks by the name "b".
        string name = Path.GetFileName(path.TrimEnd('/'));
        if (    name.StartsWith(query,StringComparison.OrdinalIgnoreCase))
            return 0;
        // contains <query> as a substring anywhere in the name — name hits outrank path matches
        if (name.Contains(query,StringComparison.OrdinalIgnoreCase)) 
            return 1;
        if (path.Contains(query,StringComparison.OrdinalIgnoreCase))
            return 2;
        // subsequence
        int sub = 0;
        // The query "mcs" matches "Work/Mentions.cs" through M, then c and s in ".cs".
        foreach (char c in path)
            if (sub < query.Length && char.ToLowerInvariant(c) == char.ToLowerInvariant(query[sub]))
                sub++;
        if (sub == query.Length)
            return 3;
        return 9;
    }

    /// <summary>A popup row for a listed path: its name (folders end in "/"), its container as the hint,
    /// and an "@path" insert, quoted when the path holds a space.</summary>
    private static StratumCompletionItem FileItem(string folder, string path, bool changed)
    {
        bool isDir = path.EndsWith('/');
        string label = Path.GetFileName(path.TrimEnd('/')) + (isDir ? "/" : "");
        // "src/a.cs" gets the hint "src", and a top-level file gets "".
        string hint = Path.GetDirectoryName(path.TrimEnd('/'))?.Replace('\\', '/') ?? "";
        string insert = "@" + (path.Contains(' ') ? "\"" + path + "\"" : path);
        return new StratumCompletionItem(label, insert, changed ? "modified" : "")
        {
            Hint = hint,
            Preview = () => PreviewOf(Path.Combine(folder, path.TrimEnd('/'))),
            Tag = path
        };
    }

    /// <summary>A folder's first 40 entries, or a file's first 40 lines (binary files: just their size).</summary>
    internal static string PreviewOf(string full)
    {
        if (Directory.Exists(full))
        {
            List<string> entries = Directory.EnumerateFileSystemEntries(full)
                .Select(e => Path.GetFileName(e) + (Directory.Exists(e) ? "/" : ""))
                .OrderBy(e => e)
                .Take(40)
                .ToList();
            if (entries.Count != 0)
                return string.Join("\n", entries);
            return "(empty folder)";
        }
        var info = new FileInfo(full);
        if (!info.Exists)
            return "(not found)";
        // At most 16 KB is read. The "…" marks a file longer than that read, not a cut at 40
        // lines.
        byte[] head = new byte[Math.Min(info.Length, 16384L)];
        // Write and Delete sharing lets a file that another program holds open still be previewed.
        using (var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            stream.ReadExactly(head);
        // A NUL byte in the head is taken to mean binary.
        if (head.AsSpan().Contains((byte)0))
            return "(binary, " + SizeOf(info.Length) + ")";
        IEnumerable<string> lines = Encoding.UTF8.GetString(head).Replace("\r", "").Split('\n').Take(40);
        return string.Join("\n", lines) + (info.Length > head.Length ? "\n…" : "");
    }

    private static string SizeOf(long bytes)
    {
        if (bytes >= 1024)
        {
            if (bytes >= 1048576)
                return $"{bytes / 1048576.0:0.0} MB";
            // Kilobytes are whole numbers: 1536 gives "1 KB", while 1572864 gives "1.5 MB".
            return $"{bytes / 1024} KB";
        }
        return $"{bytes} bytes";
    }

    /// <summary>The listing for a folder, reused while it is younger than 30 seconds.</summary>
    private static Listing ListingOf(string folder)
    {
        // The git calls run outside the lock. Two misses on one folder each build a listing, and
        // the later store replaces the earlier.
        lock (cache)
            if (cache.TryGetValue(folder, out Listing hit)
                && (DateTime.UtcNow - hit.Read).TotalSeconds < 30)
                return hit;
        // Run gives null outside a repo or on failure, and only then does the walk run. A repo
        // with no tracked files gives an empty list and no walk.
        List<string> tracked = Run(folder, "ls-files")
            ?? Walk(folder);
        var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Porcelain lines read "XY path", so the path starts at index 3. A rename "R  a.cs ->
        // b.cs" keeps "b.cs", and a name with a space loses the quotes git puts round it. The
        // paths are the repository root's, so a subfolder's prefix is cut to match ls-files, and
        // paths outside the folder are left out.
        string prefix = Run(folder, "rev-parse --show-prefix")?.FirstOrDefault() ?? "";
        if (Run(folder, "status --porcelain") is { } edited)
            foreach (string f in edited)
                if (f.Length > 3 && f[3..].Split(" -> ").Last().Trim('"').Replace('\\', '/') is var path && path.StartsWith(prefix, StringComparison.Ordinal))
                    changed.Add(path[prefix.Length..]);
        // Folders get rows too, so dropping into one is completable ("@Assets/Imagery/" browses).
        // Ancestors of tracked paths: equals enumerating the tree (empty dirs excluded either way).
        var dirs = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // "a/b/c.cs" adds "a/" and "a/b/". Starting from s > 0 skips a separator at index 0.
        foreach (string p in tracked)
            for (int s = p.IndexOf('/'); s > 0; s = p.IndexOf('/', s + 1))
                dirs.Add(p[..(s + 1)]);
        // Folders are listed ahead of files. Changed can hold paths that aren't in Paths, and the
        // bare-query order still shows them first.
        var rows = new Listing(DateTime.UtcNow, dirs.Concat(tracked).ToList(), changed);
        lock (cache)
            cache[folder] = rows;
        return rows;
    }

    /// <summary>A git listing of the folder, one path per line. Pins core.quotepath off so paths
    /// come out unescaped.</summary>
    private static List<string> Run(string folder, string args)
    {
        try
        {
            var psi = new ProcessStartInfo("git")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add("core.quotepath=off");
            psi.ArgumentList.Add("-C");
            psi.ArgumentList.Add(folder);
            // Arguments split on spaces, so no single argument may contain one.
            foreach (string arg in args.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                psi.ArgumentList.Add(arg);
            using Process p = Process.Start(psi)!;
            p.StandardError.ReadToEndAsync();    // drain so the exit can't block on a full pipe
            var lines = new List<string>();
            string line;
            while ((line = p.StandardOutput.ReadLine()) is not null)
                if (line.Length > 0 && lines.Count < MaxListed)
                    lines.Add(line.Replace('\\', '/'));
            // The timeout counts only after stdout has closed. A hung git is killed and treated as
            // not a repo.
            if (!p.WaitForExit(10000))
            {
                try { p.Kill(entireProcessTree: true); } catch {}
                return null;
            }
            // A nonzero exit, such as a folder that isn't a repo, discards any lines read.
            return p.ExitCode == 0 ? lines : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
    
    /// <summary>Fallback for non-git folders: recursive relative file paths. Skips the usual build and
    /// VCS-internal junk, and stops once MaxListed entries are collected.</summary>
    private static List<string> Walk(string root)
    {
        var result = new List<string>();
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0 && result.Count < MaxListed)
        {
            string dir = stack.Pop();
            try
            {
                foreach (string f in Directory.EnumerateFiles(dir))
                {
                    result.Add(Path.GetRelativePath(root, f).Replace('\\', '/'));
                    if (result.Count >= MaxListed)
                        break;
                }
                foreach (string d in Directory.EnumerateDirectories(dir))
                    if (!Skip.Contains(Path.GetFileName(d), StringComparer.OrdinalIgnoreCase))
                        stack.Push(d);
            }
            catch (Exception)
            {
                // an unreadable folder is skipped
            }
        }
        // The stack pops folders in reverse discovery order. Sorting gives a stable listing.
        result.Sort(StringComparer.OrdinalIgnoreCase);
        return result;
    }

    private static readonly string[] Skip = [".git", ".vs", ".idea", "node_modules", "bin", "obj", "target", "packages"];

    /// <summary>Rows for the "/…" popup: Claude's commands ranked name-prefix ▸ name-contains ▸
    /// description-contains, built-ins last; a placeholder row while the list is still loading.</summary>
    public static IReadOnlyList<StratumCompletionItem> CommandItems(string folder, string query, ClaudeRunner cli, Action arrived)
    {
        folder ??= WorkIndex.Folder;
        IReadOnlyList<ClaudeRunner.Command> commands = null;
        var stale = true;
        lock (cmdCache)
            if (cmdCache.TryGetValue(folder, out (DateTime, IReadOnlyList<ClaudeRunner.Command>) hit))
            {
                commands = hit.Item2;
                // A list older than ten minutes is still shown while a refresh runs.
                stale = (DateTime.UtcNow - hit.Item1).TotalMinutes > 10;
            }
        if (stale)
        {
            EnsureLoading(folder, cli, arrived);
        }

        if (commands == null)
            return [new StratumCompletionItem(CompletionGlyphs.Busy + " loading Claude commands…", "/" + query, "fetching…")];
        var showlist = commands.Select(c => new { c = c, rank = c.Name.StartsWith(query,StringComparison.OrdinalIgnoreCase) ? 0
                                                               : c.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ? 1 
                                                               : c.Description.Contains(query, StringComparison.OrdinalIgnoreCase) ? 2 : 9})
                  .Where(x => x.rank < 9).OrderBy(x => x.rank).ThenBy(x => x.c.BuiltIn).ThenBy(x=>x.c.Name, StringComparer.OrdinalIgnoreCase).Select (x => new StratumCompletionItem("/" + x.c.Name, "/" + x.c.Name, DescSnippet(x.c.Description))
                      { Hint = x.c.ArgumentHint,
                        Preview = () => ("/" + x.c.Name + " " + x.c.ArgumentHint).TrimEnd()
                                      + "\n" + x.c.Description + (x.c.BuiltIn ? "\n(built-in — `claude -p` can't run these; use Terminal mode)" : ""),
                        Tag = x.c });
                  return showlist.ToList();
    }

    /// <summary>The description as shown beside a command row, without its trailing parenthesised tag.</summary>
    private static string DescSnippet(string description) => Regex.Replace(description, @"\s*\([^)]*\)\s*$", "");

    private static readonly Dictionary<string, (DateTime, IReadOnlyList<ClaudeRunner.Command>)> cmdCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> cmdLoading = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, List<Action>> cmdWaiters = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>At most one in-flight fetch per folder; when it lands, every popup waiting on it is
    /// re-asked (so a popup that opened before the list was ready fills itself in).</summary>
    private static void EnsureLoading(string folder, ClaudeRunner cli, Action arrived)
    {
        lock (cmdLoading)
        {
            if (!cmdWaiters.TryGetValue(folder, out var waiters))
                cmdWaiters[folder] = waiters = [];
            waiters.Add(arrived);
            // Every caller is registered as a waiter, but only the first one starts a fetch.
            if (!cmdLoading.Add(folder))
                return;
        }
        _ = Task.Run(async () =>
        {
            IReadOnlyList<ClaudeRunner.Command> fetched = await cli.CommandsAsync(folder);
            lock (cmdCache)
            {
                // An empty fetch never replaces a list already cached. It is stored only when
                // nothing was cached, so the loading row goes away. A kept list also keeps its old
                // timestamp, so it stays stale.
                if (fetched.Count > 0 || !cmdCache.ContainsKey(folder))
                    cmdCache[folder] = (DateTime.UtcNow, fetched);
            }
            List<Action> waiters;
            lock (cmdLoading)
            {
                // Clearing the flag and taking the waiters under one lock means a popup that
                // registers afterwards starts a fresh fetch rather than being lost.
                cmdLoading.Remove(folder);
                waiters = cmdWaiters.Remove(folder, out var w) ? w : [];
            }
            // Callbacks run on a pool thread. One that throws doesn't stop the rest.
            foreach (Action note in waiters)
                try { note(); } catch (Exception) { }
        });
    }

    /// <summary>Warm the cache for a folder off the UI thread (e.g. first line) so the first popup is instant.</summary>
    public static void Prefetch(string folder, ClaudeRunner cli)
    {
        folder ??= WorkIndex.Folder;
        // Any cached entry, stale or not, is enough to skip the fetch.
        lock (cmdCache)              // don't refetch something already resolved
            if (cmdCache.ContainsKey(folder))
                return;
        EnsureLoading(folder, cli, () => { });     // cache-only resolver — no one to notify
    }

    private sealed record Listing(DateTime Read, List<string> Paths, HashSet<string> Changed);
}

/// <summary>Glyphs the completion lists show in front of their text.</summary>
static class CompletionGlyphs
{
    /// <summary>Shown while a list is still being fetched.</summary>
    public const string Busy = "⏳";
}

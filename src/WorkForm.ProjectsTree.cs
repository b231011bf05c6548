using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Lorledor.UI;
namespace Lorledor.Work;

/// <summary>Projects view: Area ▸ Product ▸ Thread tree; threads hold sessions.</summary>
public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
    /// <summary>
    /// Tooltip text for a tree row: the level line first, then whatever folders apply to the node's
    /// tag. A session with an empty Cwd, or an area without a default folder, gets the level line
    /// alone.
    /// </summary>
    internal string TipOf(TreeNode n)
    {
        var level = LevelOf(n);
        switch (n.Tag)
        {
            case SessionInfo s when s.Cwd.Length > 0:
                return level + "\nFolder: " + s.Cwd + (s.Branch.Length > 0 ? "\nBranch: " + s.Branch : "");
            case WorkThread t:
                var line = new System.Text.StringBuilder(level);
                var f = FolderFor(t);
                // "(default)" marks a folder that FolderFor returned while the thread's own Folder
                // is empty.
                if (f is not null) line.Append("\nFolder: ").Append(f).Append(t.Folder.Length > 0 ? "" : " (default)");
                var folders = FoldersOf(t);
                if (folders.Count > 0)
                {
                    // Only six content folders are listed. For example, 9 folders give six lines
                    // plus "… and 3 more".
                    line.Append(folders.Count == 1 ? "\nContent folder:" : $"\nContent folders ({folders.Count}):");
                    foreach (var (name, count) in folders.Take(6)) line.Append("\n  ").Append(name).Append(count > 1 ? $"  ×{count}" : "");
                    if (folders.Count > 6) line.Append($"\n  … and {folders.Count - 6} more");
                }
                return line.ToString();
            case WorkArea a when a.DefaultFolder.Length > 0:
                return level + "\nFolder: " + a.DefaultFolder;
            case string area when area.StartsWith(DatesPrefix):
                // Only the group's direct child sessions are read, and their folders are
                // de-duplicated without regard to case.
                var folderLines = n.Nodes.Cast<TreeNode>().Select(c => c.Tag).OfType<SessionInfo>()
                    .Select(x => x.Cwd).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                return folderLines.Count == 0 ? level : level + "\n" + string.Join("\n", folderLines);
        }
        return level;
    }

    /// <summary>Distinct working folders of a thread's sessions (own first-wins names):
    /// trailing separators collapse, so C:\A and C:\A\ are one folder counted twice.</summary>
    internal List<(string Path, int Count)> FoldersOf(WorkThread t) =>
        t.Sessions.Where(sessionsByKey.ContainsKey).Select(id => sessionsByKey[id].Cwd).Where(c => c.Length > 0)
            .GroupBy(c => c.TrimEnd('\\', '/'), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.First(), g.Count())).ToList();

    private void OpenFolder(string? folder)
    {
        // UseShellExecute is needed so that a directory path opens in the shell rather than being
        // started as a program. A null, empty or missing folder is only logged.
        if (folder is { Length: > 0 } && Directory.Exists(folder))
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        else SetStatus(folder is { Length: > 0 } ? folder + ": folder not found" : "No working folder for this session");
    }

    /// <summary>Folder items for a node's context menu: open the folder, and copy its path.</summary>
    private void ThreadFolderItem(ContextMenuStrip m, string label, string? folder)
    {
        // Without a folder, no items are added. This also keeps Clipboard.SetText from ever
        // getting an empty string.
        if (folder is not { Length: > 0 }) return;
        m.Items.Add(label + ": " + folder, null, (_, _) => OpenFolder(folder))
            .ToolTipText = "Open in Explorer";
        m.Items.Add("Copy path", null, (_, _) =>
        {
            // SetText throws ExternalException when the clipboard cannot be opened. The copy is
            // then dropped without a log line.
            try { Clipboard.SetText(folder); SetStatus("Copied " + folder); }
            catch (ExternalException) { } // clipboard busy
        });
    }

    private static bool VisibleByGroup(TreeNode n)
    {
        // A node counts as visible only if every ancestor is expanded, so a root node is always
        // visible.
        for (var p = n.Parent; p is not null; p = p.Parent) if (!p.IsExpanded) return false;
        return true;
    }

    private static string AreaNameOf(TreeNode n)
    {
        while (n.Parent is not null) n = n.Parent;
        return n.Tag is WorkArea a ? a.Name : n.Text;
    }

    private (WorkThread? Thread, bool OnThread)? DropTarget(DragEventArgs e)
    {
        // e.X and e.Y are screen coordinates. The walk goes up from the hovered node, so a drop on
        // a session row lands on its thread. A node with no matching ancestor returns null.
        for (var n = tree.GetNodeAt(tree.PointToClient(new Point(e.X, e.Y))); n is not null; n = n.Parent)
        {
            if (n.Tag is WorkThread t) return (t, true);                                        // thread row
            if (n.Tag is string s && (s == AllTag || s.StartsWith(DatesPrefix))) return (null, true); // Sessions / date group
        }
        return null;
    }

    /// <summary>The tag of the group that holds the sessions no thread holds, and the prefix of its day groups.</summary>
    private static string AllTag => Module.ʘ(2024);
    private static string DatesPrefix => Module.ʘ(2025);

    private static DateTime SessionTime(SessionInfo s) => s.LastWrite;
    private DateTime SessionTime(string id) => SessionTime(sessionsByKey[id]);

    /// <summary>Every node under nodes, depth first, parents before their children.</summary>
    internal static IEnumerable<TreeNode> AllNodes(TreeNodeCollection nodes) =>
        nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(AllNodes(n.Nodes)));

    /// <summary>Fills the tree: each area with its products, threads and their sessions, then the sessions no
    /// thread holds, by day. Selects the session select names; persist saves the index first.</summary>
    internal void RefreshTree(string? select, bool persist)
    {
        if (persist) SaveWorkIndex();
        // With nothing named, the session selected now stays selected.
        select ??= (tree.SelectedNode?.Tag as SessionInfo)?.Id;
        var (search, wanted) = ParseFilter();
        activeFilters.Clear();
        activeFilters.UnionWith(wanted);
        var filed = new HashSet<string>();
        TreeNode add(TreeNodeCollection nodes, string text, object tag)
        {
            var n = nodes.Add(text);
            n.Tag = tag;
            return MarkHidden(n, KeyOf(n));
        }
        bool shown(SessionInfo s) => MatchesFilters(s) && MatchesSearch(s, search) && (!hiddenKeys.Contains(Module.ʘ(1477) + s.Id) || showAll) && (!unreadOnly || Seen.Unread(s));
        // Expand and collapse events are ignored while the nodes are rebuilt.
        fillingTree = true;
        tree.BeginUpdate();
        try
        {
            tree.Nodes.Clear();
            foreach (var area in workIndex.Areas)
            {
                var an = add(tree.Nodes, area.Name, area);
                foreach (var product in SortedByName(area.Products, p => p.Name))
                {
                    var pn = add(an.Nodes, product.Name, product);
                    foreach (var thread in Sorted(product.Threads, LatestOf, t => t.Name))
                    {
                        var tn = pn.Nodes.Add(Marker(thread.State) + " " + thread.Name);
                        tn.Tag = thread;
                        tn.Name = area.Name;
                        MarkHidden(tn, KeyOf(tn));
                        var held = thread.Sessions.Where(sessionsByKey.ContainsKey).Select(id => sessionsByKey[id]).ToList();
                        filed.UnionWith(held.Select(s => s.Id));
                        foreach (var s in Sorted(DisplaySessions(held).Where(shown), SessionTime, s => s.Title)) add(tn.Nodes, RowText(s), s);
                    }
                }
            }
            var all = add(tree.Nodes, AllTag, AllTag);
            var loose = DisplaySessions(sessions.Where(s => !filed.Contains(s.Id)).ToList()).Where(shown);
            foreach (var day in Sorted(loose, SessionTime, s => s.Title).GroupBy(s => SessionTime(s).Date))
            {
                var name = DatesPrefix + day.Key.ToString("yyyy-MM-dd");
                var dn = add(all.Nodes, name, name);
                foreach (var s in day) add(dn.Nodes, RowText(s), s);
            }
            foreach (var n in AllNodes(tree.Nodes).Where(n => expandedKeys.Contains(KeyOf(n)) || search.Length > 0).ToList()) n.Expand();
            if (select != null && AllNodes(tree.Nodes).FirstOrDefault(n => n.Tag is SessionInfo s && s.Id == select) is { } hit)
                tree.SelectedNode = hit;
        }
        finally
        {
            tree.EndUpdate();
            fillingTree = false;
        }
        UpdateStatus();
        UpdateTreeButtons();
    }
    private void Build(string? select = null) => RefreshTree(select, false);

    /// <summary>Loads the saved pinned, hidden, greyed and expanded sets the tree is drawn with.</summary>
    private void PrepareTree()
    {
        hiddenKeys = LoadSet("hidden", out _);
        pinnedKeys = LoadSet("pinned", out _);
        greyedKeys = LoadSet(Module.ʘ(1891), out _);
        expandedKeys = LoadSet(Module.ExpandedKey, out _);
    }

    private void GroupToggled(object? sender, EventArgs e)
    {
        groupByThread = groupButton.Checked;
        WriteSetting(Module.Text(1869), groupByThread ? Module.Text(553) : Module.Text(74));
        RefreshTree(null, false);
    }

    private bool HasWorktree(object target) => PanelThread(target)?.Worktree == "on";

    private bool IsOtherCopy(string path) => !IsClaudeExe(path);

    /// <summary>An icon from the program's folder; found says whether the file was there.</summary>
    private static Image? LoadIcon(string name, out bool found)
    {
        var path = Path.Combine(AppContext.BaseDirectory, name);
        found = File.Exists(path);
        return found ? Image.FromFile(path) : null;
    }

    private string ReadChatState() => ReadSetting(nameof(chatState));

    private object? Selected => tree.SelectedNode?.Tag;
    private WorkThread? SelectedThread => Selected switch
    {
        WorkThread t => t,
        SessionInfo s => workIndex.ThreadOf(s.Id),
        _ => null
    };
    private WorkProduct? SelectedProduct => Selected switch
    {
        WorkProduct p => p,
        WorkThread t => workIndex.Owner(t) is var o ? o?.product : null,
        SessionInfo s when workIndex.ThreadOf(s.Id) is { } thread => workIndex.Owner(thread) is var o ? o?.product : null,
        _ => null
    };
    /// <summary>The Area owning the current selection — at any level (session → its
    /// thread's product's area).</summary>
    private WorkArea? SelectedArea => Selected switch
    {
        WorkArea a => a,
        WorkProduct p => workIndex.Areas.FirstOrDefault(ar => ar.Products.Contains(p)),
        _ => SelectedProduct is { } sp ? workIndex.Areas.FirstOrDefault(ar => ar.Products.Contains(sp)) : null
    };

    private string? Ask(string prompt, string current = "")
    {
        var v = StratumInputBox.Show(this, prompt, Title, current);
        return v is { } s && s.Trim().Length > 0 ? s.Trim() : null;
    }

    private void AddCodebase()
    {
        if (Ask("Name for the new area (it will be this folder's new folder name; keep the existing spelling unless you want a rename):", "") is not { } n) return;
        workIndex.Areas.Add(new WorkArea { Name = n });
        SaveWorkIndex(); Build();
    }

    private void AddProduct()
    {
        var area = SelectedArea;
        if (area is null) { SetStatus("Select an Area to hold the new Product"); return; }
        if (Ask($"Product for {area.Name}:", "") is not { } n) return;
        area.Products.Add(new WorkProduct { Name = n });
        SaveWorkIndex(); Build();
    }

    private void AddThread(SessionInfo? preferred = null, WorkProduct? productOverride = null)
    {
        var product = productOverride ?? SelectedProduct;
        if (product is null) { SetStatus("Select a Product (or any of its Threads)"); return; }
        if (Ask($"Thread for {product.Name}:", preferred?.Title ?? "") is not { } n) return;
        var t = new WorkThread { Name = n, Folder = preferred?.Cwd ?? "" };
        product.Threads.Add(t);
        if (preferred is not null) workIndex.Assign(preferred.Id, t);
        SaveWorkIndex(); Build(preferred?.Id);
    }

    private void RenameSelected(object? target = null)
    {
        switch (target ?? Selected)
        {
            case WorkArea a:
                var ra = Ask("Rename area:", a.Name);
                if (ra is null) return;
                a.Name = ra;
                break;
            // Each prompt runs inside the pattern guard. A cancelled product or thread rename
            // falls to default and returns before SaveWorkIndex.
            case WorkProduct p when Ask("Rename product:", p.Name) is { } np: p.Name = np; break;
            case WorkThread t when Ask("Rename thread:", t.Name) is { } nt: t.Name = nt; break;
            // Returns here because RenameSession persists, rebuilds and logs by itself.
            case SessionInfo s: RenameSession(s); return;   // writes its own log line
            default: return;
        }
        SaveWorkIndex(); Build();
    }

    /// <summary>
    /// With no custom names, the same list instance comes back unchanged.
    /// </summary>
    private List<SessionInfo> DisplaySessions(List<SessionInfo> list) =>
        workIndex.Names.Count == 0 ? list : list.Select(s => Named(s)).ToList();

    /// <summary>Set (or clear) the session's display name, persist it, and repaint — optionally
    /// selecting that session. `given` skips the prompt; `select` false keeps the current selection.</summary>
    internal void RenameSession(SessionInfo s, string? given = null, bool select = true)
    {
        var v = given ?? StratumInputBox.Show(this, "Rename this session (blank restores its own title):", Title, s.Title);
        if (v is null) return;
        v = v.Trim();
        // A name equal to the scanned title is removed rather than stored, so Names holds only
        // real overrides.
        if (v.Length == 0 || v == ScannedTitle(s.Id)) workIndex.Names.Remove(s.Id); else workIndex.Names[s.Id] = v;
        SaveWorkIndex();
        // The cache keeps the scan-time snapshot; the name just changed, so re-sync it at once.
        SessionInfo? scanned;
        // A blank name falls back to the scanned title. If the scan no longer finds the session,
        // the cached title is kept.
        var named = sessionsByKey.TryGetValue(s.Id, out scanned) ? scanned with { Title = v.Length > 0 ? v : ScannedTitle(s.Id) ?? scanned.Title } : null;
        // The cache, the sessions list and every open page showing this session must all carry the same
        // record.
        if (named is not null) { sessionsByKey[s.Id] = named; var i = sessions.FindIndex(x => x.Id == s.Id); if (i >= 0) sessions[i] = named; foreach (var p in sessionPages.Values) if (p.SessionId == s.Id) p.Refresh(named); }
        Build(select ? s.Id : null);
        SetStatus(v.Length == 0 ? "Restored the session's name" : $"Renamed → {v}");
    }

    /// <summary>The scanned title of a session — what a rename shows and a blank rename restores.</summary>
    private static string? ScannedTitle(string sessionId)
    {
        var id = sessionId;
        return Transcripts.Scan().FirstOrDefault(x => x.Id == id)?.Title;
    }

    private void DeleteSelected(object? target = null)
    {
        var n = target ?? Selected;
        // Counts sessions across every nested level. For example, an area whose threads hold 3 and
        // 4 sessions gives 7. -1 marks any other selection, including a session, as not deletable
        // here.
        int cnt = n switch { WorkArea wa => wa.Products.Sum(p => p.Threads.Sum(t => t.Sessions.Count)), WorkProduct wp => wp.Threads.Sum(t => t.Sessions.Count), WorkThread wt => wt.Sessions.Count, _ => -1 };
        if (cnt < 0) { SetStatus("Nothing selected to delete"); return; }
        var what = n switch { WorkArea wa => $"Area '{wa.Name}' ({wa.Products.Count} product(s))", WorkProduct wp => $"Product '{wp.Name}' ({wp.Threads.Count} thread(s))", WorkThread wt => "Thread " + wt.Name, _ => "" };
        if (StratumMessageBox.Show(this, $"Delete {what} and unassign its {cnt} session(s)?", Title,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes) return;
        // n is non-null here, since cnt >= 0 only for the three types above.
        workIndex.Remove(n!); SaveWorkIndex(); Build();
    }

    /// <summary>Set the state of the given thread, else of the selected thread (or of the selected session's thread).</summary>
    private void FilterByState(ThreadState s, WorkThread? thread = null)
    {
        if ((thread ?? SelectedThread) is not { } t) { SetStatus("Select a thread (or one of its sessions) first"); return; }
        t.State = s;
        SaveWorkIndex(); Build();
    }

    private void UpdateStateButtons()
    {
        var t = SelectedThread;                                 // null selection = all greyed
        foreach (var (s, b) in stateButtons) { b.Enabled = t != null; b.Checked = t != null && t.State == s; }
    }

    /// <summary>Chapters column width, clamped to 120–600, saved, and applied to every
    /// chapters-bearing page.</summary>
    public int ChaptersWidth
    {
        get => chapterHeight;
        set
        {
            // For example, 700 becomes 600 and 50 becomes 120.
            chapterHeight = Math.Clamp(value, 120, 600);
            // A width of 220 is saved as an empty value rather than as a number.
            WriteSetting("Chapters width", chapterHeight == 220 ? "" : chapterHeight.ToString());
            foreach (var p in ChapterPages()) p.ShowChapters(ChaptersOn, chapterHeight);
        }
    }

    /// <summary>Every chapters-bearing page: the launchpad plus each viewer.</summary>
    private IEnumerable<SessionPage> ChapterPages() => new[] { mainPage }.Concat(sessionPages.Values).Where(p => p != null).Distinct();

    /// <summary>Switch the work mode, tick its ribbon button and remember it.</summary>
    public void SetMode(string mode)
    {
        permissionMode = mode;
        // A mode with no matching button leaves every button unchecked.
        foreach (var (m, b) in modeButtons) b.Checked = m == mode;
        WriteSetting("Work mode", mode);
    }

    private List<WorkThread> ChosenThreads(WorkThread target)
    {
        // The distinct selected threads — only when the target is one of them.
        var selected = tree.SelectedNodes.Select(n => n.Tag).OfType<WorkThread>().Distinct().ToList();
        // The multi-selection is used only when the clicked thread is part of it. Otherwise just
        // the clicked thread is acted on.
        return selected.Contains(target) ? selected : new List<WorkThread> { target };     // otherwise just this thread
    }

    /// <summary>The "Select for" submenu: per area, its threads for the given sessions or its
    /// products for the given threads, plus entries for a new thread.</summary>
    private ToolStripMenuItem MoveToMenu(List<SessionInfo> sessions, List<WorkThread> threads)
    {
        int n = sessions.Count + threads.Count;
        var apply = new ToolStripMenuItem($"Select for {n}…");
        string what = sessions.Count > 0
            ? (n == 1 ? "this session" : $"these {n} sessions")
            : (n == 1 ? "the selected thread" : $"these {n} selected threads");
        foreach (var area in workIndex.Areas)
        {
            var areaItem = new ToolStripMenuItem(area.Name);
            // "Here" is this area: the selection's product when the area holds it, else its first.
            var here = area.Products.Contains(SelectedProduct!) ? SelectedProduct : area.Products.FirstOrDefault();
            // Sessions take priority. If there are any, threads are offered for assignment;
            // otherwise products are offered for moving the threads.
            if (sessions.Count > 0)
            {
                foreach (var p in area.Products) foreach (var t in p.Threads)
                    areaItem.DropDownItems.Add(new ToolStripMenuItem($"{p.Name} ▸ {t.Name}", null, (_, _) => ApplyToThread(sessions, t))
                        { Checked = sessions.All(s => t.Sessions.Contains(s.Id)) });
                if (areaItem.DropDownItems.Count > 0) areaItem.DropDownItems.Add(new ToolStripSeparator());
                foreach (var p in area.Products) { var product = p; areaItem.DropDownItems.Add($"New thread in «{p.Name}»…", null, (_, _) => AssignSessions(sessions, product)); }
                if (here is not null) areaItem.DropDownItems.Add("New thread here…", null, (_, _) => AssignSessions(sessions, here));
            }
            else
            {
                foreach (var p in area.Products)
                {
                    var product = p;
                    areaItem.DropDownItems.Add(new ToolStripMenuItem(p.Name, null, (_, _) => MoveThreads(threads, product))
                        { Checked = threads.All(product.Threads.Contains) });
                }
                if (areaItem.DropDownItems.Count > 0) areaItem.DropDownItems.Add(new ToolStripSeparator());
                if (here is not null) areaItem.DropDownItems.Add("New thread here…", null, (_, _) => AddThread(productOverride: here));
            }
            apply.DropDownItems.Add(areaItem);
        }
        if (apply.DropDownItems.Count > 0) apply.DropDownItems.Add(new ToolStripSeparator());
        // Every session goes to the new thread; with none, or no product selected, AddThread asks or says why.
        apply.DropDownItems.Add("New thread…", null, (_, _) => { if (sessions.Count > 0 && SelectedProduct is { } p) AssignSessions(sessions, p); else AddThread(); });
        return apply;
    }

    private void ApplyToThread(List<SessionInfo> sessions, WorkThread t)
    {
        foreach (var s in sessions) workIndex.Assign(s.Id, t);
        AfterApply(sessions);
    }

    private void AfterApply(List<SessionInfo> sessions)
    {
        // Requires at least one session, because sessions[0] is read. The rebuild reselects that
        // first session, and the log line names only its thread.
        SaveWorkIndex(); Build(sessions[0].Id);
        var tgt = workIndex.ThreadOf(sessions[0].Id);
        var o = tgt is not null ? workIndex.Owner(tgt) : null;
        SetStatus($"{sessions.Count} session{(sessions.Count == 1 ? "" : "s")} → {o?.area.Name} ▸ {o?.product.Name} ▸ {tgt?.Name}");
    }
}

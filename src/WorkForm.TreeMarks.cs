/*
 * Keeps the per-thread marks of the work tree (pinned, hidden, greyed, read), the undo list for
 * those changes, and the sort order. Pinned, hidden and greyed marks are string sets keyed by
 * KeyOf-style keys, and each is saved to settings as a sorted JSON list. Pinning a thread whose
 * area has a " (Personal)" twin moves the thread into that area instead of adding a key. Realize
 * does that move, re-keys the sets and returns an inverse. Each change pushes a closure that
 * UndoTree later pops, and then refreshes the tree.
 */
using System.Text.Json;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
    /// <summary>Pins or unpins the selected threads; a thread whose area has a personal
    /// counterpart moves between the two areas instead. One undo covers the whole change.</summary>
    private void TogglePinned()
    {
        var keys = SelectedThreadKeys();
        if (keys.Count == 0) { SetStatus(Module.ʘ(2037)); return; }
        // Unpin only when every selected key counts as pinned, including threads pinned by sitting
        // in a personal area; a mixed selection is pinned as a whole.
        bool unpin = keys.All(IsPinned);
        var moves = new List<(WorkThread Thread, WorkProduct From, WorkArea To)>();
        foreach (var key in keys)
        {
            // A key whose thread or owner can't be found is left out of moves, but it is still
            // toggled in pinnedKeys by the loop below.
            if (FindThread(key) is not { } found || workIndex.Owner(found.Item2) is not { } owner) continue;
            // Unpinning moves a thread out of a personal area to its base area, and pinning moves
            // it into the personal twin; null means there is no twin, so the key is toggled in the
            // set instead.
            var to = unpin ? OpposingOf(owner.Item1) : InnerOf(owner.Item1);
            if (to != null) moves.Add((found.Item2, owner.Item2, to));
        }
        // Built from the current owners before Realize runs below, because Realize changes which
        // area owns each thread.
        var moved = new HashSet<string>(moves.Select(m => "thread:" + workIndex.Owner(m.Thread).Value.Item1.Name + "|" + m.Thread.Name));
        // Snapshot taken before any change so the undo can restore the pinned set exactly.
        var before = new HashSet<string>(pinnedKeys);
        foreach (var key in keys.Where(k => !moved.Contains(k)))
        {
            if (unpin) pinnedKeys.Remove(key); else pinnedKeys.Add(key);
        }
        SaveSet("pinned", pinnedKeys);
        // ToList makes every move happen now and keeps each inverse for the undo.
        var undoMoves = moves.Select(m => Realize(m.Thread, m.From, m.To)).ToList();
        if (moves.Count > 0) Build();
        // The undo first restores the pinned snapshot, then replays each move's inverse, then
        // rebuilds the tree if anything moved.
        PushTreeUndo(unpin ? $"{Module.ʘ(2039)}{keys.Count}" : $"{Module.ʘ(2038)}{keys.Count}", () =>
        {
            pinnedKeys.Clear();
            pinnedKeys.UnionWith(before);
            SaveSet("pinned", pinnedKeys);
            foreach (var undo in undoMoves) undo();
            if (undoMoves.Count > 0) Build();
        });
        RefreshTree(null, false);
        // Example: 3 keys all moved into "Docs (Personal)" names that area; 2 moves out of 3 keys,
        // or moves to different areas, gives the general message.
        string where = moves.Count == 0
            ? (unpin ? Module.ʘ(2043) : Module.ʘ(2042))
            : moves.Select(m => m.To.Name).Distinct().Count() == 1 && moves.Count == keys.Count
                ? Module.ʘ(2041) + moves[0].To.Name + "."
                : Module.ʘ(2040);
        SetStatus($"{keys.Count}{Module.ʘ(117)}{(unpin ? Module.ʘ(2044) : "pinned")}{Module.ʘ(169)}{where}{Module.ʘ(2045)}{(keys.Count == 1 ? Module.ʘ(2047) : Module.ʘ(2046))}{Module.ʘ(2048)}");
    }

    private WorkArea? InnerOf(WorkArea area)
    {
        // "Docs" yields "Docs (Personal)" if it exists (case-insensitive); an area already ending
        // in " (Personal)" yields null.
        return !area.Name.EndsWith(" (Personal)", StringComparison.OrdinalIgnoreCase) ? workIndex.Areas.FirstOrDefault(b => b.Name.Equals(area.Name + " (Personal)", StringComparison.OrdinalIgnoreCase)) : null;
    }
    private WorkArea? OpposingOf(WorkArea area)
    {
        // The reverse lookup: "Docs (Personal)" yields "Docs", and a non-personal area yields
        // null.
        if (!area.Name.EndsWith(" (Personal)", StringComparison.OrdinalIgnoreCase)) return null;
        return workIndex.Areas.FirstOrDefault(b => area.Name.Equals(b.Name + " (Personal)", StringComparison.OrdinalIgnoreCase));
    }

    private bool IsPinned(string key)
    {
        if (pinnedKeys.Contains(key)) return true;
        // A thread also counts as pinned when it sits in a personal area that has a base twin, so
        // for those threads the pinned state comes from where they are.
        return FindThread(key) is { } found && workIndex.Owner(found.Item2) is { } owner && OpposingOf(owner.Item1) != null;
    }

    /// <summary>Moves a thread into the target area's product of the same name (creating it
    /// when missing) and returns the exact inverse of that move.</summary>
    private Action Realize(WorkThread t, WorkProduct from, WorkArea to)
    {
        // First throws if no area holds the product, so from must belong to a known area.
        var fromArea = workIndex.Areas.First(x => x.Products.Contains(from));
        var p = to.Products.FirstOrDefault(x => x.Name.Equals(from.Name, StringComparison.OrdinalIgnoreCase));
        // made records whether the product was created here, so the inverse removes only a product
        // it created and only once it is empty.
        bool made = p is null;
        if (p is null) { p = new WorkProduct { Name = from.Name }; to.Products.Add(p); }
        from.Threads.Remove(t);
        p.Threads.Add(t);
        // the state sets key threads by area and name, so the move re-keys them
        string oldKey = "thread:" + fromArea.Name + "|" + t.Name, newKey = "thread:" + to.Name + "|" + t.Name;
        // Only sets that held the old key are remembered, so the inverse does not add keys that
        // were never there.
        var remapped = new List<HashSet<string>>();
        foreach (var set in new[] { greyedKeys, hiddenKeys, pinnedKeys })
            if (set.Remove(oldKey)) { set.Add(newKey); remapped.Add(set); }
        SaveSet(Module.ʘ(1891), greyedKeys);
        SaveSet("hidden", hiddenKeys);
        SaveSet("pinned", pinnedKeys);
        var target = p;
        return () =>
        {
            target.Threads.Remove(t);
            if (made && target.Threads.Count == 0) to.Products.Remove(target);
            // The Contains check keeps a thread from being added twice if it is already back.
            if (!from.Threads.Contains(t)) from.Threads.Add(t);
            foreach (var set in remapped) { set.Remove(newKey); set.Add(oldKey); }
            SaveSet(Module.ʘ(1891), greyedKeys);
            SaveSet("hidden", hiddenKeys);
            SaveSet("pinned", pinnedKeys);
        };
    }

    /// <summary>Moves pinned threads whose area has a personal counterpart into it.</summary>
    private void MigratePinned()
    {
        int moved = 0;
        // Copied because the loop removes keys from pinnedKeys, and Realize also changes it.
        foreach (var key in pinnedKeys.Where(k => k.StartsWith("thread:")).ToList())
        {
            if (FindThread(key) is not { } found || workIndex.Owner(found.Item2) is not { } owner) continue;
            var to = InnerOf(owner.Item1);
            if (to == null) continue;
            // The key is dropped before Realize so the thread is pinned only by its new place and
            // Realize finds nothing to re-key in this set; no undo is recorded.
            pinnedKeys.Remove(key);
            Realize(found.Item2, owner.Item2, to);
            moved++;
        }
        if (moved > 0)
        {
            SaveSet("pinned", pinnedKeys);
            // Build runs once after all moves, not once per thread.
            Build();
        }
    }

    private void ToggleRead(TreeNode? node = null)
    {
        // A thread, product or area node expands to all of its descendant sessions. Distinct drops
        // repeats when both a parent and its child are selected. A node the selection does not hold counts alone.
        var sessions = (node is null || tree.IsNodeSelected(node) ? tree.SelectedNodes : [node])
            .SelectMany(n => n.Tag is SessionInfo s ? new[] { s } : AllNodes(n.Nodes).Select(c => c.Tag).OfType<SessionInfo>())
            .Distinct()
            .ToList();
        if (sessions.Count == 0) { SetStatus(Module.ʘ(2050)); return; }
        // Any unread session makes the toggle mark all read; only a fully read selection is marked
        // unread.
        bool markRead = sessions.Any(Seen.Unread);
        if (markRead) Seen.MarkRead(sessions); else Seen.MarkUnread(sessions);
        RefreshTree(null, false);
        UpdateTreeButtons();
        SetStatus(markRead ? $"{sessions.Count}{Module.ʘ(2052)}" : $"{sessions.Count}{Module.ʘ(2051)}");
    }

    private void UpdateTreeButtons()
    {
        // Returns early while the toolbar controls are not yet created.
        if (greyToggle is null) return;
        var keys = SelectedThreadKeys();
        // The count suffix appears only when more than one thread is selected.
        string count = keys.Count > 1 ? $"{Module.ʘ(367)}{keys.Count}{Module.ʘ(317)}" : Module.ʘ(74);
        greyToggle.Text = (keys.Count > 0 && keys.All(greyedKeys.Contains) ? Module.ʘ(2053) : Module.ʘ(1883)) + count;
        greyToggle.Enabled = keys.Count > 0;
        // Uses the same IsPinned rule as TogglePinned, so the label matches what a click would do.
        pinToggle.Text = (keys.Count > 0 && keys.All(IsPinned) ? Module.ʘ(2054) : Module.ʘ(1885)) + count;
        pinToggle.Enabled = keys.Count > 0;
        // Same session expansion as ToggleRead, but always over the whole selection.
        var sessions = tree.SelectedNodes
            .SelectMany(n => n.Tag is SessionInfo s ? new[] { s } : AllNodes(n.Nodes).Select(c => c.Tag).OfType<SessionInfo>())
            .Distinct()
            .ToList();
        readToggle.Text = sessions.Count > 0 && !sessions.Any(Seen.Unread) ? Module.ʘ(2055) : Module.ʘ(1887);
        readToggle.Enabled = sessions.Count > 0;
        UpdateStateButtons();
    }

    /// <summary>Records the undo of a tree change; the oldest entries drop past 30.</summary>
    private void PushTreeUndo(string label, Action undo)
    {
        treeUndo.Add((label, undo));
        // Example: the 31st push drops the entry at index 0, the oldest.
        if (treeUndo.Count > 30) treeUndo.RemoveAt(0);
    }

    /// <summary>Undo the last tree change.</summary>
    internal void UndoTree()
    {
        if (treeUndo.Count == 0) { SetStatus("Nothing to undo."); return; }
        // Last in, first out: the latest change is undone first.
        var (label, undo) = treeUndo[^1];
        treeUndo.RemoveAt(treeUndo.Count - 1);
        undo();
        RefreshTree(null, persist: false);
        SetStatus("Undid: " + label + ".");
    }

    private void SessionShown(SessionPage p, SessionInfo s)
    {
        // Searches the opened conversation only when find-on-open is on, a search key exists and
        // this session had hits.
        if (findOnOpen && currentKey.Length > 0 && nodeCounts.ContainsKey(s.Id)) p.FindInConversation(currentKey);
    }

    internal Dictionary<string, int> WordHits => nodeCounts;

    internal WordIndex Words => titleIndex;

    private void SetGrowMode(string sort)
    {
        growMode = sort;
        foreach (var (text, button) in growButtons) button.Checked = text == sort;
        WriteSetting(Module.ʘ(1902), sort);
        RefreshTree(null, false);
    }

    private IEnumerable<T> Sorted<T>(IEnumerable<T> items, Func<T, DateTime> time, Func<T, string> name)
    {
        // One mode sorts oldest first, the name mode sorts by name ignoring case, and any other
        // mode sorts newest first.
        if (growMode == Module.ʘ(1903)) return items.OrderBy(time);
        if (growMode == Module.ʘ(57)) return items.OrderBy(name, StringComparer.CurrentCultureIgnoreCase);
        return items.OrderByDescending(time);
    }

    private IEnumerable<T> SortedByName<T>(IEnumerable<T> items, Func<T, string> name)
    {
        // Outside the name mode the items keep their order.
        if (growMode != Module.ʘ(57)) return items;
        return items.OrderBy(name, StringComparer.CurrentCultureIgnoreCase);
    }

    private DateTime LatestOf(WorkThread t) =>
        t.Sessions.Where(sessionsByKey.ContainsKey).Select(SessionTime).DefaultIfEmpty(DateTime.MinValue).Max();

    private TreeNode MarkHidden(TreeNode node, string key)
    {
        if (hiddenKeys.Contains(key))
        {
            node.ForeColor = StratumTheme.DisabledText;
            node.Text += Module.ʘ(2058);
        }
        return node;
    }

    private void UpdateStatus()
    {
        // With no sessions the previous status text stays as it is.
        if (sessions.Count == 0) return;
        int counted = sessions.Count(IsStatusCounted);
        string hidden = hiddenKeys.Count > 0 ? $"{Module.ʘ(233)}{hiddenKeys.Count}{Module.ʘ(2061)}" : Module.ʘ(74);
        // The found count shows only for a non-blank filter and counts the session nodes now in
        // the tree.
        string found = filterBox.Text.Trim().Length > 0
            ? $"{Module.ʘ(233)}{AllNodes(tree.Nodes).Count(n => n.Tag is SessionInfo)}{Module.ʘ(999)}"
            : Module.ʘ(74);
        statusDetail.Text = $"{sessions.Count}{Module.ʘ(2059)}{counted}{Module.ʘ(2060)}" + hidden + found;
    }

    /// <summary>Hides or shows the selected nodes; given a node the selection does not hold, that node alone.</summary>
    private void ToggleHidden(TreeNode? node = null)
    {
        var keys = (node is null || tree.IsNodeSelected(node) ? tree.SelectedNodes : [node]).Select(KeyOf).ToList();
        if (keys.Count == 0) { SetStatus(Module.ʘ(2062)); return; }
        // Unhide only when every key is already hidden; a mixed selection is hidden as a whole.
        bool unhide = keys.All(hiddenKeys.Contains);
        var hiddenBefore = new HashSet<string>(hiddenKeys);
        // The undo is pushed before the change, but it restores the snapshot taken above, so the
        // order does not matter.
        PushTreeUndo(unhide ? $"{Module.ʘ(2039)}{keys.Count}" : $"{Module.ʘ(2063)}{keys.Count}", () =>
        {
            hiddenKeys.Clear();
            hiddenKeys.UnionWith(hiddenBefore);
            SaveSet("hidden", hiddenKeys);
        });
        foreach (var key in keys)
        {
            if (unhide) hiddenKeys.Remove(key); else hiddenKeys.Add(key);
        }
        SaveSet("hidden", hiddenKeys);
        RefreshTree(null, false);
        SetStatus(unhide ? $"{keys.Count}{Module.ʘ(2065)}" : $"{keys.Count}{Module.ʘ(2064)}");
    }

    private HashSet<string> LoadSet(string key, out bool stored)
    {
        string json = ReadSetting(key);
        // stored is true for any non-empty value, even one that fails to parse.
        stored = json.Length > 0;
        try
        {
            if (stored && JsonSerializer.Deserialize<List<string>>(json) is { } list) return new HashSet<string>(list);
        }
        catch (Exception)
        {
            // an unreadable value loads as an empty set
        }
        return new HashSet<string>();
    }

    private static void SaveSet(string key, HashSet<string> set) =>
        WriteSetting(key, JsonSerializer.Serialize(set.OrderBy(k => k, StringComparer.Ordinal)));

    private static bool IsDescendantOf(TreeNode node, TreeNode ancestor)
    {
        // Starts at the parent, so a node is never its own descendant.
        for (var p = node.Parent; p != null; p = p.Parent)
            if (p == ancestor) return true;
        return false;
    }

    private static string KeyOf(TreeNode n) => n.Tag switch
    {
        SessionInfo s => Module.ʘ(1477) + s.Id,
        WorkThread t => "thread:" + (n.Name.Length > 0 ? n.Name : AreaNameOf(n)) + "|" + t.Name,
        WorkProduct p => Module.ʘ(2014) + AreaNameOf(n) + "|" + p.Name,
        WorkArea a => Module.ʘ(2013) + a.Name,
        string text => Module.ʘ(2066) + text,
        _ => n.FullPath,
    };

    internal static string LevelOf(TreeNode n) => n.Tag switch
    {
        WorkArea => Module.ʘ(1274),
        WorkProduct => Module.ʘ(1275),
        WorkThread => Module.ʘ(2067),
        SessionInfo => n.Parent?.Tag is SessionInfo ? Module.ʘ(1944) : Module.ʘ(1928),
        string s when s == Module.ʘ(2024) => Module.ʘ(1540),
        string s when s.StartsWith(Module.ʘ(2025)) => Module.ʘ(104),
        string s when s == Module.ʘ(1891) => Module.ʘ(2068),
        string s when s == "pinned" => Module.ʘ(2069),
        _ => Module.ʘ(74),
    };
}

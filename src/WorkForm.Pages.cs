using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
    #region File opening

    /// <summary>
    /// Opens a file as a page in the in-app browser, or brings forward the panel already
    /// showing it. Never opens a second tab for a file already open. <paramref name="beside"/>
    /// docks a new page to the right of `from`'s panel, or as a tab beside a page already
    /// there, and leaves `from` active.
    /// </summary>
    internal BrowserPage OpenPageFile(string path, SessionPage from, bool beside = false)
    {
        var url = new Uri(Path.GetFullPath(path)).ToString();
        // Only address pages count as already open. A job page showing the same file is never
        // reused here.
        var open = browserPages.FirstOrDefault(kv => kv.Value.Launch is null && kv.Value.Shows(url));
        if (open.Value is { } existing)
        {
            if (from is not null) existing.From = from;   // the session that brought it last — where 'back' returns
            // When beside, the existing page is not activated, so `from` stays the active page.
            if (!beside) dock.ActivePanel = open.Key;
            return existing;
        }

        var page = OpenBrowser(from, null, url, Path.GetDirectoryName(Path.GetFullPath(path)));
        // If `from` has no panel, the pattern fails. If its panel floats, the page also stays
        // where OpenBrowser put it, as a tab among the pages.
        if (beside && from is not null && sessionPages.FirstOrDefault(kv => kv.Value == from).Key is { } owner
                && owner.FloatForm == null)
        {
            var panel = PanelOf(page);
            // Another page already beside this session? Stack behind it instead.
            var sibling = panelOrder.Where(p => p != panel && browserPages.ContainsKey(p)
                && p.FloatForm == null && p.Visibility == StratumDockVisibility.Visible)
                .LastOrDefault();
            if (sibling is not null) panel.DockAsTab(sibling);
            else panel.DockTo(owner, StratumDockingStyle.Right);
            var sideTabs = panel.ParentPanel;
            if (sideTabs != null) sideTabs.TabsPosition = StratumDockTabsPosition.Top;
            // Recorded so the next page opened beside a session finds this one and stacks behind
            // it.
            panelOrder.Add(panel);
            // OpenBrowser made the new page active. Reactivating the owner leaves the session in
            // front.
            dock.ActivePanel = owner;
            PagesChanged();
        }
        return page;
    }


    /// <summary>
    /// Reloads the artifacts panel while it is on screen and, with the pages switch on,
    /// opens the browser pages the session's last turn produced beside its page — three
    /// at most.
    /// </summary>
    void OpenTurnPages(SessionPage page, bool first)
    {
        // The artifacts list refreshes only while its panel is on screen.
        if (artifactsDock.Visibility == StratumDockVisibility.Visible)
            artifactsPanel.Reload(force: true);

        if (!PagesOn || page.Target is not SessionInfo target) return;
        try
        {
            // A two-second margin: a turn started at t takes versions stamped from t − 2 s on.
            var since = page.TurnStarted.AddSeconds(-2);
            // Prefers the freshly listed session and falls back to the page's own target.
            var arts = Artifacts.Read(new[] { SessionById(target.Id) ?? target })
                .Where(m => m.InBrowser && m.Exists && m.Versions.Any(v =>
                {
                    var tool = v.Tool;
                    // Files written by a terminal or shell command don't open pages.
                    return tool != Tools.Terminal && tool != Tools.Shell && v.At >= since;
                })).ToList();
            // Holds every artifact found, even past the three that open.
            LastPagesOpened = arts.Select(m => m.Path).ToList();
            // Capped at three. beside keeps the session page active.
            foreach (var md in arts.Take(3)) OpenPageFile(md.Path, page, beside: true);
            if (arts.Count > 3) SetStatus($"{arts.Count} artifacts produced — see the Artifacts panel 🗀");
        }
        catch (Exception ex) { SetStatus("Artifacts: " + ex.Message); }
    }


    /// <summary>
    /// Shows the remote-control panel — the first time as a tab beside a side panel on
    /// screen, else docked right — and has it follow the active page.
    /// </summary>
    void OpenRemote()
    {
        if (remoteDock.Visibility != StratumDockVisibility.Visible) remoteDock.Show();
        if (!remoteShown)
        {
            // The first visible, docked panel in this order hosts the tab.
            var host = new[] { backgroundDock, schedulesPanel, sessionsPanel, inboxPanel }.FirstOrDefault(
                p => p.Visibility == StratumDockVisibility.Visible && p.FloatForm == null);
            if (host != null) remoteDock.DockAsTab(host);
            else { remoteDock.DockTo(StratumDockingStyle.Right); remoteDock.Width = LogicalToDeviceUnits(460); }
            remoteShown = true;
            // Persisted, so the first-time placement happens once. Later shows keep where the user
            // left the panel.
            WriteSetting(State.RemoteShown, State.Yes);
        }
        dock.ActivePanel = remoteDock;
        FollowRemote(ActivePage);
    }

    /// <summary>
    /// Points the remote panel at a page and the thread its session belongs to.
    /// </summary>
    void FollowRemote(SessionPage page)
    {
        WorkThread? thread = page.Target switch
        {
            SessionInfo s => index.ThreadOf(s.Id),
            WorkThread t => t,
            _ => null,
        };
        remotePanel.Follow(page, thread, thread == null ? null : ScheduledRun.PathOf(index, thread));
    }

    /// <summary>
    /// Marks the sessions a connected remote started as imported from it, and files them
    /// under the remote's thread when they have none yet.
    /// </summary>
    void AdoptRemoteSessions()
    {
        bool assigned = false;
        foreach (var srv in Remote.Servers.ToList())
        {
            // An empty ThreadPath means no thread. Otherwise the thread is matched by its path.
            WorkThread? thread = srv.ThreadPath.Length == 0 ? null
                : index.Threads.FirstOrDefault(t => ScheduledRun.PathOf(index, t) == srv.ThreadPath);
            foreach (var s in sessions)
            {
                // Sessions started here, running in the background or started by a schedule are
                // never adopted.
                if (ownedSessions.Contains(s.Id) || backgroundById.ContainsKey(s.Id) || scheduleRuns.ContainsKey(s.Id)
                    || !Remote.MadeBy(srv, s)) continue;
                // If two servers claim one session, the later server in the list wins.
                fromRemote[s.Id] = srv.Folder;
                // Written only when it differs, to avoid a redundant write.
                if (Drafts.Of(DraftKeys.FromRemote + s.Id) != State.Yes)
                    Drafts.Set(DraftKeys.FromRemote + s.Id, State.Yes);
                // An existing thread assignment is kept.
                if (thread != null && index.ThreadOf(s.Id) == null)
                {
                    index.Assign(s.Id, thread);
                    assigned = true;
                }
            }
        }
        // One index change after all servers, not one per assignment.
        if (assigned) IndexChanged();
    }

    /// <summary>
    /// Shows the background console — the first time as a tab beside a side panel on
    /// screen, else docked right — with the running background sessions.
    /// </summary>
    void OpenBackground()
    {
        if (backgroundDock.Visibility != StratumDockVisibility.Visible) backgroundDock.Show();
        if (!backgroundShown)
        {
            // The remote panel is not a host here, unlike OpenRemote's list.
            var host = new[] { schedulesPanel, sessionsPanel, inboxPanel }.FirstOrDefault(
                p => p.Visibility == StratumDockVisibility.Visible && p.FloatForm == null);
            if (host != null) backgroundDock.DockAsTab(host);
            else { backgroundDock.DockTo(StratumDockingStyle.Right); backgroundDock.Width = LogicalToDeviceUnits(460); }
            backgroundShown = true;
            WriteSetting(State.BackgroundShown, State.Yes);
        }
        dock.ActivePanel = backgroundDock;
        backgroundPanel.Show(backgroundSessions);
        RefreshSessionsAsync();
    }

    /// <summary>
    /// Reports a background session that finished its turn or waits for an answer: a note
    /// on its parent's pages, the status bar, and a notification while the form is behind.
    /// </summary>
    void ReportBackgroundSession(BgSession s, bool waiting)
    {
        // the closing text the final output is read from
        string? fromTranscript = null;
        // Only finished turns read the transcript, from its last 40 entries. A read failure falls
        // back to "signalled completion".
        if (!waiting && sessionsByKey.TryGetValue(s.SessionId, out var live))
            try { fromTranscript = Transcripts.ReadConversation(live.Path, 40).LastOrDefault(t => t.Who == Transcripts.Assistant)?.Text; }
            catch { }

        var text = waiting
            ? $"📢 waiting for you ({(s.WaitingFor.Length > 0 ? s.WaitingFor : "its answer")}) — open its page to answer"
            : fromTranscript is { Length: > 0 } ? $"📢 completed — {Transcripts.Shorten(fromTranscript.Trim(), 600)}"
              : "signalled completion";
        // A side session's note goes to every page open on its parent session.
        if (index.SideOf.TryGetValue(s.SessionId, out var parent))
            foreach (var owner in sessionPages.Values.Where(p => p.SessionId == parent))
                owner.AddNote("🗨 output for " + s.Name + ": " + text);
        SetStatus("Session " + s.Name + ": " + (waiting ? "is waiting for you" : "signalled completion"));
        LastBackgroundNote = s.Name + "'s " + (waiting ? "question" : "output");
        // Notifies only while another window is active, or when PretendBehind is set. The body is
        // cut to 200 characters with newlines flattened.
        if (NotifyOn && ((ActiveForm != this) || PretendBehind))
            Notify(waiting ? "Session wants you — " + s.Name : "Session completed — " + s.Name,
                   waiting ? s.WaitingFor : Transcripts.Shorten((fromTranscript ?? "").Replace('\n', ' '), 200), page: null, sessionId: s.SessionId);
    }

    BgSession? IWorkHost.BackgroundOf(string sessionId)
    {
        // An entry with an empty Id counts as no background session.
        if (!backgroundById.TryGetValue(sessionId, out var s) || s.Id.Length <= 0) return null;
        return s;
    }

    public void BackgroundChanged(string sentTo)
    {
        if (sentTo != null) NoteSentTo(sentTo);
        RefreshSessionsAsync();
    }

    /// <summary>
    /// The pinned page showing session `id`, if any.
    /// </summary>
    SessionPage? FindSessionPage(string id)
    {
        return sessionPages.Values.FirstOrDefault(p => p.Pinned && p.SessionId == id);
    }


    /// <summary>
    /// The in-app browser's pages as one saved text — one record per browser panel: its
    /// kind, its folder, then its job's name or its address.
    /// </summary>
    string BrowserPagesRecord()
    {
        // RestoreBrowsers splits this on '\n' and each record on '|' into three parts, so Pair,
        // Item and the record kinds must keep to those separators. A null folder is saved as
        // empty.
        return string.Join(PageRecords.Pair, browserPages.Values.Select(b =>
            b.Launch != null ? PageRecords.ConfigRecord + b.Folder + PageRecords.Item + b.Launch.Name
                             : PageRecords.AddressRecord + b.Folder + PageRecords.Item + b.KeepAddress));
    }

    /// <summary>
    /// Reopens the browser panels saved by <see cref="BrowserPagesRecord"/>.
    /// </summary>
    void RestoreBrowsers()
    {
        foreach (var entry in ReadSetting(State.BrowserPages).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // At most three parts, so a '|' inside the name or address stays in the last part.
            var parts = entry.Split('|', 3);
            if (parts.Length < 3) continue;
            // An empty folder reads back as null.
            var folder = parts[1].Length == 0 ? null : parts[1];
            if (parts[0] == PageRecords.Config)
            {
                // A job no longer in its folder's launch config is dropped.
                var cfg = LaunchConfig.Read(folder).FirstOrDefault(l => l.Name == parts[2]);
                if (cfg != null) OpenBrowser(null, cfg, null, folder);
            }
            else if (parts[2].Length > 0) OpenBrowser(null, null, parts[2], folder);
        }
    }
    #endregion

    #region Pages

    /// <summary>
    /// Opens an in-app browser panel for `launch`, else for `address`. A job already open
    /// for the same folder is brought forward instead of stacking a copy.
    /// </summary>
    internal BrowserPage OpenBrowser(SessionPage? from, LaunchConfig? launch, string? address,
                                     string? folder = null)
    {
        // Without a folder, the page takes `from`'s folder.
        folder ??= from?.PageFolder;
        if (launch is not null)
        {
            // Jobs match by name and, ignoring case, by folder. Address pages are never merged
            // here.
            var open = browserPages.Values.FirstOrDefault(b => b.Launch?.Name == launch.Name
                && string.Equals(b.Folder, folder, StringComparison.OrdinalIgnoreCase));
            if (open is not null) { if (from is not null) open.From = from; dock.ActivePanel = PanelOf(open); return open; }
        }

        var page = new BrowserPage(this, folder, address, launch) { From = from };
        var panel = dock.AddPanel(StratumDockingStyle.Center, page, page.TabTitle);
        panel.Name = "browser-" + (launch?.Name ?? address ?? "") + PageRecords.Item + folder;
        panel.Hint = launch is not null ? $"{launch.Name} — {launch.Address} in {folder}" : "a local or remote host made for the job — type an address or a file path";
        browserPages[panel] = page;
        page.TitleChanged += (_, _) => { panel.Text = page.TabTitle; PagesChanged(); };
        var target = dock.ActivePanel;
        // Docks beside the active docked page of any kind, else in the editor panel.
        var host = target != null && (sessionPages.ContainsKey(target) || filePages.ContainsKey(target)
            || terminalPages.ContainsKey(target) || browserPages.ContainsKey(target)) && target.FloatForm == null
            ? target : mainPanel;
        panel.DockAsTab(host);
        var tabs = panel.ParentPanel;
        if (tabs != null) tabs.TabsPosition = StratumDockTabsPosition.Top;
        dock.ActivePanel = panel;
        PagesChanged();
        return page;
    }

    /// <summary>
    /// The dock panel holding a browser page.
    /// </summary>
    StratumDockPanel PanelOf(BrowserPage page)
    {
        // Throws if the page has no panel. Callers pass only pages they know are open.
        return browserPages.First(kv => kv.Value == page).Key;
    }
    #endregion

    #region ShowFile

    /// <summary>
    /// The dock panel holding a session's page.
    /// </summary>
    StratumDockPanel PanelOf(SessionPage page)
    {
        return sessionPages.First(kv => kv.Value == page).Key;
    }

    /// <summary>
    /// Brings a session's page to the foreground.
    /// </summary>
    public void ActivatePage(SessionPage page)
    {
        // Guards PanelOf, which throws for a page without a panel.
        if (sessionPages.ContainsValue(page)) dock.ActivePanel = PanelOf(page);
    }
    /// <summary>
    /// Opens a file in an editor tab and goes to <paramref name="line"/>. `from` is the page
    /// the way back returns to. Never opens a second tab for a file already open — the
    /// open one comes forward.
    /// </summary>
    public void OpenFile(string fullPath, int line, SessionPage? from)
    {
        // Normalising first lets relative and differently spelled paths match an open tab.
        fullPath = Path.GetFullPath(fullPath);

        // Paths compare without case, as on Windows file systems.
        var open = filePages.FirstOrDefault(kv => string.Equals(kv.Value.FullPath, fullPath, StringComparison.OrdinalIgnoreCase));
        if (open.Value is { } existing)
        {
            if (from is not null) existing.From = from;
            dock.ActivePanel = open.Key;
            existing.GoToLine(line);
            return;
        }

        var page = new FilePage(this, fullPath) { From = from };
        var panel = dock.AddPanel(StratumDockingStyle.Center, page, page.TabTitle);
        panel.Name = "file-" + fullPath;
        panel.Hint = fullPath;
        filePages[panel] = page;
        // dock beside the active session or file page, else in the editor's first panel
        var active = dock.ActivePanel;
        // Unlike OpenBrowser, only session and file pages host a new editor tab.
        var host = active is not null && (sessionPages.ContainsKey(active) || filePages.ContainsKey(active))
            && active.FloatForm == null
            ? active : mainPanel;
        panel.DockAsTab(host);
        var tabs = panel.ParentPanel;
        if (tabs != null) tabs.TabsPosition = StratumDockTabsPosition.Top;
        dock.ActivePanel = panel;
        page.GoToLine(line);
        page.View.Focus();
        PagesChanged();
    }


    /// <summary>
    /// Opens an in-app browser panel for the active page's folder: when the folder has
    /// more jobs than one, a menu names each, and a local page.
    /// </summary>
    void OpenSelectedApp(Control? from)
    {
        var page = ActivePage;
        var launches = LaunchConfig.Read(page.PageFolder);
        if (launches.Count == 0) { OpenBrowser(page, null, null); return; }
        // A single job opens directly, without a menu.
        if (launches.Count == 1) { OpenBrowser(page, launches[0], null); return; }
        var menu = new ContextMenuStrip();
        foreach (var cfg in launches)
        {
            var it = cfg;
            menu.Items.Add($"{cfg.Name}  —  {cfg.Address}…", null, (_, _) => OpenBrowser(page, it, null));
        }
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Open local…", null, (_, _) => OpenBrowser(page, null, null));
        // Released once closed, after the clicked item's handler has run.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        // Below the clicked control, or at the cursor when there is none.
        menu.Show(from ?? this, from is null ? PointToClient(Cursor.Position) : new Point(0, from.Height));
    }

    #endregion

    #region OpenBrowser

    internal IReadOnlyCollection<BrowserPage> BrowserPages => browserPages.Values;
    #endregion

    #region Strings

    /// <summary>
    /// Loaded once on first use, then kept in memory.
    /// </summary>
    List<string> TermHistory => termHistory ??= ReadSetting(State.CommandHistory).Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();

    #endregion
}

using System.Globalization;
using System.Text.Json;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm : IWorkHost
{
    /// <summary>
    /// Opens a terminal docked as a tab beside the current pane, in its folder (the current page's folder unless 
    /// given). One terminal per folder: ASKING AGAIN brings that one tab up rather than opening a second.
    /// </summary>
    internal TerminalPage? OpenTerminal(SessionPage? from, string? folder = null)
    {
        folder ??= from?.PageFolder;
        if (folder == null || !Directory.Exists(folder))
        {
            SetStatus("A terminal needs its folder on disk.");
            return null;
        }

        // The path is normalised so that the case-insensitive match below finds one terminal per
        // folder however the folder was spelled.
        folder = Path.GetFullPath(folder);

        // A folder that already has a terminal gets that one brought to the front, not a second one beside it.
        var running = terminalPages.FirstOrDefault(kv => string.Equals(kv.Value.Folder, folder, StringComparison.OrdinalIgnoreCase));
        if (running.Value is { } open)
        {
            if (from != null)
            {
                // A terminal that is reused is rebound to the latest page that asked for it.
                open.From = from;
            }

            dock.ActivePanel = running.Key;
            open.FocusInput();
            return open;
        }

        var terminal = new TerminalPage(this, folder, TermHistory) { From = from };
        var panel = dock.AddPanel(StratumDockingStyle.Fill, terminal, terminal.TabTitle);
        panel.Name = "terminal:" + folder;
        panel.Hint = "Terminal - " + folder;
        terminalPages[panel] = terminal;

        // A command that ran goes in the history, for the next terminal and the next run to recall.
        terminal.CommandDone += (_, _) => WriteSetting(Store.TerminalHistory, string.Join("\n", TermHistory));

        // Docks beside the active session, file or terminal tab when one is docked; otherwise in the editor region.
        var dockTarget = dock.ActivePanel is { } active && (sessionPages.ContainsKey(active) || filePages.ContainsKey(active) || terminalPages.ContainsKey(active)) && active.FloatForm == null
            ? active
            : mainPanel;
        panel.DockAsTab(dockTarget);
        if (panel.ParentPanel is { } paneTabs)
        {
            paneTabs.TabsPosition = StratumDockTabsPosition.Bottom;
        }

        dock.ActivePanel = panel;
        terminal.FocusInput();
        PersistLayout();
        return terminal;
    }

    /// <summary>
    /// Opens the terminals saved last time again, each in its own folder; a saved folder no longer on disk is dropped.
    /// </summary>
    private void RestoreTerminals()
    {
        foreach (var folder in ReadSetting(Store.TerminalFolders).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Checking here drops a vanished folder silently, where OpenTerminal would report it.
            if (Directory.Exists(folder))
            {
                OpenTerminal(null, folder);
            }
        }
    }

    /// <summary>The terminals that are open, whether or not they are shown.</summary>
    internal IReadOnlyCollection<TerminalPage> TerminalPages => terminalPages.Values;

    /// <summary>
    /// The files that are open, as a `path|top line` PER LINE, so a restarted window gets the same files back at the
    /// same place.
    /// </summary>
    private string OpenFilePaths() => string.Join("\n", filePages.Values.Select(f => f.FullPath + "|" + f.View.TopLine));

    private void RestoreFiles()
    {
        foreach (var line in ReadSetting(Store.OpenFiles).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // A Windows path cannot contain '|', so the first part is always the whole path.
            var part = line.Split('|');
            if (!File.Exists(part[0]))
            {
                continue;
            }

            OpenFile(part[0], 0, null);
            if (part.Length > 1 && int.TryParse(part[1], out var top) && FilePages.LastOrDefault() is { } page)
            {
                page.View.TopLine = top;
            }
        }
    }

    /// <summary>The file showing in the active pane, or null if there isn't one.</summary>
    private FilePage? ActiveFile => dock.ActivePanel is { } panel && filePages.TryGetValue(panel, out var file) ? file : null;

    /// <summary>The files that are open.</summary>
    internal IReadOnlyCollection<FilePage> FilePages => filePages.Values;

    private void ShowEditors()
    {
        dock.ActivePanel = mainPanel;
    }

    /// <summary>The sessions selected in the chats tree.</summary>
    private List<SessionInfo> SelectedSessions() => tree.SelectedNodes.Select(n => n.Tag).OfType<SessionInfo>().ToList();

    private void UpdateSelectionButtons()
    {
        var count = SelectedSessions().Count;
        openButton.Text = count <= 1 ? "Open" : $"Open ({count})";
        openButton.Enabled = count > 0;

        var keys = tree.SelectedNodes.Select(KeyOf).ToList();
        // The button reads "Unhide" only when every selected node is hidden.
        var allHidden = keys.Count > 0 && keys.All(hiddenKeys.Contains);
        hideButton.Text = (allHidden ? "Unhide" : "Hide") + (keys.Count <= 1 ? string.Empty : $" ({keys.Count})");
        hideButton.Enabled = keys.Count > 0;
        UpdateTreeButtons();
    }

    private void OpenSelectedSessions()
    {
        OpenSessions(SelectedSessions());
    }

    /// <summary>A side session answered (or ended): its parent sessions get a note with the answer.</summary>
    public void SideAnswered(SessionPage side, string? answer)
    {
        var parent = side.SideOfId;
        if (parent == null)
        {
            return;
        }

        var title = side.Target is SessionInfo info ? info.Title : "side session";
        var said = answer == null ? "it ended without an answer." : "it answered: " + Transcripts.Shorten(answer.Trim(), 600);
        var noted = false;
        // Every open tab of the parent gets the note, but the side page itself never does.
        foreach (var page in sessionPages.Values.Where(p => p != side && p.SessionId == parent))
        {
            page.AddNote("Side session " + title + ": " + said);
            noted = true;
        }

        SetStatus(noted
            ? "Side session " + title + " answered; its parent has the note."
            : "Side session " + title + " answered, but its parent is not open.");
        // The window flashes only when it is not the foreground form.
        if (Form.ActiveForm != this)
        {
            SessionPage.Flash(this);
        }
    }

    /// <summary>Opens each session in a tab of its own, or brings up the tab it already has.</summary>
    private void OpenSessions(IReadOnlyList<SessionInfo> selected)
    {
        if (selected.Count == 0)
        {
            SetStatus("No sessions are selected.");
            return;
        }

        StratumDockPanel? last = null;
        var opened = 0;
        foreach (var info in selected)
        {
            // A session that is already open counts as not opened, but its tab still becomes the
            // one brought up.
            if (FindSessionPage(info.Id) is { } existing)
            {
                last = PanelOf(existing);
                continue;
            }

            var page = new SessionPage(this, true);
            var panel = dock.AddPanel(StratumDockingStyle.Fill, page, page.TabTitle);
            panel.Name = "session:" + info.Id;
            sessionPages[panel] = page;
            AttachPage(page, info.Id);
            // A new session may get its id only later, so the panel name and the saved pinned ids
            // follow the title change.
            page.TitleChanged += (_, _) =>
            {
                panel.Text = page.TabTitle;
                panel.Hint = page.TabHint;
                if (page.SessionId is { } id)
                {
                    panel.Name = "session:" + id;
                }

                PersistLayout();
                if (activePage == page)
                {
                    ShowPageState(page);
                    ShowChoices();
                }
            };

            // Unlike terminals, a session docks beside the active tab only when that tab is a
            // session.
            var dockTarget = dock.ActivePanel is { } active && sessionPages.ContainsKey(active) && active.FloatForm == null
                ? active
                : mainPanel;
            panel.DockAsTab(dockTarget);
            if (panel.ParentPanel is { } paneTabs)
            {
                paneTabs.TabsPosition = StratumDockTabsPosition.Bottom;
            }

            var shown = info;
            // The continuation runs on the UI thread whether ShowAsync completed or faulted.
            page.ShowAsync(info).ContinueWith(_ => SessionShown(page, shown), TaskScheduler.FromCurrentSynchronizationContext());
            last = panel;
            opened++;
        }

        if (last != null)
        {
            dock.ActivePanel = last;
        }

        // The home page is reset when the session it holds now has a tab of its own, unless it is
        // running.
        if (mainPage.SessionId is { } homeId && FindSessionPage(homeId) != null && !mainPage.Running)
        {
            mainPage.ShowAsync(null);
        }

        if (Seen.MarkRead(selected))
        {
            RefreshTree(null, true);
        }

        PersistLayout();
        SetStatus(opened != selected.Count
            ? $"{opened} opened, {selected.Count - opened} already open."
            : $"{opened} session{(opened == 1 ? string.Empty : "s")} opened.");
    }

    /// <summary>Saves the pinned sessions, open files, terminals and dock layout.</summary>
    private void PersistLayout()
    {
        // Until RestoreLayout finishes, layoutReady stays false. The sessions, files and terminals
        // it reopens all call this method, and saving then would overwrite the stored layout
        // before it is read back.
        if (!layoutReady || IsDisposed)
        {
            return;
        }

        // A pinned page without a session id yet is not saved, nor the saved list before it is reopened.
        if (pinnedIds == null) WriteSetting(Store.PinnedSessions, string.Join(",", sessionPages.Values.Where(p => p.Pinned && p.SessionId != null).Select(p => p.SessionId)));
        WriteSetting(Store.OpenFiles, OpenFilePaths());
        WriteSetting(Store.TerminalFolders, string.Join("\n", terminalPages.Values.Select(t => t.Folder)));
        WriteSetting(Store.PanelState, SavedPanelState());
        // If serialising the layout fails, the stored layout is left as it was. The settings above
        // are already written.
        try
        {
            WriteSetting(Store.Layout, dock.SaveLayoutToString());
        }
        catch (Exception)
        {
        }
    }

    internal void ShowChats(bool show)
    {
        if (!show)
        {
            // The width is saved before collapsing, because SaveChatsWidth skips a collapsed
            // panel.
            SaveChatsWidth();
        }

        split.Panel1Collapsed = !show;
        if (show && splitReady)
        {
            RestoreChatsWidth();
        }

        if (layoutButton != null)
        {
            layoutButton.Checked = show;
        }

        // An empty value means the chats are shown.
        WriteSetting(Store.ChatsHidden, show ? string.Empty : "1");
        if (show)
        {
            tree.Focus();
            return;
        }

        ActivePage.FocusPrompt();
    }

    internal bool ChatsShown => !split.Panel1Collapsed;

    private void SaveChatsWidth()
    {
        if (!splitReady || split.Panel1Collapsed)
        {
            return;
        }

        // The width is stored in 96-dpi logical units. For example, 630 px at 144 dpi is stored as
        // 420.
        WriteSetting(Store.ChatsWidth, ((int)Math.Round(split.SplitterDistance * 96d / DeviceDpi)).ToString(CultureInfo.InvariantCulture));
    }

    private void RestoreChatsWidth()
    {
        var width = int.TryParse(ReadSetting(Store.ChatsWidth), NumberStyles.Integer, CultureInfo.InvariantCulture, out var saved) ? saved : 420;
        var distance = LogicalToDeviceUnits(width);
        // The widest setting is kept at 150 logical units or more, so the bounds passed to
        // Math.Clamp never cross. At 96 dpi in a 1000 px split, the width is held between 150 and
        // 700.
        var widest = Math.Max(LogicalToDeviceUnits(150), split.Width - LogicalToDeviceUnits(300));
        split.SplitterDistance = Math.Clamp(distance, LogicalToDeviceUnits(150), widest);
    }

    private void SaveWindowPlace()
    {
        // && binds tighter than ||, so this skips only when there is no handle, or when the window
        // is minimized with empty restore bounds.
        if (!IsHandleCreated || WindowState == FormWindowState.Minimized && RestoreBounds.IsEmpty)
        {
            return;
        }

        WriteSetting(Store.WindowPlace, StratumWindowPlace.Save(this));
    }

    /// <summary>Reopens the pinned sessions, files and terminals, then puts the dock layout and its panels back.</summary>
    private void RestoreLayout()
    {
        // The sessions are read after this, asynchronously; ReopenPinned opens these once they are.
        pinnedIds = ReadSetting(Store.PinnedSessions).Split(',', StringSplitOptions.RemoveEmptyEntries);
        RestoreFiles();
        RestoreTerminals();
        RestorePanels();

        var layout = ReadSetting(Store.Layout);
        if (!string.IsNullOrEmpty(layout))
        {
            // These flags are read only when a saved layout exists, and after it is restored. A
            // panel is hidden unless its flag is "1".
            explorerShown = ReadSetting(Store.ExplorerShown) == "1";
            try
            {
                if (!dock.RestoreLayoutFromString(layout))
                {
                    SetStatus("The saved layout could not be restored.");
                }
            }
            catch (Exception)
            {
                SetStatus("The saved layout could not be read.");
            }

            if (!explorerShown)
            {
                explorerPanel.Hide();
            }

            searchShown = ReadSetting(Store.SearchShown) == "1";
            if (!searchShown)
            {
                searchPanel.Hide();
            }

            gitShown = ReadSetting(Store.GitShown) == "1";
            if (!gitShown)
            {
                gitPanel.Hide();
            }

            agentsShown = ReadSetting(Store.AgentsShown) == "1";
            if (!agentsShown)
            {
                agentsPanel.Hide();
            }

            outputShown = ReadSetting(Store.OutputShown) == "1";
            if (!outputShown)
            {
                outputPanel.Hide();
            }

            problemsShown = ReadSetting(Store.ProblemsShown) == "1";
            if (!problemsShown)
            {
                problemsPanel.Hide();
            }

            previewShown = ReadSetting(Store.PreviewShown) == "1";
            if (!previewShown)
            {
                previewPanel.Hide();
            }

            notesShown = ReadSetting(Store.NotesShown) == "1";
            if (!notesShown)
            {
                notesPanel.Hide();
            }
        }

        // This must be set before the PersistLayout call below, or that first full save would be
        // skipped.
        layoutReady = true;
        PersistLayout();
    }

    /// <summary>Once the sessions are read, reopens the pinned sessions RestoreLayout found saved.</summary>
    private void ReopenPinned()
    {
        if (pinnedIds is not { } ids) return;
        pinnedIds = null;
        var found = ids.Select(SessionById).OfType<SessionInfo>().ToList();
        if (found.Count > 0)
        {
            OpenSessions(found);
        }

        // Pinned ids that are not found are counted, including duplicates.
        if (found.Count < ids.Length)
        {
            var missing = ids.Length - found.Count;
            SetStatus($"{missing} pinned session{(missing == 1 ? " was" : "s were")} not found.");
        }
    }

    private StratumDockPanel FindFilePanel(FilePage page) => filePages.First(kv => kv.Value == page).Key;

    bool IWorkHost.Licensed(string what)
    {
        // With a full licence every feature passes. Otherwise the dialog is shown and the feature
        // is refused.
        if (StratumLicensing.Full)
        {
            return true;
        }

        ShowLicence(what);
        return false;
    }

    internal void ShowLicence(string? reason = null)
    {
        // Only one licence dialog exists at a time. A live one is brought forward instead.
        if (licenceDialog is { IsDisposed: false } open)
        {
            open.Activate();
            return;
        }

        licenceDialog = new StratumLicenceDialog("StratumCode", "Work", reason);
        licenceDialog.FormClosed += LicenceDialogClosed;
        licenceDialog.Show(this);
    }

    internal bool LicenceShown => licenceDialog is { IsDisposed: false, Visible: true };

    internal void CloseLicence()
    {
        licenceDialog?.Close();
    }

    ClaudeRunner IWorkHost.Cli => claude;

    string IWorkHost.Mode => permissionMode;

    private (string, string)[] ModelList => Choices.ModelsAsSeen(rememberedModels);

    /// <summary>Keeps the newest version seen of each model family.</summary>
    public void RememberModel(string id)
    {
        if (Choices.Parse(id) is not { } seen)
        {
            return;
        }

        // Versions compare as (Item2, Item3) tuples, first item first. An equal or older version
        // keeps the stored id. For example, kept (4, 5) beats seen (4, 1).
        if (rememberedModels.TryGetValue(seen.Item1, out var known)
            && Choices.Parse(known) is { } kept
            && (kept.Item2, kept.Item3).CompareTo((seen.Item2, seen.Item3)) >= 0)
        {
            return;
        }

        rememberedModels[seen.Item1] = id;
        WriteSetting(Store.Models, JsonSerializer.Serialize(rememberedModels));
        // BeginInvoke needs a window handle. Before one exists, the ribbon is not refreshed here.
        if (IsHandleCreated)
        {
            BeginInvoke(new Action(ShowChoices));
        }
    }

    private static Choice GlobalChoice => new(ReadSetting(Store.Model), ReadSetting(Store.Effort), ReadSetting(Store.Fast), ReadSetting(Store.Chrome));

    private static Choice ThreadChoice(WorkThread? thread) => thread == null ? Choice.None : new Choice(thread.Model, thread.Effort, thread.Fast, thread.Chrome);
}

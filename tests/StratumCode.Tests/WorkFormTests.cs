/*
 * Opens the real main window over a folder of made-up transcripts and drives it as a user would,
 * through the tree, ribbon buttons and panels, reading private fields by reflection. Open gives
 * each check a fresh window under a WindowsForms synchronization context, so awaited work in the
 * form resumes on the UI thread. Sessions, logs and server lists arrive in the background, so Pump
 * processes messages until a condition holds or its time runs out. Tests that add areas or press
 * toggles undo them in finally, so later windows start as before.
 */
using System.Reflection;
using Lorledor.UI;
using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>The main window on a made-up transcript folder (needs Xvfb).</summary>
[Collection("cli")]
public partial class WorkFormTests
{
    [Fact]
    public void TreeListsTheTranscriptsAndASelectedSessionShowsItsTurns()
    {
        // The session id is the transcript's file name without its extension.
        var path = TestEnv.Transcript("window",
            TestEnv.User("How deep is the badger sett?"), TestEnv.Assistant([TestEnv.Text("About three metres.")]));
        var id = Path.GetFileNameWithoutExtension(path);
        Open(form =>
        {
            var tree = Field<StratumTree>(form, "tree");
            TreeNode? node = null;
            // Sessions are read in the background, so the node is waited for, searching nodes at
            // every depth.
            Assert.True(Pump(() => (node = Nodes(tree.Nodes).FirstOrDefault(n => (n.Tag as SessionInfo)?.Id == id)) != null), "the session's node never came into the tree");
            // Selecting the session's node is what loads its turns into the main page.
            tree.SelectedNode = node;
            var page = Field<SessionPage>(form, "mainPage");
            var conversation = page.Controls.OfType<StratumConversation>().Single();
            Assert.True(Pump(() => conversation.Entries.Any(e => e.Text == "About three metres.")), "the selected session's turns never showed");
            Assert.Contains(conversation.Entries, e => e.Text == "How deep is the badger sett?");
        });
    }

    [Fact]
    public void ChangesButtonOpensTheChangesPanel()
    {
        Open(form =>
        {
            var dock = Field<StratumDockPanel>(form, "changesDock");
            dock.Hide();
            // The ribbon button is found by its caption, which Button requires to be unique across
            // all pages.
            Button(form, Lorledor.Work.Module.Text(1931)).PerformClick();
            Assert.Equal(StratumDockVisibility.Visible, dock.Visibility);
            // The panel may sit deep inside the dock panel, so every descendant is searched.
            Assert.IsType<ChangesPanel>(dock.Controls.OfType<Control>().SelectMany(Flatten).OfType<ChangesPanel>().First());
        });
    }

    [Fact]
    public void SortButtonsOrderTheTreeAndTheNextWindowKeepsTheOrder()
    {
        // older's transcript is written four days before newer's, and the tree lists newest first
        // until a sort button is pressed.
        var older = Made("sort", "An aardvark at dawn", new DateTime(2026, 1, 1, 9, 0, 0));
        var newer = Made("sort", "A zebra at dusk", new DateTime(2026, 1, 5, 9, 0, 0));
        // Only these two ids are kept, in tree order, so other sessions in the shared folder don't
        // matter.
        List<string> order(WorkForm form) => [.. Nodes(Field<StratumTree>(form, "tree").Nodes).Select(n => (n.Tag as SessionInfo)?.Id).Where(id => id == older || id == newer)];
        try
        {
            Open(form =>
            {
                Assert.True(Pump(() => order(form).Count == 2), "the sessions never came into the tree");
                Assert.Equal([newer, older], order(form));
                // After this button the order is oldest first, and the second window opens in that
                // order with the button checked.
                Button(form, Lorledor.Work.Module.Text(1906)).PerformClick();
                Assert.Equal([older, newer], order(form));
            });
            Open(form =>
            {
                Assert.True(Pump(() => order(form).Count == 2), "the sessions never came into the tree");
                Assert.Equal([older, newer], order(form));
                Assert.True(Button(form, Lorledor.Work.Module.Text(1906)).Checked);
            });
        }
        finally
        {
            // A third window presses another sort button, so the order chosen above isn't left in
            // force for later windows.
            Open(form => Button(form, Lorledor.Work.Module.Text(1904)).PerformClick());
        }
    }

    [Fact]
    public void UnreadToggleListsOnlyTheUnreadSessions()
    {
        var read = Session("unread", "A read badger");
        var unread = Session("unread", "An unread otter");
        Open(form =>
        {
            // Waits for both sessions, marks one read and one unread, and returns a check of
            // whether an id is listed.
            var listed = ReadAndUnread(form, read, unread);
            var toggle = Button(form, Lorledor.Work.Module.Text(1900));
            // The toggle is pressed again in finally, so the read session comes back whether or
            // not the assertions pass.
            toggle.PerformClick();
            try
            {
                Assert.True(listed(unread));
                Assert.False(listed(read));
            }
            finally
            {
                toggle.PerformClick();
            }
            Assert.True(listed(read));
        });
    }

    [Fact]
    public void CiPanelAsksTheWindowForAFailingCheckLogByFolderAndRunId()
    {
        var folder = TestEnv.NewDir("ci");
        Open(form =>
        {
            (string, long)? asked = null;
            // CiLog is replaced with a fake that records the folder and run id it is asked for and
            // returns a fixed log.
            form.CiLog = (f, id) => { asked = (f, id); return Task.FromResult("Build failed."); };
            var ci = Field<CiPanel>(form, "ciPanel");
            // The panel's private folder field is set to the same folder that Show is given.
            typeof(CiPanel).GetField("folder", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(ci, folder);
            // A single check in state failure with run id 55 is enough for the panel to ask the
            // window for its log.
            ci.Show(folder, new PrState(3, "Fix", "https://example.invalid/pr/3", "fix", "main", "abc", "MERGEABLE", [new PrCheck("tests", "failure", "", 55)], []), "");
            Assert.True(Pump(() => ci.DetailText == "Build failed."), "the log never showed: " + ci.DetailText);
            Assert.Equal((folder, 55L), asked);
        });
    }

    [Fact]
    public void CleanUpClosesTheTabsTheUserDidNotPin()
    {
        var kept = Session("cleanup", "A pinned heron");
        var closed = Session("cleanup", "A passing crane");
        Open(form =>
        {
            var tree = Field<StratumTree>(form, "tree");
            var sessions = Field<List<SessionInfo>>(form, "sessions");
            Assert.True(Pump(() => sessions.Count(s => s.Id == kept || s.Id == closed) == 2), "the sessions were never read");
            var index = Field<WorkIndex>(form, "index");
            // One area holding a thread whose only session is kept; part of the id in its name
            // keeps it apart from other areas.
            var area = new WorkArea { Name = "Birds " + kept[..6], Products = { new WorkProduct { Name = "Watch", Threads = { new WorkThread { Name = "Herons", Sessions = { kept } } } } } };
            index.Areas.Add(area);
            try
            {
                // The tree is rebuilt from the index so the new thread has a node to select.
                form.RefreshTree(null, false);
                tree.SelectedNode = Nodes(tree.Nodes).Single(n => n.Tag == area.Products[0].Threads[0]);
                // TogglePinned acts on the selected thread, which holds only kept; OpenSessions
                // then opens both sessions as tabs.
                Call(form, "TogglePinned");
                Call(form, "OpenSessions", sessions.Where(s => s.Id == kept || s.Id == closed).ToList());
                var pages = Field<Dictionary<StratumDockPanel, SessionPage>>(form, "sessionPages");
                Assert.Equal(2, pages.Values.Count(p => p.SessionId == kept || p.SessionId == closed));
                // Clean up closes closed's tab, keeps kept's, and leaves the main page open.
                Button(form, "Clean up").PerformClick();
                Assert.Contains(pages.Values, p => p.SessionId == kept);
                Assert.DoesNotContain(pages.Values, p => p.SessionId == closed);
                Assert.Contains(pages.Values, p => p == Field<SessionPage>(form, "mainPage"));
            }
            finally
            {
                // The test area is taken out and the tree rebuilt, so later windows don't list it.
                index.Areas.Remove(area);
                form.RefreshTree(null, true);
            }
        });
    }

    /// <summary>A transcript of one prompt, last written at the given time; its session id.</summary>
    static string Made(string project, string prompt, DateTime written)
    {
        var id = Session(project, prompt);
        // The transcript's write time is what the newest-first order compares.
        File.SetLastWriteTime(Path.Combine(Transcripts.Root, project, id + ".jsonl"), written);
        return id;
    }

    /// <summary>Waits for both sessions in the tree and marks the one read, the other unread; whether a session is listed.</summary>
    static Func<string, bool> ReadAndUnread(WorkForm form, string read, string unread)
    {
        var tree = Field<StratumTree>(form, "tree");
        // Searches nodes at every depth for one whose tag is the session with that id.
        bool listed(string id) => Nodes(tree.Nodes).Any(n => (n.Tag as SessionInfo)?.Id == id);
        Assert.True(Pump(() => listed(read) && listed(unread)), "the sessions never came into the tree");
        var sessions = Field<List<SessionInfo>>(form, "sessions");
        // The marks are set on the form's own SessionInfo objects for the two ids.
        Seen.MarkRead(sessions.Where(s => s.Id == read));
        Seen.MarkUnread(sessions.Where(s => s.Id == unread));
        return listed;
    }

    /// <summary>
    /// Every page and group is searched; Single fails if a caption is missing or appears twice.
    /// </summary>
    static StratumRibbonButton Button(WorkForm form, string text) =>
        form.Ribbon.Pages.SelectMany(p => p.Groups).SelectMany(g => g.Items).OfType<StratumRibbonButton>().Single(b => b.Text == text);

    /// <summary>
    /// Finds a method of any access by name; if the name is overloaded, GetMethod throws.
    /// </summary>
    static void Call(object o, string name, params object[] args) =>
        o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(o, args);

    [Fact]
    public void AHiddenProjectServerReadsAsRejectedSoItsButtonShowsItAgain() => Servers((panel, _) =>
    {
        // The wait allows 60 seconds, since it has to cover the hide and the list coming back.
        var hide = panel.SetProjectServerOffAsync("docs", true);
        Assert.True(Pump(() => hide.IsCompleted && !panel.Busy, 60000), "the list never came back");
        panel.Select("docs");
        // Once hidden, the project server offers to be shown again when selected.
        Assert.Equal("Show project server", panel.ToggleCaption);
    });

    [Fact]
    public void ARefreshKeepsTheSelectedConnectorWhenOneSortsBeforeIt() => Servers((panel, folder) =>
    {
        // docs is the only server at first; alpha, written next, sorts before it, so a selection
        // kept by index would move.
        Assert.True(Pump(() => panel.Servers.Any() && !panel.Busy, 60000), "the list never came");
        panel.Select("docs");
        File.WriteAllText(Path.Combine(folder, ".mcp.json"), """{"mcpServers":{"alpha":{"command":"a"},"docs":{"command":"docs-server"}}}""");
        var refresh = panel.RefreshAsync();
        Assert.True(Pump(() => refresh.IsCompleted && !panel.Busy, 60000), "the list never came back");
        Assert.Equal(["alpha", "docs"], panel.Servers.Select(c => c.Name));
        // Index 1 is docs, so the selection followed the name rather than staying at index 0.
        Assert.Equal(1, Field<StratumList>(panel, "list").SelectedIndex);
    });

    // The connectors panel following a session in a folder whose .mcp.json lists one project server, docs.
    static void Servers(Action<ConnectorsPanel, string> check)
    {
        var folder = TestEnv.NewDir("servers");
        // The folder's .mcp.json declares one project server, docs, and the session's prompt is
        // made in that folder.
        File.WriteAllText(Path.Combine(folder, ".mcp.json"), """{"mcpServers":{"docs":{"command":"docs-server"}}}""");
        var session = TestEnv.Session(TestEnv.Transcript("servers", TestEnv.User("Which servers?", folder), TestEnv.Assistant([TestEnv.Text("Docs.")])));
        Open(form =>
        {
            var page = Field<SessionPage>(form, "mainPage");
            // The session is shown on the main page, and the panel follows that page before check
            // runs.
            var shown = page.ShowAsync(session);
            Assert.True(Pump(() => shown.IsCompleted), "the session never showed");
            var panel = Field<ConnectorsPanel>(form, "connectorsPanel");
            panel.Follow(page);
            check(panel, folder);
        });
    }

    static void Open(Action<WorkForm> check)
    {
        // The caller's context is kept and put back in finally, so this form's context doesn't
        // outlive the test.
        var outer = SynchronizationContext.Current;
        // Under this context, continuations of tasks awaited in the form are posted back to this
        // thread, where Pump processes them.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            using var form = new WorkForm();
            form.Show();
            // One pump lets the window finish showing before check starts.
            Application.DoEvents();
            check(form);
            // The form is closed before using disposes it, so its closing steps run.
            form.Close();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(outer);
        }
    }

    static bool Pump(Func<bool> done, int ms = 20000)
    {
        // By default it waits 20 seconds, measured against the UTC clock.
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done())
        {
            if (DateTime.UtcNow > until) return false;
            // Each pass processes pending messages, then sleeps 20 ms; on timeout it returns false
            // instead of throwing, so callers assert with their own message.
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    /// <summary>
    /// Reads a field of any access by name; it throws if the name is wrong, and a null value comes
    /// back as null when T is a reference type.
    /// </summary>
    static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(o)!;

    /// <summary>
    /// Pre-order: each node, then its children, at every depth.
    /// </summary>
    static IEnumerable<TreeNode> Nodes(TreeNodeCollection nodes) =>
        nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(Nodes(n.Nodes)));

    static IEnumerable<Control> Flatten(Control c) => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(Flatten));
}

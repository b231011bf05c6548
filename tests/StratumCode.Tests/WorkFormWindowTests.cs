/*
 * Continues the main-window tests with the same Open, Pump and reflection helpers. They cover the
 * filter box and its toggles, word search, thread state buttons, and the tree's context menus.
 * They also cover git commands with heavy error output, the update offer, and session tabs kept
 * across windows. Areas added to the index carry part of a fresh id in their names and are removed
 * in finally, with the tree rebuilt. Menus come from invoking the private TreeMenu on a node, and
 * name boxes they open are filled by Answer.
 */
using System.Reflection;
using Lorledor.UI;
using Lorledor.Work;
using ThreadState = Lorledor.Work.ThreadState;

namespace StratumCode.Tests;

/// <summary>The main window: what the tree lists, its buttons and menu, the update check, tabs after a restart.</summary>
public partial class WorkFormTests
{
    [Fact]
    public void FilterTogglesAndTypedOnlyTokensListTheSessionsTheirFilterKeeps()
    {
        var read = Session("only", "A read weasel");
        var unread = Session("only", "An unread stoat");
        Open(form =>
        {
            var listed = ReadAndUnread(form, read, unread);
            var filter = Field<StratumTextBox>(form, "filterBox");
            try
            {
                // The unanswered toggle keeps only the unread session and shows as checked.
                Button(form, "unanswered").PerformClick();
                Assert.True(listed(unread) && !listed(read) && Button(form, "unanswered").Checked);
                // Typing only:worked moves the toggles too: worked becomes checked, unanswered is
                // cleared, and the read session is listed in place of the unread one.
                filter.Text = "only:worked";
                Assert.True(listed(read) && !listed(unread));
                Assert.True(Button(form, "worked").Checked && !Button(form, "unanswered").Checked);
            }
            finally
            {
                // Clearing the text in finally restores the full list for the rest of the window.
                filter.Text = "";
            }
        });
    }

    [Fact]
    public void AWordOnlyALaterPromptHoldsListsItsSession()
    {
        // The searched word occurs only in the session's second prompt.
        var id = Session("words", "Tell me of zebras", "And of quokkas too");
        Open(form =>
        {
            var tree = Field<StratumTree>(form, "tree");
            bool listed() => Nodes(tree.Nodes).Any(n => (n.Tag as SessionInfo)?.Id == id);
            Assert.True(Pump(listed), "the session never came into the tree");
            var filter = Field<StratumTextBox>(form, "filterBox");
            try
            {
                filter.Text = "quokkas";
                // Just after typing, the session isn't listed; it shows only once the search over
                // every prompt finishes, hence the wait.
                Assert.False(listed());
                Assert.True(Pump(listed), "the word search's session never came into the tree");
            }
            finally
            {
                filter.Text = "";
            }
        });
    }

    [Fact]
    public void StateButtonsFollowTheSelectedThread()
    {
        var id = Session("states", "A waiting wren");
        Open(form =>
        {
            var tree = Field<StratumTree>(form, "tree");
            Assert.True(Pump(() => Nodes(tree.Nodes).Any(n => (n.Tag as SessionInfo)?.Id == id)), "the session never came into the tree");
            var index = Field<WorkIndex>(form, "index");
            // A thread already WaitingOnYou holding the session; part of the id in the area name
            // keeps it unique.
            var thread = new WorkThread { Name = "Wrens", State = ThreadState.WaitingOnYou, Sessions = { id } };
            var area = new WorkArea { Name = "Birds " + id[..6], Products = { new WorkProduct { Name = "Nests", Threads = { thread } } } };
            index.Areas.Add(area);
            try
            {
                form.RefreshTree(null, false);
                var buttons = Field<List<(ThreadState State, StratumRibbonButton Button)>>(form, "stateButtons");
                tree.SelectedNode = Nodes(tree.Nodes).Single(n => n.Tag == area);
                // With the area selected no state button is enabled; with the thread selected all
                // are, and only the thread's state is checked.
                Assert.DoesNotContain(buttons, b => b.Button.Enabled);
                tree.SelectedNode = Nodes(tree.Nodes).Single(n => n.Tag == thread);
                Assert.All(buttons, b => Assert.True(b.Button.Enabled));
                Assert.Equal([ThreadState.WaitingOnYou], buttons.Where(b => b.Button.Checked).Select(b => b.State));
            }
            finally
            {
                index.Areas.Remove(area);
                form.RefreshTree(null, true);
            }
        });
    }

    [Fact]
    public void AThreadsMenuActsOnItsThreadWhereverTheSelectionMoved()
    {
        Open(form =>
        {
            var tree = Field<StratumTree>(form, "tree");
            Assert.True(Pump(() => Field<WorkIndex?>(form, "index") != null), "the work index was never read");
            var index = Field<WorkIndex>(form, "index");
            // Two new threads, kites and gulls, are added under one product of a fresh area.
            var (kites, gulls) = (new WorkThread { Name = "Kites" }, new WorkThread { Name = "Gulls" });
            var area = new WorkArea { Name = "Sky " + Guid.NewGuid().ToString("N")[..6], Products = { new WorkProduct { Name = "Birds", Threads = { kites, gulls } } } };
            index.Areas.Add(area);
            try
            {
                form.RefreshTree(null, false);
                TreeNode node(WorkThread t) => Nodes(tree.Nodes).Single(n => n.Tag == t);
                tree.SelectedNode = node(kites);
                // The menu is built for kites while kites is selected; the selection then moves to
                // gulls before an item is clicked.
                var menu = (ContextMenuStrip)typeof(WorkForm).GetMethod("TreeMenu", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, [node(kites)])!;
                tree.SelectedNode = node(gulls);
                menu.Items.OfType<ToolStripItem>().Single(i => i.Text == "Mark Waiting on you").PerformClick();
                // Only kites changes, and gulls stays InProgress.
                Assert.Equal((ThreadState.WaitingOnYou, ThreadState.InProgress), (kites.State, gulls.State));
            }
            finally
            {
                index.Areas.Remove(area);
                form.RefreshTree(null, true);
            }
        });
    }

    [Fact]
    public void ASessionsMenuFilesEverySelectedSessionToTheNewThreadItNamesAndShowsIt()
    {
        var (otter, vole) = (Session("file", "A swimming otter"), Session("file", "A digging vole"));
        Open(form =>
        {
            var tree = Field<StratumTree>(form, "tree");
            TreeNode? node(string id) => Nodes(tree.Nodes).FirstOrDefault(n => (n.Tag as SessionInfo)?.Id == id);
            Assert.True(Pump(() => node(otter) != null && node(vole) != null), "the sessions never came into the tree");
            var index = Field<WorkIndex>(form, "index");
            // Both sessions start in the thread Banks of River; Field has no threads yet.
            var (river, field) = (new WorkProduct { Name = "River", Threads = { new WorkThread { Name = "Banks", Sessions = { otter, vole } } } }, new WorkProduct { Name = "Field" });
            var areas = new[] { new WorkArea { Name = "Wet " + otter[..6], Products = { river } }, new WorkArea { Name = "Dry " + otter[..6], Products = { field } } };
            index.Areas.AddRange(areas);
            // Both sessions selected, the menu opened on the first; the item at the path clicked, naming the thread.
            WorkThread? made(WorkProduct product, string name, params string[] path)
            {
                // Rebuilt before each menu, so threads made by the previous call have nodes.
                form.RefreshTree(null, false);
                // The window may still redraw the tree once as it settles, which drops the selection.
                Assert.True(Pump(() =>
                {
                    // A plain pick then a Ctrl pick selects both sessions, picked again on each
                    // try until the pair holds.
                    UiControlsTests.Pick(tree, node(otter)!, Keys.None);
                    UiControlsTests.Pick(tree, node(vole)!, Keys.Control);
                    return tree.SelectedNodes.Count == 2;
                }), "the two sessions never stayed selected");
                var menu = (ContextMenuStrip)typeof(WorkForm).GetMethod("TreeMenu", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, [node(otter)])!;
                // Follows the path: the top item by text, then each submenu's item by text; the
                // cast fails if an item on the way isn't a menu item.
                var item = path.Skip(1).Aggregate((ToolStripMenuItem)menu.Items.Cast<ToolStripItem>().Single(i => i.Text == path[0]),
                    (at, text) => (ToolStripMenuItem)at.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == text));
                // Answer types the name into the box the click opens; the thread is then looked up
                // in the product under that name.
                Answer(name, item);
                return product.Threads.FirstOrDefault(t => t.Name == name);
            }
            try
            {
                // Each route files both sessions, otter then vole, into the new thread it names.
                Assert.Equal([otter, vole], made(field, "Dens", "Select for 2…", areas[1].Name, "New thread here…")?.Sessions);
                Assert.Equal([otter, vole], made(field, "Burrows", "Select for 2…", "New thread…")?.Sessions);
                Assert.Equal([otter, vole], made(river, "Lodges", "Select for 2…", areas[0].Name, "New thread in «River»…")?.Sessions);
                // The item that gives a single session a thread is only checked for its new
                // thread's node in the tree.
                var given = made(field, "Holts", "Give this session a thread", areas[1].Name + " › Field…");
                Assert.Contains(Nodes(tree.Nodes), n => n.Tag is WorkThread t && t == given);
            }
            finally
            {
                foreach (var area in areas) index.Areas.Remove(area);
                form.RefreshTree(null, true);
            }
        });
    }

    [Fact]
    public void AGitCommandThatWritesMuchToStandardErrorStillReturns()
    {
        var repo = TestEnv.Repo();
        // 3000 missing paths make git write a large amount to standard error; both runners must
        // still return within 30 seconds.
        string[] args = ["checkout", "--", .. Enumerable.Range(0, 3000).Select(i => $"no-such-file-{i:D6}")];
        // Each runner runs on a pool thread, so a hang shows as a failed wait, not a stuck test.
        foreach (var git in new Func<string, string[], string>[] { WorkForm.RunGitTimed, WorkForm.Run })
            Assert.True(Task.Run(() => git(repo, args)).Wait(30000), "git never returned");
    }

    [Fact]
    public void AStartAsksForANewerReleaseAndOffersIt()
    {
        // A folder laid out as an update server: under the subfolder named by Concatenator.S173, a
        // release file offering version 99.0.0.
        var releases = TestEnv.NewDir("releases");
        Directory.CreateDirectory(Path.Combine(releases, Concatenator.S173));
        File.WriteAllText(Path.Combine(releases, Concatenator.S173, "latest.json"), "{\"version\": \"99.0.0\", \"notes\": \"Faster\"}");
        // The day's check is made already when an earlier window stamped it.
        File.Delete(Path.Combine(WorkIndex.Folder, Concatenator.S3034));
        // The folder's file URI serves as the update server, and the variable is cleared in
        // finally.
        Environment.SetEnvironmentVariable("STRATUM_UPDATE_SERVER", new Uri(releases).AbsoluteUri);
        try
        {
            // Offered means the form's cei field holds version 99 and some ribbon item carries the
            // caption Concatenator.S3035.
            Open(form => Assert.True(Pump(() => Field<StratumUpdateInfo?>(form, "cei")?.Version.Major == 99
                && form.Ribbon.Pages.SelectMany(p => p.Groups).SelectMany(g => g.Items).Any(b => b.Text == Concatenator.S3035)), "no update was offered"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("STRATUM_UPDATE_SERVER", null);
        }
    }

    [Fact]
    public void AnOpenSessionTabComesBackInTheNextWindow()
    {
        var id = Session("tabs", "A returning swift");
        Open(form =>
        {
            var sessions = Field<List<SessionInfo>>(form, "sessions");
            Assert.True(Pump(() => sessions.Any(s => s.Id == id)), "the session was never read");
            // Opened as a tab in the first window, which then closes; the second window has to
            // bring it back.
            Call(form, "OpenSessions", sessions.Where(s => s.Id == id).ToList());
        });
        Open(form =>
        {
            var pages = Field<Dictionary<StratumDockPanel, SessionPage>>(form, "sessionPages");
            Assert.True(Pump(() => pages.Values.Any(p => p.SessionId == id)), "the session's tab never came back");
            // Closed so the tab doesn't return in later tests' windows.
            pages.Single(p => p.Value.SessionId == id).Key.Close();
        });
    }

    [Fact]
    public void AThreadPickedWhileASessionTabIsInFrontShowsOnTheMainPage()
    {
        var first = Session("pick", "A wading heron");
        var tabbed = Session("pick", "A tabbed egret");
        Open(form =>
        {
            var tree = Field<StratumTree>(form, "tree");
            // Matches a node by its tag object or, for a session, by the id string passed as the
            // tag.
            TreeNode? node(object tag) => Nodes(tree.Nodes).FirstOrDefault(n => n.Tag == tag || n.Tag is SessionInfo s && s.Id == tag as string);
            Assert.True(Pump(() => node(first) != null && node(tabbed) != null), "the sessions never came into the tree");
            var index = Field<WorkIndex>(form, "index");
            var thread = new WorkThread { Name = "Waders" };
            var area = new WorkArea { Name = "Marsh " + first[..6], Products = { new WorkProduct { Name = "Birds", Threads = { thread } } } };
            index.Areas.Add(area);
            var main = Field<SessionPage>(form, "mainPage");
            try
            {
                form.RefreshTree(null, false);
                tree.SelectedNode = node(first);
                // Picked in the tree, the first session fills the main page.
                Assert.True(Pump(() => (main.Target as SessionInfo)?.Id == first), "the first session never showed");
                // Opening tabbed brings its tab to the front; picking its node and then the
                // thread's must still put the thread on the main page and keep it selected.
                Call(form, "OpenSessions", Field<List<SessionInfo>>(form, "sessions").Where(s => s.Id == tabbed).ToList());
                tree.SelectedNode = node(tabbed);
                tree.SelectedNode = node(thread);
                Assert.True(Pump(() => main.Target == thread && tree.SelectedNode?.Tag == thread), "the main page or the tree left the thread");
            }
            finally
            {
                index.Areas.Remove(area);
                form.RefreshTree(null, true);
                // The egret tab is closed so it doesn't come back in later windows.
                Field<Dictionary<StratumDockPanel, SessionPage>>(form, "sessionPages").Single(p => p.Value.SessionId == tabbed).Key.Close();
            }
        });
    }

    /// <summary>Clicks the item and fills the input box it opens with the text.</summary>
    static void Answer(string text, ToolStripItem item)
    {
        // A WinForms timer ticks on the UI thread, so it runs inside the modal loop that the click
        // starts.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // Each tick looks for a modal StratumForm and does nothing until one is open.
            if (Application.OpenForms.OfType<StratumForm>().FirstOrDefault(f => f.Modal) is not { } box) return;
            // Disposed on the first tick that finds the box, so the box is filled only once.
            timer.Dispose();
            box.Controls.OfType<StratumTextBox>().Single().Text = text;
            // Setting DialogResult on a modal form closes it and returns OK to the code that
            // opened it.
            box.DialogResult = DialogResult.OK;
        };
        timer.Start();
        // The click comes after the timer starts, because it blocks until the box closes.
        item.PerformClick();
    }

    /// <summary>A transcript of the given prompts, each answered; its session id.</summary>
    static string Session(string project, params string[] prompts) => Path.GetFileNameWithoutExtension(
        TestEnv.Transcript(project, [.. prompts.SelectMany(p => new[] { TestEnv.User(p), TestEnv.Assistant([TestEnv.Text("Noted.")]) })]));
}

using System.Reflection;
using Lorledor.UI;
using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>The main window on a made-up transcript folder (needs Xvfb).</summary>
[Collection("cli")]
public class WorkFormTests
{
    [Fact]
    public void TreeListsTheTranscriptsAndASelectedSessionShowsItsTurns()
    {
        var path = TestEnv.Transcript("window",
            TestEnv.User("How deep is the badger sett?"), TestEnv.Assistant([TestEnv.Text("About three metres.")]));
        var id = Path.GetFileNameWithoutExtension(path);
        Open(form =>
        {
            var tree = Field<StratumTree>(form, "tree");
            TreeNode? node = null;
            Assert.True(Pump(() => (node = Nodes(tree.Nodes).FirstOrDefault(n => (n.Tag as SessionInfo)?.Id == id)) != null), "the session's node never came into the tree");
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
            var button = form.Ribbon.Pages.SelectMany(p => p.Groups).SelectMany(g => g.Items).OfType<StratumRibbonButton>()
                .Single(b => b.Text == Lorledor.Work.Module.Text(1931));
            button.PerformClick();
            Assert.Equal(StratumDockVisibility.Visible, dock.Visibility);
            Assert.IsType<ChangesPanel>(dock.Controls.OfType<Control>().SelectMany(Flatten).OfType<ChangesPanel>().First());
        });
    }

    [Fact]
    public void CiPanelAsksTheWindowForAFailingCheckLogByFolderAndRunId()
    {
        var folder = TestEnv.NewDir("ci");
        Open(form =>
        {
            (string, long)? asked = null;
            form.CiLog = (f, id) => { asked = (f, id); return Task.FromResult("Build failed."); };
            var ci = Field<CiPanel>(form, "ciPanel");
            typeof(CiPanel).GetField("folder", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(ci, folder);
            ci.Show(folder, new PrState(3, "Fix", "https://example.invalid/pr/3", "fix", "main", "abc", "MERGEABLE", [new PrCheck("tests", "failure", "", 55)], []), "");
            Assert.True(Pump(() => ci.DetailText == "Build failed."), "the log never showed: " + ci.DetailText);
            Assert.Equal((folder, 55L), asked);
        });
    }

    [Fact]
    public void AHiddenProjectServerReadsAsRejectedSoItsButtonShowsItAgain()
    {
        var folder = TestEnv.NewDir("servers");
        File.WriteAllText(Path.Combine(folder, ".mcp.json"), """{"mcpServers":{"docs":{"command":"docs-server"}}}""");
        var session = TestEnv.Session(TestEnv.Transcript("servers", TestEnv.User("Which servers?", folder), TestEnv.Assistant([TestEnv.Text("Docs.")])));
        Open(form =>
        {
            var page = Field<SessionPage>(form, "mainPage");
            var shown = page.ShowAsync(session);
            Assert.True(Pump(() => shown.IsCompleted), "the session never showed");
            var panel = Field<ConnectorsPanel>(form, "connectorsPanel");
            panel.Follow(page);
            var hide = panel.SetProjectServerOffAsync("docs", true);
            Assert.True(Pump(() => hide.IsCompleted && !panel.Busy, 60000), "the list never came back");
            panel.Select("docs");
            Assert.Equal("Show project server", panel.ToggleCaption);
        });
    }

    static void Open(Action<WorkForm> check)
    {
        var outer = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            using var form = new WorkForm();
            form.Show();
            Application.DoEvents();
            check(form);
            form.Close();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(outer);
        }
    }

    static bool Pump(Func<bool> done, int ms = 20000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done())
        {
            if (DateTime.UtcNow > until) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(o)!;

    static IEnumerable<TreeNode> Nodes(TreeNodeCollection nodes) =>
        nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(Nodes(n.Nodes)));

    static IEnumerable<Control> Flatten(Control c) => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(Flatten));
}

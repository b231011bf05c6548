/*
 * Drives the library's tree, list, theme, single-instance guard and licence dialog inside a shown
 * form. Private members are reached by reflection where a real mouse or menu can't be used. The
 * tree test counts selection events through plain, Ctrl and Shift picks. The theme test points the
 * work data at a fresh temporary folder, so the saved choice can be read back and then deleted.
 * Both classes are in the "cli" collection, so xUnit runs them one after another and never in
 * parallel.
 */
using System.Reflection;
using Lorledor.UI;

namespace StratumCode.Tests;

/// <summary>Tests of the library's plain controls, theme and services that the program's jobs rest on.</summary>
[Collection("cli")]
public class UiControlsTests
{
    [Fact]
    public void TreeSelectsSeveralNodes()
    {
        using var form = new Form();
        var tree = new StratumTree { MultiSelect = true, Dock = DockStyle.Fill };
        form.Controls.Add(tree);
        // Showing the form creates the tree's handle before any node is added or picked.
        form.Show();
        var nodes = new[] { "a", "b", "c", "d" }.Select(t => tree.Nodes.Add(t)).ToArray();
        var changes = 0;
        // The handler is attached after the nodes exist, so adding them doesn't count toward the
        // five changes asserted at the end.
        tree.SelectedNodesChanged += (_, _) => changes++;

        Pick(tree, nodes[0], Keys.None);
        Pick(tree, nodes[2], Keys.Control);
        Assert.Equal([nodes[0], nodes[2]], tree.SelectedNodes);
        Assert.False(tree.IsNodeSelected(nodes[1]));

        Pick(tree, nodes[0], Keys.Control);                     // Ctrl-click again takes a node out
        Assert.Equal([nodes[2]], tree.SelectedNodes);
        Assert.Same(nodes[2], tree.SelectedNode);

        // The last click was the Ctrl-click on a, so Shift on c covers a, b and c; the result is
        // compared as sets because its order isn't asserted.
        Pick(tree, nodes[2], Keys.Shift);                      // a range from the last clicked node
        Assert.Equal(nodes.Take(3).ToHashSet(), tree.SelectedNodes.ToHashSet());

        tree.SelectedNode = nodes[3];                          // a selection in code stands alone
        Assert.Equal([nodes[3]], tree.SelectedNodes);
        // Five events: the plain pick, the two Ctrl picks, the Shift pick and the assignment in
        // code each raised SelectedNodesChanged once.
        Assert.Equal(5, changes);
    }

    // A click with keys held, as the tree takes it from the mouse (the keys can't be held down here).
    internal static void Pick(StratumTree tree, TreeNode node, Keys keys) =>
        typeof(StratumTree).GetMethod("Pick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(tree, [node, keys]);

    // The theme menu's pick: applied and saved.
    [Fact]
    public void ThemeAppliesAndTheChoiceIsKept()
    {
        // A new folder on every run, so the choice that ApplySaved reads back can only be the one
        // this test saved.
        var data = Path.Combine(Path.GetTempPath(), "stratum-theme-" + Guid.NewGuid().ToString("N"));
        // For the test's span STRATUM_WORK_DATA names that folder; the finally block clears it and
        // removes whatever was written there.
        Environment.SetEnvironmentVariable("STRATUM_WORK_DATA", data);
        try
        {
            using var form = new Form();
            var list = new StratumList();
            form.Controls.Add(list);
            form.Show();
            var changed = 0;
            EventHandler count = (_, _) => changed++;
            StratumTheme.Changed += count;
            // Choose is private and static, so it is invoked by reflection with the dark theme, as
            // the theme menu's pick.
            typeof(StratumThemeChoice).GetMethod("Choose", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [StratumTheme.Dark]);
            Assert.Equal(StratumTheme.Dark.Name, StratumTheme.Current.Name);
            // The list was not told anything, yet its back colour now equals the theme's editor
            // background.
            Assert.Equal(StratumTheme.EditorBack, list.BackColor);
            Assert.Equal(1, changed);
            // Changed is a static event, so the handler is removed to keep later theme changes
            // from reaching it.
            StratumTheme.Changed -= count;

            // Apply alone switches to light but leaves the saved dark choice, so ApplySaved has to
            // bring dark back.
            StratumTheme.Apply(StratumTheme.Light);
            StratumThemeChoice.ApplySaved();
            Assert.True(StratumTheme.Current.IsDark);
        }
        finally
        {
            // The theme is process-wide; putting light back keeps other tests from starting dark.
            StratumTheme.Apply(StratumTheme.Light);
            Environment.SetEnvironmentVariable("STRATUM_WORK_DATA", null);
            if (Directory.Exists(data)) Directory.Delete(data, true);
        }
    }
}

/// <summary>
/// Checks the single-instance claim across two processes and the licence dialog's refusal of a key.
/// </summary>
[Collection("cli")]
public class UiServicesTests
{
    // A second process (Mono's C# shell, given the library) tries the same claim; its exit code says whether it got it.
    static int ClaimElsewhere(string name)
    {
        // The library's path on disk goes to the shell with -r, so the child process can call
        // Claim itself.
        var library = typeof(StratumSingleInstance).Assembly.Location;
        // The child exits 0 when its Claim returns null, meaning the name is already held, and 1
        // when it gets the claim.
        using var other = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("csharp",
            $"-r:\"{library}\" -e \"System.Environment.Exit(Lorledor.UI.StratumSingleInstance.Claim(\\\"{name}\\\") == null ? 0 : 1);\"")
            { UseShellExecute = false })!;
        // ExitCode can only be read after the child has ended.
        other.WaitForExit();
        return other.ExitCode;
    }

    [Fact]
    public void SecondCopyIsRefusedUntilTheFirstLetsGo()
    {
        // A unique name, so a claim left over from another run can't interfere.
        var name = "stratum-test-" + Guid.NewGuid().ToString("N");
        var first = StratumSingleInstance.Claim(name);
        Assert.NotNull(first);
        // While first holds the name, the other process is refused and exits 0.
        Assert.Equal(0, ClaimElsewhere(name));
        first!.Dispose();
        // Once first is disposed the name is free, and the other process gets it and exits 1.
        Assert.Equal(1, ClaimElsewhere(name));
    }

    [Fact]
    public void LicenceRefusesAKey()
    {
        StratumLicensing.Start("test.app", null, allowClock: true);
        var changes = 0;
        EventHandler count = (_, _) => changes++;
        // Changed is counted to show that a refused key raises no change.
        StratumLicensing.Changed += count;
        try
        {
            using var dialog = new StratumLicenceDialog("StratumCode", "Work", "needs a licence");
            dialog.Show();
            // Walks the control tree depth first, putting each child before its descendants, so
            // nested text boxes, buttons and labels are all found.
            static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
            // Single throws unless the dialog holds exactly one text box.
            All(dialog).OfType<StratumTextBox>().Single().Text = "AAAA-BBBB-CCCC-DDDD";
            All(dialog).OfType<StratumButton>().Single(b => b.Text == "Activate").PerformClick();
            // The key is refused three ways: Full stays false, a label says it was not accepted,
            // and Changed never fired.
            Assert.False(StratumLicensing.Full);
            Assert.Contains(All(dialog).OfType<StratumLabel>(), l => l.Text.Contains("not accepted"));
            Assert.Equal(0, changes);
        }
        finally { StratumLicensing.Changed -= count; }
    }
}

using System.Reflection;
using Lorledor.UI;
using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>The main window (needs Xvfb).</summary>
[Collection("UI")]
public class WorkFormTests
{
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

    static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(o)!;

    static IEnumerable<Control> Flatten(Control c) => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(Flatten));
}


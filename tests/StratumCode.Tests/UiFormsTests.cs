/*
 * Builds the library's dock manager inside a ContainerControl host, and a ribbon form. It checks
 * tab groups, activation, closing and removal, saving and restoring a layout, and where the ribbon
 * sits and what its clicks reach. Host and Add give every dock test the same setup. The ribbon
 * test reaches the protected OnMouseClick by reflection and sweeps it across the tab strip in
 * 3-pixel steps in place of a mouse.
 */
using System.Reflection;
using Lorledor.UI;

namespace StratumCode.Tests;

/// <summary>The library's forms, ribbon and docking, as WorkForm joins them (run under xvfb-run).</summary>
[Collection("cli")]
public class UiFormsTests
{
    /// <summary>A dock host like WorkForm's: a ContainerControl filling a form.</summary>
    static (Form Form, StratumDockManager Dock) Host()
    {
        // 1000 by 700, enough room for panels on both sides around a filled centre.
        var form = new Form { ClientSize = new Size(1000, 700) };
        var host = new ContainerControl { Dock = DockStyle.Fill };
        form.Controls.Add(host);
        // The manager is given the filling container, not the form, so panels dock inside that
        // host.
        return (form, new StratumDockManager { Form = host });
    }

    static StratumDockPanel Add(StratumDockManager dock, StratumDockingStyle style, string name)
    {
        var panel = dock.AddPanel(style, new TextBox(), name);
        panel.Name = name;
        return panel;
    }

    [Fact]
    public void DockManagerAddsActivatesClosesAndRemovesTabs()
    {
        var (form, dock) = Host();
        using (form)
        {
            var main = Add(dock, StratumDockingStyle.Fill, "main");
            var file = Add(dock, StratumDockingStyle.Center, "file");
            // DockAsTab joins file and main in one tab group, so both report IsTab and share a
            // ParentPanel, while side, docked right, doesn't.
            file.DockAsTab(main);
            var side = Add(dock, StratumDockingStyle.Right, "side");
            // side is hidden before the handler is attached, so only the two activations below are
            // recorded.
            side.Hide();
            var seen = new List<StratumDockPanel?>();
            dock.ActivePanelChanged += (_, _) => seen.Add(dock.ActivePanel);
            // No panel is active until one is set.
            Assert.Null(dock.ActivePanel);
            Assert.True(file.IsTab && main.IsTab && file.ParentPanel == main.ParentPanel && !side.IsTab);

            // Making a hidden panel active shows it.
            dock.ActivePanel = side;
            Assert.Equal(StratumDockVisibility.Visible, side.Visibility);
            dock.ActivePanel = main;
            // ActivePanelChanged fired once for each assignment, in order.
            Assert.Equal([side, main], seen);

            // The main page refuses to close; the file tab closes and is then removed, leaving main alone.
            dock.ClosingPanel += (_, e) => e.Cancel = e.Panel == main;
            var closed = new List<StratumDockPanel>();
            // Removal and Dispose happen inside the ClosedPanel handler, so by the assertions the
            // file panel is out of the manager.
            dock.ClosedPanel += (_, e) => { closed.Add(e.Panel); dock.RemovePanel(e.Panel); e.Panel.Dispose(); };
            main.Close();
            file.Close();
            Assert.Equal([file], closed);
            Assert.Equal(StratumDockVisibility.Visible, main.Visibility);
            // With its only tab companion gone, main is no longer a tab, and it remains visible
            // and active.
            Assert.False(main.IsTab);
            Assert.Same(main, dock.ActivePanel);
        }
    }

    [Fact]
    public void DockLayoutRoundTrips()
    {
        var (form, dock) = Host();
        using (form)
        {
            var main = Add(dock, StratumDockingStyle.Fill, "main");
            var tab = Add(dock, StratumDockingStyle.Center, "tab");
            tab.DockAsTab(main);
            // Tabs at the bottom of the group is one more setting the round trip must carry.
            main.ParentPanel!.TabsPosition = StratumDockTabsPosition.Bottom;
            var beside = Add(dock, StratumDockingStyle.Fill, "beside");
            // beside starts as a separate Fill panel and is docked to the right of tab.
            beside.DockTo(tab, StratumDockingStyle.Right);
            var hidden = Add(dock, StratumDockingStyle.Right, "hidden");
            hidden.Hide();
            var left = Add(dock, StratumDockingStyle.Left, "left");
            // A width of 250 on the left panel has to come back exactly.
            left.Width = 250;
            // Saved before the changes below, each of which moves a panel somewhere else.
            var saved = dock.SaveLayoutToString();

            hidden.Show();
            beside.DockAsTab(main);
            left.DockTo(StratumDockingStyle.Right);
            tab.DockTo(StratumDockingStyle.Left);
            // A string that isn't a layout is rejected with false before the saved one is
            // restored.
            Assert.False(dock.RestoreLayoutFromString("not a layout"));
            Assert.True(dock.RestoreLayoutFromString(saved));

            // Each panel is back: tab in main's group with tabs at the bottom, beside docked right
            // next to that group, hidden hidden again, left on the left at 250.
            Assert.True(tab.ParentPanel is { } group && group == main.ParentPanel && group.TabsPosition == StratumDockTabsPosition.Bottom);
            Assert.True(!beside.IsTab && beside.Dock == DockStyle.Right && beside.Parent == main.ParentPanel!.Parent);
            Assert.Equal(StratumDockVisibility.Hidden, hidden.Visibility);
            Assert.Equal((DockStyle.Left, 250), (left.Dock, left.Width));
            // Saving again gives the identical string, so a restore keeps everything a save
            // writes.
            Assert.Equal(saved, dock.SaveLayoutToString());
        }
    }

    [Fact]
    public void RibbonStaysOnTopAndClicksReachPagesAndTitleItems()
    {
        using var form = new StratumRibbonForm { ClientSize = new Size(900, 500) };
        var work = form.Ribbon.AddPage("Work");
        var view = form.Ribbon.AddPage("View");
        var clicks = new List<string>();
        foreach (var text in new[] { "Theme", "Usage" })
        {
            // ImageName is set to the caption; after the sweep every title item must have an
            // Image.
            var item = new StratumRibbonButton(text) { ImageName = text };
            item.Click += (_, _) => clicks.Add(text);
            form.Ribbon.TitleBarItems.Add(item);
        }
        // Page changes, folds and title clicks all go into one list, so the order in which each
        // first happened can be checked.
        form.Ribbon.SelectedPageChanged += (_, _) => clicks.Add(form.Ribbon.SelectedPage!.Text);
        form.Ribbon.MinimizedChanged += (_, _) => clicks.Add("fold");
        // As WorkForm does after the base constructor: a filling body, then a bottom bar.
        var body = new Panel { Dock = DockStyle.Fill };
        form.Controls.Add(body);
        form.Controls.Add(new StratumStatusBar { Dock = DockStyle.Bottom });
        // The ribbon stays at the top, and the body starts at its bottom, though body and status
        // bar were added after it.
        form.PerformLayout();
        Assert.Equal((0, form.Ribbon.Bottom), (form.Ribbon.Top, body.Top));
        Assert.Same(work, form.Ribbon.SelectedPage);

        // Click across the tab strip, left to right, as a user would.
        var click = typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Each click is at height 12, and x crosses the ribbon's full width in 3-pixel steps.
        for (var x = 0; x < form.Ribbon.Width; x += 3)
            click.Invoke(form.Ribbon, [new MouseEventArgs(MouseButtons.Left, 1, x, 12, 0)]);
        // Distinct keeps first occurrences, so the order is fixed: a change to View, a fold, then
        // Theme and Usage from left to right.
        Assert.Equal(["View", "fold", "Theme", "Usage"], clicks.Distinct());
        // The sweep ends with View selected and every title item given an image.
        Assert.Same(view, form.Ribbon.SelectedPage);
        Assert.True(form.Ribbon.TitleBarItems.All(i => i.Image is not null));

        // False then true forces a fold whatever state the sweep left; folded, the body still
        // starts at the ribbon's bottom, less than 40 pixels down.
        form.Ribbon.Minimized = false;
        form.Ribbon.Minimized = true;
        form.PerformLayout();
        Assert.Equal(form.Ribbon.Bottom, body.Top);
        Assert.True(body.Top < 40);
    }
}

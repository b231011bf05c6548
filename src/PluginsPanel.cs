using Lorledor.UI;

namespace Lorledor.Work;

/// <summary>The Plugins dock: the open page's folder's plugins and the marketplaces' catalogue, with install, turn off or on here, and uninstall.</summary>
public sealed partial class PluginsPanel
{
    readonly StratumLabel title = new() { Dock = DockStyle.Top, AutoSize = false, Height = 40, Padding = new Padding(4) };
    readonly StratumTextBox searchBox = new() { Dock = DockStyle.Top, PlaceholderText = "Search plugins" };
    readonly StratumList list = new() { Dock = DockStyle.Top, Height = 200 };
    readonly StratumCodeView detail = new() { Dock = DockStyle.Fill, EmptyText = "Select a plugin to read what it brings." };
    readonly StratumButton installButton = new() { Text = "Install", AutoSize = true };
    readonly StratumButton toggleButton = new() { AutoSize = true };
    readonly StratumButton uninstallButton = new() { Text = "Uninstall", AutoSize = true };
    List<PluginInfo> rows = [];
    bool drawing;

    public PluginsPanel()
    {
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        buttons.Controls.AddRange([installButton, toggleButton, uninstallButton]);
        Controls.Add(detail);
        Controls.Add(list);
        Controls.Add(searchBox);
        Controls.Add(title);
        Controls.Add(buttons);
        searchBox.TextChanged += (_, _) => Search(searchBox.Text);
        list.SelectedIndexChanged += (_, _) => { if (!drawing && list.SelectedIndex >= 0) _ = Select(rows[list.SelectedIndex].Id); };
        // A plugin goes in for the user, the way the CLI installs by default; turning it off stays with this folder.
        installButton.Click += async (_, _) => { if (selected != null) await InstallNowAsync(selected.Id, "user"); };
        toggleButton.Click += async (_, _) => { if (selected != null) await TurnHereAsync(selected.Id, !selected.Enabled); };
        uninstallButton.Click += async (_, _) => { if (selected != null) await UninstallNowAsync(selected.Id, selected.Scope); };
        Redraw();
    }

    /// <summary>Points the panel at the page's folder; says whether it is a new one to read.</summary>
    public bool Follow(SessionPage? page) => Follow(page?.PageFolder);

    partial void Redraw()
    {
        if (InvokeRequired) { BeginInvoke(new Action(Redraw)); return; }
        drawing = true;
        title.Text = TitleText;
        rows = Shown.ToList();
        list.Items.Clear();
        foreach (var line in ListText.Split('\n').Where(l => l.Length > 0)) list.Items.Add(line);
        list.SelectedIndex = selected == null ? -1 : rows.FindIndex(p => p.Id == selected.Id);
        detail.Text = DetailText;
        installButton.Enabled = InstallEnabled;
        (toggleButton.Text, toggleButton.Visible, uninstallButton.Visible) = (ToggleCaption, ToggleCaption.Length > 0, selected is { Installed: true });
        drawing = false;
    }
}

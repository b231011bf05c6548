using System.ComponentModel;
using System.Text.Json;

namespace Lorledor.UI;

/// <summary>The edge an old-style free-standing <see cref="StratumDockPanel"/> was made for.</summary>
public enum DockSide { Left, Right, Bottom }

/// <summary>Where <see cref="StratumDockManager.AddPanel"/> and <see cref="StratumDockPanel.DockTo(StratumDockingStyle)"/> put a panel:
/// at an edge of the host, or in its middle (Fill and Center both mean the tab area).</summary>
public enum StratumDockingStyle { Left, Right, Fill, Center }

/// <summary>A panel's state. <c>Show</c> reads as "shown", so it is the same value as <c>Visible</c>.</summary>
public enum StratumDockVisibility { Visible, Show = Visible, Auto, Hidden }

/// <summary>Where a tab group draws its tab strip.</summary>
public enum StratumDockTabsPosition { Top, Bottom }

/// <summary>Names the panel a docking event is about.</summary>
public class StratumDockPanelEventArgs(StratumDockPanel panel) : EventArgs
{
    public StratumDockPanel Panel { get; } = panel;
}

/// <summary>Raised before a panel closes; setting Cancel keeps it open.</summary>
public class StratumDockPanelCancelEventArgs(StratumDockPanel panel) : CancelEventArgs
{
    public StratumDockPanel Panel { get; } = panel;
}

/// <summary>Raised after panels were docked somewhere else.</summary>
public class StratumDockingEventArgs : EventArgs
{
}

/// <summary>Raised after a panel was shown or hidden.</summary>
public class StratumDockVisibilityEventArgs : EventArgs
{
}

/// <summary>Per-panel switches of the tab it shows as.</summary>
public class StratumDockPanelOptions
{
    /// <summary>False hides the tab's ×, so the user cannot close the panel.</summary>
    public bool ShowCloseButton { get; set; } = true;
}

/// <summary>
/// Lays panels out in a host control with plain WinForms docking: edge panels with splitters, a middle
/// area, tab groups (a TabControl) and panels split beside another. The control tree itself is the layout,
/// so saving walks it and restoring builds it again from the saved walk.
/// </summary>
public class StratumDockManager
{
    readonly List<StratumDockPanel> panels = [];
    readonly Dictionary<Control, Splitter> splitters = [];
    StratumDockPanel? active;
    /// <summary>Set while the manager itself rearranges tabs, so tab switches it makes do not read as the user's.</summary>
    internal bool Quiet;

    /// <summary>The control the panels are laid out in.</summary>
    public ContainerControl Form { get; set; }

    public event EventHandler<StratumDockPanelCancelEventArgs>? ClosingPanel;
    public event EventHandler<StratumDockPanelEventArgs>? ClosedPanel;
    public event EventHandler<StratumDockPanelEventArgs>? ActivePanelChanged;
    public event EventHandler<StratumDockingEventArgs>? EndDocking;
    public event EventHandler<StratumDockPanelEventArgs>? EndSizing;
    public event EventHandler<StratumDockVisibilityEventArgs>? VisibilityChanged;
    public event EventHandler<StratumDockPanelEventArgs>? ActiveChildChanged;
    /// <summary>Tabs reordered; tabs here are not dragged, so only a restored layout reorders them.</summary>
    public event EventHandler<StratumDockPanelEventArgs>? TabOrderChanged;

    /// <summary>Wraps <paramref name="content"/> in a new panel captioned <paramref name="text"/> and docks it by <paramref name="style"/>.
    /// It does not become the active panel.</summary>
    public StratumDockPanel AddPanel(StratumDockingStyle style, Control content, string text)
    {
        var panel = new StratumDockPanel(text) { Manager = this };
        content.Dock = DockStyle.Fill;
        panel.Controls.Add(content);
        panels.Add(panel);
        panel.DockTo(style);
        return panel;
    }

    /// <summary>The panel last focused or brought forward. Setting it shows the panel, brings its tab to the front and focuses it.</summary>
    public StratumDockPanel? ActivePanel
    {
        get => active;
        set
        {
            if (value is not null)
            {
                if (value.Visibility != StratumDockVisibility.Visible) value.Show();
                value.ParentPanel?.SelectTab(value);
            }
            SetActive(value);
            if (value is { IsHandleCreated: true } && !value.ContainsFocus)
                value.SelectNextControl(null, true, true, true, false);
        }
    }

    /// <summary>Detaches a closed panel from the layout; the caller disposes it.</summary>
    public void RemovePanel(StratumDockPanel panel)
    {
        var group = panel.ParentPanel;
        var other = group?.Members.FirstOrDefault(m => m != panel);
        panels.Remove(panel);
        Detach(panel);
        panel.Manager = null;
        // The tab that comes to the front in its place becomes the active panel.
        if (active == panel)
            SetActive(group is { IsDisposed: false } ? group.SelectedMember : other);
    }

    internal void SetActive(StratumDockPanel? panel)
    {
        if (active == panel) return;
        active = panel;
        ActivePanelChanged?.Invoke(this, new StratumDockPanelEventArgs(panel!));
    }

    internal bool Closing(StratumDockPanel panel)
    {
        var e = new StratumDockPanelCancelEventArgs(panel);
        ClosingPanel?.Invoke(this, e);
        return !e.Cancel;
    }

    internal void Closed(StratumDockPanel panel)
    {
        if (active == panel) SetActive(panel.ParentPanel?.SelectedMember);
        ClosedPanel?.Invoke(this, new StratumDockPanelEventArgs(panel));
    }

    internal void Docked() => EndDocking?.Invoke(this, new StratumDockingEventArgs());

    internal void Shown(StratumDockPanel panel)
    {
        if (splitters.TryGetValue(panel, out var s)) s.Visible = panel.Visibility == StratumDockVisibility.Visible;
        VisibilityChanged?.Invoke(this, new StratumDockVisibilityEventArgs());
    }

    internal void TabPicked(StratumDockPanel group, StratumDockPanel? panel)
    {
        if (Quiet || panel is null) return;
        SetActive(panel);
        ActiveChildChanged?.Invoke(this, new StratumDockPanelEventArgs(group));
    }

    internal void SiteShown(Control site, bool shown)
    {
        if (splitters.TryGetValue(site, out var s)) s.Visible = shown;
    }

    // ---- placing: a "site" is a panel, a tab group or a split standing directly in a container ----

    /// <summary>Docks a panel at an edge of the host (outermost), or in the middle, where it joins the middle's tabs when there is one.</summary>
    internal void DockAtEdge(StratumDockPanel panel, StratumDockingStyle style)
    {
        Detach(panel);
        if (style is StratumDockingStyle.Fill or StratumDockingStyle.Center)
        {
            var middle = Form.Controls.Cast<Control>().FirstOrDefault(c => c.Dock == DockStyle.Fill && FirstPanel(c) is not null);
            if (middle is not null) JoinTabs(panel, FirstPanel(middle)!);
            else Place(panel, Form, DockStyle.Fill, 0, 0);
        }
        else
            Place(panel, Form, style == StratumDockingStyle.Left ? DockStyle.Left : DockStyle.Right, panel.Width, Form.Controls.Count);
    }

    /// <summary>Puts a panel beside <paramref name="target"/> (or its tab group), splitting the place the target had.</summary>
    internal void DockBeside(StratumDockPanel panel, StratumDockPanel target, StratumDockingStyle style)
    {
        Detach(panel);
        Control site = target.ParentPanel ?? target;
        var split = new DockSplit();
        Replace(site, split);
        Place(site, split, DockStyle.Fill, 0, 0);
        Place(panel, split, style == StratumDockingStyle.Left ? DockStyle.Left : DockStyle.Right, Math.Max(split.Width / 2, 100), split.Controls.Count);
    }

    /// <summary>Makes <paramref name="panel"/> a tab of <paramref name="target"/>'s group, making a group where the target stood alone.</summary>
    internal void JoinTabs(StratumDockPanel panel, StratumDockPanel target)
    {
        Detach(panel);
        var group = target.ParentPanel;
        if (group is null)
        {
            group = new StratumDockPanel("") { Manager = this, IsGroup = true };
            Replace(target, group);
            group.AddMember(target);
        }
        group.AddMember(panel);
    }

    /// <summary>Takes a panel out of wherever it stands, folding up a group or split that it leaves with one part.</summary>
    internal void Detach(StratumDockPanel panel)
    {
        if (panel.ParentPanel is { } group)
        {
            group.RemoveMember(panel);
            if (group.Members.Count == 1)
            {
                var last = group.Members[0];
                group.RemoveMember(last);
                Replace(group, last);
                last.ShowSite(last.Visibility == StratumDockVisibility.Visible);
                group.Dispose();
            }
            else if (group.Members.Count == 0) { RemoveSite(group); group.Dispose(); }
            return;
        }
        RemoveSite(panel);
    }

    /// <summary>Takes a site and its splitter out, folding up a split it leaves with one part.</summary>
    void RemoveSite(Control site)
    {
        var parent = site.Parent;
        Unplace(site);
        if (parent is DockSplit split)
        {
            var rest = split.Controls.Cast<Control>().Where(c => c is not Splitter).ToList();
            if (rest.Count == 1) { Unplace(rest[0]); Replace(split, rest[0]); split.Dispose(); }
            else if (rest.Count == 0) { RemoveSite(split); split.Dispose(); }
        }
    }

    void Unplace(Control site)
    {
        if (splitters.TryGetValue(site, out var s)) { splitters.Remove(site); s.Parent?.Controls.Remove(s); s.Dispose(); }
        site.Parent?.Controls.Remove(site);
    }

    void Place(Control site, Control container, DockStyle dock, int size, int index)
    {
        site.Dock = dock;
        if (dock is DockStyle.Left or DockStyle.Right) site.Width = size;
        else if (dock is DockStyle.Top or DockStyle.Bottom) site.Height = size;
        container.Controls.Add(site);
        container.Controls.SetChildIndex(site, Math.Min(index, container.Controls.Count - 1));
        if (dock == DockStyle.Fill) return;
        // The splitter sits just in front of the site in z-order, so it docks right after it and sizes it.
        var splitter = new Splitter { Dock = dock, MinExtra = 60, MinSize = 60, Visible = IsShown(site) };
        splitter.SplitterMoved += (_, _) => EndSizing?.Invoke(this, new StratumDockPanelEventArgs(FirstPanel(site)!));
        container.Controls.Add(splitter);
        container.Controls.SetChildIndex(splitter, container.Controls.GetChildIndex(site));
        splitters[site] = splitter;
    }

    /// <summary>Puts <paramref name="next"/> where <paramref name="old"/> stands: same container, edge, size, order and splitter.</summary>
    void Replace(Control old, Control next)
    {
        var parent = old.Parent;
        if (parent is null) return;
        var index = parent.Controls.GetChildIndex(old);
        next.Dock = old.Dock;
        next.Size = old.Size;
        parent.Controls.Add(next);
        parent.Controls.SetChildIndex(next, index);
        parent.Controls.Remove(old);
        if (splitters.TryGetValue(old, out var s)) { splitters.Remove(old); splitters[next] = s; }
    }

    /// <summary>Whether a site is shown, read from the panels' own state (Visible also reads false while the form is not yet shown).</summary>
    static bool IsShown(Control site) => site switch
    {
        StratumDockPanel { IsGroup: true } g => g.Members.Any(m => m.Visibility == StratumDockVisibility.Visible),
        StratumDockPanel p => p.Visibility == StratumDockVisibility.Visible,
        _ => true,
    };

    static StratumDockPanel? FirstPanel(Control site) => site switch
    {
        StratumDockPanel { IsGroup: true } g => g.Members.FirstOrDefault(),
        StratumDockPanel p => p,
        DockSplit s => s.Controls.Cast<Control>().Where(c => c is not Splitter).Select(FirstPanel).FirstOrDefault(p => p is not null),
        _ => null,
    };

    // ---- saving and restoring ----

    /// <summary>One site of a saved layout: a panel (Panel), a tab group (Tabs) or a split (Parts), with its edge and size.</summary>
    sealed class Site
    {
        public DockStyle Dock { get; set; }
        public int Size { get; set; }
        public string? Panel { get; set; }
        public bool Hidden { get; set; }
        public string[]? Tabs { get; set; }
        public bool[]? TabsHidden { get; set; }
        public string? Selected { get; set; }
        public bool TabsBottom { get; set; }
        public List<Site>? Parts { get; set; }
    }

    /// <summary>The whole layout (edges, sizes, tab groups, splits, visibility), keyed by panel Name.</summary>
    public string SaveLayoutToString() => JsonSerializer.Serialize(Describe(Form));

    Site Describe(Control site)
    {
        var s = new Site { Dock = site.Dock, Size = site.Dock is DockStyle.Top or DockStyle.Bottom ? site.Height : site.Width };
        switch (site)
        {
            case StratumDockPanel { IsGroup: true } g:
                s.Tabs = g.Members.Select(m => m.Name).ToArray();
                s.TabsHidden = g.Members.Select(m => m.Visibility != StratumDockVisibility.Visible).ToArray();
                s.Selected = g.SelectedMember?.Name;
                s.TabsBottom = g.TabsPosition == StratumDockTabsPosition.Bottom;
                break;
            case StratumDockPanel p:
                s.Panel = p.Name;
                s.Hidden = p.Visibility != StratumDockVisibility.Visible;
                break;
            default:
                s.Parts = site.Controls.Cast<Control>().Where(c => c is not Splitter).Select(Describe).ToList();
                break;
        }
        return s;
    }

    /// <summary>Re-applies a saved layout to the panels already added and named. False when the text is no layout or names none of them;
    /// the layout is then left as it was.</summary>
    public bool RestoreLayoutFromString(string layout)
    {
        Site? root;
        try { root = JsonSerializer.Deserialize<Site>(layout); }
        catch (JsonException) { return false; }
        var byName = panels.Where(p => !string.IsNullOrEmpty(p.Name)).GroupBy(p => p.Name).ToDictionary(g => g.Key, g => g.First());
        if (root?.Parts is null || !Names(root).Any(byName.ContainsKey)) return false;

        Quiet = true;
        try
        {
            foreach (var p in panels) Detach(p);
            foreach (var c in Form.Controls.Cast<Control>().ToList()) { Form.Controls.Remove(c); c.Dispose(); }
            splitters.Clear();
            Build(root, Form, byName);
            // Panels the saved layout does not know (added since) go to the middle.
            foreach (var p in byName.Values.Concat(panels.Where(p => string.IsNullOrEmpty(p.Name))).ToList())
                DockAtEdge(p, StratumDockingStyle.Fill);
        }
        finally { Quiet = false; }
        TabOrderChanged?.Invoke(this, new StratumDockPanelEventArgs(active ?? panels.FirstOrDefault()!));
        return true;
    }

    static IEnumerable<string> Names(Site s) =>
        (s.Panel is { } n ? [n] : s.Tabs ?? []).Concat(s.Parts?.SelectMany(Names) ?? []);

    void Build(Site parent, Control container, Dictionary<string, StratumDockPanel> byName)
    {
        foreach (var part in parent.Parts!)
            if (Make(part, byName) is { } site)
                Place(site, container, part.Dock, part.Size, container.Controls.Count);
    }

    Control? Make(Site s, Dictionary<string, StratumDockPanel> byName)
    {
        if (s.Panel is not null)
        {
            if (!byName.TryGetValue(s.Panel, out var p)) return null;
            byName.Remove(s.Panel);
            p.SetShown(!s.Hidden);
            return p;
        }
        if (s.Tabs is not null)
        {
            var members = new List<StratumDockPanel>();
            for (var i = 0; i < s.Tabs.Length; i++)
                if (byName.TryGetValue(s.Tabs[i], out var m))
                {
                    byName.Remove(s.Tabs[i]);
                    m.SetShown(!(s.TabsHidden?.ElementAtOrDefault(i) ?? false));
                    members.Add(m);
                }
            if (members.Count < 2) return members.FirstOrDefault();
            var group = new StratumDockPanel("") { Manager = this, IsGroup = true };
            group.TabsPosition = s.TabsBottom ? StratumDockTabsPosition.Bottom : StratumDockTabsPosition.Top;
            foreach (var m in members) group.AddMember(m);
            if (members.FirstOrDefault(m => m.Name == s.Selected) is { } selected) group.SelectTab(selected);
            return group;
        }
        if (s.Parts is null) return null;
        var split = new DockSplit();
        Build(s, split, byName);
        var parts = split.Controls.Cast<Control>().Where(c => c is not Splitter).ToList();
        if (parts.Count > 1) return split;
        if (parts.Count == 1) Unplace(parts[0]);
        split.Dispose();
        return parts.FirstOrDefault();
    }

    /// <summary>A place split between a panel and one docked beside it.</summary>
    sealed class DockSplit : Panel
    {
    }
}

/// <summary>
/// A dockable panel hosting one content control: stands at an edge or in the middle of the host, beside another
/// panel, or as a tab of a group (a group is itself a StratumDockPanel holding a TabControl).
/// </summary>
public class StratumDockPanel : Control
{
    bool shown = true;
    string? tabText, hint;
    StratumDockTabsPosition tabsPosition;
    TabControl? tabs;
    TabPage? page;
    readonly List<StratumDockPanel> members = [];

    internal StratumDockManager? Manager;
    internal bool IsGroup
    {
        get => tabs is not null;
        init
        {
            if (!value) return;
            tabs = new TabControl { Dock = DockStyle.Fill, ShowToolTips = true, DrawMode = TabDrawMode.OwnerDrawFixed, Padding = new Point(14, 4) };
            tabs.DrawItem += DrawTab;
            tabs.MouseUp += TabMouseUp;
            tabs.SelectedIndexChanged += (_, _) => Manager?.TabPicked(this, SelectedMember);
            Controls.Add(tabs);
        }
    }

    internal StratumDockPanel(string text)
    {
        Text = text;
        Size = new Size(300, 300);
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    /// <summary>Old style: a free-standing panel made for one side; with no manager it is not laid out.</summary>
    public StratumDockPanel(string text, DockSide side) : this(text)
    {
    }

    /// <summary>Tooltip of the panel's tab.</summary>
    public string? Hint
    {
        get => hint;
        set { hint = value; if (page is not null) page.ToolTipText = value ?? ""; }
    }

    /// <summary>The caption on the tab; the panel's Text unless set.</summary>
    public string TabText
    {
        get => tabText ?? Text;
        set { tabText = value; Caption(); }
    }

    public StratumDockPanelOptions Options { get; } = new();

    /// <summary>Visible while shown in a dock; a panel no dock holds is hidden.</summary>
    public StratumDockVisibility Visibility => shown && Manager is not null ? StratumDockVisibility.Visible : StratumDockVisibility.Hidden;

    /// <summary>Whether the panel is shown (docked or as a tab), whatever its tab group shows in front.</summary>
    public bool IsVisible => shown;

    /// <summary>The tab group this panel is a tab of; null when it stands alone.</summary>
    public StratumDockPanel? ParentPanel { get; private set; }

    /// <summary>True while the panel is a tab in a group.</summary>
    public bool IsTab => ParentPanel is not null;

    /// <summary>Panels here are never dragged out into a window of their own, so there is no floating window.</summary>
    public Form? FloatForm => null;

    /// <summary>Where the tab strip sits; it takes effect on a group.</summary>
    public StratumDockTabsPosition TabsPosition
    {
        get => tabsPosition;
        set
        {
            tabsPosition = value;
            if (tabs is not null) tabs.Alignment = value == StratumDockTabsPosition.Bottom ? TabAlignment.Bottom : TabAlignment.Top;
        }
    }

    /// <summary>Docks the panel at that edge of the host, or in the middle's tabs.</summary>
    public void DockTo(StratumDockingStyle side)
    {
        if (Manager is null) return;
        Manager.DockAtEdge(this, side);
        Manager.Docked();
    }

    /// <summary>Splits the place of <paramref name="target"/> and docks this panel beside it.</summary>
    public void DockTo(StratumDockPanel target, StratumDockingStyle side)
    {
        if (Manager is null || target == this) return;
        Manager.DockBeside(this, target, side);
        Manager.Docked();
    }

    /// <summary>Joins <paramref name="target"/>'s tab group, making one when the target stood alone.</summary>
    public void DockAsTab(StratumDockPanel target)
    {
        if (Manager is null || target == this || (target.ParentPanel is { } g && g == ParentPanel)) return;
        Manager.JoinTabs(this, target);
        Manager.Docked();
    }

    /// <summary>Closes as the user would: ClosingPanel may keep it; otherwise it is hidden and ClosedPanel follows.</summary>
    public void Close()
    {
        if (Manager is not { } m) { Hide(); return; }
        if (!m.Closing(this)) return;
        Hide();
        m.Closed(this);
    }

    protected override void SetVisibleCore(bool value)
    {
        if (IsGroup) { base.SetVisibleCore(value); return; }
        var was = shown;
        SetShown(value);
        if (was != value) Manager?.Shown(this);
    }

    /// <summary>Records the shown state and applies it: a tab gains or loses its tab page, a lone panel its place.</summary>
    internal void SetShown(bool value)
    {
        shown = value;
        base.SetVisibleCore(value);
        if (ParentPanel is { } g) g.SyncTabs();
        else Manager?.SiteShown(this, value);
    }

    internal void ShowSite(bool value)
    {
        base.SetVisibleCore(value);
        Manager?.SiteShown(this, value);
    }

    const int CaptionHeight = 20;

    /// <summary>A panel standing alone beside the middle has no tab, so it gets a caption strip with its title and ×.</summary>
    bool Captioned => !IsGroup && ParentPanel is null && Dock is DockStyle.Left or DockStyle.Right or DockStyle.Top or DockStyle.Bottom;

    Rectangle CaptionClose => new(Width - CaptionHeight, 0, CaptionHeight, CaptionHeight);

    protected override void OnDockChanged(EventArgs e)
    {
        base.OnDockChanged(e);
        PerformLayout();
        Invalidate();
    }

    /// <summary>The content is laid out below the caption strip.</summary>
    public override Rectangle DisplayRectangle =>
        Captioned ? new Rectangle(0, CaptionHeight, Width, Math.Max(0, Height - CaptionHeight)) : base.DisplayRectangle;

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (!Captioned) return;
        using (var back = new SolidBrush(StratumTheme.WindowBack)) e.Graphics.FillRectangle(back, 0, 0, Width, CaptionHeight);
        TextRenderer.DrawText(e.Graphics, TabText, Font, new Rectangle(4, 0, Width - CaptionHeight - 4, CaptionHeight), StratumTheme.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        if (Options.ShowCloseButton)
            TextRenderer.DrawText(e.Graphics, "×", Font, CaptionClose, StratumTheme.DisabledText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (Captioned && Options.ShowCloseButton && e.Button == MouseButtons.Left && CaptionClose.Contains(e.Location)) Close();
    }

    protected override void OnEnter(EventArgs e)
    {
        base.OnEnter(e);
        if (!IsGroup && Manager is { Quiet: false } m) m.SetActive(this);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Caption();
    }

    void Caption()
    {
        if (page is not null) { page.Text = TabText; ParentPanel?.tabs?.Invalidate(); }
        Invalidate();
    }

    // ---- as a tab group ----

    internal IReadOnlyList<StratumDockPanel> Members => members;

    internal StratumDockPanel? SelectedMember => tabs?.SelectedTab is { } t ? members.FirstOrDefault(m => m.page == t) : null;

    internal void AddMember(StratumDockPanel panel)
    {
        members.Add(panel);
        panel.ParentPanel = this;
        panel.page = new TabPage(panel.TabText) { ToolTipText = panel.Hint ?? "" };
        panel.Dock = DockStyle.Fill;
        panel.page.Controls.Add(panel);
        SyncTabs();
    }

    internal void RemoveMember(StratumDockPanel panel)
    {
        members.Remove(panel);
        panel.ParentPanel = null;
        if (panel.page is { } p)
        {
            Quietly(() => tabs!.TabPages.Remove(p));
            p.Controls.Remove(panel);
            p.Dispose();
            panel.page = null;
        }
        SyncTabs();
    }

    internal void SelectTab(StratumDockPanel panel)
    {
        if (panel.page is { } p && tabs!.TabPages.Contains(p)) Quietly(() => tabs.SelectedTab = p);
    }

    /// <summary>Shows a tab page for each shown member, in member order, and the group while any is shown.</summary>
    internal void SyncTabs() => Quietly(() =>
    {
        var i = 0;
        foreach (var m in members)
        {
            var p = m.page!;
            if (!m.shown) { tabs!.TabPages.Remove(p); continue; }
            if (tabs!.TabPages.IndexOf(p) != i)
            {
                tabs.TabPages.Remove(p);
                tabs.TabPages.Insert(i, p);
            }
            i++;
        }
        // Mono selects the next tab when the front one is taken out but leaves its page hidden.
        if (tabs!.SelectedTab is { Visible: false } front) front.Show();
        ShowSite(i > 0);
    });

    void Quietly(Action act)
    {
        if (Manager is not { } m) { act(); return; }
        var was = m.Quiet;
        m.Quiet = true;
        try { act(); }
        finally { m.Quiet = was; }
    }

    StratumDockPanel? MemberAt(int index) => index >= 0 && index < tabs!.TabPages.Count ? members.FirstOrDefault(m => m.page == tabs.TabPages[index]) : null;

    Rectangle CloseBox(int index)
    {
        var r = tabs!.GetTabRect(index);
        return new Rectangle(r.Right - 16, r.Top + (r.Height - 12) / 2, 12, 12);
    }

    void DrawTab(object? sender, DrawItemEventArgs e)
    {
        if (MemberAt(e.Index) is not { } m) return;
        var r = tabs!.GetTabRect(e.Index);
        var selected = e.Index == tabs.SelectedIndex;
        using (var back = new SolidBrush(selected ? StratumTheme.EditorBack : StratumTheme.WindowBack))
            e.Graphics.FillRectangle(back, r);
        TextRenderer.DrawText(e.Graphics, m.TabText, tabs.Font, new Rectangle(r.X + 4, r.Y, r.Width - 22, r.Height), StratumTheme.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        if (m.Options.ShowCloseButton)
            TextRenderer.DrawText(e.Graphics, "×", tabs.Font, CloseBox(e.Index), StratumTheme.DisabledText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    /// <summary>The × on a tab, or a middle click anywhere on it, closes that panel.</summary>
    void TabMouseUp(object? sender, MouseEventArgs e)
    {
        for (var i = 0; i < tabs!.TabPages.Count; i++)
        {
            if (!tabs.GetTabRect(i).Contains(e.Location) || MemberAt(i) is not { } m) continue;
            if (m.Options.ShowCloseButton && (e.Button == MouseButtons.Middle || e.Button == MouseButtons.Left && CloseBox(i).Contains(e.Location)))
                m.Close();
            return;
        }
    }
}

/*
 * An owner-drawn ribbon in which pages hold groups, and groups hold buttons and combo-box editors,
 * with a row of title items beside the tabs. Every change to a page, group or tied item calls
 * StratumRibbon.Changed, which runs Arrange to rebuild the spots list of target and bounds pairs
 * and then invalidates the control. Painting, hover, tooltips and clicks all read that list, so
 * Arrange must run before any of them can see a new layout. Editors are real ComboBox controls
 * that Arrange shows, hides and moves over the drawn surface. Groups with a positive FoldOrder
 * shrink into drop-down buttons when the width runs short.
 */
using System.Collections.ObjectModel;

namespace Lorledor.UI;

/// <summary>The kinds of editor a ribbon group can hold.</summary>
public enum StratumEditorKind { ComboBox }

/// <summary>A small mark drawn on a ribbon button.</summary>
public enum StratumBadge { None, Experimental }

/// <summary>Something placed in a ribbon group or the title strip. Changing it redraws the ribbon.</summary>
public class StratumRibbonItem
{
    string text;
    /// <summary>
    /// Set when the item enters a TiedItems collection or StratumRibbonGroup.Add; until then the
    /// setters below only store their value and nothing is redrawn.
    /// </summary>
    internal StratumRibbon? Ribbon;

    protected StratumRibbonItem(string text) => this.text = text;

    public string Text
    {
        get => text;
        // Changed re-runs the whole layout, not just a repaint, because a new text width moves
        // every item after this one.
        set { text = value; Ribbon?.Changed(); }
    }

    /// <summary>The item's picture; none unless the item names one.</summary>
    public virtual Image? Image => null;

    public string? ToolTip
    {
        get;
        set { field = value; Ribbon?.Changed(); }
    }

    /// <summary>
    /// Virtual so the editor can pass the state on to its ComboBox; items start enabled.
    /// </summary>
    public virtual bool Enabled
    {
        get;
        set { field = value; Ribbon?.Changed(); }
    } = true;
}

/// <summary>A ribbon button: large (picture above text) or small (picture beside text), toggled look when Checked.</summary>
public class StratumRibbonButton(string text) : StratumRibbonItem(text)
{
    /// <summary>
    /// Set only at creation by AddButton and not a notifying property; Measure reads it to choose a
    /// full-height column or a third-height row.
    /// </summary>
    internal bool Large = true;

    /// <summary>A name in the library's image set; it gives the button its Image.</summary>
    public string? ImageName
    {
        get;
        set { field = value; Ribbon?.Changed(); }
    }

    /// <summary>
    /// Asked of StratumImages on every read, which caches by glyph and theme name, so a theme
    /// change gives the picture in the new text colour at the next paint.
    /// </summary>
    public override Image? Image => ImageName is null ? null : StratumImages.Get(ImageName);

    public StratumBadge Badge
    {
        get;
        set { field = value; Ribbon?.Changed(); }
    }

    /// <summary>The pressed look; the click handlers set it themselves.</summary>
    public bool Checked
    {
        get;
        set { field = value; Ribbon?.Changed(); }
    }

    public event EventHandler? Click;

    /// <summary>
    /// Raised by OnMouseClick only for an enabled button, and by the items of a folded group's
    /// menu.
    /// </summary>
    public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
}

/// <summary>A labelled combo box in a ribbon group.</summary>
public class StratumRibbonEditor : StratumRibbonItem
{
    /// <summary>
    /// Created hidden; AddEditor puts it in the ribbon's Controls, and Arrange alone sets its
    /// Visible and Location.
    /// </summary>
    internal readonly ComboBox Box;

    internal StratumRibbonEditor(string text, int width, string[]? choices, EventHandler changed) : base(text)
    {
        // Colours are taken at creation; the ribbon's Skin applies them again when the theme
        // changes.
        Box = new ComboBox { Width = width, Visible = false, BackColor = StratumTheme.EditorBack, ForeColor = StratumTheme.Text };
        if (choices is not null) Choices = choices;
        // Only the user's pick calls the handler; values the program sets do not.
        Box.SelectionChangeCommitted += (_, _) => changed(this, EventArgs.Empty);
    }

    /// <summary>
    /// Write-only: each assignment replaces the whole list of entries.
    /// </summary>
    public string[] Choices
    {
        set
        {
            Box.Items.Clear();
            Box.Items.AddRange(value);
        }
    }

    /// <summary>The current text; a pick-only editor takes only one of its choices.</summary>
    public object? EditValue
    {
        // The selected entry if there is one, else the typed text, with empty text read as null.
        get => Box.SelectedItem ?? (Box.Text.Length > 0 ? Box.Text : null);
        set
        {
            // With entries A and B, "B" selects index 1; "C" on a free-typing box becomes its
            // text, while on a pick-only box it clears the selection to -1; null likewise clears a
            // pick-only box and empties a free one.
            var i = value is null ? -1 : Box.Items.IndexOf(value);
            if (i >= 0 || Box.DropDownStyle == ComboBoxStyle.DropDownList) Box.SelectedIndex = i;
            else Box.Text = value?.ToString() ?? "";
        }
    }

    /// <summary>List only, no free typing.</summary>
    public bool PickOnly
    {
        set => Box.DropDownStyle = value ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown;
    }

    public override bool Enabled
    {
        get => base.Enabled;
        // The base setter triggers the relayout; the ComboBox is a separate control and needs its
        // own state.
        set { base.Enabled = value; Box.Enabled = value; }
    }
}

/// <summary>A progress gauge item of the ribbon.</summary>
public class StratumRibbonProgress() : StratumRibbonItem("")
{
}

/// <summary>A tab of the ribbon.</summary>
public class StratumRibbonPage(StratumRibbon ribbon, string text)
{
    public string Text { get; } = text;

    /// <summary>
    /// A plain list: groups added straight to it are not laid out until the next Changed call;
    /// AddGroup makes that call itself.
    /// </summary>
    public IList<StratumRibbonGroup> Groups { get; } = new List<StratumRibbonGroup>();

    public StratumRibbonGroup AddGroup(string text)
    {
        var group = new StratumRibbonGroup(ribbon, text);
        Groups.Add(group);
        ribbon.Changed();
        return group;
    }
}

/// <summary>A captioned group of buttons and editors on a ribbon page.</summary>
public class StratumRibbonGroup(StratumRibbon ribbon, string text)
{
    public string Text { get; } = text;

    /// <summary>When the ribbon is too narrow, groups fold into a single drop-down button, the lowest FoldOrder first;
    /// groups left at 0 never fold.</summary>
    public int FoldOrder { get; set; }

    /// <summary>
    /// A TiedItems collection, so an item added through Items directly is also tied to the ribbon
    /// and triggers a relayout.
    /// </summary>
    public IList<StratumRibbonItem> Items { get; } = new StratumRibbon.TiedItems(ribbon);

    public StratumRibbonButton AddButton(string text, EventHandler click, bool large)
    {
        var button = new StratumRibbonButton(text) { Large = large };
        button.Click += click;
        return Add(button);
    }

    public StratumRibbonEditor AddEditor(string text, StratumEditorKind kind, int width, string[]? choices, EventHandler changed)
    {
        // The choices go to the box at once, so EditValue can match them from the start.
        var editor = new StratumRibbonEditor(text, width, choices, changed);
        // Joining the ribbon's Controls draws the box over the ribbon and lets Skin recolour it.
        ribbon.Controls.Add(editor.Box);
        return Add(editor);
    }

    T Add<T>(T item) where T : StratumRibbonItem
    {
        item.Ribbon = ribbon;
        Items.Add(item);
        ribbon.Changed();
        return item;
    }
}

/// <summary>
/// The ribbon: a strip of page tabs with the title items at its right, and below it the selected page's groups,
/// owner-drawn; editors are real combo boxes placed over it. Minimized leaves only the tab strip.
/// </summary>
public class StratumRibbon : Control, IStratumSkinned
{
    /// <summary>
    /// Heights in pixels of the tab strip, of the group area below it, and of the caption strip at
    /// the bottom of each group.
    /// </summary>
    const int TabRow = 26, Body = 96, Caption = 17;
    readonly List<StratumRibbonPage> pages = [];
    readonly ToolTip tip = new();
    /// <summary>
    /// Order matters: OnPaint draws in list order and At takes the last match, so later entries win
    /// where bounds overlap.
    /// </summary>
    readonly List<(object Target, Rectangle Bounds)> spots = [];
    /// <summary>
    /// Bounds of the collapse arrow; At returns this Rectangle itself as the hit target.
    /// </summary>
    Rectangle toggle;
    /// <summary>
    /// The target under the mouse, or null; compared with Equals because the toggle's Rectangle is
    /// boxed anew on each hit test.
    /// </summary>
    object? hot;

    public StratumRibbon()
    {
        // Built here so each title item is tied to this ribbon as it is added.
        TitleBarItems = new TiedItems(this);
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
        Height = TabRow + Body;
    }

    public IList<StratumRibbonPage> Pages => pages;

    /// <summary>Items drawn at the right of the tab strip, in the order added.</summary>
    public IList<StratumRibbonItem> TitleBarItems { get; }

    public event EventHandler? SelectedPageChanged;
    public event EventHandler? MinimizedChanged;

    public StratumRibbonPage? SelectedPage
    {
        get;
        set
        {
            // Selecting the page already selected raises no event and causes no relayout.
            if (field == value) return;
            field = value;
            Changed();
            SelectedPageChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Collapsed to its tab strip.</summary>
    public bool Minimized
    {
        get;
        set
        {
            if (field == value) return;
            field = value;
            // Collapsing shrinks the control to the tab strip, and Arrange then hides every
            // editor.
            Height = value ? TabRow : TabRow + Body;
            Changed();
            MinimizedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public StratumRibbonPage AddPage(string text)
    {
        var page = new StratumRibbonPage(this, text);
        pages.Add(page);
        // The first page added becomes the selected one; later pages leave the selection alone.
        SelectedPage ??= page;
        Changed();
        return page;
    }

    internal void Changed()
    {
        // Items may still change after the ribbon is disposed; this stops them touching a dead
        // control.
        if (IsDisposed) return;
        Arrange();
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Changed();
    }

    /// <summary>
    /// NoPrefix measures an ampersand as a plain character, matching how DrawItem writes item text.
    /// </summary>
    int TextWidth(string? text) => string.IsNullOrEmpty(text) ? 0 : TextRenderer.MeasureText(text, Font, Size.Empty, TextFormatFlags.NoPrefix).Width;

    /// <summary>Works out where tabs, title items, groups and items go, folding groups until the page fits.</summary>
    void Arrange()
    {
        spots.Clear();
        var x = 6;
        foreach (var page in pages)
        {
            // Tabs run from x = 6, each as wide as its text plus 16, with a gap of 2.
            var w = TextWidth(page.Text) + 16;
            spots.Add((page, new Rectangle(x, 2, w, TabRow - 2)));
            x += w + 2;
        }
        var right = Width - 4;
        // Laid out from the right edge in reverse, so the first-added item ends up leftmost and
        // the row reads in the order added.
        foreach (var item in TitleBarItems.Reverse())
        {
            var w = 24 + TextWidth(item.Text);
            right -= w;
            spots.Add((item, new Rectangle(right, 3, w, TabRow - 6)));
            right -= 2;
        }
        // With Width 800 and one title item whose text is 40 wide: the item spans 732 to 796,
        // right drops to 730, and the toggle sits at 708.
        toggle = new Rectangle(right - 22, 3, 20, TabRow - 6);

        var groups = SelectedPage?.Groups ?? [];
        var layouts = groups.Select(Measure).ToList();
        var folded = new HashSet<StratumRibbonGroup>();
        // Folds groups from the lowest positive FoldOrder, checking before each fold; with widths
        // 200, 200, 150 and orders 0, 2, 1 in a width of 500, the total is 562 > 492, so the third
        // group folds to, say, 52, giving 464 and stopping there.
        foreach (var g in groups.Where(g => g.FoldOrder > 0).OrderBy(g => g.FoldOrder))
        {
            // Groups at FoldOrder 0 are never folded, so the page can still run past the right
            // edge.
            if (Total() <= Width - 8) break;
            folded.Add(g);
        }
        // Each group also takes a 4-pixel gap; declared after its use as a local function.
        int Total() => groups.Select((g, i) => folded.Contains(g) ? FoldedWidth(g) : layouts[i].Width).Sum() + 4 * groups.Count;

        x = 4;
        for (var i = 0; i < groups.Count; i++)
        {
            var g = groups[i];
            // A folded group's items get no spots, so none of them can be drawn, hovered or
            // clicked, and its editors are hidden below.
            if (folded.Contains(g))
            {
                spots.Add((g, new Rectangle(x, TabRow + 3, FoldedWidth(g), Body - 6)));
                x += FoldedWidth(g) + 4;
                continue;
            }
            foreach (var (item, r) in layouts[i].Items)
                spots.Add((item, r with { X = r.X + x }));
            // Added after its items so it never hides them; At skips frames altogether.
            spots.Add((new GroupFrame(g), new Rectangle(x, TabRow + 3, layouts[i].Width, Body - 6)));
            x += layouts[i].Width + 4;
        }
        // Editors are real controls: shown only while their item is laid out on the open page.
        foreach (var editor in pages.SelectMany(p => p.Groups).SelectMany(g => g.Items).OfType<StratumRibbonEditor>())
        {
            var spot = spots.FirstOrDefault(s => s.Target == editor);
            editor.Box.Visible = !Minimized && spot.Target is not null;
            // Set on the box itself because mouse moves over a child ComboBox reach that control,
            // not this one's OnMouseMove.
            tip.SetToolTip(editor.Box, editor.ToolTip ?? "");
            if (spot.Target is null) continue;
            var label = TextWidth(editor.Text) + 8;
            // The box starts after its label plus 8 and is centred vertically in its third-height
            // row.
            editor.Box.Location = new Point(spot.Bounds.X + label, spot.Bounds.Y + (spot.Bounds.Height - editor.Box.Height) / 2);
        }
    }

    /// <summary>
    /// At least 52 pixels, otherwise the caption width plus 20.
    /// </summary>
    int FoldedWidth(StratumRibbonGroup g) => Math.Max(52, TextWidth(g.Text) + 20);

    /// <summary>A group's items at x = 0: large buttons one per column, small items three to a column.</summary>
    (int Width, List<(StratumRibbonItem, Rectangle)> Items) Measure(StratumRibbonGroup g)
    {
        var list = new List<(StratumRibbonItem, Rectangle)>();
        // With the constants above the item area is 73 pixels high, so each of three stacked rows
        // is 24 high.
        int top = TabRow + 4, height = Body - Caption - 6, row = height / 3, x = 4, stacked = 0, column = 0;
        foreach (var item in g.Items)
        {
            if (item is StratumRibbonButton { Large: true } b)
            {
                // A large button closes any column of small items being filled before it takes its
                // own full-height column.
                x += column; column = 0; stacked = 0;
                var w = Math.Max(46, TextWidth(b.Text) + 12);
                list.Add((item, new Rectangle(x, top, w, height)));
                x += w;
                continue;
            }
            // Three small items fill a column; the fourth starts a new one as wide as the widest
            // of the three, e.g. widths 60, 80 and 70 move x on by 80.
            if (stacked == 3) { x += column; column = 0; stacked = 0; }
            // An editor needs its label, the box and margins; a small button needs a 16-pixel
            // picture, a gap, its text and padding.
            var width = item is StratumRibbonEditor e ? TextWidth(e.Text) + 6 + e.Box.Width + 4 : 16 + 6 + TextWidth(item.Text) + 10;
            list.Add((item, new Rectangle(x, top + stacked * row, width, row)));
            column = Math.Max(column, width);
            stacked++;
        }
        x += column;
        // A group is never narrower than its caption plus 12.
        return (Math.Max(x + 4, TextWidth(g.Text) + 12), list);
    }

    /// <summary>
    /// Frames are skipped so a point on a group's empty space hits nothing; the toggle counts only
    /// where no spot matches.
    /// </summary>
    object? At(Point p) => spots.LastOrDefault(s => s.Bounds.Contains(p) && s.Target is not GroupFrame).Target
        ?? (toggle.Contains(p) ? (object)toggle : null);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(StratumTheme.GroupBack);
        using var tabBack = new SolidBrush(StratumTheme.WindowBack);
        using var line = new Pen(StratumTheme.Border);
        g.FillRectangle(tabBack, 0, 0, Width, TabRow);
        using var hotBrush = new SolidBrush(Color.FromArgb(60, StratumTheme.Accent));
        using var checkedBrush = new SolidBrush(Color.FromArgb(110, StratumTheme.Accent));
        foreach (var (target, r) in spots)
        {
            // When minimized only spots in the tab strip are drawn, which still includes the title
            // items.
            if (Minimized && r.Y >= TabRow) continue;
            switch (target)
            {
                case StratumRibbonPage page:
                    if (page == SelectedPage)
                    {
                        using var pageBack = new SolidBrush(StratumTheme.GroupBack);
                        g.FillRectangle(pageBack, r);
                        g.DrawRectangle(line, r.X, r.Y, r.Width - 1, r.Height);
                    }
                    else if (hot == page) g.FillRectangle(hotBrush, r);
                    TextRenderer.DrawText(g, page.Text, Font, r, StratumTheme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    break;
                case GroupFrame frame:
                    TextRenderer.DrawText(g, frame.Group.Text, Font, new Rectangle(r.X, r.Bottom - Caption, r.Width, Caption), StratumTheme.DisabledText,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                    // The separator sits one pixel right of the frame, inside the 4-pixel gap
                    // between groups.
                    g.DrawLine(line, r.Right + 1, r.Y + 2, r.Right + 1, r.Bottom - 2);
                    break;
                case StratumRibbonGroup folded:
                    if (hot == folded) g.FillRectangle(hotBrush, r);
                    // The caption is drawn with a down-arrow on the line below it.
                    TextRenderer.DrawText(g, folded.Text + "\n▾", Font, r, StratumTheme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                    break;
                case StratumRibbonItem item:
                    // The checked look wins over hover.
                    DrawItem(g, item, r, item is StratumRibbonButton { Checked: true } ? checkedBrush : hot == item ? hotBrush : null);
                    break;
            }
        }
        TextRenderer.DrawText(g, Minimized ? "▾" : "▴", Font, toggle, hot is Rectangle ? StratumTheme.Accent : StratumTheme.DisabledText,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        g.DrawLine(line, 0, Height - 1, Width, Height - 1);
    }

    void DrawItem(Graphics g, StratumRibbonItem item, Rectangle r, Brush? back)
    {
        // Only buttons get a fill, so an editor never shows hover or checked colour.
        if (back is not null && item is StratumRibbonButton) g.FillRectangle(back, r);
        var color = item.Enabled ? StratumTheme.Text : StratumTheme.DisabledText;
        var image = item.Image;
        // The Y test keeps title-bar buttons, which are Large by default, in the small layout.
        if (item is StratumRibbonButton { Large: true } && r.Y >= TabRow)
        {
            // Large buttons centre a 32 by 32 picture box at the top and let the text wrap below
            // it.
            var box = new Rectangle(r.X + (r.Width - 32) / 2, r.Y + 3, 32, 32);
            if (image is not null) DrawPicture(g, image, box, item.Enabled);
            TextRenderer.DrawText(g, item.Text, Font, new Rectangle(r.X + 2, box.Bottom + 2, r.Width - 4, r.Bottom - box.Bottom - 2), color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
        else
        {
            if (image is not null) DrawPicture(g, image, new Rectangle(r.X + 3, r.Y + (r.Height - 16) / 2, 16, 16), item.Enabled);
            // An editor's label stands at its left, where a button has its picture.
            var left = item is StratumRibbonEditor ? 2 : 22;
            TextRenderer.DrawText(g, item.Text, Font, new Rectangle(r.X + left, r.Y, r.Width - left, r.Height), color,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
        if (item is StratumRibbonButton { Badge: StratumBadge.Experimental })
        {
            // Two points smaller than the ribbon font but not below 6.
            using var badge = new Font(Font.FontFamily, Math.Max(6f, Font.Size - 2f), FontStyle.Bold);
            TextRenderer.DrawText(g, "β", badge, new Point(r.Right - 11, r.Y + 1), StratumTheme.Accent);
        }
    }

    static void DrawPicture(Graphics g, Image image, Rectangle box, bool enabled)
    {
        if (enabled) g.DrawImage(image, box);
        else using (var small = new Bitmap(image, box.Size)) ControlPaint.DrawImageDisabled(g, small, box.X, box.Y, Color.Transparent);
    }

    void IStratumSkinned.Skin()
    {
        // These are the editors' boxes added by AddEditor.
        foreach (var box in Controls.OfType<ComboBox>()) { box.BackColor = StratumTheme.EditorBack; box.ForeColor = StratumTheme.Text; }
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var now = At(e.Location);
        if (Equals(now, hot)) return;
        hot = now;
        // Only items carry tooltips; tabs, folded groups and the toggle clear it.
        tip.SetToolTip(this, (now as StratumRibbonItem)?.ToolTip ?? "");
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        hot = null;
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Right and middle clicks do nothing; disabled buttons and editor labels match no case.
        if (e.Button != MouseButtons.Left) return;
        switch (At(e.Location))
        {
            case StratumRibbonPage page: SelectedPage = page; break;
            case Rectangle: Minimized = !Minimized; break;
            case StratumRibbonButton { Enabled: true } b: b.PerformClick(); break;
            case StratumRibbonGroup folded: Unfold(folded); break;
        }
    }

    /// <summary>A double click on a tab collapses or opens the ribbon.</summary>
    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        // The first click of the pair has already selected the tab, so a double click both selects
        // and collapses or opens.
        if (At(e.Location) is StratumRibbonPage) Minimized = !Minimized;
    }

    /// <summary>A folded group opens as a menu of its buttons.</summary>
    void Unfold(StratumRibbonGroup group)
    {
        var menu = new ContextMenuStrip();
        // Only buttons are listed, so a folded group's editors can't be reached from the menu.
        foreach (var b in group.Items.OfType<StratumRibbonButton>())
            menu.Items.Add(new ToolStripMenuItem(b.Text.Replace("&", "&&"), b.Image, (_, _) => b.PerformClick()) { Checked = b.Checked, Enabled = b.Enabled, ToolTipText = b.ToolTip });
        // Disposal is posted so it runs after the Closed event returns, not while the menu is
        // still raising it.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        // The group is in spots because this is called only after At found it there.
        var r = spots.First(s => s.Target == group).Bounds;
        menu.Show(this, new Point(r.X, r.Bottom));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) tip.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>Marks a laid-out group's frame, for its caption and separator.</summary>
    sealed record GroupFrame(StratumRibbonGroup Group);

    /// <summary>The title items, and a group's; each added one is tied to the ribbon so changes redraw it.</summary>
    internal sealed class TiedItems(StratumRibbon ribbon) : Collection<StratumRibbonItem>
    {
        protected override void InsertItem(int index, StratumRibbonItem item)
        {
            // InsertItem serves both Add and Insert, so every added item is tied before the
            // relayout.
            item.Ribbon = ribbon;
            base.InsertItem(index, item);
            ribbon.Changed();
        }
    }
}

using System.Text.RegularExpressions;
using BriteVan;

namespace Lorledor.UI;

/// <summary>
/// The conversation view: a custom-drawn, scrollable list of entries whose text wraps to the width.
/// Its place is kept as an anchor (the entry at the top edge and how far into it), not a pixel offset,
/// so re-wrapping at another width or zoom keeps the reader on the same words; while it sits on the
/// newest entry it follows what is added. Find highlights matches, a click selects an entry, opens or
/// folds a tool's detail, or follows a link.
/// </summary>
public class StratumConversation : Control, IStratumSkinned
{
    /// <summary>What a user message made of pictures and words shows for its pictures.</summary>
    public const string ImageNotice = "[Pasted images]";
    /// <summary>What a user message of a picture alone shows.</summary>
    public const string ImageBackNotice = "[Pasted image]";

    private static readonly int[] ZoomSteps = [50, 67, 75, 80, 90, 100, 110, 125, 150, 175, 200, 250, 300];
    // Web links, markdown links, @mentions and file paths (with an optional :line).
    private static readonly Regex LinkPattern = new(
        @"\[[^\]\n]+\]\((?<t>[^)\s]+)\)|(?<t>https?://[^\s)>\]""']+)|(?<t>@(?:""[^""\n]+""|[^\s,;:)]+(?::\d+)?))|(?<![\w/\\.@])(?<t>(?:[A-Za-z]:)?(?:[\w.~-]+[/\\])*[\w-]{2,}\.[A-Za-z][A-Za-z0-9]{0,5}(?::\d+)?)(?![\w/\\])",
        RegexOptions.Compiled);

    private readonly List<StratumConversationEntry> entries = [];
    private readonly VScrollBar bar = new() { Dock = DockStyle.Right };
    private readonly Timer clickTimer = new() { Interval = 400 };
    private readonly List<(int Entry, int Start, int Length)> matches = [];
    private bool atEnd = true;
    private int anchor;
    private double into;
    private int laidWidth = -1;
    private float total;
    private int zoom = 100;
    private Font? font, linkFont, mono, small;
    private int selected = -1;
    private string findText = "";
    private bool matchCase;
    private int current = -1;

    public StratumConversation()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        Skin();
        bar.Scroll += (_, e) => SetScrollY(e.NewValue);
        Controls.Add(bar);
        // A click holds auto-scrolling off until what it started (a link opening a file) has settled.
        clickTimer.Tick += (_, _) => { clickTimer.Stop(); SuppressScroll = false; };
    }

    public void Skin()
    {
        BackColor = StratumTheme.EditorBack;
        ForeColor = StratumTheme.Text;
        Invalidate();
    }

    public event EventHandler? ZoomChanged;
    /// <summary>The matches or the current match changed.</summary>
    public event EventHandler? MatchesChanged;
    public event EventHandler? Scrolled;
    public event EventHandler? SelectionChanged;
    public event EventHandler<StratumLinkEventArgs>? LinkClicked;

    /// <summary>The live list of entries.</summary>
    public IReadOnlyList<StratumConversationEntry> Entries => entries;

    /// <summary>True while a click is handled: what it adds does not scroll the view away.</summary>
    public bool SuppressScroll { get; private set; }

    public void SetEntries(IEnumerable<StratumConversationEntry> list)
    {
        entries.Clear();
        entries.AddRange(list);
        selected = -1;
        atEnd = true;
        Refind(false);
        Changed();
    }

    public void SetEntries(IEnumerable<(StratumConversationKind Kind, string Text)> list)
        => SetEntries(list.Select(x => new StratumConversationEntry(x.Kind, x.Text)));

    public void Clear() => SetEntries(Array.Empty<StratumConversationEntry>());

    /// <summary>Adds an entry at the end and returns it.</summary>
    public StratumConversationEntry Add(StratumConversationKind kind, string text)
    {
        var entry = new StratumConversationEntry(kind, text);
        Pin();
        entries.Add(entry);
        Refind(true);
        Changed();
        return entry;
    }

    /// <summary>Streaming: adds text to the last entry when it is of this kind, else adds an entry.</summary>
    public void Append(StratumConversationKind kind, string text)
    {
        if (entries.Count == 0 || entries[^1].Kind != kind)
        {
            Add(kind, text);
            return;
        }
        Pin();
        entries[^1].Text += text;
        Redo(entries[^1]);
    }

    public void SetDetail(StratumConversationEntry entry, string detail)
    {
        entry.Detail = detail;
        Redo(entry);
    }

    public void SetCaption(StratumConversationEntry entry, string caption)
    {
        entry.Caption = caption;
        Redo(entry);
    }

    public void SetExpanded(int index, bool expanded)
    {
        if (index < 0 || index >= entries.Count) return;
        entries[index].Expanded = expanded;
        Redo(entries[index]);
    }

    // An entry changed: lay it out again, find again, keep the place.
    private void Redo(StratumConversationEntry entry)
    {
        entry.Lines = null;
        Refind(true);
        Changed();
    }

    // While a click is handled, a view that follows the end stays where it is.
    private void Pin()
    {
        if (SuppressScroll && atEnd) SetScrollY(ScrollY(), true);
    }

    // ── place ────────────────────────────────────────────────────────────────

    /// <summary>
    /// Where the reader is: null while the view sits on the newest entry; else the entry at the top edge,
    /// the fraction of it above the edge, and the start of its text (to find it again after entries shift).
    /// </summary>
    public StratumConversationPlace? Place
    {
        get
        {
            if (atEnd || entries.Count == 0 || ScrollY() >= MaxScroll - 0.5f) return null;
            var at = Math.Min(anchor, entries.Count - 1);
            return new StratumConversationPlace(at, into, StartOf(at));
        }
    }

    /// <summary>Scrolls so the place is at the top; null goes to the end.</summary>
    public void GoTo(StratumConversationPlace? place)
    {
        var at = Resolve(place);
        if (at < 0) ScrollToEnd();
        else SetAnchor(at, Math.Max(0, Math.Min(1, place!.Into)));
    }

    public void ScrollToEnd()
    {
        atEnd = true;
        Changed();
        Scrolled?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Scrolls an entry into view, its top at the top when it was not wholly visible.</summary>
    public void ShowEntry(int index)
    {
        if (index < 0 || index >= entries.Count) return;
        EnsureLayout();
        var e = entries[index];
        var y = ScrollY();
        if (e.Top < y || e.Top + e.Height > y + ClientSize.Height) SetAnchor(index, 0);
    }

    /// <summary>The selected entry as a place, or null.</summary>
    public StratumConversationPlace? Selection
        => selected >= 0 && selected < entries.Count ? new StratumConversationPlace(selected, 0, StartOf(selected)) : null;

    /// <summary>Selects the entry a place names (found as <see cref="GoTo"/> finds it); null selects none.</summary>
    public void Select(StratumConversationPlace? place)
    {
        selected = Resolve(place);
        Invalidate();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    // The start of an entry's text: enough to tell "message 2" from "message 20".
    private string StartOf(int index) => entries[index].Text is var t && t.Length > 40 ? t[..40] : entries[index].Text;

    // The entry a place names: the one nearest its index whose text begins as the place remembers,
    // else its index; -1 for none.
    private int Resolve(StratumConversationPlace? place)
    {
        if (place == null || entries.Count == 0) return -1;
        var at = Math.Max(0, Math.Min(entries.Count - 1, place.Entry));
        if (string.IsNullOrEmpty(place.Start)) return at;
        for (var d = 0; d < entries.Count; d++)
        {
            if (at - d >= 0 && entries[at - d].Text.StartsWith(place.Start, StringComparison.Ordinal)) return at - d;
            if (at + d < entries.Count && entries[at + d].Text.StartsWith(place.Start, StringComparison.Ordinal)) return at + d;
        }
        return at;
    }

    // The entry at the top edge.
    internal int TopEntry
    {
        get
        {
            if (entries.Count == 0) return -1;
            var y = ScrollY();
            var i = entries.FindLastIndex(e => e.Top <= y);
            return Math.Max(0, i);
        }
    }

    private void SetAnchor(int index, double fraction)
    {
        atEnd = false;
        anchor = index;
        into = fraction;
        Changed();
        Scrolled?.Invoke(this, EventArgs.Empty);
    }

    private float MaxScroll
    {
        get
        {
            EnsureLayout();
            return Math.Max(0, total - ClientSize.Height);
        }
    }

    // The pixel offset of the view's top, from the anchor at the current layout.
    private float ScrollY()
    {
        var max = MaxScroll;
        if (atEnd || entries.Count == 0) return max;
        var e = entries[Math.Min(anchor, entries.Count - 1)];
        return Math.Min(max, e.Top + (float)into * e.Height);
    }

    // A scroll to a pixel offset becomes an anchor; the bottom means following the end.
    private void SetScrollY(float y, bool quiet = false)
    {
        var max = MaxScroll;
        y = Math.Max(0, Math.Min(max, y));
        if (y >= max - 0.5f && !quiet) atEnd = true;
        else if (entries.Count > 0)
        {
            atEnd = false;
            anchor = Math.Max(0, entries.FindLastIndex(e => e.Top <= y));
            var e = entries[anchor];
            into = e.Height > 0 ? Math.Max(0, Math.Min(1, (y - e.Top) / e.Height)) : 0;
        }
        Changed();
        Scrolled?.Invoke(this, EventArgs.Empty);
    }

    // ── find ─────────────────────────────────────────────────────────────────

    /// <summary>Highlights every match across the entries; "" clears them.</summary>
    public string FindText
    {
        get => findText;
        set
        {
            findText = value ?? "";
            Refind(false);
            Invalidate();
        }
    }

    public bool MatchCase
    {
        get => matchCase;
        set
        {
            matchCase = value;
            Refind(false);
            Invalidate();
        }
    }

    public int MatchCount => matches.Count;

    // Each match: its entry and where it lies in the entry's text.
    internal IReadOnlyList<(int Entry, int Start, int Length)> Matches => matches;

    /// <summary>The current match, 0-based; -1 for none. Setting it marks a kept match without scrolling,
    /// so a restored reading place stays where it was.</summary>
    public int CurrentMatch
    {
        get => current;
        set
        {
            current = value >= 0 && value < matches.Count ? value : -1;
            Invalidate();
            MatchesChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Steps to the next (+1) or previous (-1) match, wrapping; the first step starts from the view.</summary>
    public void FindNext(int direction)
    {
        if (matches.Count == 0) return;
        int next;
        if (current < 0)
        {
            var top = TopEntry;
            next = direction > 0 ? matches.FindIndex(m => m.Entry >= top) : matches.FindLastIndex(m => m.Entry <= top);
            if (next < 0) next = direction > 0 ? 0 : matches.Count - 1;
        }
        else next = ((current + direction) % matches.Count + matches.Count) % matches.Count;
        ShowMatch(matches[next]);
        CurrentMatch = next;
    }

    // Finds the matches again; a kept current match survives text growing while it streams.
    private void Refind(bool keep)
    {
        var had = matches.Count;
        var was = current;
        matches.Clear();
        if (findText.Length > 0)
            for (var i = 0; i < entries.Count; i++)
                matches.AddRange(BriteVanText.Find(entries[i].Text, findText, matchCase).Select(p => (i, p, findText.Length)));
        current = keep && was < matches.Count ? was : -1;
        if (!keep || had != matches.Count || was != current) MatchesChanged?.Invoke(this, EventArgs.Empty);
    }

    // Scrolls the line holding a match into view, a third down when it was out of sight.
    private void ShowMatch((int Entry, int Start, int Length) m)
    {
        EnsureLayout();
        var e = entries[m.Entry];
        var line = e.Lines!.LastOrDefault(l => !l.Detail && l.Start <= m.Start);
        var y = e.Top + line.Y;
        var top = ScrollY();
        if (y < top || y + font!.Height > top + ClientSize.Height) SetScrollY(y - ClientSize.Height / 3f, true);
    }

    // ── zoom ─────────────────────────────────────────────────────────────────

    /// <summary>Text size in percent; 100 is normal.</summary>
    public int Zoom
    {
        get => zoom;
        set
        {
            value = Math.Max(ZoomSteps[0], Math.Min(ZoomSteps[^1], value));
            if (value == zoom) return;
            zoom = value;
            DropFonts();
            Changed();
            ZoomChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Zooms by whole steps, in (+) or out (-).</summary>
    public void ZoomStep(int steps)
    {
        var i = Array.FindLastIndex(ZoomSteps, z => z <= zoom);
        Zoom = ZoomSteps[Math.Max(0, Math.Min(ZoomSteps.Length - 1, i + steps))];
    }

    private void DropFonts()
    {
        foreach (var f in new[] { font, linkFont, mono, small }) f?.Dispose();
        font = linkFont = mono = small = null;
        laidWidth = -1;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            DropFonts();
            clickTimer.Dispose();
        }
        base.Dispose(disposing);
    }

    // ── layout ───────────────────────────────────────────────────────────────

    private float Z => zoom / 100f;
    private float Pad => 8 * Z;
    private int ViewWidth => Math.Max(120, ClientSize.Width - bar.Width);
    private static bool Mine(StratumConversationKind k) => k is StratumConversationKind.You or StratumConversationKind.Ask;
    private static bool Dim(StratumConversationKind k)
        => k is StratumConversationKind.Info or StratumConversationKind.System or StratumConversationKind.Note or StratumConversationKind.Notice;

    // Where an entry's text starts: your messages sit in an inset bubble, a tool leaves room for its fold mark.
    private float TextLeft(StratumConversationKind k) => k switch
    {
        _ when Mine(k) => 48 * Z + Pad,
        StratumConversationKind.Tool => Pad + 16 * Z,
        StratumConversationKind.Work or StratumConversationKind.Exchange => Pad + 12 * Z,
        _ => Pad,
    };

    // Lays out what is stale and places the entries one under another. Cheap when nothing changed, so
    // anything that needs positions (Place, GoTo, painting) calls it first.
    private void EnsureLayout()
    {
        if (font == null)
        {
            font = new Font(Font.FontFamily, 10f * Z);
            linkFont = new Font(font, FontStyle.Underline);
            mono = new Font(FontFamily.GenericMonospace, 9f * Z);
            small = new Font(Font.FontFamily, 8f * Z);
        }
        if (ViewWidth != laidWidth)
        {
            laidWidth = ViewWidth;
            foreach (var e in entries) e.Lines = null;
        }
        var y = Pad;
        foreach (var e in entries)
        {
            if (e.Lines == null) Lay(e);
            e.Top = y;
            y += e.Height + Pad;
        }
        total = y;
    }

    private void Lay(StratumConversationEntry e)
    {
        var left = TextLeft(e.Kind);
        var width = laidWidth - left - Pad * (Mine(e.Kind) ? 2 : 1);
        var lines = new List<(int, int, float, bool)>();
        var y = Pad / 2;
        foreach (var (s, l) in BriteVanText.Wrap(e.Text, font!, width))
        {
            lines.Add((s, l, y, false));
            y += font!.Height;
        }
        if (e.Kind == StratumConversationKind.Tool && e.Expanded && !string.IsNullOrEmpty(e.Detail))
        {
            y += Pad / 2;
            foreach (var (s, l) in BriteVanText.Wrap(e.Detail!, mono!, width - Pad))
            {
                lines.Add((s, l, y, true));
                y += mono!.Height;
            }
        }
        e.CaptionY = y;
        if (!string.IsNullOrEmpty(e.Caption)) y += small!.Height;
        e.Height = y + Pad / 2;
        e.Lines = lines;
        e.Links = e.Kind == StratumConversationKind.Tool ? []
            : LinkPattern.Matches(e.Text).Cast<Match>().Select(m => (m.Index, m.Length, m.Groups["t"].Value.TrimStart('@').Trim('"'))).ToList();
    }

    // After any change: the scroll bar follows the layout and the view repaints.
    private void Changed()
    {
        EnsureLayout();
        var h = Math.Max(1, ClientSize.Height);
        bar.Minimum = 0;
        bar.Maximum = Math.Max(0, (int)Math.Ceiling(total));
        bar.LargeChange = h;
        bar.SmallChange = font!.Height;
        bar.Enabled = total > h;
        bar.Value = Math.Max(0, Math.Min(bar.Maximum, (int)ScrollY()));
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Changed();
    }

    // ── painting ─────────────────────────────────────────────────────────────

    protected override void OnPaint(PaintEventArgs pe)
    {
        var g = pe.Graphics;
        g.Clear(BackColor);
        EnsureLayout();
        var top = ScrollY();
        for (var i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            var y = e.Top - top;
            if (y + e.Height < 0) continue;
            if (y > ClientSize.Height) break;
            PaintEntry(g, i, e, y);
        }
    }

    private void PaintEntry(Graphics g, int index, StratumConversationEntry e, float y)
    {
        var left = TextLeft(e.Kind);
        if (Mine(e.Kind))
        {
            using var bubble = new SolidBrush(StratumTheme.GroupBack);
            g.FillRectangle(bubble, 48 * Z, y, laidWidth - 48 * Z - Pad, e.Height);
        }
        if (index == selected)
        {
            using var pen = new Pen(StratumTheme.Accent, Math.Max(1, Z * 1.5f));
            g.DrawRectangle(pen, Pad / 2, y - Pad / 4, laidWidth - Pad, e.Height + Pad / 2);
        }
        var color = Dim(e.Kind) ? StratumTheme.DisabledText : StratumTheme.Text;
        if (e.Kind == StratumConversationKind.Tool && !string.IsNullOrEmpty(e.Detail))
            BriteVanText.Draw(g, e.Expanded ? "▾" : "▸", font!, StratumTheme.DisabledText, Pad, y + Pad / 2);
        if (e.Kind is StratumConversationKind.Work or StratumConversationKind.Exchange)
            BriteVanText.Draw(g, "•", font!, StratumTheme.Accent, Pad, y + Pad / 2);
        using var hit = new SolidBrush(Color.FromArgb(110, Color.Gold));
        using var hitNow = new SolidBrush(Color.FromArgb(170, Color.DarkOrange));
        foreach (var (start, length, ly, detail) in e.Lines!)
        {
            var x = left + (detail ? Pad : 0);
            if (detail)
            {
                BriteVanText.Draw(g, e.Detail!.Substring(start, length), mono!, StratumTheme.DisabledText, x, y + ly);
                continue;
            }
            // Highlights first, so the text stays readable on them.
            for (var m = 0; m < matches.Count; m++)
            {
                var (me, ms, ml) = matches[m];
                if (me != index || ms + ml <= start || ms >= start + length) continue;
                var a = Math.Max(ms, start);
                var b = Math.Min(ms + ml, start + length);
                var x0 = x + BriteVanText.Width(e.Text.Substring(start, a - start), font!);
                g.FillRectangle(m == current ? hitNow : hit, x0, y + ly, BriteVanText.Width(e.Text.Substring(a, b - a), font!), font!.Height);
            }
            // The line is drawn in pieces: plain text, and links underlined in the accent colour.
            var p = start;
            foreach (var (ls, ll, _) in e.Links.Where(l => l.Start < start + length && l.Start + l.Length > start))
            {
                var a = Math.Max(ls, start);
                var b = Math.Min(ls + ll, start + length);
                x = Piece(g, e.Text.Substring(p, a - p), font!, color, x, y + ly);
                x = Piece(g, e.Text.Substring(a, b - a), linkFont!, StratumTheme.Accent, x, y + ly);
                p = b;
            }
            Piece(g, e.Text.Substring(p, start + length - p), font!, color, x, y + ly);
        }
        if (!string.IsNullOrEmpty(e.Caption))
            BriteVanText.Draw(g, e.Caption!, small!, StratumTheme.DisabledText, left, y + e.CaptionY);
    }

    private static float Piece(Graphics g, string text, Font f, Color color, float x, float y)
    {
        if (text.Length == 0) return x;
        BriteVanText.Draw(g, text, f, color, x, y);
        return x + BriteVanText.Width(text, f);
    }

    // ── mouse and keys ───────────────────────────────────────────────────────

    // What is under a point: the entry, whether it is a tool's first line, and the link target, if any.
    private (int Entry, bool Fold, string? Link) HitTest(Point at)
    {
        EnsureLayout();
        var y = at.Y + ScrollY();
        var i = entries.FindLastIndex(e => e.Top <= y);
        if (i < 0 || y > entries[i].Top + entries[i].Height) return (-1, false, null);
        var e = entries[i];
        var inner = y - e.Top;
        var line = e.Lines!.LastOrDefault(l => l.Y <= inner);
        var fold = e.Kind == StratumConversationKind.Tool && e.Lines!.Count > 0 && inner < e.Lines[0].Y + font!.Height;
        if (line.Detail || line.Length == 0 || inner > line.Y + font!.Height) return (i, fold, null);
        // The character under the point, by measuring the line's prefixes.
        var x = at.X - TextLeft(e.Kind);
        var c = line.Start;
        while (c < line.Start + line.Length && BriteVanText.Width(e.Text.Substring(line.Start, c + 1 - line.Start), font!) < x) c++;
        var link = e.Links.FirstOrDefault(l => l.Start <= c && c < l.Start + l.Length && x >= 0);
        return (i, fold, link.Target);
    }

    /// <summary>
    /// Where a text first shows, in the view's coordinates (the middle of its first character), after scrolling
    /// its entry into view; null when no entry holds it. With <see cref="ClickAt"/> it lets a self-test click a
    /// link as a person would.
    /// </summary>
    public Point? PointOf(string text)
    {
        var i = entries.FindIndex(e => e.Text.Contains(text));
        if (i < 0 || text.Length == 0) return null;
        ShowEntry(i);
        EnsureLayout();
        var e = entries[i];
        var at = e.Text.IndexOf(text, StringComparison.Ordinal);
        var line = e.Lines!.LastOrDefault(l => !l.Detail && l.Start <= at);
        var x = TextLeft(e.Kind) + (BriteVanText.Width(e.Text.Substring(line.Start, at - line.Start), font!)
            + BriteVanText.Width(e.Text.Substring(line.Start, at + 1 - line.Start), font!)) / 2;
        return new Point((int)x, (int)(e.Top - ScrollY() + line.Y + font!.Height / 2f));
    }

    /// <summary>A left click at a point in the view's coordinates, handled as the mouse's.</summary>
    public void ClickAt(Point at) => OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0));

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (e.Button != MouseButtons.Left) return;
        SuppressScroll = true;
        clickTimer.Stop();
        var (i, fold, link) = HitTest(e.Location);
        if (link != null)
        {
            var args = new StratumLinkEventArgs(link);
            LinkClicked?.Invoke(this, args);
            if (!args.Handled && (link.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || link.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link) { UseShellExecute = true }); }
                catch (Exception) { }
            }
        }
        else if (i >= 0)
        {
            if (fold && !string.IsNullOrEmpty(entries[i].Detail)) SetExpanded(i, !entries[i].Expanded);
            selected = i;
            Invalidate();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
        clickTimer.Start();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Cursor = HitTest(e.Location).Link != null ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if ((ModifierKeys & Keys.Control) != 0) ZoomStep(Math.Sign(e.Delta));
        else SetScrollY(ScrollY() - e.Delta / 120f * 3 * font!.Height);
    }

    protected override bool IsInputKey(Keys keyData)
        => (keyData & Keys.KeyCode) is Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        var page = ClientSize.Height - font!.Height;
        switch (e.KeyData)
        {
            case Keys.Up: SetScrollY(ScrollY() - font.Height); break;
            case Keys.Down: SetScrollY(ScrollY() + font.Height); break;
            case Keys.PageUp: SetScrollY(ScrollY() - page); break;
            case Keys.PageDown: SetScrollY(ScrollY() + page); break;
            case Keys.Control | Keys.Home: SetScrollY(0); break;
            case Keys.Control | Keys.End: ScrollToEnd(); break;
            // Copies the selected entry, or the detail too when it is showing.
            case Keys.Control | Keys.C when selected >= 0 && selected < entries.Count:
                var s = entries[selected];
                Clipboard.SetText(s.Expanded && !string.IsNullOrEmpty(s.Detail) ? s.Text + "\n" + s.Detail : s.Text);
                break;
            default: return;
        }
        e.Handled = true;
    }
}

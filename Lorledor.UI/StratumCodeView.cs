using BriteVan;

namespace Lorledor.UI;

/// <summary>
/// A read-only text view in a fixed-width font, drawn by hand: line numbers, a marked line, a selection
/// of whole lines, find with highlights, and appending with a line cap that follows the end while the
/// reader is there. Also the base of the diff and log views.
/// </summary>
public class StratumCodeView : Control, IStratumSkinned
{
    // Languages by file extension, for whoever shows or checks what was loaded.
    private static readonly Dictionary<string, string> Languages = new(StringComparer.OrdinalIgnoreCase)
    {
        [".cs"] = "csharp", [".csproj"] = "xml", [".xml"] = "xml", [".xaml"] = "xml", [".json"] = "json", [".js"] = "javascript",
        [".ts"] = "typescript", [".tsx"] = "typescript", [".jsx"] = "javascript", [".py"] = "python", [".md"] = "markdown",
        [".html"] = "html", [".htm"] = "html", [".css"] = "css", [".sh"] = "shell", [".ps1"] = "powershell", [".cpp"] = "cpp",
        [".c"] = "c", [".h"] = "cpp", [".java"] = "java", [".go"] = "go", [".rs"] = "rust", [".sql"] = "sql", [".yml"] = "yaml",
        [".yaml"] = "yaml", [".txt"] = "text",
    };

    private readonly VScrollBar vbar = new() { Dock = DockStyle.Right };
    private readonly HScrollBar hbar = new() { Dock = DockStyle.Bottom };
    private readonly Timer flash = new() { Interval = 1200 };
    private readonly List<(int Line, int Start, int Length)> matches = [];
    private List<string> lines = [];
    // Whether the last line ended in a line break, so the next append starts a new line.
    private bool closed;
    private int top = 1, left, marked, anchor, caret;
    private string findText = "", emptyText = "", note = "";
    private bool matchCase;
    private int current = -1;

    public StratumCodeView()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        Font = new Font(FontFamily.GenericMonospace, 9.5f);
        Skin();
        vbar.Scroll += (_, e) => TopLine = e.NewValue + 1;
        hbar.Scroll += (_, e) => { left = e.NewValue; Invalidate(); };
        Controls.Add(vbar);
        Controls.Add(hbar);
        flash.Tick += (_, _) => { flash.Stop(); Pause = false; Invalidate(); };
    }

    public void Skin()
    {
        BackColor = StratumTheme.EditorBack;
        ForeColor = StratumTheme.Text;
        Invalidate();
    }

    /// <summary>Raised when the matches or the current match change.</summary>
    public event EventHandler? FindChanged;

    /// <summary>Painted while there is no text.</summary>
    public string EmptyText { get => emptyText; set { emptyText = value ?? ""; Invalidate(); } }

    /// <summary>A notice over the text, such as why a file could not be read.</summary>
    public string? Note { get => note; set { note = value ?? ""; Invalidate(); } }

    /// <summary>The language of the file last loaded, from its extension.</summary>
    public string? Language { get; private set; }

    public IReadOnlyList<string> Lines => lines;

    /// <summary>True for a moment after <see cref="GoToLine"/>, while the marked line flashes so the eye finds it.</summary>
    public bool Pause { get; private set; }

    /// <summary>The whole text; setting it starts over at the top.</summary>
    public override string Text
    {
        get => string.Join("\n", lines) + (closed && lines.Count > 0 ? "\n" : "");
        set
        {
            lines = [];
            closed = false;
            top = 1;
            left = marked = anchor = caret = 0;
            Add(value ?? "");
            Refind(false);
            Changed();
        }
    }

    /// <summary>Shows a file; throws when it can't be read.</summary>
    public void LoadFile(string path)
    {
        var text = File.ReadAllText(path);
        Note = "";
        Language = Languages.TryGetValue(Path.GetExtension(path), out var l) ? l : null;
        Text = text;
    }

    /// <summary>Adds text at the end and keeps at most <paramref name="maxLines"/> lines, dropping the oldest.
    /// A reader at the end stays there; one who scrolled up stays on the same lines.</summary>
    public void AppendText(string text, int maxLines)
    {
        var following = AtEnd;
        Add(text);
        var drop = lines.Count - maxLines;
        if (drop > 0)
        {
            lines.RemoveRange(0, drop);
            top = Math.Max(1, top - drop);
            marked = Math.Max(0, marked - drop);
            anchor = Math.Max(0, anchor - drop);
            caret = Math.Max(0, caret - drop);
        }
        if (following) top = Math.Max(1, lines.Count - Rows + 1);
        Refind(true);
        Changed();
    }

    // Splits text into lines onto the end, joining the first piece to an open last line.
    private void Add(string text)
    {
        if (text.Length == 0) return;
        var pieces = text.Replace("\r\n", "\n").Replace("\t", "    ").Split('\n');
        var n = closed || lines.Count == 0 ? 0 : 1;
        if (n == 1) lines[^1] += pieces[0];
        closed = pieces[^1].Length == 0;
        lines.AddRange(pieces.Skip(n).Take(pieces.Length - n - (closed ? 1 : 0)));
    }

    private int LineHeight => Font.Height;
    private float CharWidth => BriteVanText.Width("MMMMMMMMMM", Font) / 10;
    private int Banner => note.Length > 0 ? LineHeight + 6 : 0;
    private int Rows => Math.Max(1, (ClientSize.Height - Banner - hbar.Height) / LineHeight);
    private bool AtEnd => top + Rows - 1 >= lines.Count;
    private float Gutter => CharWidth * (Math.Max(3, lines.Count.ToString().Length) + 2);

    /// <summary>The first line in view, 1-based. The view may scroll until the last line is at the top.</summary>
    public int TopLine
    {
        get => top;
        set
        {
            top = Math.Max(1, Math.Min(Math.Max(1, lines.Count), value));
            Changed();
        }
    }

    /// <summary>Marks a line and brings it in view a few lines under the top.</summary>
    public void GoToLine(int line)
    {
        marked = Math.Max(1, Math.Min(lines.Count, line));
        TopLine = marked - 5;
        Pause = true;
        flash.Stop();
        flash.Start();
    }

    /// <summary>The line the last <see cref="GoToLine"/> marked; 0 for none.</summary>
    public int MarkedLine => marked;

    /// <summary>The selected lines, 1-based; (0, 0) for none.</summary>
    public (int From, int To) Selection => anchor == 0 ? (0, 0) : (Math.Min(anchor, caret), Math.Max(anchor, caret));

    public void SelectLines(int from, int to)
    {
        anchor = Math.Max(0, Math.Min(lines.Count, from));
        caret = Math.Max(0, Math.Min(lines.Count, to));
        if (anchor == 0 || caret == 0) anchor = caret = 0;
        Invalidate();
    }

    // ── find ─────────────────────────────────────────────────────────────────

    /// <summary>Highlights every match; "" clears them.</summary>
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
        set
        {
            matchCase = value;
            Refind(false);
            Invalidate();
        }
    }

    public int MatchCount => matches.Count;

    /// <summary>The current match, 0-based; -1 for none.</summary>
    public int CurrentMatch => current;

    /// <summary>Steps to the next (+1) or previous (-1) match, wrapping, and scrolls to it.</summary>
    public void FindNext(int direction)
    {
        if (matches.Count == 0) return;
        if (current < 0)
        {
            current = direction > 0 ? matches.FindIndex(m => m.Line >= top) : matches.FindLastIndex(m => m.Line < top);
            if (current < 0) current = direction > 0 ? 0 : matches.Count - 1;
        }
        else current = ((current + direction) % matches.Count + matches.Count) % matches.Count;
        var line = matches[current].Line;
        if (line < top || line >= top + Rows) top = Math.Max(1, line - Rows / 3);
        Changed();
        FindChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Refind(bool keep)
    {
        var was = current;
        var had = matches.Count;
        matches.Clear();
        if (findText.Length > 0)
            for (var i = 0; i < lines.Count; i++)
                matches.AddRange(BriteVanText.Find(lines[i], findText, matchCase).Select(p => (i + 1, p, findText.Length)));
        current = keep && was < matches.Count ? was : -1;
        if (!keep || had != matches.Count || was != current) FindChanged?.Invoke(this, EventArgs.Empty);
    }

    // ── drawing and input ────────────────────────────────────────────────────

    // After any change: the scroll bars follow the text and the view repaints.
    private void Changed()
    {
        vbar.Maximum = Math.Max(0, lines.Count - 1 + Rows - 1);
        vbar.LargeChange = Rows;
        vbar.Value = Math.Min(vbar.Maximum, top - 1);
        var widest = lines.Count == 0 ? 0 : lines.Max(l => l.Length);
        var columns = Math.Max(1, (int)((ClientSize.Width - vbar.Width - Gutter) / CharWidth));
        hbar.Maximum = Math.Max(0, widest + 1);
        hbar.LargeChange = columns;
        hbar.Enabled = widest > columns;
        left = Math.Min(left, Math.Max(0, widest - columns + 1));
        hbar.Value = Math.Max(0, Math.Min(hbar.Maximum, left));
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Changed();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        if (note.Length > 0)
        {
            using var band = new SolidBrush(StratumTheme.GroupBack);
            g.FillRectangle(band, 0, 0, ClientSize.Width, Banner);
            BriteVanText.Draw(g, note, Font, StratumTheme.Text, 4, 3);
        }
        if (lines.Count == 0 || lines.Count == 1 && lines[0].Length == 0)
        {
            BriteVanText.Draw(g, emptyText, Font, StratumTheme.DisabledText, 8, Banner + 8);
            return;
        }
        var cw = CharWidth;
        var gutter = Gutter;
        var (from, to) = Selection;
        using var markBrush = new SolidBrush(Color.FromArgb(Pause ? 140 : 70, Color.Gold));
        using var selBrush = new SolidBrush(Color.FromArgb(90, StratumTheme.Accent));
        using var hit = new SolidBrush(Color.FromArgb(110, Color.Gold));
        using var hitNow = new SolidBrush(Color.FromArgb(170, Color.DarkOrange));
        var width = ClientSize.Width - vbar.Width;
        for (var r = 0; r <= Rows && top + r <= lines.Count; r++)
        {
            var n = top + r;
            var y = Banner + r * LineHeight;
            if (LineBack(lines[n - 1]) is { IsEmpty: false } back)
            {
                using var backBrush = new SolidBrush(back);
                g.FillRectangle(backBrush, gutter, y, width - gutter, LineHeight);
            }
            if (n == marked) g.FillRectangle(markBrush, gutter, y, width - gutter, LineHeight);
            if (n >= from && n <= to && from > 0) g.FillRectangle(selBrush, gutter, y, width - gutter, LineHeight);
            for (var m = matches.FindIndex(x => x.Line == n); m >= 0 && m < matches.Count && matches[m].Line == n; m++)
                g.FillRectangle(m == current ? hitNow : hit, gutter + (matches[m].Start - left) * cw, y, matches[m].Length * cw, LineHeight);
            var s = lines[n - 1];
            if (s.Length > left) BriteVanText.Draw(g, s.Substring(left, Math.Min(s.Length - left, (int)(width / cw) + 2)), Font, ForeColor, gutter, y);
            // The gutter is drawn over the text, so a line scrolled sideways does not show under the numbers.
            using var gutterBrush = new SolidBrush(BackColor);
            g.FillRectangle(gutterBrush, 0, y, gutter - cw / 2, LineHeight);
            var number = n.ToString();
            BriteVanText.Draw(g, number, Font, StratumTheme.DisabledText, gutter - cw * (number.Length + 1), y);
        }
    }

    /// <summary>A tint under a line; none by default.</summary>
    protected virtual Color LineBack(string line) => Color.Empty;

    private int LineAt(int y) => Math.Max(1, Math.Min(lines.Count, top + (y - Banner) / LineHeight));

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (e.Button != MouseButtons.Left || lines.Count == 0) return;
        caret = LineAt(e.Y);
        if ((ModifierKeys & Keys.Shift) == 0 || anchor == 0) anchor = caret;
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (e.Button != MouseButtons.Left || anchor == 0) return;
        caret = LineAt(e.Y);
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        TopLine = top - e.Delta / 120 * 3;
    }

    protected override bool IsInputKey(Keys keyData)
        => (keyData & Keys.KeyCode) is Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.KeyData)
        {
            case Keys.Up: TopLine = top - 1; break;
            case Keys.Down: TopLine = top + 1; break;
            case Keys.PageUp: TopLine = top - Rows; break;
            case Keys.PageDown: TopLine = top + Rows; break;
            case Keys.Control | Keys.Home: TopLine = 1; break;
            case Keys.Control | Keys.End: TopLine = lines.Count - Rows + 1; break;
            case Keys.Control | Keys.A: SelectLines(1, lines.Count); break;
            // Copies the selected lines, or everything when none are.
            case Keys.Control | Keys.C:
                var (from, to) = Selection;
                var text = from == 0 ? Text : string.Join("\n", lines.Skip(from - 1).Take(to - from + 1));
                if (text.Length > 0) Clipboard.SetText(text);
                break;
            default: return;
        }
        e.Handled = true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) flash.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>A unified diff (patch) with removed lines in red and added ones in green; an empty diff shows the empty text.</summary>
public class StratumDiff : StratumCodeView
{
    public string Diff { get => Text; set => Text = value; }

    protected override Color LineBack(string line) => line switch
    {
        _ when line.StartsWith("+++") || line.StartsWith("---") => Color.Empty,
        _ when line.StartsWith("+") => Color.FromArgb(60, Color.LimeGreen),
        _ when line.StartsWith("-") => Color.FromArgb(60, Color.Red),
        _ when line.StartsWith("@@") => Color.FromArgb(40, Color.SteelBlue),
        _ => Color.Empty,
    };
}

/// <summary>The reader for long logs and thread bodies (the CI panel's detail): scrolls, selects lines, copies.</summary>
public class BriteVanView : StratumCodeView
{
}

namespace Lorledor.UI;

/// <summary>One part of a <see cref="StratumStatusBar"/>: a text, optionally with a caption and a gauge.
/// Changing it redraws the bar.</summary>
public class StratumStatusPanel
{
    readonly StratumStatusBar bar;
    internal bool Spring;

    internal StratumStatusPanel(StratumStatusBar bar, string text, bool spring)
    {
        this.bar = bar;
        Text = text;
        Spring = spring;
    }

    /// <summary>The value or figure shown.</summary>
    public string Text
    {
        get;
        set { field = value; bar.Invalidate(); }
    }

    public string? ToolTip { get; set; }

    /// <summary>A caption drawn beside the gauge.</summary>
    public string Label
    {
        get;
        set { field = value; bar.Invalidate(); }
    } = "";

    /// <summary>The label goes left of the gauge, else right of it.</summary>
    public bool LabelBeforeProgress
    {
        get;
        set { field = value; bar.Invalidate(); }
    }

    /// <summary>0..100; null draws no gauge.</summary>
    public int? Progress
    {
        get;
        set { field = value; bar.Invalidate(); }
    }

    /// <summary>The gauge's width in pixels.</summary>
    public int ProgressWidth
    {
        internal get;
        set { field = value; bar.Invalidate(); }
    } = 70;

    /// <summary>From this percentage on the gauge is drawn in the warning colour.</summary>
    public int ProgressWarnAt
    {
        get;
        set { field = value; bar.Invalidate(); }
    } = 100;
}

/// <summary>The status strip at a form's bottom: panels left to right, a spring panel taking the free width, owner-drawn.</summary>
public class StratumStatusBar : Control, IStratumSkinned
{
    readonly List<StratumStatusPanel> panels = [];
    readonly ToolTip tip = new();
    StratumStatusPanel? hot;

    public StratumStatusBar()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
        Height = 24;
    }

    public IReadOnlyList<StratumStatusPanel> Panels => panels;

    public StratumStatusPanel AddPanel(string text, bool spring)
    {
        var panel = new StratumStatusPanel(this, text, spring);
        panels.Add(panel);
        Invalidate();
        return panel;
    }

    int TextWidth(string? text) => string.IsNullOrEmpty(text) ? 0 : TextRenderer.MeasureText(text, Font).Width;

    int WidthOf(StratumStatusPanel p) =>
        12 + TextWidth(p.Text) + (p.Label.Length > 0 ? TextWidth(p.Label) + 4 : 0) + (p.Progress.HasValue ? p.ProgressWidth + 6 : 0);

    /// <summary>Each panel's strip; the spring panels share what the others leave.</summary>
    List<(StratumStatusPanel Panel, Rectangle Bounds)> Arrange()
    {
        var fixedWidth = panels.Where(p => !p.Spring).Sum(WidthOf);
        var springs = panels.Count(p => p.Spring);
        var share = springs == 0 ? 0 : Math.Max(0, Width - fixedWidth) / springs;
        var x = 0;
        var list = new List<(StratumStatusPanel, Rectangle)>();
        foreach (var p in panels)
        {
            var w = p.Spring ? Math.Max(share, WidthOf(p)) : WidthOf(p);
            list.Add((p, new Rectangle(x, 0, w, Height)));
            x += w;
        }
        return list;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(StratumTheme.WindowBack);
        using var line = new Pen(StratumTheme.Border);
        g.DrawLine(line, 0, 0, Width, 0);
        foreach (var (p, r) in Arrange())
        {
            var x = r.X + 6;
            void Write(string text)
            {
                if (text.Length == 0) return;
                TextRenderer.DrawText(g, text, Font, new Rectangle(x, r.Y, r.Right - x, r.Height), StratumTheme.Text,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                x += TextWidth(text) + 4;
            }
            if (p.Progress is { } value)
            {
                if (p.LabelBeforeProgress) Write(p.Label);
                var gauge = new Rectangle(x, r.Y + (r.Height - 10) / 2, p.ProgressWidth, 10);
                using (var fill = new SolidBrush(value >= p.ProgressWarnAt ? Color.OrangeRed : StratumTheme.Accent))
                    g.FillRectangle(fill, gauge.X, gauge.Y, gauge.Width * Math.Max(0, Math.Min(100, value)) / 100, gauge.Height);
                g.DrawRectangle(line, gauge);
                x = gauge.Right + 6;
                if (!p.LabelBeforeProgress) Write(p.Label);
            }
            else Write(p.Label);
            Write(p.Text);
            g.DrawLine(line, r.Right - 1, r.Y + 4, r.Right - 1, r.Bottom - 4);
        }
    }

    void IStratumSkinned.Skin() => Invalidate();

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var now = Arrange().FirstOrDefault(s => s.Bounds.Contains(e.Location)).Panel;
        if (now == hot) return;
        hot = now;
        tip.SetToolTip(this, now?.ToolTip ?? "");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) tip.Dispose();
        base.Dispose(disposing);
    }
}

namespace Lorledor.UI;

/// <summary>
/// A themed edit box: a real <see cref="TextBox"/> (<see cref="Inner"/>) inside a bordered frame, with a placeholder,
/// an optional × that empties it, and line metrics so a prompt can grow with its text. Text, key, preview-key and
/// drag events of the inner box are raised on this control, with the same event args.
/// </summary>
public class StratumTextBox : UserControl, IStratumSkinned
{
    readonly Label placeholder = new() { AutoSize = true, Location = new Point(1, 0), Cursor = Cursors.IBeam };
    readonly Label clear = new() { Text = "\u00D7", AutoSize = false, Width = 18, Dock = DockStyle.Right, TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand, Visible = false };
    bool showClear;
    int lines = 1;

    public StratumTextBox()
    {
        Padding = new Padding(4, 3, 4, 3);
        Inner = new TextBox { BorderStyle = BorderStyle.None, Dock = DockStyle.Fill };
        Inner.Controls.Add(placeholder);
        Controls.Add(Inner);
        Controls.Add(clear);
        Inner.TextChanged += (_, e) => { ShowParts(); OnTextChanged(e); CountLines(); };
        Inner.KeyDown += (_, e) => OnKeyDown(e);
        Inner.KeyUp += (_, e) => OnKeyUp(e);
        Inner.KeyPress += (_, e) => OnKeyPress(e);
        Inner.PreviewKeyDown += (_, e) => OnPreviewKeyDown(e);
        Inner.DragEnter += (_, e) => OnDragEnter(e);
        Inner.DragOver += (_, e) => OnDragOver(e);
        Inner.DragDrop += (_, e) => OnDragDrop(e);
        Inner.Resize += (_, _) => CountLines();
        placeholder.Click += (_, _) => Inner.Focus();
        clear.Click += (_, _) => { Inner.Text = ""; Inner.Focus(); };
        Height = HeightForLines(1);
        Skin();
    }

    /// <summary>The real edit box, for selection and caret work.</summary>
    public TextBox Inner { get; }

    /// <summary>Raised when <see cref="LineCount"/> changes, as the text wraps or is resized.</summary>
    public event EventHandler? LinesChanged;

    public override string Text
    {
        get => Inner.Text;
        set => Inner.Text = value;
    }

    /// <summary>Grey text shown while the box is empty.</summary>
    public string PlaceholderText
    {
        get => placeholder.Text;
        set { placeholder.Text = value; ShowParts(); }
    }

    public bool Multiline
    {
        get => Inner.Multiline;
        set { Inner.Multiline = Inner.AcceptsReturn = value; Inner.ScrollBars = value ? ScrollBars.Vertical : ScrollBars.None; CountLines(); }
    }

    public int SelectionStart
    {
        get => Inner.SelectionStart;
        set => Inner.SelectionStart = value;
    }

    /// <summary>Shows a × at the right, while there is text, that empties the box.</summary>
    public bool ShowClearButton
    {
        get => showClear;
        set { showClear = value; ShowParts(); }
    }

    public override bool AllowDrop
    {
        get => base.AllowDrop;
        set => base.AllowDrop = Inner.AllowDrop = value;
    }

    /// <summary>Pixel height of one line of text.</summary>
    public int LineSpacing => Inner.Font.Height;

    /// <summary>How many lines the text takes as shown, wrapped lines counted.</summary>
    // Counted from the first line's number, which Mono gives as 1 where Windows gives 0.
    public int LineCount => Inner.Multiline && Inner.TextLength > 0 ? Inner.GetLineFromCharIndex(Inner.TextLength) - Inner.GetLineFromCharIndex(0) + 1 : 1;

    /// <summary>The height that shows exactly <paramref name="lines"/> lines; 0 gives the frame alone.</summary>
    public int HeightForLines(int lines) => lines * LineSpacing + Padding.Vertical + 2;

    /// <summary>Puts the caret in the inner box.</summary>
    public new bool Focus() => Inner.Focus();

    /// <summary>Types text at the caret, as the keyboard would (so completion follows).</summary>
    public void Insert(string text) => Inner.SelectedText = text;

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Inner.Focus();
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        if (!Multiline) Height = HeightForLines(1);
        CountLines();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(ContainsFocus ? StratumTheme.Accent : StratumTheme.Border);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }

    protected override void OnEnter(EventArgs e) { base.OnEnter(e); Invalidate(); }

    protected override void OnLeave(EventArgs e) { base.OnLeave(e); Invalidate(); }

    /// <summary>Takes the current theme's colours.</summary>
    public void Skin()
    {
        BackColor = Inner.BackColor = placeholder.BackColor = clear.BackColor = StratumTheme.EditorBack;
        Inner.ForeColor = clear.ForeColor = StratumTheme.Text;
        placeholder.ForeColor = StratumTheme.DisabledText;
        Invalidate();
    }

    void ShowParts()
    {
        placeholder.Visible = Inner.TextLength == 0 && placeholder.Text.Length > 0;
        clear.Visible = showClear && Inner.TextLength > 0;
    }

    void CountLines()
    {
        var count = LineCount;
        if (count == lines) return;
        lines = count;
        LinesChanged?.Invoke(this, EventArgs.Empty);
    }
}

using System.Reflection;
using System.Runtime.InteropServices;

namespace Lorledor.UI;

/// <summary>
/// A themed tree where Ctrl-click adds or removes nodes and Shift-click takes a range, so one action can work on
/// several nodes. Each node's icon comes from the <see cref="NodeImage"/> callback, and <see cref="KeepSideways"/>
/// stops a selection from scrolling the tree sideways.
/// </summary>
public class StratumTree : TreeView, IStratumSkinned
{
    const int ImageSize = 16;
    readonly List<TreeNode> selected = [];
    TreeNode? anchor;
    bool picking;
    int keptX;

    public StratumTree()
    {
        DrawMode = TreeViewDrawMode.OwnerDrawText;
        BorderStyle = BorderStyle.None;
        // A blank image keeps room before each label, where NodeImage's picture is drawn.
        ImageList = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(ImageSize, ImageSize), Images = { new Bitmap(ImageSize, ImageSize) } };
        Skin();
        OnFontChanged(EventArgs.Empty);
    }

    // A row holds two lines, as a session's title over its date.
    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        ItemHeight = Font.Height * 2 + 4;
    }

    /// <summary>Ctrl- and Shift-click select several nodes.</summary>
    public bool MultiSelect { get; set; }

    /// <summary>When true, selecting a node keeps the horizontal scroll where it was.</summary>
    public bool KeepSideways { get; set; }

    /// <summary>Gives each node's icon; null draws none.</summary>
    public Func<TreeNode, Image?>? NodeImage { get; set; }

    /// <summary>The selected nodes, in the order they were picked; holds <see cref="TreeView.SelectedNode"/> when one is set.</summary>
    public IReadOnlyList<TreeNode> SelectedNodes => selected.Where(n => n.TreeView == this).ToList();

    /// <summary>Raised when the set of selected nodes changes.</summary>
    public event EventHandler? SelectedNodesChanged;

    public bool IsNodeSelected(TreeNode node) => selected.Contains(node) && node.TreeView == this;

    /// <summary>The horizontal scroll offset in pixels.</summary>
    public int ScrollX => OnMono ? MonoBar?.Value ?? 0 : IsHandleCreated ? GetScrollPos(Handle, 0) : 0;

    protected override void OnBeforeSelect(TreeViewCancelEventArgs e)
    {
        keptX = ScrollX;
        base.OnBeforeSelect(e);
    }

    protected override void OnAfterSelect(TreeViewEventArgs e)
    {
        // A selection made in code replaces the set; the keys only count for the user's own clicks and keys.
        if (!picking && e.Node != null) Pick(e.Node, e.Action is TreeViewAction.ByMouse or TreeViewAction.ByKeyboard ? ModifierKeys : Keys.None);
        if (KeepSideways && IsHandleCreated)
        {
            var x = keptX;
            // Runs after the caller's EnsureVisible too, which scrolls on its own.
            BeginInvoke(new Action(() => ScrollTo(x)));
        }
        base.OnAfterSelect(e);
    }

    /// <summary>Selects <paramref name="node"/> as a click with <paramref name="modifiers"/> held would.</summary>
    internal void Pick(TreeNode node, Keys modifiers)
    {
        if (MultiSelect && (modifiers & Keys.Control) != 0)
        {
            if (!selected.Remove(node) || selected.Count == 0) selected.Add(node);
            anchor = node;
        }
        else if (MultiSelect && (modifiers & Keys.Shift) != 0 && anchor?.TreeView == this && Shown().ToList() is var shown
                 && shown.IndexOf(anchor) is var from and >= 0 && shown.IndexOf(node) is var to and >= 0)
        {
            selected.Clear();
            selected.AddRange(shown.Skip(Math.Min(from, to)).Take(Math.Abs(to - from) + 1));
        }
        else
        {
            selected.Clear();
            selected.Add(node);
            anchor = node;
        }
        picking = true;
        try { SelectedNode = selected.Contains(node) ? node : selected[selected.Count - 1]; }
        finally { picking = false; }
        Invalidate();
        SelectedNodesChanged?.Invoke(this, EventArgs.Empty);
    }

    // The expanded nodes from the top, in the order they are shown.
    IEnumerable<TreeNode> Shown()
    {
        for (var node = Nodes.Count > 0 ? Nodes[0] : null; node != null; node = node.NextVisibleNode) yield return node;
    }

    protected override void OnDrawNode(DrawTreeNodeEventArgs e)
    {
        if (e.Node == null || e.Bounds.IsEmpty) return;
        var on = IsNodeSelected(e.Node) || (e.State & TreeNodeStates.Selected) != 0;
        var back = on ? StratumTheme.Mix(BackColor, StratumTheme.Accent, Focused ? 0.35 : 0.2) : BackColor;
        // Mono whitens the node's own bounds before this and passes a rectangle inset from them, so both are filled.
        using (var brush = new SolidBrush(back)) e.Graphics.FillRectangle(brush, Rectangle.Union(e.Bounds, e.Node.Bounds));
        var fore = e.Node.ForeColor.IsEmpty ? ForeColor : e.Node.ForeColor;
        TextRenderer.DrawText(e.Graphics, e.Node.Text, e.Node.NodeFont ?? Font, e.Bounds, fore, back,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        if (NodeImage?.Invoke(e.Node) is { } image)
            e.Graphics.DrawImage(image, e.Node.Bounds.X - ImageSize - 3, e.Node.Bounds.Y + (e.Node.Bounds.Height - ImageSize) / 2, ImageSize, ImageSize);
        base.OnDrawNode(e);
    }

    public void Skin()
    {
        BackColor = StratumTheme.WindowBack;
        ForeColor = StratumTheme.Text;
        LineColor = StratumTheme.Border;
    }

    void ScrollTo(int x)
    {
        if (IsDisposed || ScrollX == x) return;
        if (OnMono)
        {
            if (MonoBar is { } bar) bar.Value = Math.Max(bar.Minimum, Math.Min(x, bar.Maximum));
        }
        else SendMessage(Handle, 0x114 /* WM_HSCROLL */, (IntPtr)(4 /* SB_THUMBPOSITION */ | x << 16), IntPtr.Zero);
    }

    // Mono draws the tree itself, with its own scroll bar; Windows keeps the position in the native control.
    static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;
    ScrollBar? MonoBar => typeof(TreeView).GetField("hbar", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(this) as ScrollBar;

    [DllImport("user32.dll")]
    static extern int GetScrollPos(IntPtr hWnd, int bar);

    [DllImport("user32.dll")]
    static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
}

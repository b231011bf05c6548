/*
 * Draws a bottom-docked strip for a task list and turns clicks on it into folding or a task-click
 * event. The strip shows a bold header with progress text and a bar, then up to eight task rows
 * and a "+N more" line. Show and the Folded setter both recompute visibility and height through
 * ApplyHeight. OnPaint and OnMouseClick share the Row height and both call Visibles, so a clicked
 * row index matches the painted row. The strip repaints when the theme changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work;

/// <summary>
/// The task strip: a slim strip shown when the current work has a task list.
/// A "Task N of M" progress header (click to fold or unfold), then each task
/// with a status icon.
/// </summary>
internal sealed class TaskStrip : Control
{
    private TaskList? _list;
    private bool _folded;
    private const int MaxVisible = 8;                // tasks shown at most at once

    public event EventHandler? FoldedChanged;

    /// <summary>A task row was clicked.</summary>
    public event EventHandler<string>? TaskClicked; // a task's last tool id

    public TaskStrip()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Dock = DockStyle.Bottom;
        Visible = false;
        Cursor = Cursors.Hand;
        // The static event holds a reference to this handler, so Dispose removes it.
        StratumTheme.Changed += OnThemeChanged;
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        Invalidate();
    }

    public bool Folded
    {
        get => _folded;
        set
        {
            // Setting the same value does nothing: no relayout and no FoldedChanged.
            if (_folded == value) return;
            _folded = value;
            ApplyHeight();
            FoldedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Shows the strip on a task list; an empty list hides it.</summary>
    public void Show(TaskList list)
    {
        _list = list;
        ApplyHeight();
        Invalidate();
    }

    /// <summary>
    /// Row height is the font height plus 6 logical pixels scaled to the current DPI.
    /// </summary>
    private int Row => Font.Height + LogicalToDeviceUnits(6);
    /// <summary>
    /// Counts the rows below the header: 0 with no list or when folded, otherwise up to eight tasks
    /// plus one line for the overflow. For example, 11 tasks give 8 + 1 = 9 rows.
    /// </summary>
    private int Rows => _list == null ? 0
        : _folded ? 0
        : Math.Min(MaxVisible, _list.Tasks.Count)
          + (_list.Tasks.Count > MaxVisible ? 1 : 0);   // the "+N more" line

    private void ApplyHeight()
    {
        bool any = _list != null && _list.Tasks.Count > 0;
        Visible = any;
        // An empty list only hides the strip and keeps the old Height. Otherwise the height is the
        // header row plus the task rows plus 8 logical pixels of padding.
        if (any)
            Height = (1 + Rows) * Row + LogicalToDeviceUnits(8);
    }

    /// <summary>The tasks to show: all of them while there are few; otherwise
    /// a window of eight starting two before the first task not done.</summary>
    private List<WorkTask> Visibles()
    {
        if (_list == null) return new();
        var tasks = _list.Tasks;
        if (tasks.Count <= MaxVisible) return tasks.ToList();
        // FindIndex returns -1 when every task is completed, and Math.Max turns that into 0.
        var next = tasks.ToList().FindIndex(t => t.Status != "completed");
        // Clamping keeps a full window of eight. For example, 12 tasks with the next one at index
        // 10 give start = Clamp(8, 0, 4) = 4, which shows tasks 4 to 11.
        int start = Math.Clamp(Math.Max(0, next) - 2, 0,
            tasks.Count - MaxVisible);
        return tasks.Skip(start).Take(MaxVisible).ToList();
    }

    public string HeaderText
    {
        get
        {
            if (_list == null || _list.Tasks.Count == 0) return "";
            var current = _list.Current;
            // The suffix names the current task by its active form, or by its subject when that is
            // empty. With no current task it reads "done" if all tasks are done, and is empty
            // otherwise.
            string now = current != null
                ? " \u2014 " + (current.ActiveForm.Length > 0
                    ? current.ActiveForm : current.Subject)
                : _list.Done == _list.Tasks.Count ? " \u2014 done" : "";
            return $"{(_folded ? "\u25B8" : "\u25BE")} "
                + $"Task {_list.Done} of {_list.Tasks.Count}{now}";
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        bool dark = StratumTheme.Current.IsDark;
        g.Clear(StratumTheme.Mix(StratumTheme.EditorBack, StratumTheme.Text,
            dark ? 0.06 : 0.035));
        using (var pen = new Pen(StratumTheme.Border))
            g.DrawLine(pen, 0, 0, Width, 0);
        // Without a list, only the background and the top border line are painted.
        if (_list == null) return;

        int pad = LogicalToDeviceUnits(10), row = Row;
        int y = LogicalToDeviceUnits(4);
        using var bold = new Font(Font, FontStyle.Bold);
        using var struck = new Font(Font, FontStyle.Strikeout);
        var flags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter
                  | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                  | TextFormatFlags.SingleLine;
        TextRenderer.DrawText(g, HeaderText, bold,
            new Rectangle(pad, y, Width - 2 * pad, row),
            StratumTheme.Text, flags);
        // Progress bar: completed tasks out of all tasks.
        int total = _list.Tasks.Count;
        int barW = Math.Min(LogicalToDeviceUnits(160), Width / 4);
        var bar = new Rectangle(Width - pad - barW, y + row / 2 - 2, barW, 4);
        using (var track = new SolidBrush(StratumTheme.Mix(
                   StratumTheme.EditorBack, StratumTheme.Text, 0.15)))
            g.FillRectangle(track, bar);
        // The fill width uses integer arithmetic: 3 done of 8 on a 160-pixel bar gives 160 * 3 / 8
        // = 60. The zero-total guard avoids dividing by zero.
        using (var fill = new SolidBrush(StratumTheme.Positive))
            g.FillRectangle(fill, bar.X, bar.Y,
                total == 0 ? 0 : bar.Width * _list.Done / total, bar.Height);
        y += row;
        if (_folded) return;

        foreach (var task in Visibles())
        {
            // Completed tasks are struck through and dimmed, and the in-progress task is bold in
            // the accent color. Any other status uses the plain font and color.
            var (icon, font, color) = task.Status switch
            {
                "completed" => ("\u25CF", struck, StratumTheme.DisabledText),
                "in_progress" => ("\u270E", bold, StratumTheme.Accent),
                _ => ("\u25CB", Font, StratumTheme.Text),
            };
            // Icons always use the regular font, and a completed task's icon takes the positive
            // color while its label stays dimmed.
            TextRenderer.DrawText(g, icon, Font,
                new Rectangle(pad + LogicalToDeviceUnits(4), y,
                    LogicalToDeviceUnits(20), row),
                task.Status == "completed" ? StratumTheme.Positive : color, flags);
            // An in-progress task shows its active form instead of the subject.
            string label = task.Status == "in_progress"
                && task.ActiveForm.Length > 0 ? task.ActiveForm : task.Subject;
            TextRenderer.DrawText(g, label, font,
                new Rectangle(pad + LogicalToDeviceUnits(26), y,
                    Width - 2 * pad - LogicalToDeviceUnits(26), row),
                color, flags);
            y += row;
        }

        // y already points below the last task row, so the overflow line goes there.
        if (_list.Tasks.Count > MaxVisible)
        {
            TextRenderer.DrawText(g, $"+{_list.Tasks.Count - MaxVisible} more",
                Font, new Rectangle(pad + LogicalToDeviceUnits(26), y,
                    Width - 2 * pad, row),
                StratumTheme.DisabledText, flags);
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Integer division truncates toward zero, so clicks in the top 4-pixel margin also give 0
        // and fold or unfold like the header does.
        int row = (e.Y - LogicalToDeviceUnits(4)) / Row;
        if (row <= 0) { Folded = !Folded; return; }
        var visible = Visibles();
        // A click on the "+N more" line falls past the visible tasks and does nothing.
        if (row - 1 < visible.Count)
        {
            // A task row: report the task's last tool id.
            var id = visible[row - 1].LastToolId;
            // A task without a last tool id raises no event.
            if (id != null) TaskClicked?.Invoke(this, id);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) StratumTheme.Changed -= OnThemeChanged;
        base.Dispose(disposing);
    }
}

/*
 * Wraps the system message box in two call shapes and builds a modal one-line text prompt from the
 * library's own form and controls. Frame sets the window's caption, client size, fixed border,
 * centring on the owner, padding and background, and the prompt calls it before adding any
 * control.
 */
namespace Lorledor.UI;

/// <summary>The library's message box: the system one, in the shapes the program calls.</summary>
public static class StratumMessageBox
{
    public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons,
        MessageBoxIcon icon, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1) =>
        MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);

    public static DialogResult Show(string text, string caption) => MessageBox.Show(text, caption);
}

/// <summary>Asks for one line of text.</summary>
public static class StratumInputBox
{
    /// <summary>The text entered (possibly empty), or null when cancelled.</summary>
    public static string? Show(IWin32Window owner, string prompt, string caption, string initialValue)
    {
        using var form = new StratumForm();
        Frame(form, caption, new Size(420, 110));
        var box = new StratumTextBox { Dock = DockStyle.Top, Text = initialValue };
        var label = new StratumLabel { Dock = DockStyle.Top, Height = 24, Text = prompt, AutoEllipsis = true };
        var buttons = new Panel { Dock = DockStyle.Bottom, Height = 30 };
        var ok = new StratumButton { Text = "OK", Dock = DockStyle.Right, Width = 90, DialogResult = DialogResult.OK };
        var cancel = new StratumButton { Text = "Cancel", Dock = DockStyle.Right, Width = 90, DialogResult = DialogResult.Cancel };
        // Both buttons dock right, and the last one added is docked first, so Cancel ends up at
        // the far right with OK to its left.
        buttons.Controls.AddRange([ok, cancel]);
        // The box is added first yet sits below the label: the buttons take the bottom, the label
        // the top, and the box fills in under the label.
        form.Controls.AddRange([box, label, buttons]);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        // Focus waits for Shown because the box can't take focus before the window is visible;
        // selecting all of the initial value lets typing replace it.
        form.Shown += (_, _) => { box.Focus(); box.Inner.SelectAll(); };
        // Enter and Esc act through AcceptButton and CancelButton. Any result but OK, including
        // closing the window, gives null, while OK on an empty box returns the empty string.
        return form.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
    }

    /// <summary>Makes <paramref name="form"/> a fixed, themed dialog window of the library.</summary>
    internal static void Frame(Form form, string caption, Size size)
    {
        form.Text = caption;
        form.ClientSize = size;
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = form.MinimizeBox = form.ShowInTaskbar = false;
        form.StartPosition = FormStartPosition.CenterParent;
        form.Padding = new Padding(12);
        form.BackColor = StratumTheme.WindowBack;
    }
}

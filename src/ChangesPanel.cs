using Lorledor.UI;

namespace Lorledor.Work;

/// <summary>The Changes dock: the open page's folder's changed files, the selected file's diff, revert, Write message, Commit and Push.</summary>
public sealed partial class ChangesPanel
{
    readonly StratumLabel title = new() { Dock = DockStyle.Top, AutoSize = false, Height = 40, Padding = new Padding(4) };
    readonly StratumList list = new() { Dock = DockStyle.Top, Height = 160 };
    readonly StratumCodeView diff = new() { Dock = DockStyle.Fill, EmptyText = "Select a file to see what changed in it." };
    readonly StratumTextBox message = new() { Dock = DockStyle.Bottom, Multiline = true, Height = 70, PlaceholderText = "Commit message" };
    readonly StratumButton revertButton = new() { AutoSize = true };
    readonly StratumButton undoButton = new() { Text = "Undo revert", AutoSize = true };
    readonly StratumButton writeButton = new() { Text = "Write message", AutoSize = true };
    readonly StratumButton commitButton = new() { AutoSize = true };
    readonly StratumButton pushButton = new() { AutoSize = true };
    readonly StratumButton commitsButton = new() { AutoSize = true, CheckOnClick = true };
    readonly StratumButton goEditButton = new() { AutoSize = true };
    SessionPage? open;
    bool drawing;

    public ChangesPanel()
    {
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true };
        buttons.Controls.AddRange([revertButton, undoButton, goEditButton, writeButton, commitButton, pushButton, commitsButton]);
        Controls.Add(diff);
        Controls.Add(list);
        Controls.Add(title);
        Controls.Add(message);
        Controls.Add(buttons);
        list.SelectedIndexChanged += (_, _) => { if (!drawing) SelectRow(list.SelectedIndex); };
        message.TextChanged += (_, _) => { if (!drawing) { Message = message.Text; Redraw(); } };
        revertButton.Click += async (_, _) => await RevertAsync();
        undoButton.Click += async (_, _) => await UndoRevertAsync();
        // Writing the message runs Claude, which needs a licence; the page asks for it.
        writeButton.Click += async (_, _) => { if (open?.Licensed("Write message") == true) await WriteMessageAsync(open.LastAsk ?? ""); };
        commitButton.Click += async (_, _) => await CommitAsync();
        pushButton.Click += async (_, _) => await PushAsync();
        commitsButton.Click += (_, _) => ShowCommits(commitsButton.Checked);
        goEditButton.Click += (_, _) => GoToEditNow();
        Redraw();
    }

    /// <summary>Points the panel at the page's folder; says whether it is a new one to read.</summary>
    public bool Follow(SessionPage? page)
    {
        open = page;
        return Follow(page?.PageFolder);
    }

    /// <summary>The conversation went to the selected file's edit; Back returns.</summary>
    bool atEdit;
    public bool GoEditEnabled => open != null && (atEdit || selected >= 0 && commits == null);
    public string GoEditCaption => atEdit ? "Back" : "Go to edit";

    /// <summary>Finds the selected file in the open conversation, where Claude edited it; a second call clears the find.</summary>
    public void GoToEditNow()
    {
        if (!GoEditEnabled) return;
        open!.FindInConversation(atEdit ? "" : Path.GetFileName(rows[selected].Path));
        atEdit = !atEdit;
        Redraw();
    }

    /// <summary>A turn ended, so the files may have changed under it.</summary>
    public void AnswerFinished(SessionPage page)
    {
        if (page == open) _ = RefreshNowAsync();
    }

    partial void Redraw()
    {
        if (InvokeRequired) { BeginInvoke(new Action(Redraw)); return; }
        drawing = true;
        title.Text = TitleText + (Note.Length > 0 ? " — " + Note : "");
        list.Items.Clear();
        foreach (var row in RowTexts) list.Items.Add(row);
        list.SelectedIndex = Math.Min(selected, list.Items.Count - 1);
        diff.Text = DiffText;
        if (message.Text != Message) message.Text = Message;
        (revertButton.Text, revertButton.Enabled, undoButton.Visible) = (RevertCaption, RevertEnabled, UndoRevertShown);
        (writeButton.Enabled, commitButton.Text, commitButton.Enabled) = (ListCount > 0 && !Busy, CommitCaption, CommitEnabled);
        (pushButton.Text, pushButton.Enabled) = (PushCaption, PushEnabled);
        (commitsButton.Text, goEditButton.Text, goEditButton.Enabled) = (CommitsCaption, GoEditCaption, GoEditEnabled);
        drawing = false;
    }
}

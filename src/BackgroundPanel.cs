using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work
{
    // The bottom dock panel: sessions started by the /background command (see Background).
    // Select one to see its details and progress log, open its transcript, attach to its
    // live console, stop it, remove it, or send it a reply.
    internal sealed class BackgroundPanel : UserControl
    {
        readonly StratumLabel header = new()
        {
            Dock = DockStyle.Top, AutoSize = false, Padding = new Padding(6, 4, 6, 2)
        };

        readonly StratumList list = new() { Dock = DockStyle.Top };

        readonly StratumLabel detail = new()
        {
            Dock = DockStyle.Fill, AutoSize = false, Padding = new Padding(8, 6, 8, 6),
            TextAlign = ContentAlignment.TopLeft
        };

        readonly StratumButton openButton = new() { Text = "&Refresh", AutoSize = true, Enabled = false };
        readonly StratumButton logsButton = new() { Text = "Get &logs", AutoSize = true, Enabled = false };
        readonly StratumButton attachButton = new() { Text = "&Attach", AutoSize = true, Enabled = false };
        readonly StratumButton stopButton = new() { Text = "S&top", AutoSize = true, Enabled = false };
        readonly StratumButton removeButton = new() { Text = "&Remove", AutoSize = true, Enabled = false };

        // Asks the owner to show the /background popup for a new session.
        readonly StratumButton newButton = new() { Text = "&New…", AutoSize = true };

        readonly System.Windows.Forms.Panel input = new()
        {
            Dock = DockStyle.Bottom, Height = 70, Padding = new Padding(6, 4, 6, 4)
        };

        readonly StratumTextBox message = new()
        {
            Dock = DockStyle.Fill, Multiline = true, PlaceholderText = "Reply to the selected session… (Ctrl+Enter to send)"
        };

        readonly StratumButton sendButton = new()
        {
            Text = "&Send", AutoSize = true, Dock = DockStyle.Right, Enabled = false
        };

        readonly Func<string> exe;
        List<BgSession> sessions = [];
        string? note;
        string? logsFor;
        string? sentTo;
        int busy;

        // Session directory → whether it is one of the cli's own worktrees. A session's
        // directory never changes under it, so the answer is computed once and held for the
        // panel's lifetime.
        readonly Dictionary<string, bool> worktreeByCwd =
            new(StringComparer.OrdinalIgnoreCase);

        // Fires when the user asks to open a session's transcript (the Open button or a
        // list double-click). Carries the selected session; the owner opens it.
        public event Action<BgSession>? OpenRequested;

        // Fires when the user asks to open the background-session popup.
        public event Action? NewRequested;

        // Fires after an operation changed something. After a successful send it carries the
        // session to resume; otherwise null.
        public event Action<string?>? Changed;

        public BackgroundPanel(Func<string> exe)
        {
            this.exe = exe;
            // Scaled for the current DPI.
            header.Height = LogicalToDeviceUnits(40);
            list.Height = LogicalToDeviceUnits(170);
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true,
                Padding = new Padding(4, 2, 4, 2), WrapContents = true
            };
            buttons.Controls.AddRange([openButton, logsButton, attachButton, stopButton, removeButton, newButton]);
            input.Controls.Add(message);
            input.Controls.Add(sendButton);
            // Fill is added first so that it takes the space left after the later Top and Bottom
            // controls dock.
            Controls.Add(detail);
            Controls.Add(input);
            Controls.Add(buttons);
            Controls.Add(list);
            Controls.Add(header); // docked last so it sits above everything

            var tips = new ToolTip();
            tips.SetToolTip(attachButton, "Open the session as a live, typeable console - close its window and it keeps running");
            tips.SetToolTip(stopButton, "Stop the session's console and terminal subprocesses - the session record stays");
            tips.SetToolTip(removeButton, "Stop the session if it is still running, then delete its record - finished first, with a note");
            tips.SetToolTip(newButton, "Start a new background session - or a follow-up to the selected one - from the popup");
            list.SelectedIndexChanged += (_, _) => { logsFor = null; ShowDetail(); };
            list.DoubleClick += (_, _) => { if (Selected is { } s) OpenRequested?.Invoke(s); };
            openButton.Click += (_, _) => { if (Selected is { } s) OpenRequested?.Invoke(s); };
            newButton.Click += (_, _) => NewRequested?.Invoke();
            logsButton.Click += async (_, _) => await LogsAsync();
            attachButton.Click += (_, _) => Attach();
            stopButton.Click += async (_, _) => await StopAsync();
            removeButton.Click += async (_, _) => await RemoveAsync();
            sendButton.Click += async (_, _) => await SendAsync();
            message.TextChanged += (_, _) => UpdateButtons();
            message.KeyDown += async (_, e) =>
            {
                if (e is { Control: true, KeyCode: Keys.Enter })
                {
                    // Stops Ctrl+Enter from also inserting a newline in the multiline box.
                    e.SuppressKeyPress = true;
                    await SendAsync();
                }
            };
            StratumTheme.Changed += OnThemeChanged;
            // Applies the current theme colours once at start.
            OnThemeChanged(null, EventArgs.Empty);
            // Gives the header its initial "none" text before the first Show.
            UpdateCounts();
        }

        BgSession? Selected => list.SelectedIndex >= 0 && list.SelectedIndex < sessions.Count
            ? sessions[list.SelectedIndex] : null;

        public void Show(IReadOnlyList<BgSession> sessions)
        {
            // Keep the selected session selected across refreshes.
            var keep = Selected?.Id;
            // Groups run blocked first, then working, then alive but idle, then finished, and each
            // group is newest first. So a blocked session started an hour ago still lists above a
            // working one started a minute ago.
            var fresh = sessions.OrderBy(s => s.Blocked ? 0 : s.Working ? 1 : s.Alive ? 2 : 3)
                .ThenByDescending(s => s.Started).ToList();

            // Rebuild the rows only when their content changed.
            bool same = fresh.Count == this.sessions.Count
                && Enumerable.Zip(fresh, this.sessions).All(p => p.First == p.Second);
            // The new objects are stored even when the rows are kept, so Selected and the detail
            // text see updated state while the list itself is not redrawn.
            this.sessions = fresh;
            if (!same)
            {
                list.Items.Clear();
                foreach (var s in this.sessions)
                    list.Items.Add($"{s.Mark} {(Worktrees.IsSessionWorktree(s.Cwd) ? "⎇ " : "")}{s.Name}  -  {Transcripts.FriendlyFolder(s.Cwd)}  -  {s.Started:g}");
                // If the kept session has left the list, nothing is re-selected.
                var keptIndex = keep is null ? -1 : this.sessions.FindIndex(s => s.Id == keep);
                if (keptIndex >= 0) list.SelectedIndex = keptIndex;
            }

            // While a progress log is showing (logsFor set), the detail pane is left alone so a
            // refresh does not overwrite it. An empty list leaves the pane blank.
            if (Selected is null && logsFor is null)
            {
                detail.Text = this.sessions.Count == 0
                    ? ""
                    : "Select a session for details, attach, logs, stop or remove.";
            }
            else if (logsFor is null)
                ShowDetail();

            UpdateCounts();
            UpdateButtons();
        }

        void UpdateCounts()
        {
            int blocked = sessions.Count(s => s.Blocked);
            int working = sessions.Count(s => s.Working);
            var counts = new List<string>
            {
                sessions.Count + (sessions.Count == 1 ? " session" : " sessions")
            };
            if (working > 0) counts.Add(working + " running");
            if (blocked > 0) counts.Add(blocked + " need input");
            // Once an operation sets note, it replaces the counts in the header.
            header.Text = $"Background sessions   -   {(note ?? (sessions.Count == 0 ? "none" : string.Join(", ", counts)))}";
        }

        // Whether a session's directory is one of the cli's own worktrees, cached per directory.
        bool IsWorktree(string cwd)
        {
            // The path test runs first, so only directories that look like session worktrees reach
            // the cached IsCliWorktree call.
            if (!Worktrees.IsSessionWorktree(cwd)) return false;
            if (!worktreeByCwd.TryGetValue(cwd, out var yes))
                worktreeByCwd[cwd] = yes = Worktrees.IsCliWorktree(cwd);
            return yes;
        }

        void ShowDetail()
        {
            UpdateButtons();
            if (Selected is not { } s) return;
            // Trimming the trailing separator keeps GetFileName from returning empty. For example,
            // "C:\wt\abc\" gives "abc".
            string holding = IsWorktree(s.Cwd)
                ? "\n\nHolding " + Path.GetFileName(s.Cwd.TrimEnd('\\', '/'))
                  + " (fine to remove alone when clean; remove them together to free the branch)"
                : Worktrees.IsSessionWorktree(s.Cwd) ? "\n\nHolding a non-cli worktree" : "";
            detail.Text = $"{s.Name}\n{s.StateText}, folder {s.Cwd}" + holding
                + $"\n\nStarted {s.Started:g}, id {s.Id}"
                + (s.Blocked ? "\n\nIt is waiting for input - type a reply below and Send."
                    : s.Working ? "\n\nIt is running - Get logs shows its progress."
                    : "\n\nIt has finished - Open shows its transcript.");
        }

        // Show the selected session's progress log in the details pane.
        async Task LogsAsync()
        {
            if (Selected is not { } s) return;
            // busy is a counter, so overlapping operations keep the buttons greyed until every one
            // has finished.
            busy++;
            UpdateButtons();
            try
            {
                string log = await Background.LogsAsync(exe(), s);
                // logsFor is set only after the log arrives, so a failed fetch leaves the pane as
                // it was.
                logsFor = s.Id;
                // Caps the shown log at 6000 through Transcripts.Shorten.
                detail.Text = s.Name + " - progress log\n\n" + Transcripts.Shorten(log, 6000);
            }
            finally { busy--; UpdateButtons(); }
        }

        // Run a panel operation with the buttons greyed out, then show its outcome in the
        // header and tell the owner something changed. True when it succeeded.
        async Task<bool> DoneAsync(Func<Task<(int code, string output, string error)>> run, string done)
        {
            bool ok;
            busy++;
            UpdateButtons();
            try
            {
                var r = await run();
                ok = r.code == 0;
                // A non-zero exit code is a failure. Trimmed error text is preferred, with output
                // as the fallback.
                note = ok ? done : "Failed: " + (r.error.Trim().Length > 0 ? r.error.Trim() : r.output.Trim());
            }
            finally { busy--; UpdateButtons(); }
            // If run throws, these lines are skipped and the exception reaches the caller, after
            // finally has released busy.
            UpdateCounts();
            Changed?.Invoke(null);
            return ok;
        }

        // Remove a session's record, stopping it first when it is still running. A cli
        // worktree's cached state is dropped and the note says whether its directory remains.
        internal async Task<bool> RemoveNowAsync(BgSession s)
        {
            // Checking for a cli worktree runs off the UI thread so the panel does not freeze.
            bool cliWorktree = await Task.Run(() => Worktrees.IsCliWorktree(s.Cwd));
            // The worktree check happens before removal because the note afterwards reports
            // whether that directory survived.
            bool ok = await DoneAsync(async () =>
            {
                if (s.Alive)
                {
                    await Background.StopAsync(exe(), s);
                    // Give the stopped process up to 15 seconds to exit before removing.
                    long until = Environment.TickCount64 + 15000;
                    // Polls every 250 ms, about 60 checks in all. Removal goes ahead after 15
                    // seconds even if the process is still alive, and the stop result is not
                    // checked.
                    while (Worktrees.Alive(s.Pid) && Environment.TickCount64 < until)
                        await Task.Delay(250);
                }
                return await Background.RemoveAsync(exe(), s);
            }, "Removed " + s.Name + ".");
            // Non-short-circuit & on two bools gives the same result as &&.
            if (ok & cliWorktree)
            {
                // Drops the cached answer so a later session at the same path is checked again.
                worktreeByCwd.Remove(s.Cwd);
                // Appends to the note that DoneAsync just set.
                note += Directory.Exists(s.Cwd)
                    ? " Its worktree " + s.Cwd + " is still on disk - free it from the Recycle bin."
                    : " Its worktree is gone.";
                UpdateCounts();
            }
            return ok;
        }

        internal IReadOnlyList<BgSession> Sessions => sessions;

        // Test hooks: run the buttons and read the panel's state.
        internal string TitleText => header.Text;
        internal string DetailText => detail.Text;
        internal string ListText => string.Join("\n", list.Items.Cast<object>());
        internal int RowCount => list.Items.Count;
        internal void SelectRow(int index) => list.SelectedIndex = index;
        internal bool Busy => busy > 0;
        /// <summary>
        /// An unknown id gives -1, which clears the selection.
        /// </summary>
        internal void Select(string id) => list.SelectedIndex = sessions.FindIndex(s => s.Id == id);

        internal Task PressLogs() => LogsAsync();

        internal Task PressSend(string text)
        {
            message.Text = text;
            return SendAsync();
        }
        internal bool AttachEnabled => attachButton.Enabled;
        /// <summary>The buttons that can be pressed now, one a line.</summary>
        internal string PressesWaiting() => string.Join("\n", new[] { openButton, logsButton, attachButton, stopButton, removeButton, newButton, sendButton }
            .Where(b => b.Enabled).Select(b => b.Text));
        internal bool SendEnabledFor(string text)
        {
            message.Text = text;
            UpdateButtons();
            // Clears the box afterwards, which also discards any draft that was there.
            bool enabled = sendButton.Enabled;
            message.Text = "";
            return enabled;
        }

        // Repaint on theme change.
        void OnThemeChanged(object? sender, EventArgs e)
        {
            // Guards against a theme change that reaches a panel which has already been disposed.
            if (IsDisposed) return;
            BackColor = input.BackColor = StratumTheme.WindowBack;
            header.ForeColor = detail.ForeColor = StratumTheme.Text;
        }

        protected override void Dispose(bool disposing)
        {
            // StratumTheme.Changed is static, so without unsubscribing it would keep this panel
            // alive and keep calling it.
            if (disposing) StratumTheme.Changed -= OnThemeChanged;
            base.Dispose(disposing);
        }

        void Attach()
        {
            if (Selected is not { } s) return;
            // A null return means the attach succeeded.
            string? error = Background.Attach(exe(), s);
            note = error != null
                ? "Could not attach: " + error
                : s.Name + " attached in its own console window - close it and the session keeps running.";
            UpdateCounts();
        }

        async Task StopAsync()
        {
            if (Selected is not { } s) return;
            await DoneAsync(() => Background.StopAsync(exe(), s),
                "Stopped " + s.Name + " - its session record remains; the message box still resumes it.");
        }

        async Task RemoveAsync()
        {
            if (Selected is not { } s) return;
            // Yes is the default button.
            if (StratumMessageBox.Show(this, $"Remove background session {s.Name}?  This deletes its record - its transcript stays under ~\\.claude\\projects.{(s.Alive ? "  The session is still running, so it is stopped first." : "")}",
                    "Remove session", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
                return;

            await RemoveNowAsync(s);
        }

        async Task SendAsync()
        {
            // The Ctrl+Enter handler calls this without looking at sendButton.Enabled, so the
            // idle, selection, text and CanContinue checks are repeated here.
            if (busy > 0 || Selected is not { } s || message.Text.Trim().Length == 0 || !s.CanContinue) return;
            var sent = message.Text.Trim();
            busy++;
            UpdateButtons();
            try
            {
                var (ok, error) = await Background.ContinueAsync(exe(), s, sent);
                note = ok
                    ? "Sent to " + s.Name + " - its progress log gets the exchange, and the session continues."
                    : "Could not send: " + error;
                // sentTo is set only on success, so Changed carries null after a failed send. It
                // is cleared once the event has fired.
                if (ok) { message.Text = ""; sentTo = s.SessionId; }
            }
            finally { busy--; UpdateButtons(); }
            UpdateCounts();
            Changed?.Invoke(sentTo);
            sentTo = null;
        }

        void UpdateButtons()
        {
            bool idle = busy == 0;
            var s = Selected;
            // Open stays available while an operation runs.
            openButton.Enabled = s is not null;
            logsButton.Enabled = idle && s is not null;
            // Attach does not go through busy, so it does not wait for idle.
            attachButton.Enabled = s is not null && s.Alive;
            stopButton.Enabled = idle && s is not null && s.Alive;
            removeButton.Enabled = idle && s is not null;
            sendButton.Enabled = idle && s is { CanContinue: true } && message.Text.Trim().Length > 0;
        }
    }
}

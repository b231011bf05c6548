/*
 * Starts work from a session page's prompt, either as a background run through the helper
 * executable or as a new docked tab that forks or shares the source page, and holds a self test of
 * that machinery. StartBackgroundAsync checks the prompt, helper, licence and folder, then starts
 * the run. It polls the helper's list until the new entry appears, files that entry in workIndex,
 * saves and refreshes. AddForkAsync builds a SessionPage, docks it beside the focused tab, moves
 * the prompt across and sends it. TitleTestAsync drives SessionTools with requests built by
 * QuestionArgs and read back by ResultText, then checks naming and saving through a throwaway
 * area, counting failures.
 */
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work;

/// <summary>The work window's own version of host services.</summary>
public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
    /// <summary>Starts a NEW session, applies the choices, sends the prompt, and hands back the
    /// entry that holds it.</summary>
    public async Task<BgSession?> StartBackgroundAsync(SessionPage from)
    {
        // Trimming means a prompt of only spaces or newlines is refused the same as an empty one.
        var prompt = from.PromptBox.Text.Trim();
        if (prompt.Length == 0) { SetStatus("That session has no prompt to run."); from.FocusPrompt(); return null; }
        var exe = claude.ExePath;
        if (exe is null) { SetStatus("The background helper is missing."); return null; }
        if (!((IWorkHost)this).Licensed("Work runs sessions")) return null;

        var folder = from.PageFolder;
        if (folder is null || !Directory.Exists(folder)) { SetStatus("Nothing touches disk until there is an area or please contact dev team and then it does"); return null; }
        // Resolves the thread the run is filed under: a started session's own thread from the
        // index, else the target itself if it is a WorkThread, else null.
        var thread = (from.Target as SessionInfo) is { } same ? workIndex.ThreadOf(same.Id) : from.Target as WorkThread;

        // A named job runs in its own worktree: its own copy and its own branch, so two of them
        // run in parallel without trampling each other.
        string? threadId = (from.Target as SessionInfo)?.Id;
        var worktree = ((IWorkHost)this).WorktreeName(from.Target, folder, prompt);
        SetStatus("Starting the session..." + (worktree is null ? "" : $" in its own worktree, {worktree}"));
        // On failure id is null and started carries the helper's message, which the branch below
        // reads.
        var (id, started) = await Background.StartAsync(exe, folder, prompt, permissionMode, ChoiceFor(from.Target), worktree);
        if (id is null)
        {
            // The folder-trust refusal is recognised only by this phrase in the message, compared
            // case-insensitively; any other failure text is shown as is.
            if (started.Contains("not trusted", StringComparison.OrdinalIgnoreCase))
            {
                // A folder the user has never opened a session in yet. Offer to trust it -
                // that is what the prompt does once they have accepted.
                if (StratumMessageBox.Show(this, $"Claude does not know {Transcripts.FriendlyFolder(folder)} yet. Accept the folder trust prompt once and it is fine after that. One click to do it now?",
                        "Work", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                {
                    // OpenToTrust returns null on success and an error text otherwise, which is
                    // why a null result means the folder was opened.
                    var opened = Background.OpenToTrust(exe, folder);
                    SetStatus(opened is null ? "Claude was opened in that folder - accept the trust prompt there once, then run again" : "Could not open it: " + opened);
                }
                else SetStatus("That folder needs its trust prompt accepted once before it can run");
            }
            else SetStatus("Could not start the session: " + started);
            return null;
        }

        // The prompt is cleared only after a successful start, so a refused run leaves the user's
        // text in place.
        from.PromptBox.Text = "";                          // it is with the session
        BgSession? entry = null;
        // Deadline 15000 ms ahead on the tick clock; with a 500 ms pause between lists this allows
        // roughly 30 attempts before giving up with entry still null.
        var started_at = Environment.TickCount64 + 15000;
        while (entry is null && Environment.TickCount64 < started_at)
        {
            var session = await Background.ListAsync(exe);
            entry = session?.FirstOrDefault(e => e.SessionId == id);
            if (entry is null) await Task.Delay(500);
        }
        // An entry with an empty SessionId is neither selected nor filed, but it is still returned
        // and selected in the background panel below.
        if (entry is { SessionId.Length: > 0 })
        {
            Select(entry.SessionId);
            if (thread is not null) workIndex.Assign(entry.SessionId, thread);
            // SideOf maps the new session to the session it was started from, so the pair can be
            // found again after SaveWorkIndex writes the index.
            if (threadId is not null) workIndex.SideOf[entry.SessionId] = threadId;
            SaveWorkIndex();
        }
        // Built once so the note and the status line describe the worktree the same way, e.g. "in
        // its own worktree, fix (worktree-fix)".
        var runningAs = worktree is null ? "" : $" in its own worktree, {worktree} (worktree-{worktree})";
        if (threadId is not null) from.AddNote($"Background session is running{runningAs}. {Transcripts.Shorten(prompt.Replace('\n', ' '), 120)}");
        SetStatus($"Session {id} ({Transcripts.FriendlyFolder(folder)}{runningAs}) - the conversation shows it being reviewed");
        await RefreshWorktreesAsync();
        await RefreshAsync();
        RunningChanged();
        if (entry is not null) backgroundPanel.Select(entry.Id);
        return entry;
    }

    /// <summary>A new tab that shares what this one knows and follows the project's choices.</summary>
    public async Task<SessionPage?> AddForkAsync(SessionPage from, bool fork)
    {
        if (!((IWorkHost)this).Licensed("Work runs sessions")) return null;
        var prompt = from.PromptBox.Text.Trim();
        if (prompt.Length == 0) { SetStatus("That session has no prompt to run."); from.FocusPrompt(); return null; }
        // Forking copies an existing conversation, so a page whose target is only a thread or
        // nothing cannot fork.
        if (fork && from.Target is not SessionInfo) { SetStatus("Only a session that has been started can be forked."); return null; }

        // When forking, the source session itself is handed to the new page; otherwise the page
        // gets the thread that session belongs to, or the target thread.
        var thread = fork ? from.Target : (from.Target as SessionInfo) is { } info ? workIndex.ThreadOf(info.Id) : from.Target as WorkThread;

        var page = new SessionPage(this, createSessionNow: true) { FolderOverride = from.PageFolder };
        var panel = dock.AddPanel(StratumDockingStyle.Fill, page, page.TabTitle);
        // Eight hex characters of a fresh GUID keep panel names unique for saved layouts.
        panel.Name = "Tab_" + Guid.NewGuid().ToString("N")[..8];
        sessionPages[panel] = page;
        page.TitleChanged += (_, _) => panel.Text = page.TabTitle;
        // A new tab is placed where the eye goes: beside the one the user is working in,
        // joining that tab's group rather than opening a group of its own.
        var current = sessionPages.FirstOrDefault(e => e.Key.ContainsFocus);
        // A floating tab has no group to join, so then and when no tab has focus the new one
        // becomes a tab of the main panel.
        if (current.Key is { } source && source.FloatForm is null) panel.DockTo(source, StratumDockingStyle.Right);
        else panel.DockAsTab(mainPanel);
        if (panel.ParentPanel is { } group) group.TabsPosition = StratumDockTabsPosition.Top;
        await page.ShowAsync(thread);

        // These are set after ShowAsync so the page is already showing its thread when it learns
        // its source, fork mode and prompt.
        page.SideOfId = (from.Target as SessionInfo)?.Id;
        page.ForkNext = fork;
        page.PromptBox.Text = prompt;
        from.PromptBox.Text = "";
        dock.ActivePanel = panel;
        PersistLayout();
        SetStatus(fork ? "Forked - the new session carries what is there" : "A new tab that shares what this one knows");
        page.SendNowAsync();
        return page;
    }
    /// <summary>Refreshes the list and, when asked, brings the session up.</summary>
    public async Task ShowSessionAsync(string sessionId, bool select)
    {
        await RefreshAsync();
        if (select) ShowSession(sessionId, true);
    }

    /// <summary>
    /// Tries the helper, and the session behind it, the way a tester would, and writes down what it did.
    /// </summary>
    internal async Task<int> TitleTestAsync(StringBuilder log, string folder)
    {
        const string title = "Self test session";
        var failed = 0;
        string? got = null;
        // Stands in for the user answering the helper: it records the last reply in got for later
        // checks and logs it with newlines flattened to " | ".
        Task<string> Answer(string question, string reply)
        {
            got = reply;
            log.AppendLine("  -> the helper gave: " + reply.Replace("\n", " | "));
            return Task.FromResult(reply);
        }

        // Each check writes a PASS or FAIL line and counts failures; the count is the method's
        // result, so zero means every check held.
        void Check(bool ok, string what) { log.AppendLine((ok ? "  PASS  " : "  FAIL  ") + what); if (!ok) failed++; }

        var consulted = ResultText(await SessionTools.AnswerAsync(QuestionArgs("Which setting refines the results?"), Answer));
        Check(consulted.Contains("background helper") && consulted.Contains("setting") && consulted.Contains("refine"),
            "The consult helper returns its plain-English answer for the refinement trick: " + consulted.Substring(0, Math.Min(120, consulted.Length)));

        var explained = ResultText(await SessionTools.AnswerAsync(QuestionArgs("Describe the decision."), Answer));
        Check(got == "The decision has nine entries." && explained.Contains("decision") && explained.Contains("nine entries"),
            "The explain helper returns its plain-English answer for the describe decision: " + explained);

        // The handler throws here, so the check expects the exception message and a log file
        // reference to come back as the answer rather than an empty result.
        var failedOnPurpose = ResultText(await SessionTools.AnswerAsync(QuestionArgs("This question fails on purpose."),
            (_, _) => throw new InvalidOperationException("could not answer")));
        Check(failedOnPurpose.Contains("could not answer") && failedOnPurpose.Contains(".log"),
            "A helper that fails reports what it did in its log folder and then in chat, not with nothing: " + failedOnPurpose);

        var familiar = ResultText(await SessionTools.AnswerAsync(QuestionArgs("Where is the lobby?"), Answer));
        Check(!familiar.Contains("fresh compiled archive") && !familiar.Contains("error"),
            "A question the project has already answered comes back without asking it again: " + familiar);

        Check(SessionTools.Arguments.Contains("--allowedTools") && SessionTools.McpConfig.Contains("mcp__stratumwork__answer_plugin_question"),
            "The restricted test agent still has the helper tool available");

        // Waits up to 20000 ms for the project tree to be filled before a thread is added to it.
        await WaitUntilAsync(() => tree.Nodes.Count > 0, 20000);

        Directory.CreateDirectory(folder);
        var thread = new WorkThread { Name = "Self test", Folder = folder, Model = "sonnet", Effort = "low" };
        // The test area is added to the live index so the tree can show it and the page can select
        // its thread.
        workIndex.Areas.Add(new WorkArea { Name = "Self test", Products = { new WorkProduct { Name = "Checks", Threads = { thread } } } });
        ShowSession(null, false);
        tree.SelectedNode = WorkForm.AllNodes(tree.Nodes).First(n => n.Tag == thread);
        permissionMode = "default";
        var page = activePage;
        var permitShown = false;
        var testSend = page.TestSend("Create a file named notes.txt in this area.");
        // Loops while a permission prompt is showing, denying each one; any prompt at all sets
        // permitShown and fails the check below, since test permissions should be answered without
        // one.
        while (await WaitUntilAsync(() => page.PermitShowing, 90000) && page.PermitShowing)
        {
            permitShown = true;
            log.AppendLine("  PASS  " + page.PermitText.Split(Environment.NewLine, StringSplitOptions.None)[0] + " - allowed by the test");
            page.DenyWith("Denied by the self test");
        }
        await testSend;
        Check(!permitShown, "Test permissions are answered without clicking and cannot linger into the next test");
        Check(!page.AllEntries.Any(e => (e.Detail?.Contains("answer_plugin_question") ?? false)
            || (e.Text?.Contains("answer_plugin_question") ?? false)
            || (e.Text?.Contains("plugin question") ?? false)), "Tool calls stay off the conversation");

        // The session is created while the prompt is typed, named after what it was asked, and filed under a thread.
        var id = page.SessionId;
        Check(id is not null && workIndex.Names.GetValueOrDefault(id) == title,
            "The session was created at once and carries a name taken from the question: " + (id is not null ? workIndex.Names.GetValueOrDefault(id) : "no session"));
        // WorkIndex.Load reads the index again, proving the name was saved and not only held in
        // memory.
        Check(id is not null && WorkIndex.Load().Names.GetValueOrDefault(id) == title, "...and it is saved, not only held while this page is open");
        Check(id is not null && SessionById(id)?.Title == title
                && (WorkForm.AllNodes(tree.Nodes).FirstOrDefault(n => (n.Tag as SessionInfo)?.Id == id)?.Text.Contains(title) ?? false),
            "The project list shows it under a thread too, not only the tab: "
                + (id is not null ? WorkForm.AllNodes(tree.Nodes).FirstOrDefault(n => (n.Tag as SessionInfo)?.Id == id)?.Text : ""));
        Check(page.TabTitle.Contains(title), "The page took that name as its title: " + page.TabTitle);
        return failed;
    }

    /// <summary>A call of the session tool with <paramref name="text"/> as its title argument, as the CLI sends it.</summary>
    static JsonElement QuestionArgs(string text) => JsonSerializer.SerializeToElement(new
    {
        jsonrpc = "2.0", id = 1, method = "tools/call",
        @params = new { name = "set_session_title", arguments = new { sessionId = "", title = text } },
    });

    /// <summary>The text the model reads from an answer: its result's text parts, or its error's message.</summary>
    static string ResultText(object answer)
    {
        // The answer is first turned into JSON so its shape can be read. A result whose content is
        // [{"text":"a"},{"text":"b"}] gives "ab", an error gives its message, and anything else
        // gives "".
        var root = JsonSerializer.SerializeToElement(answer);
        return root.TryGetProperty("result", out var r) && r.TryGetProperty("content", out var c)
            ? string.Concat(c.EnumerateArray().Select(t => Transcripts.Str(t, "text")))
            : root.TryGetProperty("error", out var e) ? Transcripts.Str(e, "message") : "";
    }

}

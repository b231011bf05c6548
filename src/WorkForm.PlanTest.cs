using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work;

/// <summary>The joined product, <i className="si">work</i>: one window across the whole family. A ribbon folds the
/// jobs into one JobPanel and one gallery of windows, website and term tabs open at once;
/// Home and Development arrange them for what you are doing. It joins a separately set-up family and takes over
/// until another window closes it. The areas on the left (a group of products) and the products inside them
/// (the tools you work with) come from one project file, <i>work.work</i>, in the common folder <c>.stratum</c>.</summary>
public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
    /// <summary>The real Codex end to end, with its hidden window. This is the first test to exercise the path a
    /// person actually uses: pressing send through the visible Lorledor form and receiving the reply under its
    /// bubble. It builds the whole standard setup from scratch, in code, exactly as a person would reach it by hand.
    /// It returns the number of checks that failed, notes each failed check in <paramref name="log"/> and saves one
    /// screenshot at each stage to <paramref name="folder"/>.</summary>
    public async Task<int> PlanTestAsync(StringBuilder log, string folder)
    {
        int failed = 0;

        // Passing checks write nothing, so the log holds only failures.
        void Check(bool ok, string what)
        {
            if (ok)
                return;
            failed++;
            log.AppendLine(what);
        }

        /*************************************************************
         * Start a thread and let the worker say when it is aware.
         *************************************************************/
        await Wait(() => claude.SetupFound != null, 20000);
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        var thread = new WorkThread { Name = Labels.TestThread, Folder = folder, Model = "gpt-5.5", Effort = "medium" };
        workIndex.Areas.Add(new WorkArea { Name = Labels.TestThread, Products = { new WorkProduct { Name = Labels.RecordingArea, Threads = { thread } } } });
        RefreshTree(null, false);
        tree.SelectedNode = AllNodes(tree.Nodes).First(n => n.Tag is WorkThread t && t.Thread == thread);
        SetMode(Labels.ModeHome);
        SessionPage page = activePage;

        /*************************************************************
         * The hidden window is its own machine and needs a minute.
         *************************************************************/
        string step = Path.Combine(folder, "TEST-STEP.txt");
        // The send is started but not awaited, so the checks that follow run while the reply is
        // still arriving. This task is awaited only after the permission loop below.
        Task ready = page.TestSend(Labels.TestPrompt);

        /*************************************************************
         * Verify.
         *************************************************************/
        Check(await Wait(() => page.PlanShowing, 120000), Labels.WorkerAware);
        // Newlines are flattened so each failure stays on one log line.
        Check(page.PlanText.Trim().Length > 0, Labels.AnsweredRecorded + page.PlanText.Replace('\n', ' '));
        Check(page.TabTitle.StartsWith("*"), Labels.TabLabelTimer);
        // This fails when there is no such note, when it has no Detail, or when the Detail begins
        // with an opening brace after leading whitespace.
        Check(page.AllEntries.LastOrDefault(e => e.Kind == StratumConversationKind.Note && e.Text.Contains(Labels.TestOpenNote))?.Detail is { } detail && !detail.TrimStart().StartsWith("{"), Labels.PlanRespondedRule);
        using (var shot = new Bitmap(Width, Height))
        {
            DrawToBitmap(shot, new Rectangle(0, 0, Width, Height));
            shot.Save(Path.Combine(folder, "TEST-PLANNING.png"));
        }

        /*************************************************************
         * Approve the plan, watch the panels, then allow the checks
         * before the message is marked done.
         *************************************************************/
        page.PressKeepPlanning(Labels.Plan);
        // The plan panel must close at once, so this is checked without a wait.
        Check(!page.PlanShowing, Labels.TestPlanPanel);
        Check(await Wait(() => page.PlanText.Contains(Labels.T1, StringComparison.OrdinalIgnoreCase), 120000), Labels.PlanArrived);
        Check(page.PlanText.Contains(Labels.T1, StringComparison.OrdinalIgnoreCase), Labels.PlanNamesT1 + page.PlanText.Replace('\n', ' '));
        // The plan is replaced with a fixed text before approval, so the later task and strip
        // checks do not depend on the model's wording.
        page.PlanText = Labels.TestPlanText;
        page.PressApprove(Intent.Save);
        Check(permissionMode == Intent.Save && modeButtons.First(b => b.Item1 == Intent.Save).Item2.Checked, Labels.TestGreenWhenChecked + permissionMode);

        /*************************************************************
         * Allow the checks. It can pause before the checks if it
         * first reads something that leaves where the plan lives, so
         * the loop allows until the checks appear.
         *************************************************************/
        while (await Wait(() => page.PermitShowing || page.PlanShowing, 120000) && (page.PermitShowing || page.PlanShowing))
        {
            // When a permission request and the plan panel show together, the permission request
            // is answered first.
            if (page.PermitShowing)
                page.PressAllowOnce();
            else
                page.PressApprove(Intent.Save);
        }
        await ready;

        // When the step file is missing, the failure note says "no" in place of its text.
        Check(File.Exists(step) && File.ReadAllText(step).Trim() == "two", Labels.TestGatePresented + (File.Exists(step) ? File.ReadAllText(step).Trim() : "no"));
        Check(page.AllEntries.Any(e => e.Kind == StratumConversationKind.Notice && e.Text.Contains(Labels.Checks)), Labels.TestNoticeSaysChecks);

        /*************************************************************
         * It runs the tasks itself and stops at the recap, and keeping
         * planned work away from a working tree below it stays. The
         * answer waits at its ask until the window is shown, so the
         * recap starts once you show the window.
         *************************************************************/
        ready = page.TestSend(Labels.TestShown);
        // Wait returns once either a permission request or a recap shows, but the loop continues
        // only while a permission request is showing. It ends when the recap appears or the wait
        // times out.
        while (await Wait(() => page.PermitShowing || page.RecapShown != null, 120000) && page.PermitShowing)
            page.PressAllowOnce();
        await ready;
        IReadOnlyList<WorkTask> tasks = page.Tasks.Tasks;
        Check(tasks.Count == 3, Labels.Tasks + string.Join(", ", tasks.Select(t => $"{t.Id} {t.Subject} {t.Status}")));
        // A missing task gives a null status, so the check fails instead of throwing.
        Check(tasks.FirstOrDefault(t => t.Subject.Contains(Labels.T1))?.Status == "checking" && tasks.FirstOrDefault(t => t.Subject.Contains(Labels.T2))?.Status == "working", Labels.PickRules);
        Check(page.TaskStrip.Visible && page.TaskStrip.HeaderText.Contains(Labels.OneDoneTwoWorkingThird), Labels.StripIs + page.TaskStrip.HeaderText);

        /*************************************************************
         * Record the stage itself: the panel open above a Recap that
         * was written out. This stage is different from the planning
         * one, so it gets its own picture.
         *************************************************************/
        Check(await Wait(() => page.RecapShown?.Text.Contains(Labels.Given) == true, 40000), Labels.TestRecap + page.RecapShown?.Text);
        using (var snap = new Bitmap(Width, Height))
        {
            DrawToBitmap(snap, new Rectangle(0, 0, Width, Height));
            snap.Save(Path.Combine(folder, "TEST-RECAP.png"));
        }
        ready = page.TestSend(Labels.TestRecapAsk);
        await ready;
        // The condition is read again after the wait, so a timeout and a later change both count
        // as a failure. A missing recap makes the Ask comparison false rather than throwing.
        Check(await Wait(() => page.RecapShown?.Ask.Length > 0 && page.RecapButtons.Count >= 2, 40000) && page.RecapShown?.Ask.Length > 0 && page.RecapButtons.Count >= 2, $"ask {page.RecapShown?.Ask}, buttons {string.Join("|", page.RecapButtons)}");

        /*************************************************************
         * The strip shows where you can go and where you are.
         *************************************************************/
        page.TaskStrip.Folded = true;
        // The as cast gives null when Target is not a SessionInfo. The reopen checks are then
        // skipped, and only one failure is recorded.
        SessionInfo conclusion = page.Target as SessionInfo;
        Check(conclusion != null, Labels.RecapNamesConclusion);
        if (conclusion != null)
        {
            await ShowSessionsPanel();
            await page.ShowAsync(SessionById(conclusion.Id));
            // The result of this wait is ignored because the next check tests the count itself.
            await Wait(() => page.Tasks.Tasks.Count == 3, 10000);
            Check(page.Tasks.Tasks.Count == 3 && page.Tasks.Done == 1, Labels.CardsBack + page.TaskStrip.HeaderText);
            // The strip was folded before the session was reopened, and that folded state must
            // survive the reopen.
            Check(page.TaskStrip.Folded, Labels.CardStripFolded);
            page.TaskStrip.Folded = false;
        }

        /*************************************************************
         * Leave no plan behind.
         *************************************************************/
        workIndex.Areas.RemoveAll(a => a.Name == Labels.TestThread);
        // The screenshots and the step file stay in the folder after the test area is removed.
        RefreshTree(null, false);
        // Zero means every check passed.
        return failed;
    }

    // The window's parts under the plan self-test's names.
    Task ShowSessionsPanel() { ShowSessionList(); return Task.CompletedTask; }

    /// <summary>The modes a plan is approved into, by the plan self-test's names: Save runs the work with edits allowed.</summary>
    static class Intent
    {
        internal static string Save => ClaudeRunner.Modes[0].Id;
    }
}

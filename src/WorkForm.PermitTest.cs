/*
 * Runs a permission-prompt self-test on this form and returns the number of failed checks, writing
 * one result line per check to the given log. It registers a new thread for the folder in the work
 * index, rebuilds and selects it in the tree, and waits until the active session page renders it.
 * It then starts four test sends and, while each runs, answers its prompts from the UI: deny,
 * allow once, always, and finally expects no prompt at all. The results are judged by the spy
 * file, the settings file under the folder, the page's tool entries and a saved screenshot.
 */
using System.Text;
using System.Text.Json;
using Lorledor.UI;

namespace Lorledor.Work
{
    public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
    {
        public async Task<int> PermitTestAsync(StringBuilder log, string folder)
        {
            int failed = 0;
            // Logs the label as OK or FAIL and counts each failure, so a return of 0 means every
            // check passed.
            void Check(bool ok, string label)
            {
                log.AppendLine((ok ? "UI_METHOD_OK " : "UI_METHOD_FAIL ") + label);
                if (!ok) failed++;
            }
            await RunOnUiAsync(() => activePage.EngineLive, 20000);
            Directory.CreateDirectory(folder);
            var thread = new WorkThread
            {
                Name = Sym.Text(2941),
                Folder = folder,
                Model = Sym.Text(579),
                Effort = Sym.Text(581)
            };
            // The thread gets its own area and product in the index, so the rebuilt tree has a
            // node whose tag points to it.
            workIndex.Areas.Add(new WorkArea
            {
                Name = Sym.Text(2941),
                Products = { new WorkProduct { Name = Sym.Text(2422), Threads = { thread } } }
            });
            CurrentThreads = null;
            RefreshTree(null, false);
            // First throws if the rebuild produced no node for the thread.
            tree.SelectedNode = AllNodes(tree.Nodes).First(n => n.Tag is WorkThread t && t.Thread == thread);
            permissionMode = Sym.Text(787);
            SessionPage page = activePage;
            await Task.Delay(2000);
            // The selection is set again after the two-second pause, and the page is shown only if
            // it does not already target this thread.
            tree.SelectedNode = AllNodes(tree.Nodes).First(n => n.Tag is WorkThread t && t.Thread == thread);
            if (page.Target != thread) await page.ShowAsync(thread);
            // Readiness needs both the rendered page and a tree selection that is still this
            // thread, within the 10000 wait.
            bool ready = await RunOnUiAsync(() => page.IsRendered()
                && tree.SelectedNode != null
                && ((WorkThread)tree.SelectedNode.Tag!).Thread == thread, 10000);
            if (!ready)
            {
                // Leaves early with exactly one recorded failure, so none of the send checks run.
                Check(false, Sym.Text(2942) + page.TabTitle);
                return failed;
            }
            // The spy file must stay absent after the deny round and exist with the expected text
            // after the allow-once round.
            string spyFile = Path.Combine(folder, Sym.Text(2943));
            // The send is started but not awaited, so prompts can be answered through polling
            // while it runs.
            Task send = page.TestSend(Sym.Text(2944));
            bool buttons = await RunOnUiAsync(
                () => page.PermitText.Contains(Sym.Text(1507)),
                90000);
            Check(buttons, Sym.Text(2945));
            Check(page.PermitText.Contains(Sym.Text(1507)), Sym.Text(2946) + page.PermitText.Replace(Sym.Text(64), Sym.Text(1541)));
            Check(page.LastTool?.Expanded == true
                && (page.LastTool.Detail?.Contains(Sym.Text(2947)) ?? false),
                Sym.Text(2948));
            Check(page.TabTitle.StartsWith(Sym.Text(165)), Sym.Text(2949) + page.TabTitle);
            // Captures the whole form while the first prompt is still open.
            using (var capture = new Bitmap(Width, Height))
            {
                DrawToBitmap(capture, new Rectangle(0, 0, Width, Height));
                capture.Save(Path.Combine(folder, Sym.Text(2950)));
            }
            page.DenyWith(Sym.Text(2951));
            // Checked at once, before the wait below gives the page time to hide the prompt.
            Check(!page.PermitShowing, Sym.Text(2952));
            bool gone = await RunOnUiAsync(() => !page.PermitShowing, 90000);
            // Any further prompts for the same request are denied too, until the send finishes.
            if (gone)
                while (await RunOnUiAsync(() => page.PermitShowing || send.IsCompleted, 90000) && page.PermitShowing)
                {
                    log.AppendLine(Sym.Text(2953) + page.PermitText.Split('\r')[0] + Sym.Text(317));
                    page.DenyWith(Sym.Text(2954));
                    await RunOnUiAsync(() => !page.PermitShowing, 90000);
                }
            // The send must finish before the file check, or a late write could be missed.
            await send;
            Check(!File.Exists(spyFile), Sym.Text(2955));
            Check(page.LastTool?.Detail?.Contains(Sym.Text(2956)) == true
                || page.AllEntries.Any(e => e.Detail?.Contains(Sym.Text(2368)) ?? false), Sym.Text(2957));
            send = page.TestSend(Sym.Text(2958));
            bool allow = await RunOnUiAsync(() => page.PermitShowing, 90000);
            Check(allow, Sym.Text(2959));
            page.PressAllowOnce();
            // Prompts whose text holds the expected fragment keep getting allow-once; any other
            // prompt or a timeout ends the loop.
            while (await RunOnUiAsync(() => page.PermitShowing
                    && page.PermitText.Contains(Sym.Text(2960)), 90000)
                && page.PermitShowing)
                page.PressAllowOnce();
            await send;
            Check(File.Exists(spyFile) && File.ReadAllText(spyFile).Contains(Sym.Text(2960)), Sym.Text(2961));
            send = page.TestSend(Sym.Text(2962));
            allow = await RunOnUiAsync(() => page.PermitShowing, 90000);
            Check(allow, Sym.Text(2963));
            // The third prompt must offer the always choice before it is pressed.
            Check(page.AlwaysOffered && page.PermitText.Contains(Sym.Text(2964)),
                Sym.Text(2965) + page.PermitText.Replace(Sym.Text(64), Sym.Text(1541)));
            page.PressAlways();
            while (await RunOnUiAsync(() => page.PermitShowing
                    && page.PermitText.Contains(Sym.Text(2964)), 90000)
                && page.PermitShowing)
                page.PressAllowOnce();
            await send;
            string settings = Path.Combine(folder, Sym.Text(263), Sym.Text(954));
            // On failure the label carries the settings content with two replacements applied, or
            // a fixed text if the file is absent.
            Check(File.Exists(settings) && File.ReadAllText(settings).Contains(Sym.Text(2964)),
                Sym.Text(2966) + (File.Exists(settings) ? File.ReadAllText(settings)
                    .Replace(Sym.Text(202), Sym.Text(74)).Replace(Sym.Text(65), Sym.Text(117)) : Sym.Text(156)));
            // Stays false unless a matching prompt shows while the fourth send runs, which would
            // mean the always choice was not kept.
            bool prompted = false;
            send = page.TestSend(Sym.Text(2967));
            while (await RunOnUiAsync(() => page.PermitShowing
                    && page.PermitText.Contains(Sym.Text(2964)), 90000)
                && page.PermitShowing)
            {
                prompted = true;
                page.PressAllowOnce();
            }
            await send;
            Check(!prompted, Sym.Text(2968));
            Check(page.LastTool?.Detail?.Contains(Sym.Text(2964)) == true
                && page.LastTool.Detail.Contains(Sym.Text(1807)),
                Sym.Text(2969));
            return failed;
        }

        /// <summary>The permit self-test clears it before rebuilding the tree; this window keeps no thread list apart from the index, so nothing reads it.</summary>
        List<WorkThread>? CurrentThreads;
    }
}

/*
 * Runs an end-to-end check of the CI watch feature inside the live form and returns how many
 * checks failed, writing an OK or FAIL line for each to the log. It swaps the CiSource, CiLog and
 * CiDeliver delegates for in-memory fakes whose checks, threads, head and merge state the test
 * edits between explicit PollCiAsync calls. Each poll's results are read back through ciPanel,
 * CiTold, the ciWatches map and the saved ci.txt setting. The finally block puts back the timer,
 * the saved delegates, the selected page and ci.txt. The selectedPage property reports which panel
 * is in front, and setting it can only bring the main page back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Lorledor.UI;

namespace Lorledor.Work
{
    public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
    {
        /// <summary>
        /// Returns the number of failed checks, so 0 means every assertion held; folder must be a
        /// path that can be created, because the fake thread's work runs there.
        /// </summary>
        internal async Task<int> CiTestAsync(StringBuilder log, string folder)
        {
            int failed = 0;
            // Captured by every check below; each call adds one log line and counts a failure when
            // pass is false.
            void ok(bool pass, string message)
            {
                if (!pass) failed++;
                log.AppendLine((pass ? "  OK: " : "  FAIL: ") + message);
            }
            // Lets any read the panel already started finish first, so later state comes only from
            // the test's own reads.
            await Wait(() => ciPanel.Reading == false && ciPanel.ReadingLog == false, 20000);
            PrState summary;
            string summaryError;
            (summary, summaryError) = await CiWatch.ReadAsync(AppContext.BaseDirectory);
            // A read against the application's base directory is expected to fail with a non-empty
            // error and no state.
            ok(summary == null && summaryError.Length > 0, "command line CI read failed, " + summaryError);
            // The first line carries the merge state, head and PR number, and each later line is
            // one check as JSON, so this sample should give number 7, one failing, one passed, one
            // running, and RunId 123 for the build check.
            PrState parsed = CiWatch.Parse("MERGEABLE 3d3be40 7\n"
                + "{\"conclusion\":\"FAILURE\",\"databaseId\":123,\"name\":\"build\",\"status\":\"COMPLETED\"}\n"
                + "{\"conclusion\":\"SUCCESS\",\"databaseId\":124,\"name\":\"tests\",\"status\":\"COMPLETED\"}\n"
                + "{\"conclusion\":\"\",\"databaseId\":125,\"name\":\"sonar\",\"status\":\"IN_PROGRESS\"}");
            ok(parsed != null && parsed.Number == 7 && parsed.Failing == 1
                && parsed.Running == 1 && parsed.Passed == 1 && parsed.Checks.First(c => c.Name == "build").RunId == 123, "parse of the exact GitHub answer is wrong, " + parsed?.Summary.Replace('\n', '|'));
            ok(parsed?.Threads?.Count == 1
                && parsed.Threads[0].Body == "Stubborn failure. The newer report wins.", "the loaded PrState carries the wrong thread, " + parsed?.Threads.FirstOrDefault()?.Body);
            // The full path without a trailing backslash is the form that the tree lookup compares
            // with Remote.Norm of each thread's folder.
            folder = Path.GetFullPath(folder).TrimEnd('\\');
            Directory.CreateDirectory(folder);
            // Mutable on purpose: the test replaces these entries and the locals below, and the
            // fake source reports whatever they hold at the time of each read.
            var checks = new List<PrCheck>{
                new PrCheck("build", "actions", "started, in progress", 0),
                new PrCheck("tests", "actions", "failure, 1m 23s, complete", 55)};
            var threads = new List<PrThread>();
            string head = "3d3be40";
            string mergeable = "MERGEABLE";
            // The real delegates are kept so the finally block can restore them.
            Func<string, Task<(PrState, string)>> realRead = CiSource;
            Func<string, long, Task<string>> realLog = CiLog;
            int reads = 0;
            // Every read reports the checks, threads, head and merge state as the test has set them
            // so far. The reads count is checked at the end to prove polling reached the source.
            CiSource = f =>
            {
                reads++;
                // ToList hands each read its own copy, so edits the test makes later show up only
                // on the next poll.
                return Task.FromResult<(PrState, string)>((new PrState(9, "Stratum code CI", "https://github.com/example/my-app/pull/9",
                    "my-app", "main", head, mergeable, checks.ToList(), threads.ToList()), ""));
            };
            // Only check id 55, the failing tests entry, has a log text; any other id gets an
            // empty string.
            CiLog = (f, id) => Task.FromResult(id == 55 ? "Build failed, the pool is locked." : "");
            var sent = new List<string>();
            // Captures outgoing messages instead of delivering them, so sent.Count counts every
            // repair or reply.
            CiDeliver = (page, message) =>
            {
                sent.Add(message);
                return Task.CompletedTask;
            };
            // With the timer stopped, polls happen only at the explicit PollCiAsync calls, which
            // keeps the counts below exact.
            ciTimer.Stop();
            // The saved setting is written back in the finally block, because the watch steps
            // below rewrite ci.txt.
            string watched = ReadSetting("ci.txt");
            string pageBefore = selectedPage;
            var thread = new WorkThread { Name = "Stratum code CI", Folder = folder, Model = "opus", Effort = "xhigh" };
            workIndex.Areas.Add(new WorkArea
            {
                Name = "Stratum code CI",
                Products = { new WorkProduct { Name = "Default", Threads = { thread } } }
            });
            // Rebuilds the tree so the node for the new thread exists before it is selected.
            RefreshTree(null, false);
            try
            {
                selectedPage = "home";
                tree.SelectedNode = AllNodes(tree.Nodes).First(n => n.Tag is WorkThread wt && Remote.Norm(wt.Folder) == folder);
                await Wait(() => ciPanel.Reading == false && ciPanel.ReadingLog == false, 30000);
                // Hiding the dock first makes the later visibility check prove that ShowCiPanel
                // opened it.
                SeedClosedCi();
                await mainPage.TestSend("go");
                // Allows a long wait, since the session ID appears only after the real send of
                // "go" finishes.
                await Wait(() => mainPage.SessionId != null && mainPage.Busy == false, 180000);
                string session = mainPage.SessionId;
                log.AppendLine("  session, " + session);
                ok(session != null, "the session baton never came back");
                ShowCiPanel();
                await Wait(() => ciPanel.Reading == false && ciPanel.ReadingLog == false, 10000);
                ok(ciDock.Visibility == StratumDockVisibility.Show
                    && ciPanel.TitleText.Contains("tests") && ciPanel.TitleText.Contains("test result"),
                    "the badge is not the log of the broken CI - " + ciPanel.TitleText.Replace('\n', '|'));
                // Exactly one newline means exactly two listed items, the two comments needing a
                // reply.
                ok(ciPanel.ListText.Split('\n', StringSplitOptions.None).Length == 2
                    && ciPanel.ListText.Contains("Stratum code is stuck on this one.")
                    && ciPanel.ListText.Contains("Fix it."),
                    "the badge is not the list of items needing a reply - " + ciPanel.ListText.Replace('\n', '|'));
                ciPanel.Select(0);
                ok(ciPanel.FixEnabled == false && ciPanel.RerunEnabled == false,
                    "the repair and rerun buttons are on a passing CI");
                // Checking watch should record the folder with the current session both in
                // ciWatches and in ci.txt.
                ciPanel.WatchChecked = true;
                ok(ciWatches.ContainsKey(Remote.Norm(folder)) && ciWatches[Remote.Norm(folder)].SessionId == session
                    && ReadSetting("ci.txt").Contains(session ?? "0123"),
                    "the record of the open CI did not follow it");
                // The baseline count lets the next polls assert that nothing is repeated when
                // nothing has changed.
                int told = CiTold.Count;
                await PollCiAsync();
                ok(CiTold.Count == told, "a recheck of an unchanged CI told the session again");
                // The with expression puts a copy with a new State in place, so the next read
                // reports the tests as passing.
                checks[1] = checks[1] with { State = "success, 2m 5s, complete" };
                await PollCiAsync();
                ok(CiTold.Count == told + 1 && CiTold[^1].Contains("now passing"),
                    "the now green CI was never announced, " + CiTold.LastOrDefault());
                ok(mainPage.AllEntries.Any(x => x.Text.Contains("stuck on this one")),
                    "the review comment from a person was not found");
                ok(ciPanel.ListText.StartsWith("Repair ready, tests failing"),
                    "the badge did not show the repair ready and the cause - " + ciPanel.ListText.Replace('\n', '|'));
                // Auto repair is still off at this point, so no poll may have sent anything.
                ok(sent.Count == 0, "a message was sent to a CI without auto repair on");
                ciPanel.Select(0);
                await Wait(() => ciPanel.FixEnabled && ciPanel.RerunEnabled
                    && ciPanel.DetailText.Contains("view-test-results"), 5000);
                ok(ciPanel.FixEnabled && ciPanel.RerunEnabled && ciPanel.DetailText.Contains("view-test-results"),
                    "the failing CI did not open the repair and rerun buttons");
                // A manual repair should send one message naming the rerun of run 123, the results
                // view and the watch command.
                await ciPanel.PressFix();
                ok(sent.Count == 1 && sent[0].Contains("runs rerun-failed 123")
                    && sent[0].Contains("be1837f266cd") && sent[0].Contains("view-test-results")
                    && sent[0].Contains("gh pr checks my-app --watch"),
                    "the repair message left out the results view or the rerun step");
                ok(ciPanel.NoteText?.StartsWith("Sent") ?? false, "the repair button left no note, " + ciPanel.NoteText);
                await PollCiAsync();
                ok(CiTold.Count == told + 1, "a session already told of the failing tests was told again");
                // Turning auto repair on must be saved as autofix=1 in ci.txt as well as on the
                // watch entry.
                ciPanel.AutoFixChecked = true;
                ok(ciWatches[Remote.Norm(folder)].AutoFix
                    && ReadSetting("ci.txt").Contains("autofix=1"), "the auto repair choice was not remembered");
                threads.Add(new PrThread("doc-reviewer",
                    "Stubborn failure after the retry, please check the log.", 3, "https://github.com/example/my-app/pull/9#discussion_r9", DateTime.Now, "r9"));
                // A new review thread plus a merge conflict in the same poll should raise the sent
                // count from 1 to 3.
                mergeable = "CONFLICTING";
                await PollCiAsync();
                ok(sent.Count == 3, "the automatic repair and the two replies did not each send one, " + sent.Count.ToString());
                ok(sent.Any(x => x.Contains("view-test-results") && x.Contains("runs rerun-failed 123") && x.Contains("gh pr checks my-app --watch")),
                    "the automatic repair message carried the wrong steps");
                ok(sent.Any(x => x.Contains("the review comment from doc-reviewer")), "no repair message carried the new comment");
                ok(ciPanel.ListText.StartsWith("Sent"), "dashboard did not say the repair went out");
                // Text the user has typed in the prompt box should make the next comment wait as
                // Pending instead of being sent.
                mainPage.PromptBox.Text = "here is my own words";
                threads.Add(new PrThread("pat-sample", "Did you see my note above?", 0, "https://github.com/example/my-app/pull/9#discussion_r9", DateTime.Now, "r11"));
                await PollCiAsync();
                CiWatchEntry watch = ciWatches[Remote.Norm(folder)];
                ok(sent.Count == 3 && watch.Pending != null && ciPanel.TitleText.Contains("Waiting for human"),
                    "the badge did not mark the comment as one the session was asked for, " + ciPanel.TitleText.Replace('\n', '|'));
                ok(mainPage.PromptBox.Text == "here is my own words", "the text already in the prompt box was disturbed");
                mainPage.PromptBox.Text = "";
                // Once the box is empty, the held comment goes out exactly once and Pending is
                // cleared.
                await PollCiAsync();
                ok(sent.Count == 4 && sent[^1].Contains("Did you see my note above?") && watch.Pending == null,
                    "the held comment was not told once, the way the blocked session asked");
                // A new head with the tests failing again counts as a new attempt, which the
                // session must be told broke again.
                head = "ffff1234";
                mergeable = "MERGEABLE";
                checks[1] = checks[1] with { State = "failure, 1m 23s, complete" };
                await PollCiAsync();
                ok(CiTold[^1].Contains("broke again") && !CiTold[^1].Contains("dead"),
                    "the session was not told the new CI was broken again without dying, " + CiTold[^1]);
                ok(sent.Count == 4, "the second attempt repaired with auto repair off");
                // Marks today's repair budget as used up, so the next change must be held back
                // with a daily limit note.
                watch.SentToday = 5;
                watch.SentDay = DateTime.Today;
                checks[0] = checks[0] with { State = "success, 2m 5s, complete" };
                await PollCiAsync();
                ok(sent.Count == 4 && CiTold[^1].Contains("daily limit"),
                    "the daily repair limit did not hold back the automatic repair, " + CiTold[^1]);
                // Reads back the first saved watch line to confirm auto repair, the session and
                // the seen comment ID r11 were stored.
                CiWatchEntry saved = CiWatchEntry.FromLine(ReadSetting("ci.txt").Split('\n', StringSplitOptions.None)[0]);
                ok(saved != null && saved.AutoFix && saved.SessionId == session && saved.Seen.Contains("r11"),
                    "the stuck comment did not wait for the dead session");
                // Unchecking watch must remove the entry from both the map and ci.txt.
                ciPanel.WatchChecked = false;
                ok(ciWatches.ContainsKey(Remote.Norm(folder)) == false && !ReadSetting("ci.txt").Contains(session ?? "0123"),
                    "the watch record still holds the finished CI");
                // Proves the polls actually went through the fake source.
                ok(reads > 0, "no CI read ever ran, " + reads.ToString());
            }
            finally
            {
                // Only restores anything when the previous page was "home", because the setter
                // ignores other names.
                selectedPage = pageBefore;
                ciTimer.Start();
                CiSource = realRead;
                CiLog = realLog;
                CiDeliver = null;
                WriteSetting("ci.txt", watched);
            }
            return failed;
        }

        /// <summary>Starts the CI panel closed, so ShowCiPanel is what opens it.</summary>
        void SeedClosedCi() => ciDock.Hide();

        /// <summary>The page in front: "home" for the main page, else its panel's name; "home" brings the main page up.</summary>
        string selectedPage
        {
            // "home" when the main panel is active, otherwise the active panel's name, or an empty
            // string when no panel is active.
            get => dock.ActivePanel == mainPanel ? "home" : dock.ActivePanel?.Name ?? "";
            // Any value other than "home" is ignored, so this setter can bring the main page
            // forward but never switch to another panel.
            set { if (value == "home") ShowMainPage(); }
        }
    }
}

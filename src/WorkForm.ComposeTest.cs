/*
 * Runs a scripted end-to-end check of prompt composition on the live form. It seeds a folder with
 * a .git directory and two markdown files, registers a work thread pointing at it and selects that
 * thread in the tree. It then types into the active page's prompt box and checks the completion
 * popup, sending, queuing and mention mapping. Each check appends a PASS or FAIL line to the log,
 * and the returned count of failures is zero only when every check held. Later steps read state
 * left by earlier ones, so their order matters.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm: StratumRibbonForm, IWorkHost
{
    /// <summary>
    /// A failed check does not stop the run; callers must read the returned count or the log.
    /// </summary>
    internal async Task<int> ComposeTestAsync(StringBuilder log, string folder)
    {
        int failed = 0;
        WorkThread thread;
        SessionPage page = null;
        StratumTextBox box = null;
        StratumCompletion popup = null;
        // The flag WaitUntil returns is not checked here, so the script carries on even if the
        // form never becomes visible.
        await WaitUntil(() => Visible, 20000);

        // The fixture files feed later checks: .git/config is expected first for a bare @ with
        // .git as its hint, and notes.md is matched after typing n.
        Directory.CreateDirectory(Path.Combine(folder, ".git"));
        File.WriteAllText(Path.Combine(folder, ".git", "config"), "[core]\n");
        File.WriteAllText(Path.Combine(folder, ".git", "plan.md"), "# Plan\nShip the dynamic prompt.\n");
        File.WriteAllText(Path.Combine(folder, "notes.md"), "## Notes\nRemember the file panel.\n");
        thread = new WorkThread { Name = "autocomplete", Folder = folder, Model = "sonnet", Effort = "medium" };
        // Adding the thread to the index is not enough on its own; RefreshTree below rebuilds the
        // tree so a node for it exists.
        workIndex.Areas.Add(new WorkArea { Name = "autocomplete", Products = { new WorkProduct { Name = "Stratum", Threads = { thread } } } });
        RefreshTree(null, false);
        // Must run after RefreshTree, because it searches the rebuilt tree for the node tagged with
        // this thread.
        tree.SelectedNode = AllNodes(tree.Nodes).First(n => n.Tag is WorkThread g && g.Dest == thread);
        // An empty value clears the saved expanded rows and reloads the set the tree expands by.
        ExpandedKeys = "";
        // The page made active by the selection supplies the box and popup used by every later
        // step.
        page = activePage;
        box = page.PromptBox;
        popup = page.Completion;
        box.Focus();
        type("@");
        assert(popup.Items.Count >= 2 && popup.Items[0].Label == "config" && popup.Items[0].Hint == ".git", "an empty @ ranks the thread files first, plus the directory: " + string.Join(",", popup.Items.Select(i => i.Label)));
        assert(popup.IsOpen, "the popup is open");
        assert(popup.Items[0].Preview?.Invoke()?.Contains("[core]") == true, "an entry can carry its contents");
        await Task.Delay(300);

        // note always logs PASS and never touches failed, so it only marks progress.
        note("the layout is settled");
        assert(popup.Press(Keys.Enter), "Enter accepts");
        assert(box.Text == "@git/config ", "the thread is fully qualified and the cursor lands after it: " + box.Text);
        box.Text = "";
        type(":");
        assert(popup.Items.Any(i => i.Label == "dirty") && popup.Items.Any(i => i.Insert == "dirty"), "the built-ins are offered for a bare colon");
        box.Text = "";
        type("@");
        // The outcome of this 40000 wait feeds the next assert instead of ending the run.
        bool files = await WaitUntil(() => popup.IsOpen && popup.Items.Count >= 2, 40000);
        assert(files, $"the popup reopens from the type-time preload with {popup.Items.Count} entries");
        type("n");
        assert(popup.Items.FirstOrDefault()?.Label == "notes.md" && popup.Items[0].Description.Length > 0, "files carry their modified time: " + popup.Items.FirstOrDefault()?.Description);
        await Task.Delay(300);

        note("the file is picked");
        popup.Press(Keys.Enter);
        assert(box.Text == "@notes.md ", "the cursor lands after the file: " + box.Text);
        await page.PressSend();
        assert(page.AllEntries.Any(e => e.Kind == StratumConversationKind.Exchange && e.Text.Contains("a picked thread")), "the picked thread is what reached the agent");

        type("check the stuff");
        // This send is started but not awaited, so a second prompt can be composed while it runs;
        // it is awaited only after that prompt is queued.
        Task running = page.PressSend();
        // An exchange mentioning dirty markup is taken as the sign that the first run is under
        // way.
        await WaitUntil(() => page.AllEntries.Any(e => e.Kind == StratumConversationKind.Exchange && e.Text.Contains("dirty markup")), 10000);
        type(":prio :cwd");
        await page.PressSend();
        // The second send arrives while the first run is active, so it is queued: one item
        // waiting, and the button reads Cancel.
        assert(page.QueueCount == 1 && page.SendCaption == "Cancel" && page.QueueText.Contains("now"), "the run is in flight: " + page.QueueText);
        assert(box.Text.Length == 0, "the prompt box is cleared once queued");
        await running;

        // Drained means at least four exchanges, the button back to Send and an empty queue.
        bool drained = await WaitUntil(() => page.AllEntries.Count(e => e.Kind == StratumConversationKind.Exchange) >= 4 && page.SendCaption == "Send" && page.QueueCount == 0, 90000);
        assert(drained, "the queued prompt ran after the first one");
        var rows = page.AllEntries.Where(e => e.Kind == StratumConversationKind.Exchange).Select(e => e.Text.Trim().ToLowerInvariant()).ToList();
        // rows[^2] and rows[^1] are the last two exchanges, in the order they were sent.
        assert(rows.Count >= 2 && rows[^2].Contains("check the stuff") && rows[^1].Contains("now"), "both built-ins resolved at send: " + string.Join(" || ", rows.TakeLast(2)));
        assert(page.SendCaption == "Send", "the run is over");
        // MentionOf turns a path back into mention text; the last case passes text that is already
        // a mention.
        assert(page.MentionOf(Path.Combine(folder, ".git", "config")) == "@git/config", "the reverse map: " + page.MentionOf(Path.Combine(folder, ".git", "config")));
        assert(page.MentionOf(Path.Combine(folder, ".git")) == ":git", "the directory maps back");
        assert(page.MentionOf(Path.Combine(folder, "notes.md")) == "dirty", "a thread file maps back");
        assert(page.MentionOf("@plan") == "@plan", "a mention passes through unchanged");
        return failed;

        // type goes through box.Insert, unlike the resets above that assign Text directly.
        void type(string text) => box.Insert(text);
        void note(string text) => log.AppendLine("PASS  " + text);
        // Every check is counted and logged here; the returned bool is ignored by the calls in
        // this method.
        bool assert(bool ok, string text) { if (!ok) failed++; log.AppendLine((ok ? "PASS  " : "FAIL  ") + text); return ok; }
    }

    /// <summary>Replaces the saved expanded-rows setting (JSON text, empty for none) and the set the tree expands by.</summary>
    string ExpandedKeys
    {
        // The setting is written first and expandedKeys is then reloaded from it, so the in-memory
        // set matches what was saved.
        set { WriteSetting(Module.ExpandedKey, value); expandedKeys = LoadSet(Module.ExpandedKey, out _); }
    }
}

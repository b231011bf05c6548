/*
 * Drives the open work window through a scripted end-to-end check of conversation chapters and the
 * changes panel, appending a message to a log for each failed check and returning how many failed.
 * A test Git repository is seeded under the given folder, and its working files are then edited so
 * the changes panel has uncommitted work to show. A twelve-request conversation is written as JSON
 * lines to a temporary folder in the user profile and picked up by refreshing the resource tree.
 * The script checks chapter layout, find, width and the on/off setting, then reverts, undoes and
 * cancels reverts. Cleanup and a final refresh always run before any captured exception is
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost {
   /// <summary>
   /// Each assertion adds to the returned count instead of stopping the run, so one pass reports
   /// every failing behaviour.
   /// </summary>
   internal async Task<int> ChapterTestAsync(StringBuilder log, string folder) {
      int failed = 0;
      // Only a failed check changes anything: it raises the count and logs its message on a line
      // of its own.
      void Check(bool ok, string what) {
         if (ok) return;
         failed++;
         log.AppendLine(what);
      }
      // Serializes one conversation row as a JSON object whose content is either plain text or an
      // array of part dictionaries.
      string Row(string role, object content) =>
         JsonSerializer.Serialize(new Dictionary<string, object?> { ["role"] = role, ["content"] = content });
      // Waits, with a limit of 20000, until revert is enabled, so the script starts from a settled
      // changes panel.
      await WaitForAsync(() => changesPanel.RevertEnabled, 20000);
      // Trimming a trailing separator keeps the later path joins free of doubled separators.
      folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
      var repo = Path.Combine(folder, "repo");
      Directory.CreateDirectory(repo);
      Seed(repo, ".stratum/cache", ".stratum/conversation", ".stratum/logs", "src");
      Seed(repo, ".git/STRATUM_REVERT", ".git/STRATUM_REVERT/0/entry.md", "notes");
      Seed(repo, ".git/STRATUM_REVERT", "mine/work", "mine/work/keep.txt");
      var change = Path.Combine(repo, "src/a.txt");
      var keep = Path.Combine(repo, "mine/work/keep.txt");
      // This text is written before the next seed, so "first\n" becomes the committed content of
      // src/a.txt.
      File.WriteAllText(change, "first\n");
      Seed(repo, "untracked", "untracked/scratch.txt");
      Seed(repo, "docs", ".stratum/conversation", "docs/keep.txt", "docs seed");
      // These edits come after the last seed, so both files show as uncommitted changes: a.txt
      // against "first\n" and keep.txt against the empty file committed for it.
      File.WriteAllText(change, "second while agent works\n");
      File.WriteAllText(keep, "work meanwhile\n");
      // Six hex digits of a fresh GUID give each run its own temporary folder name.
      var tmp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
         ".stratum", "tmp", $"harness-{Guid.NewGuid().ToString("N")[..6]}");
      Directory.CreateDirectory(tmp);
      // The GUID names the JSONL file and is later matched against the tree node's Name.
      var id = Guid.NewGuid().ToString();
      var rowsPath = Path.Combine(tmp, id + ".jsonl");
      var lines = new List<string>();
      // Builds 12 chapters, each a user request followed by an eight-line tool output; only
      // chapter 2 also gets one tool call writing to a.txt and its matching result row.
      for (var i = 1; i <= 12; i++) {
         lines.Add(Row("user", i != 2 ? $"Scenario request {i}, part {i}." : "Scenario request for the second chapter."));
         if (i == 2) {
            lines.Add(Row("tool", new object[] {
               new Dictionary<string, object?> { ["name"] = "edit", ["edit"] = "Editing the change file." },
               new Dictionary<string, object?> { ["name"] = "tool", ["id"] = "call-1", ["action"] = "write", ["target"] = new Dictionary<string, object?> { ["path"] = change, ["kind"] = "extreme", ["text"] = "second" } } }));
            lines.Add(Row("user", new object[] {
               new Dictionary<string, object?> { ["name"] = "result", ["call"] = "call-1", ["output"] = "done" } }));
         }
         lines.Add(Row("tool", string.Join("\n", Enumerable.Range(1, 8).Select(j => $"Scenario output {i}-{j}."))));
      }
      File.WriteAllLines(rowsPath, lines);
      var made = new List<string>();
      // The exception is kept rather than thrown so cleanup still runs; it is rethrown afterwards.
      object? crash = null;
      try {
         await RefreshAsync();
         var entry = AllNodes(tree.Nodes).FirstOrDefault(n => n.Name == id);
         Check(entry != null, "Resources entry");
         tree.SelectedNode = entry;
         var chapters = mainPage.Chapters;
         await WaitForAsync(() => chapters.Chapters.Count == 12, 15000);
         Check(ChaptersOn && chapters.Visible, "chapters stay open after inner reload");
         Check(chapters.Chapters.Count == 12, "all chapters available from Planning " + chapters.Chapters.Count);
         Check(chapters.Chapters[1].Title == "Do It", $"Doing chapter title was {chapters.Chapters[1].Title}");
         Check(chapters.Chapters[1].Tools == 1 && chapters.Chapters[0].Tools == 0, "per-chapter tool counts");
         // Index 11 is the last of the 12 chapters, which the view is expected to follow once
         // loaded.
         await WaitForAsync(() => chapters.CurrentChapter == 11, 3000);
         Check(chapters.CurrentChapter == 11, $"follow re-armed after scrolling, chapter {chapters.CurrentChapter}");
         chapters.ShowChapter(1);
         Application.DoEvents();
         Check(chapters.CurrentChapter == 1, "chapters can scroll backwards");
         // 300 is applied and then reset to 240, checking that a temporary width leaves the stored
         // setting at "240" (a one-pixel difference in device units is allowed).
         ChaptersWidth = 300;
         Check(Math.Abs(chapters.Width - chapters.LogicalToDeviceUnits(300)) <= 1 && ReadSetting("ChaptersWidth") == "240", $"wide chapters must not change the window setting, saw {chapters.Width}");
         ChaptersWidth = 240;
         // First throws if no ribbon button has this text, which ends the run through the catch.
         var codeButton = Ribbon.Pages.SelectMany(p => p.Groups).SelectMany(g => g.Items).OfType<StratumRibbonButton>().First(b => b.Text == "Code Chapters");
         // Two clicks toggle the setting off and back on, so the window ends as it began.
         codeButton.PerformClick();
         Check(!ChaptersOn && !chapters.Visible && ReadSetting("CodeChapters") == "Off", "settings can turn chapters off");
         codeButton.PerformClick();
         Check(ChaptersOn && chapters.Visible && codeButton.Checked, "settings can turn chapters on");
         // The trailing comma makes the text match only request 5, which is chapter index 4.
         mainPage.FindInConversation("request 5,");
         Application.DoEvents();
         Check(chapters.MatchesIn(4) == 1, "find can highlight a chapter, found " + chapters.MatchesIn(4));
         mainPage.FindInConversation("");
         using (var scenarioShot = new Bitmap(mainPage.Width, mainPage.Height)) {
            mainPage.DrawToBitmap(scenarioShot, new Rectangle(Point.Empty, scenarioShot.Size));
            scenarioShot.Save(Path.Combine(folder, "scenario.png"));
         }
         ApplyTheme();
         await changesPanel.RefreshNowAsync();
         await WaitForAsync(() => changesPanel.TitleText.Contains("Revert repository"), 15000);
         // A missing row yields null markup, read here as empty so the regex check fails with a
         // message instead of throwing.
         var markup = changesPanel.RowMarkup(changesPanel.RowOf("src/a.txt")) ?? "";
         Check(Regex.IsMatch(markup, "<del>-image 1</del>\\s*\\n\\s*<ins>\\+image 1</ins><br>"), $"revert confirmation must separate delete and insert markup: {markup}");
         changesPanel.SelectRow(changesPanel.RowOf("src/a.txt"));
         await WaitForAsync(() => changesPanel.RevertCaption == "Restore" && changesPanel.RevertEnabled, 15000);
         Check(changesPanel.RevertCaption == "Restore" && changesPanel.RevertEnabled, "selected file revert caption was " + changesPanel.RevertCaption);
         Check(changesPanel.GoEditEnabled, "go to edit is allowed from a file diff");
         changesPanel.GoToEditNow();
         // Stays null when the conversation has no selection, which makes the following check
         // fail.
         var selectedAgo = mainPage.Chapters.Conversation.Selection is { } selection ? mainPage.AllEntries.ElementAtOrDefault(selection.Entry) : null;
         Check(changesPanel.GoEditCaption == "Back" && selectedAgo?.Text == "Conversation has now split into 2" && selectedAgo.Expanded, $"split stayed collapsed {changesPanel.GoEditCaption} {selectedAgo?.Text}");
         string? asked = null;
         // Replaces the confirmation prompt: the prompt text is recorded and the revert is always
         // confirmed.
         changesPanel.AnswerFor = prompt => {
            asked = prompt;
            return true;
         };
         await changesPanel.RevertAsync();
         Check(asked != null && asked.StartsWith("Restore all changes to:") && asked.Contains("src/a.txt") && asked.Contains("notes/change.txt") && asked.Contains("untracked/scratch.txt"), $"confirmed all files, preserving old case: {asked?.Replace('\n', '|')}");
         Check(File.ReadAllText(change) == "second while agent works\n", "only the selected file is restored");
         changesPanel.AnswerFor = _ => true;
         // Revert folders existing before this revert are recorded so the one it creates can be
         // singled out.
         var before = Directory.Exists(ChangesPanel.RevertFolder) ? Directory.GetDirectories(ChangesPanel.RevertFolder).ToHashSet() : new HashSet<string>();
         await changesPanel.RevertAsync();
         await WaitForAsync(() => changesPanel.RowOf("src/a.txt") < 0 && changesPanel.UndoRevertShown, 15000);
         made.AddRange((Directory.Exists(ChangesPanel.RevertFolder) ? Directory.GetDirectories(ChangesPanel.RevertFolder) : []).Where(d => !before.Contains(d)));
         // Line endings are normalized because the restored file may come back with CRLF.
         Check(File.ReadAllText(change).Replace("\r\n", "\n") == "first\n", "revert restored all files");
         // Exactly one new revert folder is expected, holding the text a.txt had just before the
         // revert.
         Check(made.Count == 1 && File.ReadAllText(Path.Combine(made[0], "src/a.txt")) == "second while agent works\n", "before never captured pre-go-to-edit state");
         Check(changesPanel.RowOf("src/a.txt") < 0 && changesPanel.UndoRevertShown && changesPanel.TitleText.Contains("Undo revert"), $"revert review {changesPanel.TitleText.Replace('\n', '|')}");
         await changesPanel.UndoRevertAsync();
         await WaitForAsync(() => changesPanel.RowOf("src/a.txt") >= 0 && !changesPanel.UndoRevertShown, 15000);
         Check(File.ReadAllText(change) == "second while agent works\n" && changesPanel.RowOf("src/a.txt") >= 0 && !changesPanel.UndoRevertShown, "undo restored selected file");
         changesPanel.SelectRow(changesPanel.RowOf("mine/work/keep.txt"));
         await WaitForAsync(() => changesPanel.RevertEnabled, 15000);
         asked = null;
         changesPanel.AnswerFor = prompt => {
            asked = prompt;
            // Declines this time; the checks below still expect keep.txt to be gone and the prompt
            // to mention reserved generated files.
            return false;
         };
         await changesPanel.RevertAsync();
         await WaitForAsync(() => changesPanel.UndoRevertShown, 15000);
         made.AddRange(Directory.GetDirectories(ChangesPanel.RevertFolder).Where(d => !before.Contains(d)));
         Check((asked?.Contains("reserved generated") ?? false) && !File.Exists(keep), "reserved warning still listed for cancel");
         Check(!changesPanel.GoEditEnabled || changesPanel.RowOf("mine/work/keep.txt") < 0, "reserved generated files leave session");
         await changesPanel.UndoRevertAsync();
         await WaitForAsync(() => !changesPanel.UndoRevertShown, 15000);
         Check(File.Exists(keep) && File.ReadAllText(keep) == "work meanwhile\n", "undo restores reserved file");
         // Clears the hook so later use of the panel prompts normally.
         changesPanel.AnswerFor = null;
      } catch (Exception ex) { crash = ex; }
      // Cleanup failures are ignored so they cannot hide the test result or the captured
      // exception.
      try { Directory.Delete(tmp, true); } catch (Exception) { }
      foreach (var path in made) { try { Directory.Delete(path, true); } catch (Exception) { } }
      // Refreshes after the conversation file is deleted so the tree reflects the removal.
      await RefreshAsync();
      // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
      if (crash != null) ExceptionDispatchInfo.Capture((Exception)crash).Throw();
      // Zero means every check passed.
      return failed;
   }

   /// <summary>Skins the window again in the theme in force.</summary>
   static void ApplyTheme() => StratumTheme.Apply(StratumTheme.Current);

   /// <summary>
   /// Makes each path under repo (a name with an extension is an empty file, else a folder) and commits the
   /// whole tree, starting the repository on the first call: what is written before a seed is what a revert
   /// brings back.
   /// </summary>
   static void Seed(string repo, params string[] paths) {
      // The repository is created only on the first call; later calls add commits to it. A local
      // name and email let commit run without a global Git identity.
      if (!Directory.Exists(Path.Combine(repo, ".git"))) {
         Run(repo, "init", "-q");
         Run(repo, "config", "user.name", "Lorledor");
         Run(repo, "config", "user.email", "work@test");
      }
      foreach (var path in paths.Select(p => Path.Combine(repo, p))) {
         // A path with no extension, such as ".git/STRATUM_REVERT" or "docs seed", becomes a
         // folder.
         if (!Path.HasExtension(path)) { Directory.CreateDirectory(path); continue; }
         Directory.CreateDirectory(Path.GetDirectoryName(path)!);
         // Existing files are left as they are, so content written before a seed is what gets
         // committed.
         if (!File.Exists(path)) File.WriteAllText(path, "");
      }
      Run(repo, "add", "-A");
      // --allow-empty lets a seed commit even when nothing changed since the previous one.
      Run(repo, "commit", "-q", "--allow-empty", "-m", "seed");
   }
}

/*
 * Runs a self-check of the form's file and terminal handling and returns how many checks failed.
 * It writes an 80-line scratch file under the given folder, registers a temporary area, product
 * and thread for that folder, and selects the thread in the tree. It then clicks texts in the main
 * page's conversation to open the file, and checks find, go-to, reload on append, mention into the
 * prompt, and the saved settings before and after closing. Next it opens a terminal and checks
 * output, exit codes, working folder, stop, history and settings. Every check writes one pass or
 * fail line to the log.
 */
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
	internal async Task<int> FileTestAsync(StringBuilder log, string folder)
	{
		int failed = 0;
		// The result is not checked, so the test goes on even if the form never shows within 20
		// seconds.
		await WaitUntilAsync(() => IsHandleCreated && Visible, 20000);
		Directory.CreateDirectory(Path.Combine(folder, Module.ʘ(1676)));
		// The folder is made absolute so that the thread's folder, the node lookup below and the
		// file path compare as full paths.
		folder = Path.GetFullPath(folder);
		string path = Path.Combine(folder, Module.ʘ(1676), Module.ʘ(2633));
		File.WriteAllLines(path, Enumerable.Range(1, 80).Select(i =>
		{
			if (i != 40)
			{
				if (i != 1)
				{
					return $"{Module.ʘ(2371)}{i}{Module.ʘ(2372)}{i}{Module.ʘ(2373)}";
				}
				return Module.ʘ(2374);
			}
			return Module.ʘ(2375);
		}));
		WorkThread thread = new WorkThread
		{
			Name = Module.ʘ(2376),
			Folder = folder
		};
		// The area, product and thread nesting is what RefreshTree draws, and it lets the tree
		// node carrying this thread be found.
		workIndex.Areas.Add(new WorkArea
		{
			Name = Module.ʘ(2376),
			Products = { 
			{
				new WorkProduct
				{
					Name = Module.ʘ(2422),
					Threads = { thread }
				}
			} }
		});
		RefreshTree(null, false);
		// First throws if no node's thread has this folder, which ends the test with an exception
		// rather than a failed check.
		tree.SelectedNode = Enumerable.First(AllNodes(tree.Nodes), (TreeNode node) => node.Tag is WorkThread workThread && object.Equals(workThread.Folder, folder));
		await WaitUntilAsync(() => ActiveFolder?.Thread == thread, 5000);
		StratumConversation conversation = mainPage.Conversation;
		conversation.SetEntries(new StratumConversationEntry[1]
		{
			new StratumConversationEntry(StratumConversationKind.System, Module.ʘ(2733))
		});
		conversation.Refresh();
		// The point is kept so the click happens only when the text was found; a missing point is
		// logged as a failure instead.
		Point? point = FindConversationPoint(Module.ʘ(2734));
		Check(point.HasValue, Module.ʘ(2735));
		Check(FindConversationPoint(Module.ʘ(2633)).HasValue && FindConversationPoint(Module.ʘ(2736)).HasValue && FindConversationPoint(Module.ʘ(2737)).HasValue, Module.ʘ(2738));
		if (point.HasValue)
		{
			ClickConversation(point.GetValueOrDefault());
		}
		// The cleared SuppressScroll flag is taken as the sign that the click has been handled.
		await WaitUntilAsync(() => !conversation.SuppressScroll, 5000);
		FilePage file = Enumerable.FirstOrDefault(filePages.Values);
		Check(file != null && string.Equals(file.FullPath, path, StringComparison.OrdinalIgnoreCase), Module.ʘ(2739) + file?.FullPath);
		Check(ActiveFile == file, Module.ʘ(2740));
		// This needs MarkedLine 40 and TopLine from 25 to 40. For example, TopLine 30 passes (30
		// <= 40 and 35 >= 30), while TopLine 24 fails (29 < 30).
		bool markedInView = file?.View.MarkedLine == 40 && file.View.TopLine <= 40 && file.View.TopLine + 5 >= 30;
		Check(markedInView, $"{Module.ʘ(2741)}{file?.View.TopLine}{Module.ʘ(317)}");
		Check(file?.View.Language == Module.ʘ(2742), Module.ʘ(2743));
		await Task.Delay(300);
		SaveSnapshot(Module.ʘ(2744), file);
		// The main panel is made active again before searching, since the conversation points are
		// looked up on the main page.
		dock.ActivePanel = mainPanel;
		point = FindConversationPoint(Module.ʘ(2633));
		if (point.HasValue)
		{
			ClickConversation(point.GetValueOrDefault());
		}
		// Clicking the file name again must reuse the open page, so exactly one page is still
		// expected.
		await WaitUntilAsync(() => file?.View.Pause == true, 5000);
		Check(filePages.Count == 1 && ActiveFile == file, Module.ʘ(2745));
		dock.ActivePanel = mainPanel;
		point = FindConversationPoint(Module.ʘ(2736));
		if (point.HasValue)
		{
			ClickConversation(point.GetValueOrDefault());
		}
		// This click is expected to open no further page and to leave a message in the status
		// text.
		Check(filePages.Count == 1 && statusText.Text.StartsWith(Module.ʘ(2746)), Module.ʘ(2747) + statusText.Text);
		if (file != null)
		{
			file.TestFind(Module.ʘ(2748));
			Check(file.View.MatchCount == 1 && file.FindCountText == Module.ʘ(2749), Module.ʘ(2750) + file.FindCountText);
			file.TestGoTo(Module.ʘ(2751));
			Check(file.View.MarkedLine == 10, Module.ʘ(2752) + file.View.MarkedLine);
			// TopLine is recorded before the append so the reload can be shown not to scroll or
			// lose the mark from go-to.
			int topBefore = file.View.TopLine;
			File.AppendAllText(path, Module.ʘ(2753));
			// After one appended line, 81 lines are expected within 5 seconds.
			Check(await WaitUntilAsync(() => file.View.Lines.Count == 81, 5000), Module.ʘ(2754) + file.View.Lines.Count + Module.ʘ(1805));
			Check(file.View.TopLine == topBefore && file.View.MarkedLine == 10, $"{Module.ʘ(2755)}{topBefore}{Module.ʘ(516)}{file.View.TopLine}{Module.ʘ(317)}");
			file.View.SelectLines(3, 5);
			mainPage.PromptBox.Text = Module.ʘ(74);
			file.PressMention();
			Check(mainPage.PromptBox.Text.Trim() == Module.ʘ(2756), Module.ʘ(2757) + mainPage.PromptBox.Text);
			SaveWorkIndex();
			// The saved open-files setting must start with this file's path followed by a
			// separator text.
			Check(ReadSetting(Module.ʘ(2237)).StartsWith(path + Module.ʘ(116)), Module.ʘ(2758) + ReadSetting(Module.ʘ(2237)));
			FindFilePanel(file).Close();
			await WaitUntilAsync(() => filePages.Count == 0, 5000);
			SaveWorkIndex();
			// Once the file page is closed and the index saved, the setting must equal the same
			// text used to empty the prompt box.
			Check(filePages.Count == 0 && ReadSetting(Module.ʘ(2237)) == Module.ʘ(74), Module.ʘ(2759));
		}
		// The terminal is opened for the main page and is expected to start in the thread's
		// folder.
		TerminalPage term = OpenTerminal(mainPage);
		Check(term != null && terminalPages.Count == 1 && string.Equals(term.Folder, folder, StringComparison.OrdinalIgnoreCase), Module.ʘ(2760) + term?.Folder);
		if (term != null)
		{
			Check(await RunInTerminalAsync(term, Module.ʘ(2761), 30000), Module.ʘ(2762));
			Check(term.LastOutput.Contains(Module.ʘ(2633)) && term.LastExit == 0, $"{Module.ʘ(2763)}{term.LastOutput.Trim()}{Module.ʘ(1794)}{term.LastExit}{Module.ʘ(317)}");
			await RunInTerminalAsync(term, Module.ʘ(2764), 30000);
			await RunInTerminalAsync(term, Module.ʘ(2765), 30000);
			Check(term.LastOutput.Trim() == Module.ʘ(2766) && term.Cwd.EndsWith(Module.ʘ(2767), StringComparison.OrdinalIgnoreCase), Module.ʘ(2768) + term.LastOutput.Trim() + Module.ʘ(2769) + term.Cwd);
			await RunInTerminalAsync(term, Module.ʘ(2770), 30000);
			Check(term.LastExit == 3, Module.ʘ(2771) + term.LastExit);
			await RunInTerminalAsync(term, Module.ʘ(2772), 30000);
			Check(term.LastOutput.Contains(Module.ʘ(1782)) && term.LastOutput.Contains(Module.ʘ(2773)) && term.LastExit != 0, $"{Module.ʘ(2774)}{term.LastOutput.Trim()}{Module.ʘ(1794)}{term.LastExit}{Module.ʘ(317)}");
			// Run is not awaited here, so the command is checked as still running after 800 ms,
			// then stopped and expected to end within 3 seconds.
			term.Run(Module.ʘ(2775));
			await Task.Delay(800);
			Check(term.Running, Module.ʘ(2776));
			term.Stop();
			Check(await WaitUntilAsync(() => !term.Running, 3000), Module.ʘ(2777));
			// A command run after Stop must still work and keep the working subfolder from before.
			bool ran = await RunInTerminalAsync(term, Module.ʘ(2778), 30000);
			Check(ran && term.LastOutput.Trim() == Module.ʘ(2779) && term.Cwd.EndsWith(Module.ʘ(2767), StringComparison.OrdinalIgnoreCase), Module.ʘ(2780) + term.LastOutput.Trim() + Module.ʘ(2769) + term.Cwd);
			mainPage.PromptBox.Text = Module.ʘ(74);
			term.TestToPrompt();
			Check(mainPage.PromptBox.Text.Contains(Module.ʘ(2781)) && mainPage.PromptBox.Text.Contains(Module.ʘ(2782)), Module.ʘ(2783) + mainPage.PromptBox.Text.Replace(Module.ʘ(64), Module.ʘ(397)).Replace(Module.ʘ(65), Module.ʘ(397)));
			mainPage.PromptBox.Text = Module.ʘ(74);
			Check(TermHistory.Contains(Module.ʘ(2778)) && ReadSetting(Module.ʘ(2233)).Contains(Module.ʘ(2772)), Module.ʘ(2784));
			await Task.Delay(200);
			SaveSnapshot(Module.ʘ(2785), term);
			SaveWorkIndex();
			Check(ReadSetting(Module.ʘ(2236)) == folder, Module.ʘ(2786));
			// This closes the only terminal's panel, which should also clear the saved
			// terminal-folder setting.
			terminalPages.First().Key.Close();
			await WaitUntilAsync(() => terminalPages.Count == 0 && ReadSetting(Module.ʘ(2236)) == Module.ʘ(74), 5000);
			SaveWorkIndex();
			Check(terminalPages.Count == 0 && ReadSetting(Module.ʘ(2236)) == Module.ʘ(74), Module.ʘ(2759));
		}
		// Every area with the test name is removed; the scratch file on disk stays.
		workIndex.Areas.RemoveAll((WorkArea a) => a.Name == Module.ʘ(2376));
		RefreshTree(null, false);
		return failed;
		// This local function captures log and failed, so each failed check raises the count this
		// method returns.
		void Check(bool ok, string message)
		{
			string text = Module.ʘ(2630);
			if (!ok)
			{
				log.AppendLine(text + Module.ʘ(67) + message);
				failed++;
			}
			else
			{
				log.AppendLine(text + Module.ʘ(68) + message);
			}
		}
	}

	/// <summary>The thread the main page is opened on, and its folder: what selecting a thread shows.</summary>
	private (WorkThread Thread, string? Folder)? ActiveFolder => mainPage.Target is WorkThread t ? (t, mainPage.PageFolder) : null;

	/// <summary>Where a text shows in the main page's conversation (scrolled into view), or null.</summary>
	private Point? FindConversationPoint(string text) => mainPage.Conversation.PointOf(text);

	/// <summary>Clicks the main page's conversation at a point, as the mouse would.</summary>
	private void ClickConversation(Point at) => mainPage.Conversation.ClickAt(at);

	/// <summary>Runs a command in the terminal and waits until it is done; false when ms passed first.</summary>
	private static async Task<bool> RunInTerminalAsync(TerminalPage term, string command, int ms)
	{
		// If the time runs out, the command is left running and only false is returned.
		term.Run(command);
		return await WaitUntilAsync(() => !term.Running, ms);
	}

	/// <summary>A page as it is drawn, saved as a PNG in the temp folder (as the background probe's picture is).</summary>
	private static void SaveSnapshot(string name, Control? page)
	{
		if (page == null)
			return;
		// Width and height are kept at least 1 because Bitmap rejects zero sizes, which a page
		// that is not laid out can have.
		using var shot = new Bitmap(Math.Max(1, page.Width), Math.Max(1, page.Height));
		page.DrawToBitmap(shot, new Rectangle(0, 0, shot.Width, shot.Height));
		// A name without an extension gets ".png" appended.
		shot.Save(Path.Combine(Path.GetTempPath(), Path.HasExtension(name) ? name : name + ".png"));
	}
}

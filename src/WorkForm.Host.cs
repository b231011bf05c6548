/*
 * Manages the settings each page sends with (model, effort, fast mode and browser), plus the
 * IWorkHost members for sessions and threads, the usage and context bars, tray notifications,
 * keeping the machine awake, and saving the index and settings. A setting is read through
 * OwnChoice for the page itself and through ChoiceLevels for the levels above it. ChoiceFor merges
 * those levels, and WhereFrom reports which level supplied a value. Toolbar edits go through
 * ChoiceEdited, FastClicked or ChromeClicked into SaveChoice. ShowChoices then redraws the
 * toolbar, with the showingChoices flag stopping those redraws from being saved back. Global
 * settings live in one JSON file that is read whole on each ReadSetting call and rewritten whole
 * on each WriteSetting call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
	/// <summary>
	/// A session's settings come from Drafts under keys ending in its id, with a missing key read
	/// as "". A thread uses ThreadChoice, and anything else uses GlobalChoice. An empty string
	/// means nothing is set at this level.
	/// </summary>
	private Choice OwnChoice(object target)
	{
		if (target is SessionInfo session)
		{
			return new Choice(Drafts.Of("work.model." + session.Id) ?? "", Drafts.Of("work.effort." + session.Id) ?? "", Drafts.Of("work.fast." + session.Id) ?? "", Drafts.Of("work.chrome." + session.Id) ?? "");
		}
		if (target is WorkThread thread)
		{
			return ThreadChoice(thread);
		}
		return GlobalChoice;
	}

	public Choice ChoiceFor(object target)
	{
		// The page's own choice is the seed, and each level from ChoiceLevels is applied with Over in the
		// order given.
		return ChoiceLevels(target).Aggregate(OwnChoice(target), (Choice c, (string, Choice) level) => c.Over(level.Item2));
	}

	/// <summary>
	/// Walks the levels in order and returns the label and value of the first level whose picked
	/// field is non-empty. For example, if the first level has Model "" and the second has a model,
	/// the second's pair is returned. It gives ("", "") when no level sets the field.
	/// </summary>
	private (string, string) WhereFrom(object target, Func<Choice, string> pick)
	{
		foreach (var (why, c) in ChoiceLevels(target))
		{
			if (pick(c).Length > 0)
			{
				return (why, pick(c));
			}
		}
		return ("", "");
	}

	/// <summary>The thread or session a page sends for, short, for the tooltips.</summary>
	private static string Describe(object target)
	{
		if (target is SessionInfo)
		{
			return "this session";
		}
		if (target is WorkThread workThread)
		{
			return "the thread \"" + workThread.Name + "\"";
		}
		return "this page";
	}

	/// <summary>Shows the shown page's settings in the toolbar.</summary>
	private void ShowChoices()
	{
		// The toolbar has not been built yet.
		if (modelPicker == null)
		{
			return;
		}
		object target = ActivePage.Target;
		Choice choice = OwnChoice(target);
		// Setting the pickers below raises their change events, and this flag makes ChoiceEdited
		// ignore those events instead of saving them. The finally block clears the flag even if a
		// step throws.
		showingChoices = true;
		try
		{
			ShowChoicesIn(modelPicker, ModelList, WhereFrom(target, (Choice c) => c.Model), choice.Model, "Default");
			ShowChoicesIn(effortPicker, Choices.Efforts, WhereFrom(target, (Choice c) => c.Effort), choice.Effort, "Default");
			// The button shows the merged value, and anything other than "on" counts as off.
			bool fastOn = ChoiceFor(target).Fast == "on";
			fastButton.Checked = fastOn;
			var (fastFrom, fastValue) = WhereFrom(target, (Choice c) => c.Fast);
			// "from" is added only when the page has no value of its own and some level supplies
			// one.
			fastButton.ToolTip = (fastOn ? "Fast mode: on" : "Fast mode: off") + ", for " + Describe(target) + ((choice.Fast.Length == 0 && fastValue.Length > 0) ? ", from " + fastFrom : "") + "\r\nClick to turn " + (fastOn ? "off" : "on") + ".";
			bool chromeOn = ChoiceFor(target).Chrome == "on";
			chromeButton.Checked = chromeOn;
			var (chromeFrom, chromeValue) = WhereFrom(target, (Choice c) => c.Chrome);
			chromeButton.ToolTip = (chromeOn ? "Chrome: on" : "Chrome: off") + ", for " + Describe(target) + ((choice.Chrome.Length == 0 && chromeValue.Length > 0) ? ", from " + chromeFrom : "") + "\r\nClick to turn " + (chromeOn ? "off" : "on") + ", for the browser to use you signed in.";
		}
		finally
		{
			showingChoices = false;
		}
	}

	/// <summary>
	/// Writes to the same three stores that OwnChoice reads, so a saved choice reads back
	/// unchanged. A thread is kept on the object and then in the index, which SaveWorkIndex refuses
	/// to write when the index could not be loaded.
	/// </summary>
	private void SaveChoice(object target, Choice choice)
	{
		if (target is SessionInfo session)
		{
			Drafts.Set("work.model." + session.Id, choice.Model);
			Drafts.Set("work.effort." + session.Id, choice.Effort);
			Drafts.Set("work.fast." + session.Id, choice.Fast);
			Drafts.Set("work.chrome." + session.Id, choice.Chrome);
			return;
		}
		if (target is WorkThread t)
		{
			t.Model = choice.Model;
			t.Effort = choice.Effort;
			t.Fast = choice.Fast;
			t.Chrome = choice.Chrome;
			SaveWorkIndex();
			return;
		}
		WriteSetting("WorkModel", choice.Model);
		WriteSetting("WorkEffort", choice.Effort);
		WriteSetting("WorkFast", choice.Fast);
		WriteSetting("WorkChrome", choice.Chrome);
	}

	/// <summary>The toolbar changed a page's setting.</summary>
	private void ChoiceEdited()
	{
		if (showingChoices)
		{
			return;
		}
		object target = ActivePage.Target;
		Choice choice = OwnChoice(target);
		// Only model and effort come from the pickers. Fast mode and the browser setting keep the
		// page's own values.
		Choice edited = choice with
		{
			Model = Choices.ValueOf(ModelList, modelPicker.EditValue as string ?? ""),
			Effort = Choices.ValueOf(Choices.Efforts, effortPicker.EditValue as string ?? "")
		};
		// Record equality means nothing is saved or reported when the pickers still match what is
		// stored.
		if (edited == choice)
		{
			return;
		}
		SaveChoice(target, edited);
		Choice effective = ChoiceFor(target);
		// The status shows the merged result across levels, not just the value that was edited.
		string model = ((effective.Model.Length > 0) ? Choices.LabelOf(ModelList, effective.Model) : "Default");
		string effort = ((effective.Effort.Length > 0) ? (Choices.LabelOf(Choices.Efforts, effective.Effort).ToLowerInvariant() + " effort") : "Default effort");
		SetStatus(model + " " + effort + ", for " + Describe(target) + ".");
		// Deferred so the toolbar is redrawn after the current picker event has finished.
		BeginInvoke(new Action(ShowChoices));
	}

	/// <summary>Fast mode toggled for the shown page's settings.</summary>
	private void FastClicked()
	{
		object target = ActivePage.Target;
		// The flip is based on the merged value but stored as the page's own. For example, an
		// inherited "on" with an own value of "" saves an own value of "off", so this page keeps
		// its setting even if the level above changes.
		bool wasOn = ChoiceFor(target).Fast == "on";
		SaveChoice(target, OwnChoice(target) with
		{
			Fast = wasOn ? "off" : "on"
		});
		ShowChoices();
		string now = (wasOn ? "off" : "on");
		SetStatus("Fast mode " + now + ", for " + Describe(target) + ".");
	}

	/// <summary>The browser toggled for the shown page's settings.</summary>
	internal void ChromeClicked()
	{
		object target = ActivePage.Target;
		bool wasOn = ChoiceFor(target).Chrome == "on";
		SaveChoice(target, OwnChoice(target) with
		{
			Chrome = wasOn ? "off" : "on"
		});
		ShowChoices();
		string now = (wasOn ? "off" : "on");
		string status = "Chrome " + now + ", for " + Describe(target) + ".";
		string hint = (wasOn ? "" : " The next prompt opens it.");
		SetStatus(status + hint);
	}

	WorkIndex IWorkHost.Index => workIndex;

	IReadOnlyList<SessionInfo> IWorkHost.Sessions => sessions;

	/// <summary>
	/// Gives null for an id not in sessionsByKey.
	/// </summary>
	public SessionInfo? SessionById(string id)
	{
		if (!sessionsByKey.TryGetValue(id, out var session))
		{
			return null;
		}
		return session;
	}

	bool IWorkHost.IsOpenElsewhere(string id)
	{
		return openElsewhere.Contains(id);
	}

	HashSet<string> IWorkHost.Ours => ownedSessions;

	/// <summary>After a turn: lists the sessions again, re-reads the one sent to, and keeps it ours so cleanup leaves it.</summary>
	async Task IWorkHost.AfterSendAsync(string sessionId, bool select)
	{
		// Marked as ours before the await, so the session is already kept while it is re-read.
		ownedSessions.Add(sessionId);
		await ShowSessionAsync(sessionId, select);
	}

	/// <summary>
	/// A listed session is renamed through RenameSession. An unlisted id gets its name written
	/// straight into the index, and an empty title removes the name. The returned text describes
	/// the result.
	/// </summary>
	string IWorkHost.TitleSession(string id, string title)
	{
		title = title.Trim();
		SessionInfo? val = SessionById(id);
		if (val != null)
		{
			RenameSession(val, title, false);
		}
		else
		{
			if (title.Length == 0)
			{
				workIndex.Names.Remove(id);
			}
			else
			{
				workIndex.Names[id] = title;
			}
			SaveWorkIndex();
		}
		if (title.Length != 0)
		{
			return "Now titled \"" + title + "\".";
		}
		return "Back to its own title.";
	}

	public void SaveIndex()
	{
		SaveWorkIndex();
	}

	void IWorkHost.Status(string text)
	{
		SetStatus(text);
	}

	void IWorkHost.ShowUsage(Usage u)
	{
		// The usage is also stored as JSON under LastUsage, so LoadUsage can redraw the bars on
		// the next start.
		ShowUsageBars(u);
		WriteSetting("LastUsage", JsonSerializer.Serialize(u));
	}

	private void ShowUsageBars(Usage usage)
	{
		double fiveHour = CurrentShare(usage.FiveHour, usage.FiveHourResets).Item1;
		double sevenDay = CurrentShare(usage.SevenDay, usage.SevenDayResets).Item1;
		secondUsage.Value = fiveHour;
		thirdUsage.Value = sevenDay;
		// A negative raw value means no figure has arrived yet, so the tooltip says so instead of
		// showing a share.
		secondUsage.ToolTip = !(usage.FiveHour < 0.0) ? $"{fiveHour:0}% used, resetting {usage.FiveHourResets:t}." : "Awaiting data.";
		thirdUsage.ToolTip = !(usage.SevenDay < 0.0) ? $"{sevenDay:0}% used, resetting {usage.SevenDayResets:ddd d MMM, HH:mm}." : "Awaiting data.";
	}

	/// <summary>
	/// Any missing, empty or unreadable saved value is ignored and the bars are left as they were.
	/// </summary>
	private void LoadUsage()
	{
		try
		{
			string saved = ReadSetting("LastUsage");
			if (saved != null && saved.Length > 0)
			{
				Usage? usage = JsonSerializer.Deserialize<Usage>(saved);
				if (usage != null)
				{
					ShowUsageBars(usage);
				}
			}
		}
		catch (Exception)
		{
		}
	}

	public long? WindowFor(string model)
	{
		if (!modelWindows.TryGetValue(model, out var value))
		{
			return null;
		}
		return value;
	}

	/// <summary>
	/// The settings file is rewritten only when a model's window is new or has changed, not on
	/// every turn.
	/// </summary>
	public void RememberWindow(string model, long window)
	{
		if (!modelWindows.TryGetValue(model, out var value) || value != window)
		{
			modelWindows[model] = window;
			WriteSetting("ModelWindows", JsonSerializer.Serialize(modelWindows));
		}
	}

	public void ContextChanged(SessionPage page)
	{
		if (page == ActivePage)
		{
			ShowContext(page);
		}
	}

	private void ShowContext(SessionPage page)
	{
		// With nothing sent, the bar is set to -1 with no text.
		if (page.ContextTokens <= 0)
		{
			firstUsage.Value = -1.0;
			firstUsage.ValueText = "";
			firstUsage.ToolTip = "Nothing sent yet.";
			return;
		}
		long? window = WindowFor(page.ContextModel);
		// With no known window, 150,000 tokens assumes a size of 200,000, giving 0.75. 250,000
		// tokens assumes 1,000,000, giving 0.25.
		long size = window ?? ((page.ContextTokens > 200000) ? 1000000 : 200000);
		firstUsage.Value = (double)page.ContextTokens / (double)size;
		firstUsage.ValueText = Short(page.ContextTokens) + " / " + Short(size);
		// The hourglass and spaces are stripped from the start of the tab title.
		firstUsage.ToolTip = $"{page.ContextTokens:#,0} of {size:#,0} tokens this answer, in {page.TabTitle.TrimStart('⏳', ' ')}" + ((page.ContextModel.Length > 0) ? (", on " + page.ContextModel) : "") + (window.HasValue ? "." : "'s window size is not known, so this assumes \r\nthe usual 200,000, or 1M where an answer already passed it.");
	}

	/// <summary>
	/// 999 gives "999", 1,500 gives "1.5k", and 1,200,000 gives "1.2M". Rounding can show 999,999
	/// as "1000k".
	/// </summary>
	private static string Short(long n)
	{
		if (n < 1000000)
		{
			if (n < 1000)
			{
				return n.ToString();
			}
			return $"{(double)n / 1000.0:0.#}k";
		}
		return $"{(double)n / 1000000.0:0.#}M";
	}

	/// <summary>
	/// Any value other than "off", including a missing one read as "", counts as on.
	/// </summary>
	public bool NotifyOn => ReadSetting("WorkNotify") != "off";

	public bool AwakeOn => ReadSetting("WorkAwake") != "off";

	internal bool AwakeHeld { get; private set; }

	internal string? LastNote { get; private set; }

	/// <summary>
	/// When set, notifications are sent even while this form is the active one.
	/// </summary>
	internal bool PretendBehind { get; set; }

	public void AnswerEnded(SessionPage page, string answer, bool stopped)
	{
		// Turn pages and the worktree refresh run whether or not a notification follows.
		OpenTurnPages(page, stopped);
		if (worktreesDock.Visibility == StratumDockVisibility.Visible)
		{
			worktreesPanel.RefreshAsync();
		}
		if (!NotifyOn || (Form.ActiveForm == this && !PretendBehind) || IsDisposed)
		{
			return;
		}
		string text = (page.Target is SessionInfo session) ? Transcripts.Shorten(session.Title, 60) : page.TabTitle;
		string notification;
		if (stopped)
		{
			notification = "Stopped.";
		}
		else if (answer != null && answer.Length > 0)
		{
			// Line breaks become spaces so the answer fits one balloon, and it is then shortened
			// to 220.
			notification = Transcripts.Shorten(answer.Replace("\r\n", " ").Replace('\n', ' ').Trim(), 220);
		}
		else
		{
			notification = "Answered.";
		}
		Notify("Stratum \u2014 " + text, notification, page);
	}

	public void Waiting(SessionPage page, string what)
	{
		if (NotifyOn && (Form.ActiveForm != this || PretendBehind) && !IsDisposed)
		{
			string text = (page.Target is SessionInfo session) ? Transcripts.Shorten(session.Title, 60) : page.TabTitle;
			Notify("Stratum \u2014 " + text, what, page);
		}
	}

	/// <summary>
	/// The tray icon and its handlers are created once, on first use. Each call replaces trayTarget
	/// and traySessionId, so a click opens only the latest notice.
	/// </summary>
	private void Notify(string title, string text, SessionPage page, string? sessionId = null)
	{
		if (trayIcon == null)
		{
			trayIcon = new NotifyIcon
			{
				Text = "Stratum",
				Icon = base.Icon ?? SystemIcons.Application
			};
			trayIcon.BalloonTipClicked += TrayBalloonClicked;
			trayIcon.Click += TrayIconClicked;
		}
		trayTarget = page;
		traySessionId = sessionId;
		LastNote = title + " — " + text;
		trayIcon.Visible = true;
		trayIcon.ShowBalloonTip(8000, title, text, ToolTipIcon.None);
		SessionPage.Flash(this);
	}

	/// <summary>
	/// Brings the window forward and shows the noted page if it still exists. Otherwise it falls
	/// back to the session id by refreshing the tree and showing the main page. The tray icon is
	/// then hidden.
	/// </summary>
	private void OpenNotedPage()
	{
		if (WindowState == FormWindowState.Minimized)
		{
			WindowState = FormWindowState.Normal;
		}
		Activate();
		SessionPage? p = trayTarget;
		if (p != null && !p.IsDisposed)
		{
			if (p == mainPage)
			{
				ShowMainPage();
			}
			else
			{
				ActivatePage(p);
			}
		}
		else
		{
			string? sessionId = traySessionId;
			if (sessionId != null)
			{
				RefreshTree(sessionId, false);
				ShowMainPage();
			}
		}
		if (trayIcon != null)
		{
			trayIcon.Visible = false;
		}
	}

	protected override void OnActivated(EventArgs e)
	{
		base.OnActivated(e);
		// Returning to the window hides the tray icon.
		if (trayIcon != null)
		{
			trayIcon.Visible = false;
		}
	}

	private void HoldAwake()
	{
		// The machine is kept awake only while the setting is on and some live page is running.
		// SetThreadExecutionState is called only when that state changes, and calling it with
		// esContinuous alone releases the earlier request.
		bool hold = AwakeOn && sessionPages.Values.Any((SessionPage p) => p.Running && !p.IsDisposed);
		if (hold != AwakeHeld)
		{
			SetThreadExecutionState(hold ? esContinuous | esSystemRequired : esContinuous);
			AwakeHeld = hold;
		}
	}

	public void RunningChanged()
	{
		HoldAwake();
		stopButton.Enabled = ActivePage.Running;
		foreach (var (panel, page) in sessionPages)
		{
			// mainPage's panel is skipped here. Its title goes to mainPanel below, with two leading spaces.
			if (page != mainPage)
			{
				panel.Text = page.TabTitle;
				panel.Hint = page.TabHint;
			}
		}
		mainPanel.TabText = "  " + mainPage.TabTitle;
		SessionPage sessionPage = activePage;
		// The changes panel hears about a finished answer only for the active page, and only if it
		// has not been disposed.
		if (sessionPage != null && !sessionPage.Running && !sessionPage.IsDisposed)
		{
			changesPanel.AnswerFinished(sessionPage);
		}
	}

	/// <summary>
	/// Tries in order: the thread's own folder, then the Cwd of its most recently written known
	/// session, then the owning entry's DefaultFolder. It returns null if none of these is set.
	/// </summary>
	public string? FolderFor(WorkThread t)
	{
		if (t.Folder.Length > 0)
		{
			return t.Folder;
		}
		string? cwd = t.Sessions.Where(sessionsByKey.ContainsKey).Select<string, SessionInfo>(KnownSession).OrderByDescending((SessionInfo s) => s.LastWrite).FirstOrDefault()?.Cwd;
		if (cwd != null && cwd.Length > 0)
		{
			return cwd;
		}
		string? folder = workIndex.Owner(t)?.Item1.DefaultFolder;
		return (folder != null && folder.Length > 0) ? folder : null;
	}

	private void ShowPageState(SessionPage page)
	{
		// Skipped while the tree is being filled.
		if (fillingTree)
		{
			return;
		}
		object target = page.Target;
		TreeNode? node;
		if (target is SessionInfo session)
		{
			node = AllNodes(tree.Nodes).FirstOrDefault((TreeNode n) => n.Tag == session);
		}
		else if (target is WorkThread thread)
		{
			node = AllNodes(tree.Nodes).FirstOrDefault((TreeNode n) => n.Tag == thread);
		}
		else
		{
			node = null;
		}
		if (node == null || tree.SelectedNode == node)
		{
			return;
		}
		// This flag lets the tree's selection handling tell that the change came from a page and
		// not from the user.
		selectingFromPage = true;
		try
		{
			tree.SelectedNode = node;
			node.EnsureVisible();
		}
		finally
		{
			selectingFromPage = false;
		}
	}

	/// <summary>
	/// On failure it warns, marks the index unreadable and returns an empty index. From then on
	/// SaveWorkIndex refuses to save, so the empty index never replaces the file on disk.
	/// </summary>
	private WorkIndex LoadIndex()
	{
		try
		{
			return WorkIndex.Load();
		}
		catch (Exception ex)
		{
			StratumMessageBox.Show("Stratum could not read " + WorkIndex.IndexPath + ": " + ex.Message, "Stratum");
			indexUnreadable = true;
			return new WorkIndex();
		}
	}

	private void SaveWorkIndex()
	{
		if (indexUnreadable)
		{
			SetStatus("Not saved: the folder's index could not be read, and was left alone.");
			return;
		}
		try
		{
			workIndex.Save();
		}
		catch (Exception ex)
		{
			SetStatus("Could not save the index: " + ex.Message);
		}
	}

	private static string SettingsPath => Path.Combine(WorkIndex.Folder, "work-settings.json");

	/// <summary>
	/// Session pages keep line count and zoom per session in Drafts. Other pages share
	/// defaultBoxLines and defaultZoom, which are written to the settings file.
	/// </summary>
	private void AttachPage(SessionPage page, string? sessionId = null)
	{
		if (sessionId != null)
		{
			string lines = "work.lines." + sessionId;
			int boxLines;
			// Per-session values live under keys ending in sessionId. A missing or unparsable one falls
			// back to the global defaultBoxLines or defaultZoom.
			page.BoxLines = (int.TryParse(Drafts.Of(lines), out boxLines) ? boxLines : defaultBoxLines);
			page.BoxLinesChanged += delegate
			{
				Drafts.Set(lines, page.BoxLines.ToString());
			};
			string key = "work.zoom." + sessionId;
			int zoom;
			page.Zoom = (int.TryParse(Drafts.Of(key), out zoom) ? zoom : defaultZoom);
			page.ZoomChanged += delegate
			{
				Drafts.Set(key, page.Zoom.ToString());
			};
		}
		else
		{
			page.BoxLines = defaultBoxLines;
			// The default takes back the value as the page now holds it.
			defaultBoxLines = page.BoxLines;
			page.BoxLinesChanged += delegate
			{
				defaultBoxLines = page.BoxLines;
				// The usual 4 lines, like a zoom of 100 below, is stored as "".
				WriteSetting("WorkBoxLines", (defaultBoxLines == 4) ? "" : defaultBoxLines.ToString());
			};
			page.Zoom = defaultZoom;
			defaultZoom = page.Zoom;
			page.ZoomChanged += delegate
			{
				if (page.Zoom != defaultZoom)
				{
					defaultZoom = page.Zoom;
					WriteSetting("WorkZoom", (defaultZoom == 100) ? "" : defaultZoom.ToString());
				}
			};
		}
	}

	/// <summary>
	/// Reads the whole file on each call. A missing file, a missing key or any error gives "".
	/// </summary>
	private static string ReadSetting(string name)
	{
		try
		{
			if (File.Exists(SettingsPath))
			{
				Dictionary<string, string>? settings = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsPath));
				if (settings != null && settings.TryGetValue(name, out var value))
				{
					return value;
				}
			}
			return "";
		}
		catch (Exception)
		{
			return "";
		}
	}

	/// <summary>
	/// Rewrites the whole file with one key changed. If the file cannot be parsed or written, the
	/// exception is swallowed and nothing is saved.
	/// </summary>
	private static void WriteSetting(string name, string value)
	{
		try
		{
			Dictionary<string, string> settings = (File.Exists(SettingsPath) ? (JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsPath)) ?? new Dictionary<string, string>()) : new Dictionary<string, string>());
			settings[name] = value;
			Directory.CreateDirectory(WorkIndex.Folder);
			File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
		}
		catch (Exception)
		{
		}
	}

	private void SetStatus(string text)
	{
		statusText.Text = text;
	}

	/// <summary>
	/// Each entry holds a name, its icon when on, and its icon when off.
	/// </summary>
	private static readonly (string Name, string On, string Off)[] toggleIcons = new (string, string, string)[5]
	{
		("SplitOn", StratumIcons.ShellLayout, StratumIcons.ShellLayout1),
		("ChatsOn", StratumIcons.RightPanelOpen, StratumIcons.RightPanelClose),
		("SidebarOn", StratumIcons.LeftPanelOpen, StratumIcons.LeftPanelClose),
		("Fast", StratumIcons.Lightning, StratumIcons.LightningOff),
		("Chrome", StratumIcons.Globous, StratumIcons.GlobousOff)
	};

	private void OnLicenceChanged(object? sender, EventArgs e)
	{
		// BeginInvoke needs a window handle, so the title is not updated before one exists.
		if (IsHandleCreated)
		{
			BeginInvoke(new Action(ShowTitle));
		}
	}

	private void ShowTitle()
	{
		Text = StratumVersion.Title("Stratum");
	}

	private void ViewButtonClick(object? sender, EventArgs e)
	{
		showAll = !showAll;
		viewButton.Checked = showAll;
		// Stored as "on" or "", and the tree is then rebuilt for the new view.
		WriteSetting("WorkShowAll", showAll ? "on" : "");
		RefreshTree(null, false);
	}

	private void LayoutClick(object? sender, EventArgs e)
	{
		// Passes whether the chats panel is collapsed, so a collapsed panel is shown and an open
		// one is hidden.
		ShowChats(split.Panel1Collapsed);
	}

}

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
	private Choice OwnChoice(object target)
	{
		if (target is SessionInfo session)
		{
			return new Choice(Drafts.Of("work.model." + session.Id) ?? "", Drafts.Of("work.effort." + session.Id) ?? "", Drafts.Of("work.fast." + session.Id) ?? "", Drafts.Of("work.chrome." + session.Id) ?? "");
		}
		if (target is WorkThread thread)
		{
			return ǂǀǀǁ(thread);
		}
		return GlobalChoice;
	}

	public Choice ChoiceFor(object target)
	{
		// The page's own choice is the seed, and each level from ChoiceLevels is applied with Over in the
		// order given.
		return ChoiceLevels(target).Aggregate(OwnChoice(target), (Choice c, (string, Choice) level) => c.Over(level.Item2));
	}

	private (string, string) WhereFrom(object target, Func<Choice, string> pick)
	{
		// The first level with a non-empty value wins. ("", "") means no level sets one.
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
		if (cek == null)
		{
			return;
		}
		object target = ActivePage.Target;
		Choice choice = OwnChoice(target);
		// While this is true, ChoiceEdited returns at once, so setting the editors here is not
		// taken as a user edit. The finally block clears it even if a setter throws.
		ceo = true;
		try
		{
			cgr(cek, ModelList, WhereFrom(target, (Choice c) => c.Model), choice.Model, "Default");
			cgr(cel, Choices.Efforts, WhereFrom(target, (Choice c) => c.Effort), choice.Effort, "Default");
			bool value = ChoiceFor(target).Fast == "on";
			cem.Checked = value;
			var (text, text2) = WhereFrom(target, (Choice c) => c.Fast);
			// The source level is named only when this target has no value of its own and some
			// level supplies one.
			cem.ToolTip = (value ? "Fast mode: on" : "Fast mode: off") + ", for " + Describe(target) + ((choice.Fast.Length == 0 && text2.Length > 0) ? ", from " + text : "") + "\r\nClick to turn " + (value ? "off" : "on") + ".";
			bool value2 = ChoiceFor(target).Chrome == "on";
			cen.Checked = value2;
			var (text3, text4) = WhereFrom(target, (Choice c) => c.Chrome);
			cen.ToolTip = (value2 ? "Chrome: on" : "Chrome: off") + ", for " + Describe(target) + ((choice.Chrome.Length == 0 && text4.Length > 0) ? ", from " + text3 : "") + "\r\nClick to turn " + (value2 ? "off" : "on") + ", for the browser to use you signed in.";
		}
		finally
		{
			ceo = false;
		}
	}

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
		if (ceo)
		{
			return;
		}
		object target = ActivePage.Target;
		Choice choice = OwnChoice(target);
		// Only model and effort come from the editors. Fast and chrome keep the page's own values.
		Choice b = choice with
		{
			Model = Choices.ValueOf(ModelList, cek.EditValue as string ?? ""),
			Effort = Choices.ValueOf(Choices.Efforts, cel.EditValue as string ?? "")
		};
		// Nothing is saved or announced when the editors hold what is already stored.
		if (b == choice)
		{
			return;
		}
		SaveChoice(target, b);
		Choice e = ChoiceFor(target);
		string text = ((e.Model.Length > 0) ? Choices.LabelOf(ModelList, e.Model) : "Default");
		string v = ((e.Effort.Length > 0) ? (Choices.LabelOf(Choices.Efforts, e.Effort).ToLowerInvariant() + " effort") : "Default effort");
		SetStatus(text + " " + v + ", for " + Describe(target) + ".");
		// Refreshes after the editor's change event has finished, not inside it.
		BeginInvoke(new Action(ShowChoices));
	}

	/// <summary>Fast mode toggled for the shown page's settings.</summary>
	private void FastClicked()
	{
		object target = ActivePage.Target;
		// Toggles against the effective value, not the page's own one, and writes the result at
		// the page's own level. An inherited "on" thus becomes an own "off".
		bool flag = ChoiceFor(target).Fast == "on";
		SaveChoice(target, OwnChoice(target) with
		{
			Fast = flag ? "off" : "on"
		});
		ShowChoices();
		string v = (flag ? "off" : "on");
		SetStatus("Fast mode " + v + ", for " + Describe(target) + ".");
	}

	/// <summary>The browser toggled for the shown page's settings.</summary>
	internal void ChromeClicked()
	{
		object target = ActivePage.Target;
		bool flag = ChoiceFor(target).Chrome == "on";
		SaveChoice(target, OwnChoice(target) with
		{
			Chrome = flag ? "off" : "on"
		});
		ShowChoices();
		string v = (flag ? "off" : "on");
		string text2 = "Chrome " + v + ", for " + Describe(target) + ".";
		string v2 = (flag ? "" : " The next prompt opens it.");
		SetStatus(text2 + v2);
	}

	WorkIndex IWorkHost.Index => bzx;

	IReadOnlyList<SessionInfo> IWorkHost.Sessions => bzy;

	public SessionInfo? SessionById(string id)
	{
		if (!bzz.TryGetValue(id, out var value))
		{
			return null;
		}
		return value;
	}

	bool IWorkHost.IsOpenElsewhere(string id)
	{
		return ccu.Contains(id);
	}

	HashSet<string> IWorkHost.Ours => ccq;

	/// <summary>After a turn: lists the sessions again, re-reads the one sent to, and keeps it ours so cleanup leaves it.</summary>
	async Task IWorkHost.AfterSendAsync(string sessionId, bool select)
	{
		ccq.Add(sessionId);
		await ShowSessionAsync(sessionId, select);
	}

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
			// An empty title drops the stored name, so the session shows its own title again.
			if (title.Length == 0)
			{
				bzx.Names.Remove(id);
			}
			else
			{
				bzx.Names[id] = title;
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
		ShowUsageBars(u);
		// Kept so LoadUsage can fill the bars at start, before fresh data arrives.
		WriteSetting("LastUsage", JsonSerializer.Serialize(u));
	}

	private void ShowUsageBars(Usage usage)
	{
		double fiveHour = cgs(usage.FiveHour, usage.FiveHourResets).Item1;
		double sevenDay = cgs(usage.SevenDay, usage.SevenDayResets).Item1;
		ccm.Value = fiveHour;
		ccn.Value = sevenDay;
		// A negative share means no data has arrived yet.
		ccm.ToolTip = !(usage.FiveHour < 0.0) ? $"{fiveHour:0}% used, resetting {usage.FiveHourResets:t}." : "Awaiting data.";
		ccn.ToolTip = !(usage.SevenDay < 0.0) ? $"{sevenDay:0}% used, resetting {usage.SevenDayResets:ddd d MMM, HH:mm}." : "Awaiting data.";
	}

	private void LoadUsage()
	{
		// A missing or unreadable saved value is ignored and leaves the bars as they are.
		try
		{
			string text = ReadSetting("LastUsage");
			if (text != null && text.Length > 0)
			{
				Usage? usage = JsonSerializer.Deserialize<Usage>(text);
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
		if (!ceq.TryGetValue(model, out var value))
		{
			return null;
		}
		return value;
	}

	public void RememberWindow(string model, long window)
	{
		// Writes only on a new or changed window, not on every report.
		if (!ceq.TryGetValue(model, out var value) || value != window)
		{
			ceq[model] = window;
			WriteSetting("ModelWindows", JsonSerializer.Serialize(ceq));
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
		// Zero or negative tokens clear the meter with -1 and empty text.
		if (page.ContextTokens <= 0)
		{
			ccl.Value = -1.0;
			ccl.ValueText = "";
			ccl.ToolTip = "Nothing sent yet.";
			return;
		}
		long? window = WindowFor(page.ContextModel);
		// With the window unknown, 200,000 is assumed, or 1,000,000 once the tokens pass 200,000.
		// For example, 250,000 tokens give 0.25 and "250k / 1M".
		long size = window ?? ((page.ContextTokens > 200000) ? 1000000 : 200000);
		ccl.Value = (double)page.ContextTokens / (double)size;
		ccl.ValueText = Short(page.ContextTokens) + " / " + Short(size);
		ccl.ToolTip = $"{page.ContextTokens:#,0} of {size:#,0} tokens this answer, in {page.TabTitle.TrimStart('⏳', ' ')}" + ((page.ContextModel.Length > 0) ? (", on " + page.ContextModel) : "") + (window.HasValue ? "." : "'s window size is not known, so this assumes \r\nthe usual 200,000, or 1M where an answer already passed it.");
	}

	/// <summary>
	/// 999 gives "999", 1,500 gives "1.5k" and 1,234,567 gives "1.2M". Values from 999,950 up to
	/// 999,999 print as "1000k".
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
	/// Anything but "off" counts as on, including an absent setting.
	/// </summary>
	public bool NotifyOn => ReadSetting("WorkNotify") != "off";

	public bool AwakeOn => ReadSetting("WorkAwake") != "off";

	internal bool AwakeHeld { get; private set; }

	internal string? LastNote { get; private set; }

	internal bool PretendBehind { get; set; }

	public void AnswerEnded(SessionPage page, string answer, bool stopped)
	{
		ǁʘǃ(page, stopped);
		if (cbu.Visibility == StratumDockVisibility.Visible)
		{
			cbo.RefreshAsync();
		}
		// No note while this window is active (unless PretendBehind is set) or once it is
		// disposed.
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

	private void Notify(string title, string text, SessionPage page, string? sessionId = null)
	{
		if (cer == null)
		{
			cer = new NotifyIcon
			{
				Text = "Stratum",
				Icon = base.Icon ?? SystemIcons.Application
			};
			cer.BalloonTipClicked += ǂǁǀǂ;
			cer.Click += ǃǁǀǂ;
		}
		// Each note replaces the page and session id that a click on the balloon opens.
		ces = page;
		cct = sessionId;
		LastNote = title + " — " + text;
		// Shown only while a note is pending. Activation and opening the note hide it again.
		cer.Visible = true;
		cer.ShowBalloonTip(8000, title, text, ToolTipIcon.None);
		SessionPage.Flash(this);
	}

	private void ǀǃǀǁ()
	{
		if (WindowState == FormWindowState.Minimized)
		{
			WindowState = FormWindowState.Normal;
		}
		Activate();
		SessionPage? p = ces;
		// If the noted page is closed, the session id, when given, is used instead.
		if (p != null && !p.IsDisposed)
		{
			if (p == caz)
			{
				ǃǂʘ();
			}
			else
			{
				ActivatePage(p);
			}
		}
		else
		{
			string? text = cct;
			if (text != null)
			{
				ʘǃ(text, false);
				ǃǂʘ();
			}
		}
		if (cer != null)
		{
			cer.Visible = false;
		}
	}

	protected override void OnActivated(EventArgs e)
	{
		base.OnActivated(e);
		if (cer != null)
		{
			cer.Visible = false;
		}
	}

	private void HoldAwake()
	{
		// Held only when the setting allows it and some live page is running. The system call is
		// made only when that changes.
		bool flag = AwakeOn && cce.Values.Any((SessionPage p) => p.Running && !p.IsDisposed);
		if (flag != AwakeHeld)
		{
			SetThreadExecutionState(flag ? 2147483649u : 2147483648u);
			AwakeHeld = flag;
		}
	}

	public void RunningChanged()
	{
		HoldAwake();
		ccf.Enabled = ActivePage.Running;
		foreach (var (panel, page) in cce)
		{
			// caz's panel is skipped here. Its title goes to cba below, with two leading spaces.
			if (page != caz)
			{
				panel.Text = page.TabTitle;
				panel.Hint = page.TabHint;
			}
		}
		cba.TabText = "  " + caz.TabTitle;
		SessionPage sessionPage = ccd;
		if (sessionPage != null && !sessionPage.Running && !sessionPage.IsDisposed)
		{
			cbb.AnswerFinished(sessionPage);
		}
	}

	public string? FolderFor(WorkThread t)
	{
		// Order: the thread's own folder, then the cwd of its most recently written session still
		// known, then the owner's default folder. Null when none is set.
		if (t.Folder.Length > 0)
		{
			return t.Folder;
		}
		string? cwd = t.Sessions.Where(bzz.ContainsKey).Select<string, SessionInfo>(ʘǁǀǂ).OrderByDescending((SessionInfo s) => s.LastWrite).FirstOrDefault()?.Cwd;
		if (cwd != null && cwd.Length > 0)
		{
			return cwd;
		}
		string? folder = bzx.Owner(t)?.Item1.DefaultFolder;
		return (folder != null && folder.Length > 0) ? folder : null;
	}

	private void ShowPageState(SessionPage page)
	{
		if (caw)
		{
			return;
		}
		object target = page.Target;
		TreeNode? node;
		if (target is SessionInfo session)
		{
			node = ǁǀǂ(cab.Nodes).FirstOrDefault((TreeNode n) => n.Tag == session);
		}
		else if (target is WorkThread thread)
		{
			node = ǁǀǂ(cab.Nodes).FirstOrDefault((TreeNode n) => n.Tag == thread);
		}
		else
		{
			node = null;
		}
		if (node == null || cab.SelectedNode == node)
		{
			return;
		}
		// True only while the selection is set from here.
		cev = true;
		try
		{
			cab.SelectedNode = node;
			node.EnsureVisible();
		}
		finally
		{
			cev = false;
		}
	}

	private WorkIndex LoadIndex()
	{
		try
		{
			return WorkIndex.Load();
		}
		catch (Exception ex)
		{
			StratumMessageBox.Show("Stratum could not read " + WorkIndex.IndexPath + ": " + ex.Message, "Stratum");
			// From here on every save is refused, so the empty index returned below never
			// overwrites the file that could not be read.
			cew = true;
			return new WorkIndex();
		}
	}

	private void SaveWorkIndex()
	{
		if (cew)
		{
			SetStatus("Not saved: the folder's index could not be read, and was left alone.");
			return;
		}
		try
		{
			bzx.Save();
		}
		catch (Exception ex)
		{
			SetStatus("Could not save the index: " + ex.Message);
		}
	}

	private static string SettingsPath => Path.Combine(WorkIndex.Folder, "work-settings.json");

	private void AttachPage(SessionPage a, string? b = null)
	{
		SessionPage page = a;
		if (b != null)
		{
			string lines = "work.lines." + b;
			int value;
			// Per-session values live under keys ending in b. A missing or unparsable one falls
			// back to the global cey or cex.
			page.BoxLines = (int.TryParse(Drafts.Of(lines), out value) ? value : cey);
			page.BoxLinesChanged += delegate
			{
				Drafts.Set(lines, page.BoxLines.ToString());
			};
			string key = "work.zoom." + b;
			int value2;
			page.Zoom = (int.TryParse(Drafts.Of(key), out value2) ? value2 : cex);
			page.ZoomChanged += delegate
			{
				Drafts.Set(key, page.Zoom.ToString());
			};
		}
		else
		{
			page.BoxLines = cey;
			cey = page.BoxLines;
			page.BoxLinesChanged += delegate
			{
				cey = page.BoxLines;
				// The default of 4 lines is stored as empty, as is zoom 100 below.
				WriteSetting("WorkBoxLines", (cey == 4) ? "" : cey.ToString());
			};
			page.Zoom = cex;
			cex = page.Zoom;
			page.ZoomChanged += delegate
			{
				if (page.Zoom != cex)
				{
					cex = page.Zoom;
					WriteSetting("WorkZoom", (cex == 100) ? "" : cex.ToString());
				}
			};
		}
	}

	/// <summary>
	/// A missing file, a missing key or unreadable JSON all give "".
	/// </summary>
	private static string ReadSetting(string name)
	{
		try
		{
			if (File.Exists(SettingsPath))
			{
				Dictionary<string, string>? dictionary = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsPath));
				if (dictionary != null && dictionary.TryGetValue(name, out var value))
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

	private static void WriteSetting(string name, string value)
	{
		try
		{
			// Rewrites the whole file on each call. Any failure is swallowed, so the value may not
			// persist, and an unreadable file is left unchanged.
			Dictionary<string, string> dictionary = (File.Exists(SettingsPath) ? (JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsPath)) ?? new Dictionary<string, string>()) : new Dictionary<string, string>());
			dictionary[name] = value;
			Directory.CreateDirectory(WorkIndex.Folder);
			File.WriteAllText(SettingsPath, JsonSerializer.Serialize(dictionary));
		}
		catch (Exception)
		{
		}
	}

	private void SetStatus(string text)
	{
		cck.Text = text;
	}

	private static readonly (string Name, string On, string Off)[] ccw = new (string, string, string)[5]
	{
		("SplitOn", StratumIcons.ShellLayout, StratumIcons.ShellLayout1),
		("ChatsOn", StratumIcons.RightPanelOpen, StratumIcons.RightPanelClose),
		("SidebarOn", StratumIcons.LeftPanelOpen, StratumIcons.LeftPanelClose),
		("Fast", StratumIcons.Lightning, StratumIcons.LightningOff),
		("Chrome", StratumIcons.Globous, StratumIcons.GlobousOff)
	};

	private void OnLicenceChanged(object? sender, EventArgs e)
	{
		// BeginInvoke needs a window handle, so a change before the handle exists is skipped.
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
		car = !car;
		cav.Checked = car;
		// Stored as "on", or empty when off.
		WriteSetting("WorkShowAll", car ? "on" : "");
		ʘǃ(null, false);
	}

	private void LayoutClick(object? sender, EventArgs e)
	{
		ShowChats(cee.Panel1Collapsed);
	}

}

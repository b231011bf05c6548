/*
 * Supports the work form's ribbon and side panels. It gives ribbon buttons images and badges by
 * matching their text against a fixed table, and lists buttons still without an image. It shows
 * the CI-watch, worktrees and artifacts dock panels. Each Show method docks its panel once, either
 * as a tab beside the first visible, non-floating panel from a fixed list or on the right edge,
 * and then records that in a flag and a setting. CI watches live in ciWatches, keyed by normalized
 * folder, and are written to a setting after every change. Worktree mode comes from the active
 * page's thread or else a setting, and the main-copy button is resynced after each toggle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
namespace Lorledor.Work;
using Lorledor.UI;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost {
	/// <summary>gives known ribbon buttons their image and badge, looked up by the button's text</summary>
	void FillRibbonIcons() {
		// The table is keyed by the button's visible text, so a button whose text changes no
		// longer matches any entry.
		var image = new Dictionary<string, (string Img, StratumBadge Badge)> {
			[Module.ʘ(1879)] = (Module.ʘ(2138), StratumBadge.Experimental), [Module.ʘ(1880)] = (Module.ʘ(2139), StratumBadge.None), [Module.ʘ(1881)] = (Module.ʘ(2117), StratumBadge.Experimental), [Module.ʘ(1882)] = (Module.ʘ(2140), StratumBadge.None),
			[Module.ʘ(219)] = (Module.ʘ(2141), StratumBadge.None), [Module.ʘ(1883)] = (Module.ʘ(2142), StratumBadge.None), [Module.ʘ(1885)] = (Module.ʘ(2143), StratumBadge.None), [Module.ʘ(1887)] = (Module.ʘ(2144), StratumBadge.None),
			[Module.ʘ(1900)] = (Module.ʘ(2145), StratumBadge.None), [Module.ʘ(1895)] = (Module.ʘ(2146), StratumBadge.None), [Module.ʘ(1898)] = (Module.ʘ(2147), StratumBadge.None), [Module.ʘ(2148)] = (Module.ʘ(2149), StratumBadge.None),
			[Module.ʘ(2150)] = (Module.ʘ(2151), StratumBadge.None), [Module.ʘ(2152)] = (Module.ʘ(2153), StratumBadge.None), [Module.ʘ(2069)] = (Module.ʘ(2154), StratumBadge.None), [Module.ʘ(2155)] = (Module.ʘ(2146), StratumBadge.None),
			[Module.ʘ(1904)] = (Module.ʘ(2156), StratumBadge.None), [Module.ʘ(1906)] = (Module.ʘ(2157), StratumBadge.None), [Module.ʘ(899)] = (Module.ʘ(2158), StratumBadge.None), [Module.ʘ(808)] = (Module.ʘ(776), StratumBadge.None),
			[Module.ʘ(1914)] = (Module.ʘ(2159), StratumBadge.None), [Module.ʘ(1915)] = (Module.ʘ(2160), StratumBadge.None), [Module.ʘ(1918)] = (Module.ʘ(2161), StratumBadge.None), [Module.ʘ(1920)] = (Module.ʘ(2162), StratumBadge.None),
			[Module.ʘ(1922)] = (Module.ʘ(2163), StratumBadge.None), [Module.ʘ(1925)] = (Module.ʘ(2164), StratumBadge.None), [Module.ʘ(1926)] = (Module.ʘ(2165), StratumBadge.None), [Module.ʘ(1927)] = (Module.ʘ(2166), StratumBadge.None),
			[Module.ʘ(1534)] = (Module.ʘ(2167), StratumBadge.Experimental), [Module.ʘ(1929)] = (Module.ʘ(2168), StratumBadge.None), [Module.ʘ(218)] = (Module.ʘ(195), StratumBadge.None), [Module.ʘ(357)] = (Module.ʘ(2169), StratumBadge.None),
			[Module.ʘ(1931)] = (Module.ʘ(90), StratumBadge.None), [Module.ʘ(1932)] = (Module.ʘ(2170), StratumBadge.None), [Module.ʘ(1934)] = (Module.ʘ(1125), StratumBadge.None), [Module.ʘ(1936)] = (Module.ʘ(2171), StratumBadge.None),
			[Module.ʘ(1938)] = (Module.ʘ(2172), StratumBadge.None), [Module.ʘ(1940)] = (Module.ʘ(2173), StratumBadge.None), [Module.ʘ(1942)] = (Module.ʘ(2174), StratumBadge.None), [Module.ʘ(1944)] = (Module.ʘ(2175), StratumBadge.None),
			[Module.ʘ(291)] = (Module.ʘ(2176), StratumBadge.None), [Module.ʘ(1947)] = (Module.ʘ(2177), StratumBadge.None), [Module.ʘ(1949)] = (Module.ʘ(2178), StratumBadge.None), [Module.ʘ(1951)] = (Module.ʘ(2179), StratumBadge.None),
			[Module.ʘ(1953)] = (Module.ʘ(2180), StratumBadge.Experimental), [Module.ʘ(788)] = (Module.ʘ(2181), StratumBadge.None), [Module.ʘ(791)] = (Module.ʘ(2182), StratumBadge.None), [Module.ʘ(794)] = (Module.ʘ(2183), StratumBadge.None),
			[Module.ʘ(797)] = (Module.ʘ(2184), StratumBadge.None), [Module.ʘ(1957)] = (Module.ʘ(2185), StratumBadge.None), [Module.ʘ(1582)] = (Module.ʘ(2186), StratumBadge.None), [Module.ʘ(1959)] = (Module.ʘ(691), StratumBadge.None)
		};
		// Walks every page, group and item. Non-button items, and buttons whose text is null or
		// not in the table, keep their current image and badge.
		foreach (StratumRibbonPage p in Ribbon.Pages)
			foreach (StratumRibbonGroup g in p.Groups)
				foreach (StratumRibbonItem it in g.Items)
					if (it is StratumRibbonButton btn) {
						string t = btn.Text;
						if (t is not null && image.TryGetValue(t, out var img)) {
							btn.ImageName = img.Img; btn.Badge = img.Badge;
						}
					}
	}

	/// <summary>names of ribbon buttons that show no icon</summary>
	internal List<string> ButtonsWithoutIcons() {
		// Uses the same page, group and item flattening as FillRibbonIcons. It tests Image rather
		// than ImageName, and lists a fixed placeholder name for a button whose text is null.
		return Ribbon.Pages.SelectMany(p => p.Groups).SelectMany(g => g.Items).OfType<StratumRibbonButton>()
			.Where(b => b.Image is null).Select(b => b.Text ?? Module.ʘ(1080)).ToList();
	}

	/// <summary>Show the CI-watch panel</summary>
	void ShowCiPanel() {
		// Show is called only when the panel is not already visible.
		if (ciDock.Visibility != StratumDockVisibility.Visible) ciDock.Show();
		// Runs only until ciDocked is set, which is also stored as a setting. The first panel in
		// the list that is visible and not floating becomes the tab host. When none qualifies, the
		// panel docks right at 460 logical units, scaled for the display by LogicalToDeviceUnits.
		if (!ciDocked) { var tab = new[] { changesDock, worktreesDock, artifactsDock, remoteDock, backgroundDock, pluginsDock, connectorsDock }.FirstOrDefault(p => p.Visibility == StratumDockVisibility.Visible && p.FloatForm is null); if (tab is not null) ciDock.DockAsTab(tab); else { ciDock.DockTo(StratumDockingStyle.Right); ciDock.Width = LogicalToDeviceUnits(460); }; ciDocked = true; WriteSetting(Module.ʘ(2187), Module.ʘ(553)); }
		dock.ActivePanel = ciDock;
		// When Follow returns false, the panel is refreshed explicitly, and the returned task is
		// discarded without being awaited.
		if (!ciPanel.Follow(ActivePage)) _ = ciPanel.RefreshAsync();
	}
	/// <summary>save the set of folders being CI-watched</summary>
	void SaveCiWatch() => WriteSetting(Module.ʘ(1983), string.Join(Module.ʘ(65), ciWatches.Values.Select(e => e.ToLine())));

	/// <summary>text safe for the watch's comma/pipe/newline format</summary>
	static string CiSafe(string t) => t.Replace(',', '_').Replace('|', '_').Replace('\n', ' ');

	/// <summary>turns a folder's CI-watch on or off and remembers it</summary>
	void SetCiWatch(string folder, SessionPage? page, bool on) {
		// Normalizing the folder lets removal and replacement hit the same key, whatever form of
		// the path the caller passes.
		string norm = Remote.Norm(folder);
		// Turning a watch off removes the entry and saves, even when no entry existed for the
		// folder.
		if (!on) { ciWatches.Remove(norm); SaveCiWatch(); SetStatus(Module.ʘ(2188)); return; }
		// The panel's current Pr becomes the entry's baseline. Without a page, the session id
		// falls back to fixed text.
		var entry = new CiWatchEntry { Folder = norm, SessionId = page?.SessionId ?? Module.ʘ(74), Last = ciPanel.Pr, LastLook = DateTime.Now };
		// Comparing against no earlier state yields every current key. Each key is made
		// format-safe with CiSafe and added to Seen.
		if (entry.Last is not null) entry.Seen.AddRange(CiWatch.Compare(null, entry.Last).Select(x => CiSafe(x.Key)));
		// Turning a watch on replaces any earlier entry for the folder, which also resets its Seen
		// list.
		ciWatches[norm] = entry; SaveCiWatch(); SetStatus(Module.ʘ(2189) + (entry.Last is not null ? Module.ʘ(2190) + entry.Last.Number : Module.ʘ(74)) + Module.ʘ(2191));
	}

	/// <summary>reports a CI event: remembers it, shows it, notes it on the session's open pages and, while notifying and the form is not in front, shows a banner</summary>
	void ReportCiEvent(CiWatchEntry e, CiEvent x) {
		// The suffix is added only when AutoFix is on and the event's kind is one of three
		// specific kinds.
		string told = x.Text + (e.AutoFix && (x.Kind == Module.ʘ(704) || x.Kind == Module.ʘ(620) || x.Kind == Module.ʘ(712)) ? Module.ʘ(2192) : Module.ʘ(74));
		CiTold.Add(told);
		SetStatus(Module.ʘ(2193) + told);
		// Pages whose SessionId is null or empty never match, so notes go only to pages that share
		// the entry's real session id.
		foreach (var p in sessionPages.Values.Where(p => p.SessionId is not null && p.SessionId.Length > 0 && p.SessionId == e.SessionId)) p.AddNote(Module.ʘ(2193) + told);
		// PretendBehind forces the banner even while the form is active. The title uses the PR
		// number when one is known, and otherwise the friendly folder name. The first matching
		// page is passed along, or null when none matches.
		if (NotifyOn && (Form.ActiveForm != this || PretendBehind)) Notify(Module.ʘ(2193) + (e.Last is not null ? Module.ʘ(396) + e.Last.Number : Transcripts.FriendlyFolder(e.Folder)), told, sessionPages.Values.FirstOrDefault(p => p.SessionId is not null && p.SessionId.Length > 0 && p.SessionId == e.SessionId), null);
	}

	/// <summary>Show the worktrees panel</summary>
	void ShowWorktreesPanel() {
		if (worktreesDock.Visibility != StratumDockVisibility.Visible) worktreesDock.Show();
		// Follows the same dock-once logic as the CI panel, with its own flag and setting. Its
		// candidate list leaves out the CI and worktrees panels.
		if (!worktreesDocked) { var tab = new[] { changesDock, artifactsDock, remoteDock, backgroundDock, pluginsDock, connectorsDock }.FirstOrDefault(p => p.Visibility == StratumDockVisibility.Visible && p.FloatForm is null); if (tab is not null) worktreesDock.DockAsTab(tab); else { worktreesDock.DockTo(StratumDockingStyle.Right); worktreesDock.Width = LogicalToDeviceUnits(460); }; worktreesDocked = true; WriteSetting(Module.ʘ(2194), Module.ʘ(553)); }
		dock.ActivePanel = worktreesDock;
		// The worktrees panel follows the page's folder rather than the page itself.
		if (!worktreesPanel.Follow(ActivePage.PageFolder)) _ = worktreesPanel.RefreshAsync();
	}

	/// <summary>the sessions whose working folder is the given folder, newest first</summary>
	IReadOnlyList<SessionInfo> SessionsInFolder(string folder) {
		string f = Remote.Norm(folder);
		// Sessions with an empty Cwd are skipped. Both paths are normalized and compared without
		// regard to case, and the newest LastWrite comes first.
		return sessions.Where(s => s.Cwd.Length > 0 && string.Equals(Remote.Norm(s.Cwd), f, StringComparison.OrdinalIgnoreCase)).OrderByDescending(s => s.LastWrite).ToList();
	}

	/// <summary>the thread a session or thread target belongs to</summary>
	WorkThread? PanelThread(object? target) => target is SessionInfo i ? workIndex.ThreadOf(i.Id) : target as WorkThread;

	/// <summary>(Main is whether the main copy is used, Branch is the text naming the worktree)</summary>
	(bool Main, string Branch) WorktreeState(object? target) {
		// A thread with a non-empty Worktree decides the state. Main is true only when that value
		// equals the same marker WorktreeClicked writes.
		var t = target is SessionInfo i ? workIndex.ThreadOf(i.Id) : target as WorkThread;
		if (t is { Worktree: { Length: > 0 } w }) return (t.Worktree == Module.ʘ(553), Module.ʘ(2099) + t.Name);
		// Without a thread, or when the thread's Worktree is empty, the global setting decides,
		// and a fixed branch text is returned.
		return (ReadSetting(Module.ʘ(1302)) == Module.ʘ(553), Module.ʘ(143));
	}

	/// <summary>switches the active page's thread, or the default, between the main copy and a worktree</summary>
	internal void WorktreeClicked() {
		object? target = ActivePage.Target;
		var t = target is SessionInfo i ? workIndex.ThreadOf(i.Id) : target as WorkThread;
		// The state is read before anything changes, and then flipped: true makes the thread or
		// setting take the non-main value.
		bool main = WorktreeState(target).Main;
		if (t is not null) {
			t.Worktree = main ? Module.ʘ(313) : Module.ʘ(553);
			// A thread's choice persists through SaveIndex, while the default persists as a
			// setting.
			SaveIndex();
		} else WriteSetting(Module.ʘ(1302), main ? Module.ʘ(74) : Module.ʘ(553));
		SyncMainCopyButton();
		SetStatus(Module.ʘ(2195) + (t is not null ? Module.ʘ(2197) + t.Name : Module.ʘ(2196)) + Module.ʘ(117) + (main ? Module.ʘ(2199) : Module.ʘ(2198)) + Module.ʘ(146));
	}

	/// <summary>sets the main-copy button's state and tooltip from the active page's worktree reading</summary>
	void SyncMainCopyButton() {
		// Returns early when no button exists.
		if (worktreeButton is null) return;
		var (main, branch) = WorktreeState(ActivePage.Target);
		worktreeButton.Checked = main;
		WorkThread? t = PanelThread(ActivePage.Target);
		// The tooltip text depends on both the worktree state and whether a thread exists.
		worktreeButton.ToolTip = (main ? Module.ʘ(2201) : Module.ʘ(2200)) + Module.ʘ(2202) + branch + Module.ʘ(2203) + (main ? Module.ʘ(1106) : Module.ʘ(1107)) + (t is not null ? Module.ʘ(2115) + t.Name + Module.ʘ(146) : Module.ʘ(2204));
	}
	/// <summary>the name for a new worktree of a folder - nothing while the main copy is not in use or the folder has no repository top</summary>
	string? IWorkHost.WorktreeName(object? target, string folder, string prompt) {
		// No name is made unless the main-copy state is on.
		if (!WorktreeState(target).Main) return null;
		// A folder with no repository top reports a status and returns null rather than a name.
		if (Worktrees.TopOf(folder) is null) { SetStatus(Module.ʘ(2205)); return null; }
		return Worktrees.NewName(prompt);
	}
	/// <summary>
	/// Every stored value except one counts as on, so pages are off only when that exact value is
	/// stored.
	/// </summary>
	public bool PagesOn => ReadSetting(Module.ʘ(2206)) != Module.ʘ(1106);

	/// <summary>Show the artifacts panel</summary>
	void ShowArtifactsPanel() {
		if (artifactsDock.Visibility != StratumDockVisibility.Visible) artifactsDock.Show();
		// Uses the same dock-once logic. The candidate list leaves out the CI, worktrees and
		// artifacts panels.
		if (!artifactsDocked) { var tab = new[] { changesDock, remoteDock, backgroundDock, pluginsDock, connectorsDock }.FirstOrDefault(p => p.Visibility == StratumDockVisibility.Visible && p.FloatForm is null); if (tab is not null) artifactsDock.DockAsTab(tab); else { artifactsDock.DockTo(StratumDockingStyle.Right); artifactsDock.Width = LogicalToDeviceUnits(460); }; artifactsDocked = true; WriteSetting(Module.ʘ(2207), Module.ʘ(553)); }
		dock.ActivePanel = artifactsDock;
		// Unlike the other panels, the artifacts panel always reloads after following the page.
		artifactsPanel.Follow(ActivePage); artifactsPanel.Reload(true);
	}

	/// <summary>the sessions of a page's thread, or else the page's own session</summary>
	IReadOnlyList<SessionInfo> ArtifactSessions(SessionPage? p, bool important) {
		object? target = p?.Target;
		// A session target resolves to its thread only when important is true. Otherwise the
		// session is treated on its own.
		WorkThread? t = target is SessionInfo i ? (important ? workIndex.ThreadOf(i.Id) : null) : target as WorkThread;
		// Ids that SessionById cannot resolve are dropped.
		if (t is not null) return t.Sessions.Select(SessionById).OfType<SessionInfo>().ToList();
		// The page's session is looked up again by id, falling back to the stored object. A
		// missing page or a non-session target gives an empty array.
		return p?.Target is SessionInfo one ? new[] { SessionById(one.Id) ?? one } : Array.Empty<SessionInfo>();
	}
}

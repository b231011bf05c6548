namespace Lorledor.Work;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lorledor.UI;

/// The page panel: the pages this conversation made, with their versions read from the transcript,
    /// and a diff of each against the one before it or against the newest. Reads nothing persistent of its own.
    /// Whether the whole thread or only the current page is listed is shared state, supplied by the host.
    sealed class ArtifactsPanel : UserControl
{
readonly StratumLabel title = new()
{
Dock = DockStyle.Top,
AutoSize = false,
Padding = new Padding(6, 4, 6, 2)
};
readonly StratumButton wholeThread = new() { Text = "Whole thread", AutoSize = true, CheckOnClick = true };
readonly StratumList list = new() { Dock = DockStyle.Top };
readonly StratumButton open = new() { Text = "Open", AutoSize = true, Enabled = false };
readonly StratumButton copy = new() { Text = "Copy", AutoSize = true, Enabled = false };
readonly StratumButton reference = new() { Text = "Reference", AutoSize = true, Enabled = false };
readonly StratumList versions = new() { Dock = DockStyle.Top };
readonly StratumButton viewVersion = new() { Text = "View", AutoSize = true, Enabled = false };
readonly StratumButton compare = new() { Text = "Compare", AutoSize = true, Enabled = false, CheckOnClick = true };
readonly StratumButton restore = new() { Text = "Restore", AutoSize = true, Enabled = false };
readonly StratumLabel detail = new()
{
Dock = DockStyle.Top,
AutoSize = false,
Padding = new Padding(8, 4, 8, 2),
TextAlign = ContentAlignment.TopLeft
};
readonly StratumDiff diff = new() { Dock = DockStyle.Fill, EmptyText = "(select a version of what's been made)" };
readonly System.Windows.Forms.Timer tick = new() { Interval = 4000 };
List<Artifact> pages = [];
SessionPage? page;
string stamp = "";
int diffGeneration;
/// The transcripts to read for a page — the whole thread's, or only its own conversation's
        /// when not.
        public Func<SessionPage?, bool, IReadOnlyList<SessionInfo>> SessionsFor = static (_, _) => Array.Empty<SessionInfo>();
/// Open something in the browser / in its default program, as chosen by the host.
        public Action<string, SessionPage> OpenInBrowser = static (_, _) => { };
public Action<string, SessionPage> OpenAsFile = static (_, _) => { };
/// Fired when the scope checkbox changes
        public event Action<bool>? ScopeChanged;
public ArtifactsPanel()
{
var header = new FlowLayoutPanel
{
Dock = DockStyle.Top,
AutoSize = true,
Padding = new Padding(4, 2, 4, 2),
WrapContents = true
};
header.Controls.AddRange([open, copy, reference, wholeThread]);
var more = new FlowLayoutPanel
{
Dock = DockStyle.Top,
AutoSize = true,
Padding = new Padding(4, 2, 4, 2),
WrapContents = true
};
more.Controls.AddRange([viewVersion, compare, restore]);
// Heights are given in logical units so they scale with the display DPI.
title.Height = LogicalToDeviceUnits(40);
list.Height = LogicalToDeviceUnits(130);
versions.Height = LogicalToDeviceUnits(120);
detail.Height = LogicalToDeviceUnits(36);
// Docked controls lay out from the last added to the first, so the title sits on top and the diff,
// added first, fills what is left.
Controls.Add(diff);
Controls.Add(detail);
Controls.Add(more);
Controls.Add(versions);
Controls.Add(header);
Controls.Add(list);
Controls.Add(title);
var tips = new ToolTip();
tips.SetToolTip(wholeThread, "List every page this conversation has made, not just the one in the compose box");
tips.SetToolTip(open, "Show the selected page in the webbrowser, or open it in its own program");
tips.SetToolTip(reference, "Add the selected page to the prompt as a path to return to");
tips.SetToolTip(viewVersion, "Show the selected version in the webbrowser");
tips.SetToolTip(compare, "Replace the versions list with one row per edit to the selected page");
tips.SetToolTip(restore, "Take the transcript's copy back into the working tree");
wholeThread.CheckedChanged += (_, _) =>
{
// The host hears of the scope change before the reload, since SessionsFor reads the scope it
// supplies.
ScopeChanged?.Invoke(wholeThread.Checked);
Reload(true);
};
list.SelectedIndexChanged += (_, _) => ShowVersions();
list.DoubleClick += (_, _) => OpenSelected();
open.Click += (_, _) => OpenSelected();
copy.Click += (_, _) =>
{
var artifact = Selected;
if (artifact != null && artifact.Exists)
{
Process.Start("explorer.exe", "/select,\"" + artifact.Path + "\"");
}
};
reference.Click += (_, _) => AddPageReference();
versions.SelectedIndexChanged += async (_, _) => await ShowVersionAsync();
versions.DoubleClick += (_, _) => ViewVersion();
viewVersion.Click += (_, _) => ViewVersion();
compare.CheckedChanged += async (_, _) => await ShowVersionAsync();
restore.Click += (_, _) => Restore();
tick.Tick += (_, _) =>
{
if (Visible && page != null)
{
Reload(false);
}
};
tick.Start();
// Adopt is called once here to take the current theme; later changes arrive through the event.
StratumTheme.Changed += Adopt;
Adopt(null, EventArgs.Empty);
ShowSelectedPage();
}
/// Whether to list the whole thread or only the page being worked on now
        public bool WholeThread
{
set => wholeThread.Checked = value;
get => wholeThread.Checked;
}
// The page and the version selected in the two lists.
        Artifact? Selected => list.SelectedIndex >= 0 && list.SelectedIndex < pages.Count
? pages[list.SelectedIndex]
: null;
ArtifactVersion? SelectedVersion
{
// The version list shows the newest first, so rows count back from the end: with three versions,
// row 0 is Versions[2] and row 2 is Versions[0].
get
{
var p = Selected;
return p != null && versions.SelectedIndex >= 0 && versions.SelectedIndex < p.Versions.Count
? p.Versions[p.Versions.Count - 1 - versions.SelectedIndex]
: null;
}
}
/// Tell the panel which page is being worked on.
        public void Follow(SessionPage? page)
{
// Following the same page again does nothing, so the host can call this freely.
if (ReferenceEquals(page, this.page))
{
return;
}
this.page = page;
Reload(force: true);
}
/// Reload what the transcripts say, on demand or from the timer.
        public void Reload(bool force)
{
var sessions = SessionsFor(page, wholeThread.Checked);
// The stamp joins each session's id, file length and write time, then the write time of each page
// listed before this reload. A session file that can't be read adds only its id, and an unreadable
// page adds an empty entry, so the 4-second timer rebuilds nothing until a transcript grows or a
// listed page is rewritten.
var next = string.Join(";", sessions.Select(static session =>
{
try
{
var file = new FileInfo(session.Path);
return session.Id + file.Length + file.LastWriteTimeUtc.Ticks;
}
catch (Exception)
{
return session.Id;
}
})) + ";" + string.Join(";", pages.Select(static page =>
{
try
{
return File.GetLastWriteTimeUtc(page.Path).Ticks.ToString();
}
catch (Exception)
{
return "";
}
}));
if (!force && next == stamp)
{
return;
}
stamp = next;
// The selected page is remembered by path and the version by row, so the selection survives the
// lists being rebuilt.
var keep = Selected?.Path;
var version = versions.SelectedIndex;
pages = Artifacts.Read(sessions);
list.Items.Clear();
foreach (var page in pages)
{
list.Items.Add(KindMark(page) + " " + page.Name + "    " + page.Made + " version"
+ (page.Made == 1 ? "" : "s") + "  " + page.Latest.ToString("g")
+ (page.Exists ? "" : "  (deleted)") + "    " + Transcripts.FriendlyFolder(
Path.GetDirectoryName(page.Path) ?? ""));
}
// Paths compare without case. With no earlier selection, or when the remembered page is gone, the
// first row is taken; with no pages at all the index is -1.
var found = keep == null
? (pages.Count > 0 ? 0 : -1)
: pages.FindIndex(p => string.Equals(p.Path, keep, StringComparison.OrdinalIgnoreCase));
if (found < 0 && pages.Count > 0)
{
found = 0; // what was being looked at is gone — move to what is now first
}
list.SelectedIndex = found;
// A version row is put back only when the same page is still found. Row 0 is skipped because
// ShowVersions already selects it, and a row past the end of the new list is dropped.
if (found >= 0 && keep != null
&& string.Equals(pages[found].Path, keep, StringComparison.OrdinalIgnoreCase)
&& version > 0 && version < versions.Items.Count)
{
versions.SelectedIndex = version;
}
// With no page left, ShowVersions clears the versions, diff, detail and buttons.
if (found < 0)
{
ShowVersions();
}
ShowSelectedPage();
}
static string KindMark(Artifact a) => a.Ext switch
{
".md" => "<",
".html" or ".htm" => "[",
_ => ">"
};
void ShowSelectedPage()
{
var target = page?.Target;
var name = target switch
{
SessionInfo s => Transcripts.Shorten(s.Title, 50),
WorkThread t => t.Name,
_ => null
}
?? "";
title.Text = page == null
? "(start a task to see what it makes)"
: "From "
+ name + "\r\n"
+ (pages.Count == 0
? (wholeThread.Checked
? "nothing has been made in this session's transcripts yet"
: "nothing has been made in this conversation yet — tick \"Whole thread\" to widen")
: pages.Count + " page" + (pages.Count == 1 ? "" : "s")
+ (wholeThread.Checked ? " in the whole thread" : ""));
}
void ShowVersions()
{
versions.Items.Clear();
var page = Selected;
open.Enabled = page != null && page.Exists;
copy.Enabled = page != null && page.Exists;
reference.Enabled = page != null && this.page != null;
if (page == null)
{
diff.Diff = "";
detail.Text = "";
ShowButtons();
return;
}
var latest = page.Versions[^1];
for (var i = page.Versions.Count - 1; i >= 0; i--)
{
var version = page.Versions[i];
var label = version.Tool switch
{
"Write" => "Write",
"Edit" => "Edit",
_ => "Version " + version.Number
};
// A row is marked as what is there now when its content equals the newest version's and the file
// still exists; Edit rows never get the mark.
var current = page.Exists && version.Content != null && version.Content == latest.Content;
versions.Items.Add(label.PadRight(7) + " " + version.At.ToString("g") + "    "
+ version.Note + (current && version.Tool != "Edit" ? "    (what is there now)" : "")
+ (version.Content == null ? "    (couldn't reconstruct)" : ""));
}
versions.SelectedIndex = 0;
}
void ShowButtons()
{
var version = SelectedVersion;
viewVersion.Enabled = version?.Content != null;
compare.Enabled = version?.Content != null && (Selected is { } page && page.Exists);
// Restore needs reconstructed content and is never offered for an Edit. It is offered only when
// the file is deleted or the newest content differs, so restoring cannot write back what is
// already there.
restore.Enabled = version?.Content != null && Selected is { } p && version.Tool != "Edit"
&& (!p.Exists || p.Versions[^1].Content != version.Content);
}
async Task ShowVersionAsync()
{
ShowButtons();
var page = Selected;
var version = SelectedVersion;
if (page == null || version == null)
{
diff.Diff = "";
return;
}
// Diffs are awaited, so an earlier selection can finish after a later one; only the result whose
// generation is still current is shown, and nothing is written once the panel is disposed.
var generation = ++diffGeneration;
var index = page.Versions.IndexOf(version);
var previous = index > 0 ? page.Versions[index - 1] : null;
if (version.Content == null)
{
detail.Text = version.Note;
diff.Diff = "";
return;
}
string patchText;
string text;
// Compare treats the newest recorded version as the file now, so it is offered only while the file
// exists.
if (compare.Checked && page.Exists)
{
var newest = page.Versions[^1].Content!;
patchText = await Artifacts.DiffAsync(page.Name, version.Content, newest,
Version(version), "Edit");
text = patchText.Length == 0
? Version(version) + " is the file now"
: "Changes since " + Version(version) + " to the file now";
}
else if (previous?.Content is { } before)
{
patchText = await Artifacts.DiffAsync(page.Name, before, version.Content, Version(previous), Version(version));
text = patchText.Length != 0
? "Changes in " + Version(version) + ", " + version.At.ToString("g") + "."
: Version(version) + " changed nothing";
}
else
{
patchText = await Artifacts.DiffAsync(page.Name, "", version.Content, "gone", Version(version));
text = previous == null
? Version(version) + " creates the file"
: Version(version) + " has nothing before it to compare with";
}
if (generation == diffGeneration && !IsDisposed)
{
diff.Diff = patchText;
detail.Text = text;
}
}
static string Version(ArtifactVersion version) => version.Tool switch
{
"Write" => "Write",
"Edit" => "Edit",
_ => "Version " + version.Number
};
void OpenSelected()
{
var page = Selected;
if (page == null || !page.Exists)
{
return;
}
if (page.InBrowser)
{
OpenInBrowser(page.Path, this.page!);
}
else
{
OpenAsFile(page.Path, this.page!);
}
}
/// Write the selected page, as it was at the selected version, out as a copy of its own
        /// and open that.
        void ViewVersion()
{
var page = Selected;
var version = SelectedVersion;
if (page == null || version == null)
{
return;
}
var file = Artifacts.WriteCopy(page, version);
if (file != null)
{
if (page.InBrowser)
{
OpenInBrowser(file, this.page!);
}
else
{
OpenAsFile(file, this.page!);
}
}
}
/// Add the selected page to the prompt as a path, so an agent working in the same folder
        /// can come back to it and change it. The path is not changed and nothing is read — it is only a reference.
        void AddPageReference()
{
var page = Selected;
if (page == null || this.page == null)
{
return;
}
var folder = this.page.PageFolder;
var path = page.Path;
// A path under the page folder becomes relative, with forward slashes: folder C:\w and
// C:\w\site\a.html give site/a.html. The folder may end in a backslash or not. Paths with a space
// are quoted, and a space is put before the text when the prompt doesn't already end in one.
if (folder != null && path.StartsWith(folder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
{
path = path[(folder.TrimEnd('\\').Length + 1)..].Replace('\\', '/');
}
var prompt = this.page.PromptBox;
prompt.Text = (prompt.Text.Length > 0 && !prompt.Text.EndsWith(" ") ? prompt.Text + " " : prompt.Text)
+ "the page I'm looking at is at " + (path.Contains(' ') ? "\"" + path + "\"" : path) + " ";
this.page.FocusPrompt();
}
/// Confirm, then take the selected version back into the working tree.
        void Restore()
{
var page = Selected;
var version = SelectedVersion;
if (page == null || version == null)
{
return;
}
var answer = StratumMessageBox.Show(this, "Take " + Version(version) + " of " + page.Name
+ " back into the working tree?\r\n\r\n" + page.Path + "\r\n\r\n(done by hand, not by an agent).",
"Restore", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
if (answer != DialogResult.Yes)
{
return;
}
RestoreNow(page, version);
}
/// Restore the selected version as the user chose, and say what has happened rather
        /// than having the button flicker as though nothing were there.
        internal string? RestoreNow(Artifact page, ArtifactVersion version)
{
// A null message means the restore succeeded. The reload is forced because the file on disk has
// just changed.
var message = Artifacts.Restore(page, version);
detail.Text = message == null ? Version(version) + " taken back to " + page.Name + "."
: "Couldn't restore it: " + message;
Reload(force: true);
return message;
}
/// The pages listed, in the order they are shown.
        internal IReadOnlyList<Artifact> Pages => pages;
/// The heading above the list.
        internal string TitleText => title.Text;
/// The rows of the page list.
        internal string ListText => string.Join("\r\n", list.Items.Cast<object>());
/// The rows of the version list.
        internal string VersionsText => string.Join("\r\n", versions.Items.Cast<object>());
/// The detail line, which is all the diff heading there is.
        internal string DetailText => detail.Text;
internal string DiffText => diff.Diff;
/// Select a page by its row.
        internal void SelectPage(int i)
{
list.SelectedIndex = i;
}
/// Select the newest first or an older one.
        internal void SelectVersion(int i)
{
versions.SelectedIndex = i;
}
/// Open the selected page in the browser or in its own program.
        internal void PressOpen()
{
OpenSelected();
}
/// Write the selected page, as it was then, out as a copy and open it.
        internal void PressView()
{
ViewVersion();
}
/// Compare the selected version with the newest, or with the one before it.
        internal void SetCompare(bool on)
{
compare.Checked = on;
}
/// The version currently selected.
        internal ArtifactVersion? CurrentVersion => SelectedVersion;
/// The page currently selected.
        internal Artifact? CurrentPage => Selected;
/// Whether Restore would do anything at all for the selected version.
        internal bool RestoreEnabled => restore.Enabled;
void Adopt(object? sender, EventArgs e)
{
if (IsDisposed)
{
return;
}
BackColor = StratumTheme.WindowBack;
title.ForeColor = detail.ForeColor = StratumTheme.Text;
}
protected override void Dispose(bool disposing)
{
if (disposing)
{
// StratumTheme.Changed is static and would otherwise keep this panel alive and call Adopt on it
// after disposal.
StratumTheme.Changed -= Adopt;
tick.Dispose();
}
base.Dispose(disposing);
}
}

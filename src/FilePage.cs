using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work;

/// <summary>
/// One file open in its own page: a bar with its path and buttons to mention it, open it outside
/// and show it in its folder, a find bar that can also go to a line, and the viewer. The file is
/// watched and read again when it changes on disk.
/// </summary>
internal sealed class FilePage : UserControl
{
    private readonly StratumCodeView _view;
    private readonly Panel _topBar;                       // the path and the buttons for this file
    private readonly StratumLabel _documentLabel;
    private readonly StratumButton _mention, _outside, _folder;
    private readonly Panel _searchBar;                    // find, and its second mode: go to a line
    private readonly StratumTextBox _search;
    private readonly StratumLabel _searchCount;           // how many matches while Find is open
    private readonly StratumButton _caseSensitive, _previous, _next, _close;
    private FileSystemWatcher? _watcher;
    private readonly System.Windows.Forms.Timer _reload;
    private bool _goToLine;                                // the bar is open for a line number, not words
    private readonly IWorkHost _host;

    /// <summary>
    /// The page mentions go to. It may be null, or disposed while this page stays open.
    /// </summary>
    public SessionPage? From { get; set; }
    public string FullPath { get; }
    public string TabTitle => Path.GetFileName(FullPath);
    public StratumCodeView View => _view;

    public FilePage(IWorkHost host, string fullPath)
    {
        _view = new StratumCodeView { Dock = DockStyle.Fill };
        _topBar = new Panel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(8, 4, 8, 4) };
        _documentLabel = new StratumLabel { Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        _mention = new StratumButton { Text = PageText.Rule(105), Dock = DockStyle.Right, Width = 96 };
        _outside = new StratumButton { Text = PageText.Rule(103), Dock = DockStyle.Right, Width = 64 };
        _folder = new StratumButton { Text = PageText.Rule(104), Dock = DockStyle.Right, Width = 70 };
        _searchBar = new Panel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(8, 4, 8, 4), Visible = false };
        _search = new StratumTextBox { Dock = DockStyle.Fill, ShowClearButton = true, PlaceholderText = PageText.Rule(977) };
        _searchCount = new StratumLabel { Dock = DockStyle.Right, Width = 96, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter };
        _caseSensitive = new StratumButton { Text = PageText.Rule(978), Dock = DockStyle.Right, Width = 38, CheckOnClick = true };
        _previous = new StratumButton { Text = PageText.Rule(979), Dock = DockStyle.Right, Width = 34 };
        _next = new StratumButton { Text = PageText.Rule(980), Dock = DockStyle.Right, Width = 34 };
        _close = new StratumButton { Text = PageText.Rule(981), Dock = DockStyle.Right, Width = 34 };
        _reload = new System.Windows.Forms.Timer { Interval = 300 };

        _host = host;
        // The path is made full once, so the label, the watcher folder and the relative-path test
        // in MentionText all see the same form.
        FullPath = Path.GetFullPath(fullPath);
        BackColor = StratumTheme.EditorBack;

        // The fill label is added first so it is docked last and takes whatever width the
        // right-docked buttons leave.
        _topBar.Controls.Add(_documentLabel);
        _topBar.Controls.Add(_folder);
        _topBar.Controls.Add(_outside);
        _topBar.Controls.Add(_mention);
        _searchBar.Controls.Add(_search);
        _searchBar.Controls.Add(_caseSensitive);
        _searchBar.Controls.Add(_searchCount);
        _searchBar.Controls.Add(_previous);
        _searchBar.Controls.Add(_next);
        _searchBar.Controls.Add(_close);
        // Docking runs from the last added control back, so the top bar is placed first, the
        // search bar under it, and the view fills the rest.
        Controls.Add(_view);
        Controls.Add(_searchBar);
        Controls.Add(_topBar);
        _documentLabel.Text = FullPath;

        var tips = new ToolTip();
        // The tooltip keeps its own window and the buttons; it goes with the page.
        Disposed += (_, _) => tips.Dispose();
        tips.SetToolTip(_mention, PageText.Rule(982));
        tips.SetToolTip(_outside, PageText.Rule(983));
        tips.SetToolTip(_folder, PageText.Rule(984));
        tips.SetToolTip(_caseSensitive, PageText.Rule(985));
        _mention.Click += (_, _) => Mention();
        _outside.Click += (_, _) => OpenOutside(FullPath);
        _folder.Click += (_, _) =>
        {
            try { Process.Start(PageText.Rule(147), PageText.Rule(148) + FullPath + PageText.Rule(138)); }
            catch (Exception) { }
        };

        // In go-to-line mode the box holds a number, so it is not passed to the viewer as find
        // text.
        _search.TextChanged += (_, _) => { if (!_goToLine) _view.FindText = _search.Text; };
        _search.KeyDown += (_, e) =>
        {
            // Shift+Enter steps through matches backwards.
            if (e.KeyCode == Keys.Enter) { if (_goToLine) GoToTypedLine(); else _view.FindNext(e.Shift ? -1 : 1); e.Handled = e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Escape) { CloseSearch(); e.Handled = e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.C && e.Alt) { _caseSensitive.Checked = !_caseSensitive.Checked; e.Handled = e.SuppressKeyPress = true; }
        };
        _previous.Click += (_, _) => _view.FindNext(-1);
        _next.Click += (_, _) => _view.FindNext(1);
        _close.Click += (_, _) => CloseSearch();
        _caseSensitive.CheckedChanged += (_, _) => _view.MatchCase = _caseSensitive.Checked;
        _view.FindChanged += (_, _) => ShowMatchCount();
        // The timer fires once. ReloadSoon restarts it on every watcher event, so a burst of events
        // gives one read 300 ms after the last.
        _reload.Tick += (_, _) => { _reload.Stop(); Reload(); };
        StratumTheme.Changed += Skin;
        Skin(null, EventArgs.Empty);
        Reload();
        Watch();
    }

    private void Skin(object? _, EventArgs __) => BackColor = _topBar.BackColor = _searchBar.BackColor = StratumTheme.EditorBack;

    /// <summary>
    /// Reads the file from disk again, without losing where the reader was or anything found.
    /// Called when the page opens and when the file changes on disk.
    /// </summary>
    public void Reload()
    {
        // Position, marked line and find text are taken before loading so they can be put back
        // once the new text is in.
        var line = _view.TopLine;
        var marked = _view.MarkedLine;
        var find = _view.FindText;
        try
        {
            // A missing or unreadable file shows a note instead of throwing, and the saved
            // position is not restored.
            if (!File.Exists(FullPath))
            {
                _view.Note = PageText.Rule(986);
                _view.Text = PageText.Rule(74);
                return;
            }
            _view.LoadFile(FullPath);
        }
        catch (Exception e)
        {
            _view.Note = PageText.Rule(987) + e.Message;
            _view.Text = PageText.Rule(74);
            return;
        }
        // The top line is restored last, so the reader's scroll position wins over the jump to the
        // marked line.
        if (find.Length > 0) _view.FindText = find;
        if (marked > 0) _view.GoToLine(marked);
        if (line > 1) _view.TopLine = line;
        _documentLabel.Text = FullPath + PageText.Rule(988) + _view.Lines.Count.ToString(PageText.Rule(989)) + PageText.Rule(533)
            + (_view.Lines.Count == 1 ? PageText.Rule(74) : PageText.Rule(120));
    }

    private void Watch()
    {
        var folder = Path.GetDirectoryName(FullPath);
        if (folder is null) return;
        try
        {
            // Watching the folder with the file name as filter also catches the file being deleted
            // and created again. If the watcher cannot be made, the page just stops reloading by
            // itself.
            _watcher = new FileSystemWatcher(folder, Path.GetFileName(FullPath))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true,
            };
            // Watcher events arrive off the UI thread; BeginInvoke moves the work onto it. The
            // exception is ignored because it comes when the control has no handle, for example
            // once closed.
            void again(object _, FileSystemEventArgs __)
            {
                try { BeginInvoke(new Action(ReloadSoon)); } catch (InvalidOperationException) { }
            }
            _watcher.Changed += again;
            _watcher.Created += again;
            _watcher.Deleted += again;
            // Renamed uses its own handler type, so it is wrapped to reach the same method.
            _watcher.Renamed += (sender, e) => again(sender, e);
        }
        catch (Exception) { _watcher = null; }
    }

    private void ReloadSoon()
    {
        // The page can be disposed between queuing this call and running it.
        if (IsDisposed) return;
        _reload.Stop();
        _reload.Start();
    }

    /// <summary>Scrolls to one line of the file; a line below one is ignored.</summary>
    public void GoToLine(int line)
    {
        if (line > 0) _view.GoToLine(line);
    }

    /// <summary>
    /// What a mention of this file says: the path relative to the exchange it came from when the
    /// file lives under its folder, else the full path, with the selected lines when there are any.
    /// </summary>
    public string MentionText()
    {
        var text = FullPath;
        var folder = From?.PageFolder;
        // Only a path under the exchange folder, compared ignoring case, is made relative; any
        // other path stays full.
        if (folder is not null && FullPath.StartsWith(Path.GetFullPath(folder).TrimEnd('\\') + PageText.Rule(136), StringComparison.OrdinalIgnoreCase))
            text = Path.GetRelativePath(folder, FullPath);
        text = text.Replace('\\', '/');
        // A path containing a space is wrapped on both sides so it reads as one mention.
        var file = PageText.Rule(137) + (text.Contains(' ') ? PageText.Rule(138) + text + PageText.Rule(138) : text);
        var (from, to) = _view.Selection;
        // A selection starting at 0 means none. Equal ends name one line, for example 12 and 12;
        // otherwise a range is given, for example 12 to 20.
        return from == 0 ? file
            : from == to ? $"{file}{PageText.Rule(992)}{from}{PageText.Rule(317)}"
            : $"{file}{PageText.Rule(990)}{from}{PageText.Rule(991)}{to}{PageText.Rule(317)}";
    }

    private void Mention()
    {
        var page = From;
        if (page is null || page.IsDisposed) { _host.Status(PageText.Rule(993)); return; }
        page.AddMention(MentionText());
    }

    /// <summary>Opens a file with the program the system has for it.</summary>
    internal void OpenOutside(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception e) { _host.Status(PageText.Rule(994) + e.Message); }
    }

    /// <summary>Shows the find bar, or the line bar when only a number is wanted.</summary>
    public void OpenFind(bool goTo = false)
    {
        _goToLine = goTo;
        _searchBar.Visible = true;
        _search.PlaceholderText = goTo ? PageText.Rule(996) + _view.Lines.Count.ToString(PageText.Rule(989)) + PageText.Rule(997) : PageText.Rule(995);
        if (goTo) _search.Text = _searchCount.Text = PageText.Rule(74);
        else
        {
            // Find reuses the viewer's current find text when there is one, else whatever was last
            // typed in the box.
            _search.Text = _view.FindText.Length > 0 ? _view.FindText : _search.Text;
            _view.FindText = _search.Text;
        }
        // Match case and the arrows only make sense for find, so they are hidden for a line
        // number.
        _caseSensitive.Visible = _previous.Visible = _next.Visible = !goTo;
        _search.Focus();
        _search.Inner.SelectAll();
    }

    private void GoToTypedLine()
    {
        if (int.TryParse(_search.Text.Trim(), out var line)) { _view.GoToLine(line); CloseSearch(); _view.Focus(); }
        else _searchCount.Text = PageText.Rule(998);
    }

    private void CloseSearch()
    {
        _searchBar.Visible = false;
        // Closing find clears the viewer's find text. Closing go-to-line leaves any earlier find
        // in place.
        if (!_goToLine) _view.FindText = PageText.Rule(74);
        _goToLine = false;
        _view.Focus();
    }

    /// <summary>Shows which match is current among all of them, and turns the arrows off when there is none.</summary>
    private void ShowMatchCount()
    {
        // In go-to-line mode the label holds line messages, so match counts must not overwrite
        // them.
        if (_goToLine) return;
        var total = _view.MatchCount;
        var position = _view.CurrentMatch;
        // CurrentMatch is zero-based: position 2 of 7 matches shows as 3. A negative position
        // means no current match, so only the total is shown.
        _searchCount.Text = _view.FindText.Length == 0 ? PageText.Rule(74)
            : total == 0 ? PageText.Rule(1000)
            : position >= 0 ? $"{position + 1}{PageText.Rule(140)}{total}"
            : $"{total}{PageText.Rule(999)}";
        _previous.Enabled = _next.Enabled = total > 0;
    }

    // Exposed so a test can read the count and drive find, go to line and mention.
    public string FindCountText => _searchCount.Text;
    internal void TestFind(string words) { OpenFind(); _search.Text = words; }
    internal void TestGoTo(string number) { OpenFind(goTo: true); _search.Text = number; GoToTypedLine(); }
    internal void PressMention() => Mention();

    /// <summary>Ctrl+F finds inside this viewer, Ctrl+G goes to a line; F3 next, Shift+F3 before.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // ProcessCmdKey runs before the focused child sees the key, so these shortcuts work from
        // both the search box and the viewer.
        switch (keyData)
        {
            case Keys.Control | Keys.F: OpenFind(); return true;
            case Keys.Control | Keys.G: OpenFind(goTo: true); return true;
            case Keys.F3: _view.FindNext(1); return true;
            case Keys.Shift | Keys.F3: _view.FindNext(-1); return true;
            default: return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The theme event is static. Without unhooking it, the theme would keep this page alive
        // and keep calling Skin on it after it is gone.
        if (disposing) { StratumTheme.Changed -= Skin; _watcher?.Dispose(); _reload.Dispose(); }
        base.Dispose(disposing);
    }
}

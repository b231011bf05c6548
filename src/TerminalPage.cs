/*
 * Runs one long-lived shell process per page and turns it into a line-based command console. Run
 * writes the command and a fixed follow-up line to the shell's stdin. Stdout and stderr lines
 * arrive on background threads and Post queues them to the UI thread. HandleLine then either
 * appends each line to the view and the per-command capture, or, on a stdout line carrying the
 * completion token, reads status, exit code and directory and calls Finish. Running, the
 * stopwatch, the ticker and the header all follow that Run-to-Finish cycle. Stop and an unexpected
 * shell exit close out the current command, so the next Run starts with a live shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work;

/// <summary>
///     Integrated terminal for a folder: a real powershell hosted with redirected
///     stdout/stderr, its output streamed line by line into a code view. The last
///     command and its output can be dropped into the session prompt. Command
///     history is shared across terminals.
/// </summary>
internal sealed class TerminalPage : UserControl
{
  private const string DoneMarker = "##StratumCode-done##";
  private readonly StratumCodeView _output;
  private readonly Panel _header;
  private readonly StratumLabel _title;
  private readonly StratumButton _toPromptButton;
  private readonly StratumButton _clearButton;
  private readonly StratumButton _stopButton;
  private readonly Panel _inputPanel;
  private readonly StratumTextBox _input;
  private readonly IWorkHost _host;
  /// <summary>
  /// The list is supplied by the caller and changed in place by Run, so every page given the same
  /// list sees the same history, capped at 200 entries.
  /// </summary>
  private readonly List<string> _history;
  /// <summary>
  /// -1 means the user is not browsing history; otherwise it indexes into _history for the Up/Down
  /// keys.
  /// </summary>
  private int _historyIndex = -1;
  private Process? _shell;
  private string _cwd;
  /// <summary>
  /// Holds only text written while a command is running, cleared at each Run, and is the source for
  /// PromptText.
  /// </summary>
  private readonly StringBuilder _lastOutput = new();
  private string? _lastCommand;
  private int? _lastExit;
  private readonly Stopwatch _clock;
  private System.Windows.Forms.Timer? _ticker;

  /// <summary>One folder's terminal.</summary>
  public TerminalPage(IWorkHost host, string folder, List<string> history)
  {
    this._output = new StratumCodeView {Dock = DockStyle.Fill, EmptyText = Module.ʘ(1763)};
    this._header = new Panel {Dock = DockStyle.Top, Height = 34, Padding = new Padding(8, 4, 8, 4)};
    this._title = new StratumLabel
    {
      Dock = DockStyle.Fill,
      AutoSize = false
    };
    this._title.TextAlign = ContentAlignment.MiddleLeft;
    this._title.AutoEllipsis = true;
    this._toPromptButton = new StratumButton
    {
      Text = Module.ʘ(1764),
      Dock = DockStyle.Right,
      Width = 130,
      Enabled = false
    };
    this._clearButton = new StratumButton {Text = Module.ʘ(285), Dock = DockStyle.Right, Width = 64};
    this._stopButton = new StratumButton
    {
      Text = Module.ʘ(218),
      Dock = DockStyle.Right,
      Width = 64,
      Enabled = false
    };
    this._inputPanel = new Panel {Dock = DockStyle.Bottom, Height = 36, Padding = new Padding(8, 4, 8, 4)};
    this._input = new StratumTextBox
    {
      Dock = DockStyle.Fill
    };
    this._historyIndex = -1;
    this._lastOutput = new StringBuilder();
    this._clock = new Stopwatch();
    this._host = host;
    // Folder is made absolute once, and the tracked directory starts there until a completion line
    // reports another one.
    this.Folder = Path.GetFullPath(folder);
    this._cwd = Folder;
    this._history = history;

    this.BackColor = StratumTheme.EditorBack;
    this._header.Controls.Add(this._title);
    this._header.Controls.Add(this._stopButton);
    this._header.Controls.Add(this._clearButton);
    this._header.Controls.Add(this._toPromptButton);
    this._inputPanel.Controls.Add(this._input);
    // The fill-docked output view is added before the bottom and top panels, so docking lays out
    // the edge panels first and the view fills what is left; the header's title is added before
    // its right-docked buttons for the same reason.
    this.Controls.Add(this._output);
    this.Controls.Add(this._inputPanel);
    this.Controls.Add(this._header);
    ToolTip toolTip = new ToolTip();
    // The tooltip keeps its own window and the buttons; it goes with the page.
    this.Disposed += (_, _) => toolTip.Dispose();
    toolTip.SetToolTip(this._toPromptButton, Module.ʘ(1765));
    toolTip.SetToolTip(this._stopButton, Module.ʘ(1766));
    this._toPromptButton.Click += this.OnToPromptClick;
    this._clearButton.Click += this.OnClearClick;
    this._stopButton.Click += this.OnStopClick;
    this._input.KeyDown += this.OnInputKeyDown;
    // The theme event is static, so the handler is removed again in Dispose; calling it once here
    // applies the current colors straight away.
    StratumTheme.Changed += this.OnThemeChanged;
    this.OnThemeChanged(null, EventArgs.Empty);
    this.UpdateHeader();
    // The shell starts with the page, so the first Run normally finds a live process.
    this.StartShell();
  }

  /// <summary>The folder this terminal was opened for.</summary>
  public string Folder { get; }

  /// <summary>The terminal's current directory (tracked across `cd`).</summary>
  public string Cwd => this._cwd;

  /// <summary>True while a command is running.</summary>
  public bool Running { get; private set; }

  /// <summary>The session page that spawned this terminal, for ">" back-entry.</summary>
  public SessionPage? From { get; set; }

  /// <summary>The tab's short title.</summary>
  public string TabTitle => Module.ʘ(1767) + Path.GetFileName(Folder.TrimEnd('\\'));

  /// <summary>The output view.</summary>
  public StratumCodeView Output => _output;

  /// <summary>The last command's captured output.</summary>
  public string LastOutput => _lastOutput.ToString();

  /// <summary>The last command's exit code, once finished.</summary>
  public int? LastExit => _lastExit;

  /// <summary>Fires when a command finishes.</summary>
  public event EventHandler? CommandDone;

  private void OnThemeChanged(object? sender, EventArgs e)
  {
    this.BackColor = this._header.BackColor = this._inputPanel.BackColor = StratumTheme.EditorBack;
  }

  /// <summary>
  ///     Refresh the header: the running folder and elapsed, the input hint, buttons.
  /// </summary>
  private void UpdateHeader()
  {
    // While a command runs, the title adds the elapsed seconds rounded to a whole number, for
    // example 2.6 s shows as 3; OnTick refreshes it every second.
    this._title.Text = Module.ʘ(1768) + this._cwd + (this.Running
      ? Module.ʘ(1769) + Math.Round(this._clock.Elapsed.TotalSeconds).ToString() + Module.ʘ(1208)
      : Module.ʘ(74));
    this._input.PlaceholderText = this.Running
      ? Module.ʘ(1772)
      : Module.ʘ(1770) + Path.GetFileName(this._cwd.TrimEnd('\\')) + Module.ʘ(1771);
    this._stopButton.Enabled = this.Running;
    // Sending to the prompt needs a finished command, because PromptText reports the last command,
    // its exit code and its captured output.
    this._toPromptButton.Enabled = this._lastCommand != null && !this.Running;
  }

  private static string FindPowerShell()
  {
    // Takes the first directory in the environment variable's ';'-separated list that holds the
    // executable; entries that make the path calls throw are skipped, and a fixed fallback name is
    // returned when none match.
    foreach (string p in (Environment.GetEnvironmentVariable(Module.ʘ(763)) ?? Module.ʘ(74)).Split(';', StringSplitOptions.None))
      try
      {
        if (p.Length == 0 || !File.Exists(Path.Combine(p, Module.ʘ(1773))))
          continue;
        return Path.Combine(p, Module.ʘ(1773));
      }
      catch (Exception _)
      {
      }
    return Module.ʘ(1774);
  }

  private void StartShell()
  {
    try
    {
      ProcessStartInfo startInfo = new ProcessStartInfo(FindPowerShell(), Module.ʘ(1775))
      {
        WorkingDirectory = Directory.Exists(this._cwd) ? this._cwd : this.Folder,
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        StandardOutputEncoding = Encoding.UTF8,
        StandardErrorEncoding = Encoding.UTF8
      };
      startInfo.Environment[Module.ʘ(1776)] = Module.ʘ(553);
      startInfo.Environment[Module.ʘ(1777)] = Module.ʘ(1778);
      Process process = Process.Start(startInfo)!;
      process.EnableRaisingEvents = true;
      // Exited fires on a background thread, so the work is posted to the UI thread.
      process.Exited += (_, _) =>
      {
        try
        {
          this.BeginInvoke(() =>
          {
            // The check ignores a shell that Stop or Run has already replaced, so a killed process
            // cannot finish a command that belongs to its successor.
            if (this.IsDisposed || !ReferenceEquals(this._shell, process))
              return;
            this._output.AppendText(Module.ʘ(1798), 20000);
            // A shell that dies mid-command never sends a completion line, so the command is
            // closed here as failed with the process's exit code.
            if (this.Running)
              this.Finish(false, process.ExitCode);
          });
        }
        catch (InvalidOperationException)
        {
        }
      };
      // Without AutoFlush, commands written to stdin could sit in the writer's buffer and never
      // reach the shell.
      process.StandardInput.AutoFlush = true;
      this._shell = process;
      // The handlers are attached before the asynchronous reads begin, so no early line is lost.
      process.OutputDataReceived += this.OnOutputData;
      process.ErrorDataReceived += this.OnErrorData;
      process.BeginOutputReadLine();
      process.BeginErrorReadLine();
      process.StandardInput.WriteLine(Module.ʘ(1779));
    }
    catch (Exception ex)
    {
      // On a failed start _shell is not set to a new process, and the next Run tries again because
      // it finds no live shell.
      this._output.AppendText(Module.ʘ(1780) + ex.Message + Module.ʘ(65), 20000);
    }
  }

  /// <summary>
  /// Data events come from reader threads, while HandleLine changes UI controls and page state, so
  /// each line is posted to the UI thread.
  /// </summary>
  private void Post(string line, bool error)
  {
    try
    {
      this.BeginInvoke(() =>
      {
        if (this.IsDisposed)
          return;
        this.HandleLine(line, error);
      });
    }
    catch (InvalidOperationException)
    {
    }
  }

  private void HandleLine(string line, bool error)
  {
    // A completion line is recognized only on stdout; the same text on stderr is shown as an
    // ordinary error line.
    int tokenAt = line.IndexOf(Module.ʘ(1781), StringComparison.Ordinal);
    if (!error && tokenAt >= 0)
    {
      // Up to three space-separated fields follow the token: status, exit code and directory. The
      // limit of 3 keeps spaces inside the directory, for example "X 0 C:\My Dir" gives fields
      // "X", "0" and "C:\My Dir".
      string[] fields = line.Substring(tokenAt + Module.ʘ(1781).Length).Trim().Split(' ', 3, StringSplitOptions.None);
      bool ok = fields.Length != 0 && fields[0] == Module.ʘ(33);
      int? exitCode;
      if (fields.Length <= 1 || !int.TryParse(fields[1], out int result))
        exitCode = null;
      else
        exitCode = result;
      if (fields.Length > 2 && fields[2].Length > 0)
        this._cwd = fields[2];
      // Output that did not end in a newline arrives on the same line as the token, so the part
      // before the token is still written.
      if (tokenAt > 0)
        this.Write(line.Substring(0, tokenAt), false);
      this.Finish(ok, exitCode);
    }
    else
    {
      // Empty lines while idle and before any command, such as those from shell startup, are
      // dropped.
      if (!this.Running && this._lastCommand == null && line.Length == 0)
        return;
      this.Write(line, error);
    }
  }

  private void Write(string line, bool error)
  {
    string text = error ? Module.ʘ(1782) + line : line;
    this._output.AppendText(text + Module.ʘ(65), 20000);
    // Capture stops at 200000 characters, checked before each append, so the total can pass the
    // limit by one line.
    if (!this.Running || this._lastOutput.Length >= 200000)
      return;
    this._lastOutput.AppendLine(text);
  }

  private void Finish(bool ok, int? exitCode)
  {
    // Finish can be reached from the completion line, the Exited handler, Stop and a failed stdin
    // write, and the guard lets only the first call count.
    if (!this.Running)
      return;
    this.Running = false;
    this._clock.Stop();
    // The exit code is normalized so that a failure never shows 0. For example, ok with no code
    // gives 0, failed with 5 gives 5, and failed with 0 or with no code gives 1.
    this._lastExit = ok ? exitCode.GetValueOrDefault() : (exitCode is int code && code != 0 ? code : 1);
    double totalSeconds = this._clock.Elapsed.TotalSeconds;
    // Durations under one second are shown in milliseconds, longer ones in formatted seconds.
    this._output.AppendText(Module.ʘ(124) + (ok ? Module.ʘ(1761) : Module.ʘ(1783)) + Module.ʘ(1784) + this._lastExit + Module.ʘ(1542) + (totalSeconds < 1.0
                          ? this._clock.ElapsedMilliseconds + Module.ʘ(1785)
                          : totalSeconds.ToString(Module.ʘ(1011)) + Module.ʘ(1208)) + Module.ʘ(642), 20000);
    this.UpdateHeader();
    // The event fires after state and header are updated, so handlers read the final LastExit and
    // LastOutput.
    this.CommandDone?.Invoke(this, EventArgs.Empty);
  }

  /// <summary>Run one command in this terminal.</summary>
  public void Run(string command)
  {
    // Blank input and input sent while a command is still running are ignored; commands never
    // overlap.
    command = command.Trim();
    if (command.Length == 0 || this.Running)
      return;
    // The shell is restarted if it died, and it starts in the tracked directory; the dead one's
    // handle and streams are released first.
    if (this._shell == null || this._shell.HasExited)
    {
      this._shell?.Dispose();
      this._shell = null;
      this.StartShell();
    }
    // Only an exact repeat of the newest entry is skipped, so the same command can still appear
    // more than once in history.
    if (this._history.Count == 0 || this._history[this._history.Count - 1] != command)
    {
      this._history.Add(command);
      if (this._history.Count > 200)
        this._history.RemoveAt(0);
    }
    this._historyIndex = -1;
    this._lastCommand = command;
    this._lastOutput.Clear();
    this._lastExit = null;
    this.Running = true;
    this._clock.Restart();
    this._output.AppendText(Module.ʘ(1768) + this._cwd + Module.ʘ(1786) + command + Module.ʘ(65), 20000);
    this.UpdateHeader();
    try
    {
      // The command is rewritten by two string replacements and sent, followed by a fixed second
      // line; the command stays Running until HandleLine sees the completion token.
      this._shell!.StandardInput.WriteLine(command.Replace(Module.ʘ(202), Module.ʘ(117)).Replace(Module.ʘ(65), Module.ʘ(1787)));
      this._shell.StandardInput.WriteLine(Module.ʘ(1788));
    }
    catch (Exception ex)
    {
      this._output.AppendText(Module.ʘ(1782) + ex.Message + Module.ʘ(65), 20000);
      // A failed write ends the command at once with exit code 1, because no completion line will
      // come.
      this.Finish(false, null);
    }
    // One timer per page is created on the first Run and kept until Dispose.
    if (this._ticker == null)
      this._ticker = this.StartTicker();
  }

  private System.Windows.Forms.Timer StartTicker()
  {
    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer {Interval = 1000};
    timer.Tick += this.OnTick;
    timer.Start();
    return timer;
  }

  /// <summary>Stop the running command (ctrl+c).</summary>
  public void Stop()
  {
    if (this._shell != null)
    {
      try
      {
        if (!this._shell.HasExited)
          this._shell.Kill(true);
      }
      catch (Exception _)
      {
      }
      this._shell.Dispose();
      // _shell is cleared before Finish and StartShell, so the killed process's Exited handler
      // fails its identity check and does nothing.
      this._shell = null;
    }
    if (this.Running)
    {
      this._output.AppendText(Module.ʘ(1789), 20000);
      this.Finish(false, null);
    }
    // A new shell is always started, even when nothing was running, and it starts in the last
    // tracked directory.
    this.StartShell();
  }

  /// <summary>
  ///     The prompt dropped by ">": the command, folder, exit code and output.
  /// </summary>
  public string PromptText()
  {
    // Trailing whitespace is trimmed and carriage returns are stripped per line before counting.
    List<string> lines = (_lastOutput.ToString().TrimEnd().Split('\n', StringSplitOptions.None)).Select(l => l.TrimEnd('\r')).ToList();
    string dropped;
    if (lines.Count <= 120)
    {
      dropped = Module.ʘ(74);
    }
    else
    {
      dropped = Module.ʘ(1790) + (lines.Count - 120) + Module.ʘ(1791);
    }
    string kept = string.Join(Module.ʘ(65), lines.Skip(Math.Max(0, lines.Count - 120)));
    return Module.ʘ(1792) + this._lastCommand + Module.ʘ(1793) + this._cwd + Module.ʘ(1794) + this._lastExit +
           Module.ʘ(1795) + dropped + kept + Module.ʘ(1796);
  }

  private void SendToPrompt()
  {
    if (this._lastCommand == null)
      return;
    SessionPage? from = this.From;
    if (from == null || from.IsDisposed)
    {
      // When the spawning session is missing or closed, a status message is shown instead.
      this._host.Status(Module.ʘ(1797));
    }
    else
    {
      from.AddMention(this.PromptText());
    }
  }

  private void OnInputKeyDown(object? sender, KeyEventArgs e)
  {
    switch (e.KeyCode)
    {
      case Keys.Return:
        // Shift+Enter is not handled here and goes to the text box.
        if (e.Shift)
          break;
        string text = this._input.Text;
        this._input.Text = Module.ʘ(74);
        this.Run(text);
        e.Handled = e.SuppressKeyPress = true;
        break;
      case Keys.Up:
        if (this._history.Count <= 0)
          break;
        // The first Up jumps to the newest entry and later presses step back, stopping at index 0.
        // With 3 entries, Up, Up gives indexes 2 then 1.
        this._historyIndex = this._historyIndex < 0 ? this._history.Count - 1 : Math.Max(0, this._historyIndex - 1);
        this._input.Text = this._history[this._historyIndex];
        this._input.Inner.SelectionStart = this._input.Text.Length;
        e.Handled = e.SuppressKeyPress = true;
        break;
      case Keys.Down:
        if (this._historyIndex < 0)
          break;
        ++this._historyIndex;
        // Stepping past the newest entry leaves browsing and clears the input. With 3 entries at
        // index 2, Down gives 3, which resets to -1.
        if (this._historyIndex >= this._history.Count)
        {
          this._historyIndex = -1;
          this._input.Text = Module.ʘ(74);
        }
        else
          this._input.Text = this._history[this._historyIndex];
        this._input.Inner.SelectionStart = this._input.Text.Length;
        e.Handled = e.SuppressKeyPress = true;
        break;
      case Keys.C:
        // Ctrl+C stops the command only while one is running and no text is selected, so with a
        // selection the keystroke stays with the text box.
        if (!e.Control || this._input.Inner.SelectionLength != 0 || !this.Running)
          break;
        this.Stop();
        e.Handled = e.SuppressKeyPress = true;
        break;
    }
  }

  /// <summary>Move keyboard focus to the command input.</summary>
  public void FocusInput() => this._input.Focus();

  internal void TestToPrompt() => this.SendToPrompt();

  protected override void Dispose(bool disposing)
  {
    if (disposing)
    {
      StratumTheme.Changed -= this.OnThemeChanged;
      // The shell's process tree is killed on dispose, so no hidden shell outlives the page.
      this._ticker?.Dispose();
      if (this._shell != null)
      {
        try
        {
          if (!this._shell.HasExited)
            this._shell.Kill(true);
        }
        catch (Exception _)
        {
        }
        this._shell.Dispose();
      }
    }
    base.Dispose(disposing);
  }

  private void OnToPromptClick(object? sender, EventArgs e) => this.SendToPrompt();

  /// <summary>
  /// This clears only the view; the last command's capture and exit code are kept for sending to
  /// the prompt.
  /// </summary>
  private void OnClearClick(object? sender, EventArgs e) => this._output.Text =
    Module.ʘ(74);

  private void OnStopClick(object? sender, EventArgs e) => this.Stop();

  private void OnOutputData(object sender, DataReceivedEventArgs e)
  {
    // A null Data marks the end of the stream and carries no line.
    if (e.Data == null)
      return;
    this.Post(e.Data, false);
  }

  private void OnErrorData(object sender, DataReceivedEventArgs e)
  {
    if (e.Data == null)
      return;
    this.Post(e.Data, true);
  }

  private void OnTick(object? sender, EventArgs e)
  {
    if (!this.Running)
      return;
    this.UpdateHeader();
  }
}

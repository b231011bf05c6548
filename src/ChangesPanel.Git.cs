using System.Text.Json;

namespace Lorledor.Work;

/// <summary>
/// The Changes dock's work, apart from its window: the folder's changed files and their diff through git, reverting
/// them with a backup under <see cref="RevertFolder"/> and undoing that, a drafted commit message, commit and push.
/// </summary>
public sealed partial class ChangesPanel : UserControl
{
    /// <summary>Where each revert keeps the files as they were, one folder a revert.</summary>
    public static string RevertFolder => Path.Combine(WorkIndex.Folder, "reverted");

    /// <summary>The title a pull request from GitHub's JSON (base.ref, head.ref) is offered under.</summary>
    public static string Summarise(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var pr = doc.RootElement;
        return $"Create PR to {Transcripts.Str(pr.GetProperty("base"), "ref")} from {Transcripts.Str(pr.GetProperty("head"), "ref")}";
    }

    static readonly ClaudeRunner cli = new();
    string? folder;
    int sequence;
    /// <summary>Each changed file: git's two-letter status, its path, and the path it was renamed from.</summary>
    List<(string Status, string Path, string From)> rows = [];
    int selected = -1;
    string branch = "", upstream = "";
    int ahead, behind;
    bool hasOrigin;
    string origin = "", user = "";
    /// <summary>The last revert's backup, while it can still be undone.</summary>
    string? undo;

    /// <summary>Asks the person to confirm a revert; null asks with a message box.</summary>
    public Func<string, bool>? AnswerFor { get; set; }

    public bool Busy { get; private set; }
    public string Message { get; set; } = "";
    public string DiffText { get; private set; } = "";
    /// <summary>What the last git step said when it failed; empty when it went well.</summary>
    public string Note { get; private set; } = "";

    public string TitleText => folder == null ? "No folder" : branch + (ahead > 0 ? " ↑" + ahead : "") + (behind > 0 ? " ↓" + behind : "") + " - " + user
        + "\n" + (UndoRevertShown ? "Undo revert" : rows.Count == 0 ? "No changes" : rows.Count + " changed · " + RevertCaption);
    public int RowOf(string path) => rows.FindIndex(r => r.Path == path);
    public int ListCount => commits != null ? commits.Count : rows.Count;
    /// <summary>The list shows the branch's commits instead of the changed files.</summary>
    List<(string Sha, string Subject)>? commits;
    public string FilesCaption => rows.Count > 0 ? "Changes" : "Checks";
    public string CommitsCaption => "Commits";
    /// <summary>Who commits here, then where origin lives and how far the branch is from it.</summary>
    public string GitLineText => folder == null ? "" : user + "\n"
        + (origin.Contains("github.com") ? "GitHub · github.com" : origin) + (upstream.Length > 0 ? $" · {upstream} ↑{ahead} ↓{behind}" : "");
    public string PrCaption => "Create PR";
    /// <summary>A pushed branch on GitHub other than its main line can be offered as a pull request.</summary>
    public bool PrEnabled => origin.Contains("github.com") && upstream.Length > 0 && ahead == 0 && branch is not ("main" or "master");
    public IEnumerable<string> RowTexts => commits?.Select(c => c.Sha[..7] + "  " + c.Subject) ?? rows.Select(r => r.Status.Trim('.') + "  " + r.Path);
    public string RevertCaption => selected >= 0 && commits == null ? "Restore" : "Revert repository";
    public bool RevertEnabled => rows.Count > 0 && !Busy;
    public bool UndoRevertShown => undo != null;
    public string CommitCaption => "Commit " + branch;
    public bool CommitEnabled => rows.Count > 0 && Message.Trim().Length > 0 && !Busy;
    public string PushCaption => "Push";
    public bool PushEnabled => hasOrigin && (upstream.Length == 0 || ahead > 0) && !Busy;

    /// <summary>Points the panel at a folder; says whether it is a new one to read.</summary>
    public bool Follow(string? path)
    {
        if (string.Equals(path, folder, StringComparison.OrdinalIgnoreCase)) return false;
        (folder, undo, Message) = (path, null, "");
        _ = RefreshNowAsync();
        return true;
    }

    /// <summary>Reads the branch and the changed files again; the selection stays on its file.</summary>
    public async Task RefreshNowAsync()
    {
        var f = folder;
        if (f == null || !Directory.Exists(f)) { rows = []; Redraw(); return; }
        int mine = ++sequence;
        var (code, said, _) = await Task.Run(() => Worktrees.Git(f, "status", "--porcelain=v2", "--branch", "-uall"));
        // A refresh started later (Follow starts one) reads newer files, so this one's answer is dropped.
        if (mine != sequence) return;
        var keep = selected >= 0 && selected < rows.Count ? rows[selected].Path : null;
        var found = new List<(string, string, string)>();
        (string head, string up, int on, int back) = ("", "", 0, 0);
        foreach (var line in code == 0 ? said.Split('\n') : [])
        {
            var parts = line.Split(' ');
            if (line.StartsWith("# branch.head ")) head = parts[2];
            else if (line.StartsWith("# branch.upstream ")) up = parts[2];
            else if (line.StartsWith("# branch.ab ")) (on, back) = (int.Parse(parts[2]), -int.Parse(parts[3]));
            else if (line.StartsWith("1 ")) found.Add((parts[1], line.Split([' '], 9)[8], ""));
            else if (line.StartsWith("2 ")) found.Add((parts[1], line.Split([' '], 10)[9].Split('\t')[0], line.Split('\t')[1]));
            else if (line.StartsWith("u ")) found.Add((parts[1], line.Split([' '], 11)[10], ""));
            else if (line.StartsWith("? ")) found.Add(("??", line[2..], ""));
        }
        hasOrigin = Worktrees.Git(f, "remote").output.Split('\n').Contains("origin");
        origin = hasOrigin ? Worktrees.Git(f, "remote", "get-url", "origin").output.Trim() : "";
        user = Worktrees.Git(f, "config", "user.name").output.Trim();
        (rows, branch, upstream, ahead, behind) = (found, head, up, on, back);
        selected = keep == null ? -1 : RowOf(keep);
        Redraw();
    }

    /// <summary>Shows the branch's commits, newest first, or the changed files again.</summary>
    public void ShowCommits(bool on)
    {
        commits = on && folder != null ? Worktrees.Git(folder, "log", "-200", "--pretty=%H %s").output.Split('\n')
            .Where(l => l.Length > 41).Select(l => (l[..40], l[41..])).ToList() : null;
        (selected, DiffText) = (-1, "");
        Redraw();
    }

    /// <summary>A file's diff as markup: removed lines in del, added lines in ins, a line break after each.</summary>
    public string? RowMarkup(int row) => row < 0 || row >= rows.Count || folder == null ? null
        : string.Join("\n", DiffOf(folder, rows[row]).Split('\n').SkipWhile(l => !l.StartsWith("@@")).Skip(1).Select(l =>
            (l.StartsWith("-") ? "<del>" + Escape(l) + "</del>" : l.StartsWith("+") ? "<ins>" + Escape(l) + "</ins>" : Escape(l)) + "<br>"));

    static string Escape(string line) => line.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>Selects a file and shows its diff against the last commit (a commit and its diff while commits show); -1 selects none.</summary>
    public void SelectRow(int row)
    {
        if (commits != null)
        {
            selected = row >= 0 && row < commits.Count ? row : -1;
            DiffText = selected < 0 || folder == null ? "" : Worktrees.Git(folder, "show", commits[selected].Sha).output;
            Redraw();
            return;
        }
        selected = row >= 0 && row < rows.Count ? row : -1;
        DiffText = selected < 0 || folder == null ? "" : DiffOf(folder, rows[selected]);
        Redraw();
    }

    static string DiffOf(string folder, (string Status, string Path, string From) row) => row.Status == "??"
        ? Worktrees.Git(folder, "diff", "--no-index", "--", "/dev/null", row.Path).output
        : Worktrees.Git(folder, "diff", "HEAD", "--", row.Path).output;

    /// <summary>
    /// Puts the selected file, or every changed file, back as the last commit has it, once confirmed; the files as they
    /// were go to a new folder under <see cref="RevertFolder"/> first, so the revert can be undone.
    /// </summary>
    public async Task RevertAsync()
    {
        if (folder == null || rows.Count == 0) return;
        if (commits != null) ShowCommits(false);
        var chosen = selected >= 0 ? [rows[selected]] : rows.ToList();
        var ask = (selected >= 0 ? "Restore " + chosen[0].Path + " to the last commit?" : "Restore all changes to:\n")
            + (selected >= 0 ? "" : string.Join("\n", chosen.Select(r => r.Path)));
        if (!(AnswerFor ?? Confirm)(ask)) return;
        Busy = true;
        var backup = Path.Combine(RevertFolder, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
        var f = folder;
        await Task.Run(() =>
        {
            var gone = new List<string>();
            foreach (var (status, path, from) in chosen)
                foreach (var p in from.Length > 0 ? [path, from] : new[] { path })
                {
                    var file = Path.Combine(f, p);
                    if (!File.Exists(file)) { gone.Add(p); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(backup, p))!);
                    File.Copy(file, Path.Combine(backup, p));
                }
            Directory.CreateDirectory(backup);
            File.WriteAllLines(Path.Combine(backup, ".gone"), gone);
            foreach (var (status, path, from) in chosen)
            {
                // New files have nothing to go back to, so they go; a renamed file goes back under its old name.
                if (status == "??") File.Delete(Path.Combine(f, path));
                else if (status[0] is 'A' or 'R' or 'C') Worktrees.Git(f, "rm", "-q", "-f", "--", path);
                if (from.Length > 0) Worktrees.Git(f, "checkout", "HEAD", "--", from);
                else if (status != "??" && status[0] != 'A') Worktrees.Git(f, "checkout", "HEAD", "--", path);
            }
        });
        (undo, Busy, selected, DiffText) = (backup, false, -1, "");
        await RefreshNowAsync();
    }

    /// <summary>Puts the files of the last revert back as they were before it.</summary>
    public async Task UndoRevertAsync()
    {
        if (undo == null || folder == null) return;
        var (backup, f) = (undo, folder);
        await Task.Run(() =>
        {
            foreach (var file in Directory.GetFiles(backup, "*", SearchOption.AllDirectories).Where(x => x != Path.Combine(backup, ".gone")))
            {
                var to = Path.Combine(f, file[(backup.Length + 1)..]);
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Copy(file, to, true);
            }
            foreach (var path in File.ReadAllLines(Path.Combine(backup, ".gone"))) File.Delete(Path.Combine(f, path));
        });
        undo = null;
        await RefreshNowAsync();
    }

    /// <summary>Has Claude draft the commit message from the diff; licensed, so only called once the licence has passed.</summary>
    public async Task WriteMessageAsync(string yourAsk = "")
    {
        if (folder == null) return;
        Busy = true;
        Redraw();
        var f = folder;
        var diff = await Task.Run(() => Worktrees.Git(f, "diff", "HEAD").output
            + string.Concat(rows.Where(r => r.Status == "??").Select(r => DiffOf(f, r))));
        Message = await cli.CommitMessageAsync(f, diff, yourAsk, CancellationToken.None) ?? Message;
        Busy = false;
        Redraw();
    }

    /// <summary>Commits every change under the message.</summary>
    public async Task CommitAsync()
    {
        if (!CommitEnabled) return;
        var (f, message) = (folder!, Message.Trim());
        var (code, _, error) = await Task.Run(() =>
            Worktrees.Git(f, "add", "-A") is { code: not 0 } add ? add : Worktrees.Git(f, "commit", "-q", "-m", message));
        (Note, Message) = code == 0 ? ("", "") : (error.Trim(), Message);
        undo = null;
        await RefreshNowAsync();
    }

    /// <summary>Pushes the branch to origin, setting it as the upstream the first time.</summary>
    public async Task PushAsync()
    {
        if (!PushEnabled) return;
        var f = folder!;
        var (code, _, error) = await Task.Run(() => upstream.Length > 0
            ? Worktrees.Git(f, "push", "-q") : Worktrees.Git(f, "push", "-q", "-u", "origin", branch));
        Note = code == 0 ? "" : error.Trim();
        await RefreshNowAsync();
    }

    bool Confirm(string ask) => MessageBox.Show(this, ask, "Changes", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    /// <summary>Shows the state again; the window part of the panel fills it in.</summary>
    partial void Redraw();
}

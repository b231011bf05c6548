using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lorledor.Work;

/// <summary>
/// The Plugins dock's work, apart from its window, through the Claude Code CLI's <c>claude plugin …</c> commands run in
/// the open folder: the catalogue of the configured marketplaces, what is installed, install, turn off or on here (the
/// folder's local scope), uninstall, and a plugin's details with its always-on token cost.
/// </summary>
public sealed partial class PluginsPanel : UserControl
{
    static readonly ClaudeRunner cli = new();
    string? folder;
    int sequence;
    string search = "";
    PluginInfo? selected;
    readonly Dictionary<string, string> details = [];

    internal List<PluginInfo> Available { get; private set; } = [];
    internal List<PluginInfo> Installed { get; private set; } = [];
    public bool Busy { get; private set; }
    public string DetailText { get; private set; } = "";
    /// <summary>What the CLI said when the last step failed; empty when it went well.</summary>
    public string Note { get; private set; } = "";

    public string TitleText => $"{Installed.Count} plugins, {Installed.Count(p => p.Enabled)} enabled" + (Note.Length > 0 ? "\n" + Note : "");
    /// <summary>The installed plugins first, then the rest of the catalogue, those matching the search.</summary>
    internal IEnumerable<PluginInfo> Shown => Installed.Concat(Available.Where(a => !Installed.Any(i => i.Id == a.Id)))
        .Where(p => search.Length == 0 || p.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || p.Description.Contains(search, StringComparison.OrdinalIgnoreCase));
    public string ListText => string.Join("\n", Shown.Select(p => $"{p.Name} {p.Version} · {p.Marketplace} · "
        + (p.Installed ? (p.Enabled ? "on" : "off") + " · Uninstall" : "Install")));
    public bool InstallEnabled => selected is { Installed: false } && !Busy;
    public string ToggleCaption => selected is { Installed: true } s ? s.Enabled ? "Turn off here" : "Turn on here" : "";

    /// <summary>Lines of a file that hold each word, counted per word.</summary>
    public static Dictionary<string, int> CountUse(string path, string[] words)
    {
        var lines = File.ReadAllLines(path);
        return words.ToDictionary(w => w, w => lines.Count(l => l.Contains(w)));
    }

    /// <summary>The tokens a plugin adds to every session, read from its details ("Always-on: ~N tok"); 0 when none is given.</summary>
    public static int AlwaysOn(string details) =>
        Regex.Match(details, @"Always-on:\s*~?(\d+)") is { Success: true } m ? int.Parse(m.Groups[1].Value) : 0;

    /// <summary>Points the panel at a folder; says whether it is a new one to read.</summary>
    public bool Follow(string? path)
    {
        if (string.Equals(path, folder, StringComparison.OrdinalIgnoreCase)) return false;
        folder = path;
        _ = RefreshAsync();
        return true;
    }

    /// <summary>Reads the installed plugins and the marketplaces' catalogue again.</summary>
    public async Task RefreshAsync()
    {
        int mine = ++sequence;
        var (code, said) = await ClaudeAsync("plugin", "list", "--available", "--json");
        // A refresh started later (Follow starts one) reads the newer state, so this one's answer is dropped.
        if (mine != sequence) return;
        if (code != 0) { Note = said; Redraw(); return; }
        using var doc = JsonDocument.Parse(said);
        var catalogue = doc.RootElement.GetProperty("available").EnumerateArray().Select(p => new PluginInfo(Transcripts.Str(p, "pluginId"),
            Transcripts.Str(p, "name"), Transcripts.Str(p, "marketplaceName"), Transcripts.Str(p, "description"), Transcripts.Str(p, "version"),
            "", false, false, "", int.TryParse(Transcripts.Str(p, "installCount"), out int n) ? n : 0,
            p.TryGetProperty("source", out var source) ? source.ToString() : "")).ToList();
        Installed = doc.RootElement.GetProperty("installed").EnumerateArray().Select(p =>
        {
            string id = Transcripts.Str(p, "id");
            var known = catalogue.FirstOrDefault(a => a.Id == id);
            return new PluginInfo(id, id.Split('@')[0], id.Contains('@') ? id[(id.IndexOf('@') + 1)..] : "", known?.Description ?? "",
                Transcripts.Str(p, "version"), Transcripts.Str(p, "scope"), true, Transcripts.Str(p, "enabled") == "True",
                Transcripts.Str(p, "installPath"), known?.Installs ?? 0, known?.Source ?? Transcripts.Str(p, "readFromFolder"));
        }).ToList();
        Available = catalogue;
        if (selected != null) selected = Find(selected.Id);
        Redraw();
    }

    public void Search(string text)
    {
        search = text.Trim();
        Redraw();
    }

    /// <summary>Selects a plugin by id or name and reads its details.</summary>
    public async Task Select(string id)
    {
        selected = Find(id);
        DetailText = "";
        Redraw();
        if (selected is not { } p) return;
        var (code, said) = await ClaudeAsync("plugin", "details", p.Id);
        if (code == 0) details[p.Id] = said;
        DetailText = (p.Installed ? $"Installed · Scope: {p.Where} · {(p.Enabled ? "on" : "off")}\n" : "Not installed\n") + said.Trim();
        Redraw();
    }

    /// <summary>The always-on tokens of a plugin whose details have been read.</summary>
    public int Cost(string id) => Find(id) is { } p && details.TryGetValue(p.Id, out var text) ? AlwaysOn(text) : 0;

    public Task InstallNowAsync(string id, string scope) => StepAsync(id, "install", "--scope", scope);

    /// <summary>Turns an installed plugin off or on for this folder only, in its local settings.</summary>
    public Task TurnHereAsync(string id, bool on) => StepAsync(id, on ? "enable" : "disable", "--scope", "local");

    public Task UninstallNowAsync(string id, string scope) => StepAsync(id, "uninstall", "--scope", scope);

    async Task StepAsync(string id, string step, params string[] options)
    {
        Busy = true;
        Redraw();
        var (code, said) = await ClaudeAsync(["plugin", step, Find(id)?.Id ?? id, .. options]);
        Note = code == 0 ? "" : said;
        Busy = false;
        await RefreshAsync();
        if (selected != null) await Select(selected.Id);
    }

    PluginInfo? Find(string id) => Installed.Concat(Available).FirstOrDefault(p => p.Id == id) ?? Installed.Concat(Available).FirstOrDefault(p => p.Name == id);

    /// <summary>Runs the CLI in the folder; its output, or its error text when it fails or isn't there.</summary>
    async Task<(int Code, string Said)> ClaudeAsync(params string[] args)
    {
        if (cli.ExePath is not { } exe) return (-1, "Claude Code was not found on this machine.");
        try
        {
            using var p = Process.Start(ClaudeRunner.CliStart(exe, folder, false, args))!;
            p.StandardInput.Close();
            var error = p.StandardError.ReadToEndAsync();
            var output = await p.StandardOutput.ReadToEndAsync();
            await p.WaitForExitAsync();
            return (p.ExitCode, p.ExitCode == 0 ? output : ((await error).Trim() + " " + output.Trim()).Trim());
        }
        catch (Exception e) { return (-1, e.Message); }
    }

    /// <summary>Shows the state again; the window part of the panel fills it in.</summary>
    partial void Redraw();
}

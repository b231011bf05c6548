/*
 * Drives PluginsPanel through the real CLI. A marketplace folder is written to disk and added with
 * the CLI's plugin marketplace add command. The panel then follows the test folder, refreshes, and
 * installs one plugin, turns it off and on for this folder, and uninstalls it. Its list, title and
 * toggle text are checked after each step. A second test covers counting words in a file and
 * reading the always-on token figure from text.
 */
using System.Diagnostics;
using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>The Plugins dock's work through the real CLI's plugin commands, with a local marketplace folder standing in for a network one.</summary>
[Collection("cli")]
public class PluginsTests
{
    /// <summary>
    /// Shared CLI fixture that gives the home folder, the working folder and the runner's
    /// executable.
    /// </summary>
    readonly CliFixture cli;

    public PluginsTests(CliFixture cli)
    {
        this.cli = cli;
        // A control made on the test's thread would install WinForms' context there, and with no message loop the awaits never come back.
        WindowsFormsSynchronizationContext.AutoInstall = false;
    }

    [Fact]
    public async Task PluginIsInstalledTurnedOffAndOnHereAndUninstalled()
    {
        // The marketplace lists one plugin, console, whose source is a subfolder holding its own
        // plugin.json and one command file.
        var market = Path.Combine(cli.Home, "market");
        Directory.CreateDirectory(Path.Combine(market, ".claude-plugin"));
        Directory.CreateDirectory(Path.Combine(market, "console", ".claude-plugin"));
        Directory.CreateDirectory(Path.Combine(market, "console", "commands"));
        File.WriteAllText(Path.Combine(market, ".claude-plugin", "marketplace.json"),
            "{\"name\":\"here\",\"owner\":{\"name\":\"Test\"},\"plugins\":[{\"name\":\"console\",\"source\":\"./console\",\"description\":\"A console helper\",\"version\":\"1.0.0\"}]}");
        File.WriteAllText(Path.Combine(market, "console", ".claude-plugin", "plugin.json"), "{\"name\":\"console\",\"description\":\"A console helper\",\"version\":\"1.0.0\"}");
        File.WriteAllText(Path.Combine(market, "console", "commands", "hi.md"), "Say hi to the person by name.\n");
        // Waiting for the add command to finish lets the panel's first refresh see the
        // marketplace.
        using (var add = Process.Start(ClaudeRunner.CliStart(cli.Runner.ExePath!, cli.Folder, false, ["plugin", "marketplace", "add", market]))!)
            add.WaitForExit();

        var panel = new PluginsPanel();
        panel.Follow(cli.Folder);
        await panel.RefreshAsync();
        Assert.Contains("console 1.0.0 · here · Install", panel.ListText);
        await panel.Select("console");
        Assert.True(panel.InstallEnabled);

        // After install the plugin is on, so the title counts one enabled and the toggle offers to
        // turn it off here.
        await panel.InstallNowAsync("console", "user");
        Assert.Equal(("1 plugins, 1 enabled", "Turn off here"), (panel.TitleText, panel.ToggleCaption));
        Assert.Contains("console 1.0.0 · here · on · Uninstall", panel.ListText);
        Assert.True(panel.Cost("console") > 0);

        // Turning off here writes false into the folder's .claude/settings.local.json and keeps
        // the plugin installed.
        await panel.TurnHereAsync("console", false);
        Assert.Equal(("1 plugins, 0 enabled", "Turn on here"), (panel.TitleText, panel.ToggleCaption));
        Assert.Contains("false", File.ReadAllText(Path.Combine(cli.Folder, ".claude", "settings.local.json")));
        await panel.TurnHereAsync("console", true);
        Assert.Equal("1 plugins, 1 enabled", panel.TitleText);

        await panel.UninstallNowAsync("console", "user");
        Assert.Equal("0 plugins, 0 enabled", panel.TitleText);
        Assert.Contains("console 1.0.0 · here · Install", panel.ListText);
    }

    [Fact]
    public void UseIsCountedPerWordAndTheAlwaysOnCostRead()
    {
        var preset = Path.Combine(cli.Home, "preset.cs");
        File.WriteAllLines(preset, ["Console one", "Console and Available[", "Inspector"]);
        // Console appears on two lines and Available[ on one, and Inspector is not among the
        // words, so it is not counted.
        Assert.Equal(new Dictionary<string, int> { ["Console"] = 2, ["Available["] = 1 }, PluginsPanel.CountUse(preset, ["Console", "Available["]));
        // The number after "Always-on:" and the tilde is read; text without one gives 0.
        Assert.Equal(259, PluginsPanel.AlwaysOn("Projected token cost\n  Always-on:   ~259 tok   added to every session"));
        Assert.Equal(0, PluginsPanel.AlwaysOn("no cost given"));
    }
}

/*
 * Tests that launch configurations are read from a folder's .vscode/launch.json, and that a
 * browser page made from one starts its server through cmd. The second test puts a shell script
 * named cmd first on PATH, then pumps the form's message loop until the server's echoed output
 * reaches the page's console.
 */
using System.Diagnostics;
using System.IO;
using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>Launch configurations read from a folder's .vscode/launch.json (LaunchConfig.cs), and the server a browser page launches from one (BrowserPage.cs).</summary>
[Collection("cli")]
public class LaunchConfigTests
{
    [Fact]
    public void ReadKeepsNamedConfigsThatOpenAPage()
    {
        var folder = TestEnv.NewDir("launch");
        Directory.CreateDirectory(Path.Combine(folder, ".vscode"));
        File.WriteAllText(Path.Combine(folder, ".vscode", "launch.json"), """
            {
              // comments and trailing commas are allowed
              "configurations": [
                { "name": "Web", "executable": "npm", "args": ["run", 3, "dev"], "port": 5173 },
                { "name": "Docs", "url": "http://localhost:8080/docs", },
                { "name": "", "port": 1 },
                { "name": "Worker", "port": 0 },
                { "name": "Huge", "port": 99999999999 },
              ],
            }
            """);

        var list = LaunchConfig.Read(folder);

        // Only Web and Docs are kept: the empty name, port 0 and the out-of-range port are all
        // dropped.
        Assert.Equal(new[] { "Web", "Docs" }, list.Select(c => c.Name));
        Assert.Equal(("npm", "http://localhost:5173"), (list[0].Executable, list[0].Address));
        // The number 3 in args is dropped, so only string arguments are kept.
        Assert.Equal(new[] { "run", "dev" }, list[0].Args);
        Assert.Equal(("", "http://localhost:8080/docs"), (list[1].Executable, list[1].Address));
        // Both a folder with no launch.json and a null folder give an empty list.
        Assert.Empty(LaunchConfig.Read(TestEnv.NewDir("none")));
        Assert.Empty(LaunchConfig.Read(null));
    }

    [Fact]
    public void APageStartsItsServerWithArgumentsThroughCmd()
    {
        // cmd as it reads its command line after /s /c: the whole command in one pair of quotes.
        // It waits a second, so the page is up before the server's output comes.
        var bin = TestEnv.NewDir("bin");
        // The script accepts exactly three arguments, the first two being /s and /c, makes chcp a
        // no-op, and evaluates the third.
        File.WriteAllText(Path.Combine(bin, "cmd"), "#!/bin/sh\n[ $# = 3 ] && [ \"$1 $2\" = '/s /c' ] || { echo \"not a command: $*\" >&2; exit 1; }\nchcp() { :; }\nsleep 1\neval \"$3\"\n");
        Process.Start("chmod", $"+x \"{bin}/cmd\"")!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            using var form = new Form();
            var page = new BrowserPage(null!, TestEnv.NewDir("site"), null, new LaunchConfig("Web", "echo", ["served", "at", "once"], 0, "about:blank"));
            form.Controls.Add(page);
            form.Show();
            // DoEvents lets the page's console take the server's output; the wait gives up after
            // ten seconds.
            for (var until = DateTime.UtcNow.AddSeconds(10); !page.ConsoleText.Contains("[server] served at once") && DateTime.UtcNow < until; Thread.Sleep(20))
                Application.DoEvents();
            Assert.True(page.ConsoleText.Contains("[server] served at once"), page.ConsoleText);
        }
        finally
        {
            // PATH is restored even when the assert fails.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}

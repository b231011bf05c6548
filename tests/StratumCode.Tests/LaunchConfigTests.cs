using System.IO;
using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>Launch configurations read from a folder's .vscode/launch.json (LaunchConfig.cs).</summary>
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

        Assert.Equal(new[] { "Web", "Docs" }, list.Select(c => c.Name));
        Assert.Equal(("npm", "http://localhost:5173"), (list[0].Executable, list[0].Address));
        Assert.Equal(new[] { "run", "dev" }, list[0].Args);
        Assert.Equal(("", "http://localhost:8080/docs"), (list[1].Executable, list[1].Address));
        Assert.Empty(LaunchConfig.Read(TestEnv.NewDir("none")));
        Assert.Empty(LaunchConfig.Read(null));
    }
}

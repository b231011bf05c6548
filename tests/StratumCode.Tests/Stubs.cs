namespace StratumCode.Tests;

/// <summary>Test helper: puts a stubs/ stand-in's folder on PATH.</summary>
static class Stubs
{
    /// <summary>The repository's root, found from the test's output folder.</summary>
    static string Root
    {
        get
        {
            var here = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(here, "stubs"))) here = Path.GetDirectoryName(here.TrimEnd('/'))!;
            return here;
        }
    }

    /// <summary>Puts stubs/&lt;name&gt; first on PATH, once.</summary>
    public static void OnPath(string name)
    {
        var folder = Path.Combine(Root, "stubs", name);
        // Test classes run in parallel, and each adds its own folder.
        lock (typeof(Stubs))
        {
            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            if (!path.Split(':').Contains(folder)) Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
        }
    }
}

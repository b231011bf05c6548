using System.Reflection;

namespace Lorledor.UI;

/// <summary>The running program's version, for titles, and the folder where the library keeps the program's data.</summary>
public static class StratumVersion
{
    /// <summary>A window title: the product and the running version, e.g. "Work — StratumCode 1.2.3".</summary>
    public static string Title(string product) => $"{product} \u2014 {Program} {Current.ToString(3)}";

    internal static Version Current => (Assembly.GetEntryAssembly() ?? typeof(StratumVersion).Assembly).GetName().Version ?? new Version(0, 0, 0);

    internal static string Program => Assembly.GetEntryAssembly()?.GetName().Name ?? "Stratum";

    /// <summary>
    /// %LOCALAPPDATA%\Lorledor\&lt;program&gt;, or &lt;program&gt; under the folder STRATUM_WORK_DATA names, as the program
    /// keeps its own data. Read each time, so a changed setting takes effect.
    /// </summary>
    internal static string DataFolder
    {
        get
        {
            var own = Environment.GetEnvironmentVariable("STRATUM_WORK_DATA");
            var root = string.IsNullOrEmpty(own)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorledor")
                : own;
            return Path.Combine(root, Program);
        }
    }
}

using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Lorledor.Work;

// Members newer .NET has and net48 lacks, under the same names, so the calling lines stay as written.
static class Net48
{
    static readonly long start = Stopwatch.GetTimestamp();
    static int? dpi;

    /// <summary>
    /// Mono's Windows Forms (built against here, see the csproj) has no per-control DPI: it scales by the
    /// screen's, read on first use so that code without a display never asks.
    /// </summary>
    public static int DeviceDpi => dpi ??= (int)Graphics.FromHwnd(IntPtr.Zero).DpiX;

    /// <summary>A size in 96-DPI units as pixels on this screen.</summary>
    public static int LogicalToDeviceUnits(int value) => (int)Math.Round(value * DeviceDpi / 96d);

    extension(Control control)
    {
        public int LogicalToDeviceUnits(int value) => Net48.LogicalToDeviceUnits(value);
    }

    extension(Environment)
    {
        /// <summary>Milliseconds on a monotonic clock that does not wrap.</summary>
        public static long TickCount64 => (Stopwatch.GetTimestamp() - start) * 1000 / Stopwatch.Frequency + 1;

        /// <summary>
        /// The program's own file. Under Mono the process's file is mono itself, so a scheduled task or a second copy
        /// started from it would start bare mono; Mono starts a managed .exe handed to Process.Start by itself.
        /// </summary>
        public static string? ProcessPath => System.Reflection.Assembly.GetEntryAssembly()?.Location;
    }

    extension(ProcessStartInfo info)
    {
        /// <summary>Mono writes a child's standard input in <see cref="Console.InputEncoding"/>, so that is where the setting takes effect.</summary>
        public Encoding? StandardInputEncoding { set => Console.InputEncoding = value; }
    }

    extension(Enumerable)
    {
        /// <summary>The two-sequence Zip of newer .NET: pairs as (First, Second) tuples.</summary>
        public static IEnumerable<(TFirst First, TSecond Second)> Zip<TFirst, TSecond>(IEnumerable<TFirst> first, IEnumerable<TSecond> second)
            => first.Zip(second, (a, b) => (a, b));
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>net48's dialog shows the description inside it; there is no title to put it in.</summary>
        public bool UseDescriptionForTitle { set { } }
    }

    extension(string text)
    {
        public string Replace(string oldValue, string newValue, StringComparison comparison)
        {
            var sb = new StringBuilder();
            int at = 0, hit;
            while ((hit = text.IndexOf(oldValue, at, comparison)) >= 0)
            {
                sb.Append(text, at, hit - at).Append(newValue);
                at = hit + oldValue.Length;
            }
            return sb.Append(text, at, text.Length - at).ToString();
        }
    }

    extension(Application)
    {
        /// <summary>Mono's Windows Forms scales by the system DPI alone, so the mode is taken and nothing changes.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(Process)
    {
        /// <summary>Starts a program with each argument passed as it is, as newer .NET's overload does.</summary>
        public static Process? Start(string fileName, IEnumerable<string> arguments)
        {
            var info = new ProcessStartInfo(fileName) { UseShellExecute = false };
            foreach (var argument in arguments) info.ArgumentList.Add(argument);
            return Process.Start(info);
        }
    }

    extension(MatchCollection matches)
    {
        public IEnumerable<T> Select<T>(Func<Match, T> selector) => matches.Cast<Match>().Select(selector);
    }
}

/// <summary>The DPI modes newer Windows Forms offers; see <see cref="Net48"/>.</summary>
enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

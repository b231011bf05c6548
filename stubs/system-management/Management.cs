// Stand-in for System.Management (WMI) on Linux: the one query the program makes,
// "select CommandLine, CreationDate from Win32_Process", answered from /proc.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management;

/// <summary>Runs a WMI query; only Win32_Process is answered, one object per process in /proc.</summary>
public class ManagementObjectSearcher(string queryString) : IDisposable
{
    public ManagementObjectCollection Get()
    {
        string from = Regex.Match(queryString, @"\bfrom\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        if (!from.Equals("Win32_Process", StringComparison.OrdinalIgnoreCase))
            throw new ManagementException("Only Win32_Process is answered here, not " + from + ".");
        // Boot time plus each process's start in clock ticks (USER_HZ, 100 on Linux) gives its creation time.
        long boot = long.Parse(File.ReadLines("/proc/stat").First(l => l.StartsWith("btime ")).Substring(6));
        var found = new List<ManagementBaseObject>();
        foreach (string dir in Directory.EnumerateDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
            try
            {
                string line = File.ReadAllText(Path.Combine(dir, "cmdline")).TrimEnd('\0').Replace('\0', ' ');
                string stat = File.ReadAllText(Path.Combine(dir, "stat"));
                long ticks = long.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[19]);
                var created = DateTimeOffset.FromUnixTimeMilliseconds(boot * 1000 + ticks * 10).LocalDateTime;
                found.Add(new ManagementBaseObject(new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                {
                    ["ProcessId"] = uint.Parse(Path.GetFileName(dir)),
                    // Kernel threads have no command line, and WMI gives null for them.
                    ["CommandLine"] = line.Length > 0 ? line : null,
                    ["CreationDate"] = ManagementDateTimeConverter.ToDmtfDateTime(created),
                }));
            }
            // A process that ended while it was read is not listed.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return new ManagementObjectCollection(found);
    }

    public void Dispose() { }
}

/// <summary>The objects a query found.</summary>
public class ManagementObjectCollection(List<ManagementBaseObject> items) : IEnumerable<ManagementBaseObject>, IDisposable
{
    public IEnumerator<ManagementBaseObject> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose() { }
}

/// <summary>One object a query found, its properties read by name.</summary>
public class ManagementBaseObject(Dictionary<string, object?> properties) : IDisposable
{
    public object? this[string propertyName] => properties.TryGetValue(propertyName, out var value) ? value
        : throw new ManagementException("Not found: " + propertyName);

    public void Dispose() { }
}

/// <summary>A WMI failure.</summary>
public class ManagementException(string message) : Exception(message);

/// <summary>WMI's DMTF date-times, "yyyyMMddHHmmss.ffffff" and the offset from UTC in minutes.</summary>
public static class ManagementDateTimeConverter
{
    public static DateTime ToDateTime(string dmtfDate)
    {
        var local = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
        int offset = int.Parse(dmtfDate.Substring(21), CultureInfo.InvariantCulture);
        return new DateTimeOffset(local, TimeSpan.FromMinutes(offset)).LocalDateTime;
    }

    public static string ToDmtfDateTime(DateTime date)
    {
        int offset = (int)TimeZoneInfo.Local.GetUtcOffset(date).TotalMinutes;
        return date.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + (offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("000");
    }
}

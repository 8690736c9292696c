// Part of the stand-ins for the sensor library and WMI, which are not on these machines: reads the
// machine's /proc and /sys under the folder that MACHINE_ROOT names (default /), so that a run or a
// test can hand them a machine tree of its own.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

static class Machine
{
    public static string PathOf(string file) => Path.Combine(Path.GetFullPath(Environment.GetEnvironmentVariable("MACHINE_ROOT") ?? "/"), file);

    // A file's text, trimmed; null where it is missing or can't be read.
    public static string Read(string file)
    {
        try { return File.ReadAllText(PathOf(file)).Trim(); }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return null; }
    }

    // A file's first number, such as "16384000" of "16384000 kB"; null where there is none.
    public static double? Number(string text) =>
        double.TryParse((text ?? "").Split(' ')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : (double?)null;

    public static double? NumberIn(string file) => Number(Read(file));

    // The folders of a folder whose names match the pattern, in order; none where it is missing.
    public static string[] Folders(string folder, string pattern) =>
        Directory.Exists(PathOf(folder)) ? Directory.GetDirectories(PathOf(folder), pattern).OrderBy(f => f, StringComparer.Ordinal).ToArray() : new string[0];

    // The values of a field of a "name : value" file such as proc/cpuinfo, in order.
    public static string[] Fields(string file, string name) =>
        (Read(file) ?? "").Split('\n').Select(l => l.Split(new[] { ':' }, 2))
            .Where(p => p.Length == 2 && p[0].Trim() == name).Select(p => p[1].Trim()).ToArray();

    public static string Field(string file, string name) => Fields(file, name).FirstOrDefault();

    // The hwmon chips, sys/class/hwmon/*, with their names.
    public static (string Folder, string Name)[] Chips() =>
        Folders("sys/class/hwmon", "*").Select(f => (f, Read(Path.Combine(f, "name")) ?? "")).ToArray();
}

// Stand-in for WMI (System.Management), a Windows service that is not on these machines: only what
// the program calls. It answers "SELECT <properties or *> FROM <class> [WHERE <property> LIKE
// '<pattern>']" from the machine's /proc and /sys (Machine.cs); any other class gives no objects.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties) { this.properties = properties; }

        /// <summary>
        /// A property the object lacks, including one the SELECT left out, gives null in this stub,
        /// unlike System.Management, which throws a ManagementException.
        /// </summary>
        public object this[string name] => properties.TryGetValue(name, out object value) ? value : null;
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;

        public ManagementObjectSearcher(string query) { this.query = query; }

        /// <summary>
        /// The scope is ignored here, whereas System.Management connects to the namespace it names.
        /// </summary>
        public ManagementObjectSearcher(string scope, string query) : this(query) { }

        public void Dispose() { }

        /// <summary>
        /// Returns a List, where System.Management returns a ManagementObjectCollection.
        /// </summary>
        public List<ManagementObject> Get()
        {
            var q = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s+LIKE\s+'(.*)')?\s*$", RegexOptions.IgnoreCase);
            // In the pattern, % is any text, and \\ and \' stand for \ and '.
            var like = new Regex("^" + Regex.Replace(q.Groups[4].Value, @"\\(.)|%|.",
                m => m.Value == "%" ? ".*" : Regex.Escape(m.Value.Substring(m.Length - 1))) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string[] selected = q.Groups[1].Value.Split(',').Select(p => p.Trim()).ToArray();
            var found = new List<ManagementObject>();
            foreach (var all in Objects(q.Groups[2].Value))
            {
                if (q.Groups[3].Success && !like.IsMatch(Convert.ToString(all.TryGetValue(q.Groups[3].Value, out object v) ? v : null))) continue;
                found.Add(new ManagementObject(all.Where(p => selected[0] == "*" || selected.Contains(p.Key, StringComparer.OrdinalIgnoreCase))
                    .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase)));
            }
            return found;
        }

        static Dictionary<string, object> Properties(params object[] namesAndValues)
        {
            var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < namesAndValues.Length; i += 2) properties[(string)namesAndValues[i]] = namesAndValues[i + 1];
            return properties;
        }

        // The DRIVER of a sys/class device's device/uevent; null where it has none.
        static string Driver(string folder) =>
            (Machine.Read(Path.Combine(folder, "device/uevent")) ?? "").Split('\n')
                .Where(l => l.StartsWith("DRIVER=")).Select(l => l.Substring(7).Trim()).FirstOrDefault();

        static IEnumerable<Dictionary<string, object>> Objects(string wmiClass)
        {
            switch (wmiClass.ToLowerInvariant())
            {
                case "win32_processor":
                    // NumberOfCores stays cpuinfo text, and the numbers in these objects are int
                    // or long, where WMI gives UInt32 and UInt64 values. An unboxing cast to those
                    // WMI types therefore fails on these objects.
                    if (Machine.Read("proc/cpuinfo") != null)
                        yield return Properties("Name", Machine.Field("proc/cpuinfo", "model name"),
                            "NumberOfCores", Machine.Field("proc/cpuinfo", "cpu cores"),
                            "ThreadCount", Machine.Fields("proc/cpuinfo", "processor").Length,
                            "CurrentClockSpeed", (int?)Machine.Number(Machine.Field("proc/cpuinfo", "cpu MHz")));
                    break;
                case "win32_operatingsystem":
                    if (Machine.Read("proc/meminfo") != null)
                        yield return Properties("TotalVisibleMemorySize", (long?)Machine.Number(Machine.Field("proc/meminfo", "MemTotal")),
                            "FreePhysicalMemory", (long?)Machine.Number(Machine.Field("proc/meminfo", "MemAvailable")));
                    break;
                case "win32_baseboard":
                    string vendor = Machine.Read("sys/class/dmi/id/board_vendor"), product = Machine.Read("sys/class/dmi/id/board_name");
                    if (vendor != null || product != null) yield return Properties("Manufacturer", vendor, "Product", product);
                    break;
                case "win32_videocontroller":
                    foreach (string card in Machine.Folders("sys/class/drm", "card*").Where(f => Regex.IsMatch(Path.GetFileName(f), @"^card\d+$")))
                        yield return Properties("Name", Driver(card));
                    break;
                case "msacpi_thermalzonetemperature":
                    // sys/class/thermal gives m°C; WMI gives tenths of a kelvin.
                    foreach (string zone in Machine.Folders("sys/class/thermal", "thermal_zone*"))
                    {
                        double? milli = Machine.NumberIn(Path.Combine(zone, "temp"));
                        if (milli != null) yield return Properties("CurrentTemperature", (long)(milli / 100 + 2731.5));
                    }
                    break;
                case "win32_pnpentity":
                    foreach (string tty in Machine.Folders("sys/class/tty", "*"))
                    {
                        string driver = Driver(tty);
                        if (driver != null) yield return Properties("Description", driver, "Name", driver + " (/dev/" + Path.GetFileName(tty) + ")");
                    }
                    break;
            }
        }
    }
}

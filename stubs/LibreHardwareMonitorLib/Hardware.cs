// Replacement for the sensor library LibreHardwareMonitorLib, which no registry here serves: only
// what the program calls. It reads the machine's /proc and /sys (Machine.cs): Open() builds the
// hardware of each enabled kind, Update() re-reads its values, and a missing file gives no sensor.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LibreHardwareMonitor.Hardware
{
    /// <summary>
    /// The library's HardwareType has more kinds than these, such as Storage, Cooler, Psu and
    /// Battery.
    /// </summary>
    public enum HardwareType { Motherboard, SuperIO, Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, Network }

    /// <summary>
    /// The library's SensorType also has kinds such as Current, Control, Level and Factor, which
    /// this stub lacks.
    /// </summary>
    public enum SensorType { Voltage, Clock, Temperature, Load, Fan, Power, Data, SmallData, Throughput }

    public interface ISensor
    {
        SensorType SensorType { get; }
        string Name { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        string Name { get; }
        void Update();
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
    }

    public class Computer
    {
        static readonly string[] CpuChips = { "coretemp", "k10temp", "zenpower" };
        static readonly Dictionary<string, HardwareType> GpuChips = new Dictionary<string, HardwareType>
        {
            ["amdgpu"] = HardwareType.GpuAmd, ["nouveau"] = HardwareType.GpuNvidia,
            ["i915"] = HardwareType.GpuIntel, ["xe"] = HardwareType.GpuIntel,
        };

        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsNetworkEnabled { get; set; }
        public IList<IHardware> Hardware { get; } = new List<IHardware>();

        public void Open()
        {
            var chips = Machine.Chips();
            if (IsCpuEnabled)
            {
                string[] cpuChips = chips.Where(c => CpuChips.Contains(c.Name)).Select(c => c.Folder).ToArray();
                Hardware.Add(new Hardware(HardwareType.Cpu, Machine.Field("proc/cpuinfo", "model name") ?? "CPU", h => Cpu(h, cpuChips)));
            }
            if (IsGpuEnabled)
                foreach (var c in chips.Where(c => GpuChips.ContainsKey(c.Name)))
                    Hardware.Add(new Hardware(GpuChips[c.Name], c.Name, h => Gpu(h, c.Folder)));
            if (IsMotherboardEnabled)
                Hardware.Add(new Hardware(HardwareType.Motherboard,
                    Machine.Read("sys/class/dmi/id/board_vendor") + " " + Machine.Read("sys/class/dmi/id/board_name"), h => { },
                    chips.Where(c => !CpuChips.Contains(c.Name) && !GpuChips.ContainsKey(c.Name))
                        .Select(c => new Hardware(HardwareType.SuperIO, c.Name, h => Board(h, c.Folder))).ToArray()));
            if (IsMemoryEnabled) Hardware.Add(new Hardware(HardwareType.Memory, "Memory", Memory));
            if (IsNetworkEnabled)
                foreach (string f in Machine.Folders("sys/class/net", "*"))
                    Hardware.Add(new Hardware(HardwareType.Network, Path.GetFileName(f), h => Network(h, f)));
        }

        public void Close() => Hardware.Clear();

        static void Cpu(Hardware h, string[] chips)
        {
            // proc/stat's first line: "cpu" and the ticks since boot in user, nice, system, idle,
            // iowait and the rest. The load is the busy share since the previous Update.
            long[] ticks = (Machine.Read("proc/stat") ?? "").Split('\n')[0]
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
            if (ticks.Length >= 5)
            {
                double total = h.Delta("total", ticks.Sum()), idle = h.Delta("idle", ticks[3] + ticks[4]);
                h.Add(SensorType.Load, "CPU Total", total > 0 ? 100 * (total - idle) / total : 0);
            }
            h.Add(SensorType.Clock, "Core #1", Machine.NumberIn("sys/devices/system/cpu/cpu0/cpufreq/scaling_cur_freq") / 1000
                ?? Machine.Number(Machine.Field("proc/cpuinfo", "cpu MHz")));
            foreach (string chip in chips) h.Inputs(chip, "temp", SensorType.Temperature, 1000);
            h.Add(SensorType.Power, "CPU Package", h.Rate("sys/class/powercap/intel-rapl:0/energy_uj") / 1e6);
        }

        static void Gpu(Hardware h, string chip)
        {
            h.Inputs(chip, "temp", SensorType.Temperature, 1000);
            h.Inputs(chip, "fan", SensorType.Fan, 1);
            h.Add(SensorType.Power, "GPU Package",
                (Machine.NumberIn(Path.Combine(chip, "power1_average")) ?? Machine.NumberIn(Path.Combine(chip, "power1_input"))) / 1e6);
            h.Inputs(chip, "freq", SensorType.Clock, 1e6);
            h.Add(SensorType.Load, "GPU Core", Machine.NumberIn(Path.Combine(chip, "device/gpu_busy_percent")));
            h.Add(SensorType.SmallData, "GPU Memory Used", Machine.NumberIn(Path.Combine(chip, "device/mem_info_vram_used")) / 1048576);
            h.Add(SensorType.SmallData, "GPU Memory Total", Machine.NumberIn(Path.Combine(chip, "device/mem_info_vram_total")) / 1048576);
        }

        static void Board(Hardware h, string chip)
        {
            h.Inputs(chip, "fan", SensorType.Fan, 1);
            h.Inputs(chip, "in", SensorType.Voltage, 1000);
            h.Inputs(chip, "temp", SensorType.Temperature, 1000);
        }

        static void Memory(Hardware h)
        {
            // proc/meminfo is in kB: the data sensors are in GB.
            double? total = Machine.Number(Machine.Field("proc/meminfo", "MemTotal"));
            double? available = Machine.Number(Machine.Field("proc/meminfo", "MemAvailable"));
            h.Add(SensorType.Load, "Memory", 100 * (total - available) / total);
            h.Add(SensorType.Data, "Memory Used", (total - available) / 1048576);
            h.Add(SensorType.Data, "Memory Available", available / 1048576);
        }

        static void Network(Hardware h, string folder)
        {
            h.Add(SensorType.Throughput, "Download Speed", h.Rate(Path.Combine(folder, "statistics/rx_bytes")));
            h.Add(SensorType.Throughput, "Upload Speed", h.Rate(Path.Combine(folder, "statistics/tx_bytes")));
        }
    }

    class Sensor : ISensor
    {
        public SensorType SensorType { get; set; }
        public string Name { get; set; }
        public float? Value { get; set; }
    }

    class Hardware : IHardware
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        readonly Action<Hardware> read;
        readonly Dictionary<string, double> last = new Dictionary<string, double>();
        List<ISensor> reading = new List<ISensor>();

        public Hardware(HardwareType type, string name, Action<Hardware> read, params IHardware[] subHardware)
        {
            HardwareType = type; Name = name; this.read = read; SubHardware = subHardware;
        }

        public HardwareType HardwareType { get; }
        public string Name { get; }
        public ISensor[] Sensors { get; private set; } = new ISensor[0];
        public IHardware[] SubHardware { get; }

        /// <summary>
        /// Each Update builds new sensor objects, and Sensors is empty until the first Update.
        /// LibreHardwareMonitor instead keeps one sensor object per reading and updates its Value
        /// in place. Here, a sensor held from an earlier Update keeps its old value.
        /// </summary>
        public void Update()
        {
            reading = new List<ISensor>();
            read(this);
            Sensors = reading.ToArray();
        }

        internal void Add(SensorType type, string name, double? value)
        {
            if (value.HasValue) reading.Add(new Sensor { SensorType = type, Name = name, Value = (float)value.Value });
        }

        // Each <kind>N_input of a hwmon chip over the divisor, named by its <kind>N_label where it has
        // one, else "<type> #N"; the "in" voltages count from 0, so in1 is "Voltage #2".
        internal void Inputs(string chip, string kind, SensorType type, double divisor)
        {
            var numbers = Directory.GetFiles(chip).Select(f => Regex.Match(Path.GetFileName(f), "^" + kind + @"(\d+)_input$"))
                .Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).OrderBy(n => n);
            foreach (int n in numbers)
                Add(type, Machine.Read(Path.Combine(chip, kind + n + "_label")) ?? type + " #" + (kind == "in" ? n + 1 : n),
                    Machine.NumberIn(Path.Combine(chip, kind + n + "_input")) / divisor);
        }

        // A counter's change since the previous Update (since 0 on the first).
        internal double Delta(string counter, double value)
        {
            last.TryGetValue(counter, out double before);
            last[counter] = value;
            return value - before;
        }

        // A counter file's change per second since the previous Update: 0 on the first.
        internal double? Rate(string file)
        {
            double? value = Machine.NumberIn(file);
            if (value == null) return null;
            bool first = !last.ContainsKey(file);
            double change = Delta(file, value.Value), seconds = Delta("seconds " + file, Clock.Elapsed.TotalSeconds);
            return first ? 0 : change / seconds;
        }
    }
}

/*
 * Tests the program's private static methods through reflection, and its built executable as a
 * process, against machine trees written to temp folders. Machine() writes a tree and points
 * MACHINE_ROOT at it. Open() then builds a Computer over that tree, updates it once and stores it
 * in the program's static computer field. Read() calls a reader method that fills a dictionary,
 * whose keys the test checks. Before each test the constructor sets a new HOME and puts the
 * schtasks and nvidia-smi stub folders ahead on PATH.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using LibreHardwareMonitor.Hardware;
using Xunit;

// The tests share the program's static fields and the environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests
{
    /// <summary>
    /// With throwOnError true, a missing program assembly makes the class's static initialization
    /// fail, so every test fails rather than just one.
    /// </summary>
    static readonly Type Program = Type.GetType("CyberMon.Program, CyberMon", true);
    static readonly string ProgramDir = Path.GetDirectoryName(Program.Assembly.Location);
    /// <summary>
    /// BaseDirectory is tests/bin/&lt;configuration&gt;/&lt;framework&gt;/, so four steps up reach
    /// the repository root: net48 to Debug, to bin, to tests, to the root.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    static readonly string Stubs = Path.Combine(Root, "stubs");
    // The program's own build output: src/bin/<configuration>/net48.
    static readonly string BuildOutput = AppDomain.CurrentDomain.BaseDirectory.Replace(Root + "/tests/", Root + "/src/");
    /// <summary>
    /// Captured once, before any test changes PATH, so each constructor prepends the stub folders
    /// to this value instead of stacking them; the DetectHardware test restores it to drop the
    /// stubs.
    /// </summary>
    static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH");
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own empty home; the install
    /// tests look for the task file under it.
    /// </summary>
    readonly string home = Temp();

    public ProgramTests()
    {
        Environment.SetEnvironmentVariable("HOME", home);
        // The colon separator and the prepended folders make the stub schtasks and nvidia-smi
        // found before any real ones.
        Environment.SetEnvironmentVariable("PATH", $"{Stubs}/schtasks:{Stubs}/nvidia-smi:{OriginalPath}");
    }

    static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    /// <summary>
    /// Only non-public static methods are found; a public or missing name gives null and a
    /// NullReferenceException, and an exception thrown by the method arrives wrapped in a
    /// TargetInvocationException.
    /// </summary>
    static object Call(string method, params object[] args) =>
        Program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

    /// <summary>
    /// The string array is wrapped in an object array so Invoke passes it as Main's single args
    /// parameter; passed bare, it would be taken as the parameter list itself.
    /// </summary>
    static void Main(string arg) => Call("Main", new object[] { new[] { arg } });

    static object Get(string field) => Program.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    // Writes a machine tree of path and content pairs in a new temp folder and names it in MACHINE_ROOT.
    static string Machine(params string[] files)
    {
        // Each call makes a new root and re-points MACHINE_ROOT for the whole process, so later
        // reads in the test see only the latest tree; files get exactly the given text, with no
        // newline added.
        string root = Temp();
        for (int i = 0; i < files.Length; i += 2)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, files[i])));
            File.WriteAllText(Path.Combine(root, files[i]), files[i + 1]);
        }
        Environment.SetEnvironmentVariable("MACHINE_ROOT", root);
        return root;
    }

    // Opens a Computer over the machine tree as Main does, updates it and hands it to the program.
    static Computer Open()
    {
        // All five kinds are enabled so the program's readers find every hardware kind the tree
        // offers. The one Update is needed because sensors exist only after it, and rates such as
        // network speeds start counting from it.
        var computer = new Computer { IsCpuEnabled = true, IsGpuEnabled = true, IsMotherboardEnabled = true, IsMemoryEnabled = true, IsNetworkEnabled = true };
        computer.Open();
        foreach (var hw in computer.Hardware) hw.Update();
        // Writes the program's private static field, so the reader methods called afterwards use
        // this Computer rather than one of their own.
        Program.GetField("computer", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, computer);
        return computer;
    }

    static Dictionary<string, object> Read(string reader, Dictionary<string, object> data = null)
    {
        // A caller may pass a dictionary to collect several readers' values in one place.
        data = data ?? new Dictionary<string, object>();
        Call(reader, data);
        return data;
    }

    /// <summary>
    /// A key the reader did not set throws KeyNotFoundException here, so such a failure surfaces as
    /// an exception, not an assert message.
    /// </summary>
    static object[] Values(Dictionary<string, object> data, params string[] keys) => keys.Select(k => data[k]).ToArray();

    [Fact]
    public void ReadCpuSensors_PackageTemperatureWinsOverCore_LoadAndClock()
    {
        // Both label orders are tried so the package reading must win whichever comes first. Each
        // round opens a new Computer, so the load is measured from zero ticks both times.
        foreach (var (first, second) in new[] { ("Package id 0", "Core 0"), ("Core 0", "Package id 0") })
        {
            // Ticks 300+0+100+500+100 sum to 1000, with idle plus iowait 600, giving load
            // 100*(1000-600)/1000 = 40; 3600000 kHz / 1000 gives the clock 3600; 70000 m°C / 1000
            // gives 70.
            Machine("proc/stat", "cpu  300 0 100 500 100 0 0 0\n",
                "sys/devices/system/cpu/cpu0/cpufreq/scaling_cur_freq", "3600000",
                "sys/class/hwmon/hwmon0/name", "coretemp",
                "sys/class/hwmon/hwmon0/temp1_label", first, "sys/class/hwmon/hwmon0/temp1_input", first == "Core 0" ? "50000" : "70000",
                "sys/class/hwmon/hwmon0/temp2_label", second, "sys/class/hwmon/hwmon0/temp2_input", second == "Core 0" ? "50000" : "70000");
            Open();
            Assert.Equal(new object[] { 70, 40, 3600 }, Values(Read("ReadCpuSensors"), "ct", "cl", "cc"));
        }
    }

    [Fact]
    public void ReadCpuSensors_WithoutTemperatureSensor_FirstPlausibleThermalZone()
    {
        // With no hwmon chip there is no CPU temperature sensor. The thermal zones read 0, 120, 45
        // and 60 °C, so the expected 45 means the 0 and 120 zones are passed over and the later 60
        // does not win.
        Machine("sys/class/thermal/thermal_zone0/temp", "0", "sys/class/thermal/thermal_zone1/temp", "120000",
            "sys/class/thermal/thermal_zone2/temp", "45000", "sys/class/thermal/thermal_zone3/temp", "60000");
        Open();
        Assert.Equal(45, Read("ReadCpuSensors")["ct"]);
    }

    [Fact]
    public void ReadBoardSensors_FansAndTwelveVoltRail()
    {
        // A chip named nct6798 is neither a CPU nor a GPU chip, so it becomes SuperIO hardware
        // under the motherboard. Its in1 input is "Voltage #2": 12100 mV is 12.1 V, expected as
        // 1210, while a 5 V reading on that input is expected as 0, not 500.
        foreach (var (millivolts, v12) in new[] { ("12100", 1210), ("5000", 0) })
        {
            Machine("sys/class/hwmon/hwmon0/name", "nct6798", "sys/class/hwmon/hwmon0/fan1_input", "1100",
                "sys/class/hwmon/hwmon0/fan2_input", "900", "sys/class/hwmon/hwmon0/fan3_input", "700",
                "sys/class/hwmon/hwmon0/in1_input", millivolts);
            Open();
            Assert.Equal(new object[] { 1100, 900, 700, v12 }, Values(Read("ReadBoardSensors"), "cf", "sf", "xf", "v12"));
        }
    }

    [Fact]
    public void ReadGpuSensors_AmdGpuChips_HighestLoad()
    {
        // Two amdgpu chips: hwmon0 has only a 70% load, while hwmon1 has every other value and
        // 30%. The expected load of 70 comes from the busier chip, and the rest from hwmon1:
        // 61000/1000 = 61, 150000000/1e6 = 150, 2100000000/1e6 = 2100, 2147483648/1048576 = 2048
        // and 17163091968/1048576 = 16368.
        Machine("sys/class/hwmon/hwmon0/name", "amdgpu", "sys/class/hwmon/hwmon0/device/gpu_busy_percent", "70",
            "sys/class/hwmon/hwmon1/name", "amdgpu", "sys/class/hwmon/hwmon1/device/gpu_busy_percent", "30",
            "sys/class/hwmon/hwmon1/temp1_input", "61000", "sys/class/hwmon/hwmon1/fan1_input", "1500",
            "sys/class/hwmon/hwmon1/power1_average", "150000000", "sys/class/hwmon/hwmon1/freq1_input", "2100000000",
            "sys/class/hwmon/hwmon1/device/mem_info_vram_used", "2147483648", "sys/class/hwmon/hwmon1/device/mem_info_vram_total", "17163091968");
        Open();
        Assert.Equal(new object[] { 61, 150, 2100, 1500, 2048, 16368, 70 }, Values(Read("ReadGpuSensors"), "gt", "gp", "gc", "gf", "gmu", "gmt", "gl"));
    }

    [Fact]
    public void ReadGpuSensors_WithoutGpuSensors_FromNvidiaSmi()
    {
        // There is no hwmon chip here, so the GPU values must come from the nvidia-smi stub that
        // the constructor put on PATH; the CSV is written into the machine tree for it.
        Machine("nvidia-smi.csv", "name, temperature.gpu, utilization.gpu, power.draw, memory.used, memory.total, clocks.current.graphics\n" +
            "NVIDIA GeForce RTX 4070 Ti, 52, 37, 118.40, 2048, 12282, 2610\n");
        Open();
        Assert.Equal(new object[] { 52, 37, 118, 2048, 12282, 2610 }, Values(Read("ReadGpuSensors"), "gt", "gl", "gp", "gmu", "gmt", "gc"));
    }

    [Fact]
    public void ReadNetworkStats_SkipsVirtualAdapters()
    {
        // bridge-virtual receives 1048576000 bytes, about 5,000,000 KB/s over 0.2 s, far above the
        // 5120 limit, so the assert holds only if that adapter is left out and eth0 is counted.
        string root = Machine("sys/class/net/bridge-virtual/statistics/rx_bytes", "0", "sys/class/net/bridge-virtual/statistics/tx_bytes", "0",
            "sys/class/net/eth0/statistics/rx_bytes", "0", "sys/class/net/eth0/statistics/tx_bytes", "0");
        var computer = Open();
        // The counters change only after Open's Update has taken them as the baseline, and the
        // sleep guarantees at least 0.2 s before the second Update.
        File.WriteAllText(Path.Combine(root, "sys/class/net/bridge-virtual/statistics/rx_bytes"), "1048576000");
        File.WriteAllText(Path.Combine(root, "sys/class/net/eth0/statistics/rx_bytes"), "1048576");
        Thread.Sleep(200);
        foreach (var hw in computer.Hardware) hw.Update();
        // 1 MB in at least 0.2 s is at most 5120 KB/s.
        int download = (int)Read("ReadNetworkStats")["nd"];
        Assert.InRange(download, 1, 5120);
    }

    [Fact]
    public void ReadSystemStats_MemoryAndWmiClock()
    {
        // The expected values follow from kB / 1024: 16384000 / 1024 = 16000 total, and (16384000
        // - 4096000) / 1024 = 12000 used. MemFree would give 15000 instead, so the test also
        // checks that MemAvailable is used. The clock 3400.123 comes out as 3400.
        Machine("proc/meminfo", "MemTotal:       16384000 kB\nMemFree:  1024000 kB\nMemAvailable:    4096000 kB\n",
            "proc/cpuinfo", "processor\t: 0\ncpu MHz\t\t: 3400.123\n");
        Assert.Equal(new object[] { 12000, 16000, 3400 }, Values(Read("ReadSystemStats"), "mu", "mt", "cc"));
    }

    [Fact]
    public void DetectHardware_NamesFromCpuinfoDmiAndNvidiaSmi_ElseVideoController()
    {
        Machine("proc/cpuinfo", "processor\t: 0\nmodel name\t: AMD Ryzen 7 5800X 8-Core Processor\ncpu cores\t: 8\n",
            "sys/class/dmi/id/board_vendor", "Gigabyte Technology Co., Ltd.", "sys/class/dmi/id/board_name", "B550 AORUS ELITE",
            "nvidia-smi.csv", "name\nNVIDIA GeForce RTX 4070 Ti\n", "sys/class/drm/card0/device/uevent", "DRIVER=amdgpu\n");
        // The CPU name comes from model name, the board name from vendor and board name joined by
        // a space, and the GPU name from the nvidia-smi stub.
        Call("DetectHardware");
        Assert.Equal(new object[] { "AMD Ryzen 7 5800X 8-Core Processor", "R7 5800X", "Gigabyte Technology Co., Ltd. B550 AORUS ELITE", "B550 AORUS E", "NVIDIA GeForce RTX 4070 Ti", "4070Ti" },
            new[] { "CpuName", "CpuShort", "BoardName", "BoardShort", "GpuName", "GpuShort" }.Select(Get));
        // Without the stub on PATH, the GPU name must come from the video controller query, which
        // here is card0's driver in its uevent file.
        Environment.SetEnvironmentVariable("PATH", OriginalPath);
        Call("DetectHardware");
        Assert.Equal("amdgpu", Get("GpuName"));
    }

    [Fact]
    public void FindESP32Port_PrefersUsbBridge_ElseFirstPort()
    {
        // The link gives ttyUSB9 a device file, which needs write access to /dev; the finally
        // block removes it even when an assert fails.
        Process.Start("ln", "-sf /dev/null /dev/ttyUSB9").WaitForExit();
        try
        {
            // Both USB-serial drivers must lead to ttyUSB9 even though ttyS0 is listed first.
            foreach (string driver in new[] { "cp210x", "ftdi_sio" })
            {
                Machine("sys/class/tty/ttyS0/device/uevent", "DRIVER=serial8250", "sys/class/tty/ttyUSB9/device/uevent", "DRIVER=" + driver);
                Assert.Equal("/dev/ttyUSB9", Call("FindESP32Port"));
            }
            // With ttyUSB9 on a plain serial driver, no port is preferred, and the first port the
            // system lists is expected.
            Machine("sys/class/tty/ttyUSB9/device/uevent", "DRIVER=serial8250");
            Assert.Equal(SerialPort.GetPortNames()[0], Call("FindESP32Port"));
        }
        finally { File.Delete("/dev/ttyUSB9"); }
    }

    [Fact]
    public void ShortenNames()
    {
        // One CPU, GPU and board form per line, including names with no recognised model number,
        // which keep a trailing part such as "Elite" or "UHD Graphics".
        Assert.Equal("i7-12700K", Call("ShortenCpuName", "12th Gen Intel(R) Core(TM) i7-12700K"));
        Assert.Equal("R9 7950X", Call("ShortenCpuName", "AMD Ryzen 9 7950X 16-Core Processor"));
        Assert.Equal("Elite", Call("ShortenCpuName", "Qualcomm Snapdragon X Elite"));
        Assert.Equal("4070Ti", Call("ShortenGpuName", "NVIDIA GeForce RTX 4070 Ti"));
        Assert.Equal("UHD Graphics", Call("ShortenGpuName", "Intel UHD Graphics"));
        Assert.Equal("B650 X", Call("ShortenBoardName", "B650 GAMING X"));
        Assert.Equal("B550 AORUS E", Call("ShortenBoardName", "B550 AORUS ELITE"));
    }

    [Fact]
    public void LoadConfig_SkipsCommentsAndLinesWithoutEquals_LastValueWins()
    {
        // The config goes next to the program's assembly and is deleted in the finally block, but
        // the values it sets stay in the program's static fields for later tests.
        string config = Path.Combine(ProgramDir, "cybermon.cfg");
        // Case: the commented line and the line without "=" are skipped; BMC_Host and bmc_host are
        // one key, so the later "bmc.example" wins; only the first "=" splits, so the password
        // stays "a=b"; spaces around the key and value are trimmed.
        File.WriteAllText(config, "# bmc_user=commented\nno setting here\nBMC_Host = first\nbmc_host = bmc.example\nbmc_user=admin\nbmc_pass = a=b\n");
        try
        {
            Call("LoadConfig");
            Assert.Equal(new object[] { "bmc.example", "admin", "a=b" }, new[] { "BmcHost", "BmcUser", "BmcPass" }.Select(Get));
        }
        finally { File.Delete(config); }
    }

    [Fact]
    public void BuildJson_QuotesStringsOnly()
    {
        // String values are quoted and numbers are not, with no spaces, in the dictionary's order.
        Assert.Equal("{\"cn\":\"R7 5800X\",\"ct\":45}", Call("BuildJson", new Dictionary<string, object> { ["cn"] = "R7 5800X", ["ct"] = 45 }));
    }

    [Fact]
    public void InstallTask_CreatesTheTaskOnce_FromTheXmlFileWhenPresent()
    {
        string log = Path.Combine(ProgramDir, "cybermon_task.log"), task = Path.Combine(home, ".schtasks/CyberMon USB"), xml = Path.Combine(ProgramDir, "CyberMonTask.xml");
        // The old log is removed so that "created" can only come from this run.
        File.Delete(log);
        Main("--install-task");
        // The stub schtasks writes the created task as this text: the quoted program path, a logon
        // trigger and the highest run level.
        Assert.Equal($"Command: \"{Program.Assembly.Location}\"\nSchedule: onlogon\nLevel: highest\n", File.ReadAllText(task));
        Assert.Contains("task created successfully", File.ReadAllText(log));
        Main("--install-task");
        Assert.Contains("task already exists", File.ReadAllText(log));
        // Once the task is removed, an XML file next to the program must be passed on instead, and
        // the stub stores its text as the task.
        File.Delete(task);
        File.WriteAllText(xml, "<Task/>");
        try
        {
            Main("--install-task");
            Assert.Equal("<Task/>", File.ReadAllText(task));
        }
        finally { File.Delete(xml); }
    }

    [Fact]
    public void Uninstall_RemovesTheTask_ThenHasNoneToRemove()
    {
        Main("--install-task");
        var output = new StringWriter();
        var console = Console.Out;
        // Output is captured in a StringWriter and restored in the finally block, so a failing
        // Main cannot leave the console redirected for later tests.
        Console.SetOut(output);
        try { Main("--uninstall"); Main("--uninstall"); }
        finally { Console.SetOut(console); }
        // The first uninstall removes the task from the previous step, and the second finds none.
        Assert.Equal("  Scheduled task removed.\n  No task to remove.\n", output.ToString());
        Assert.False(File.Exists(Path.Combine(home, ".schtasks/CyberMon USB")));
    }

    static Process Start(string file, string args, params string[] environment)
    {
        // UseShellExecute must be false for redirection and for setting environment variables; the
        // listed variables are added to a copy of this process's environment.
        var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        for (int i = 0; i < environment.Length; i += 2) psi.EnvironmentVariables[environment[i]] = environment[i + 1];
        var process = Process.Start(psi);
        // Closing stdin at once means any read of input by the child ends immediately instead of
        // waiting.
        process.StandardInput.Close();
        return process;
    }

    [Fact]
    public async Task Start_StreamsJsonToTheDisplay_AndDebugShowsHardwareAndPort()
    {
        foreach (string args in new[] { "", "--debug" })
        {
            // The display stub is started before the program and is given up to 10 s, in 100 steps
            // of 100 ms, to create /dev/ttyUSB0.
            var display = Start(Path.Combine(Stubs, "esp32/esp32"), "");
            Process program = null;
            try
            {
                for (int i = 0; i < 100 && !File.Exists("/dev/ttyUSB0"); i++) Thread.Sleep(100);
                // /dev/ttyS0 is this machine's console: the program sees /dev/null there instead.
                program = Start("unshare", $"-m sh -c 'mount --bind /dev/null /dev/ttyS0 && exec mono \"{Path.Combine(BuildOutput, "CyberMon.exe")}\" {args}'",
                    "MACHINE_ROOT", Path.Combine(Stubs, "machine"), "LD_PRELOAD", Path.Combine(BuildOutput, "modemlines.so"));
                var read = display.StandardOutput.ReadLineAsync();
                // Waits up to 30 s for the first line, so a program that never writes fails this
                // assert instead of hanging the test.
                Assert.True(await Task.WhenAny(read, Task.Delay(30000)) == read, "no line reached the display");
                string line = await read;
                Assert.Matches("^{.*}$", line);
                // The line is split at commas into "key":value pairs, and each listed pair must be
                // among them; extra pairs are allowed.
                Assert.Subset(new HashSet<string>(line.Trim('{', '}').Split(',')), new HashSet<string> {
                    "\"cn\":\"R7 5800X\"", "\"bn\":\"B550 AORUS E\"", "\"gn\":\"4070Ti\"", "\"ct\":45", "\"cf\":1200",
                    "\"sf\":800", "\"xf\":600", "\"v12\":1209", "\"mt\":16000", "\"mu\":8000" });
                program.Kill();
                program.WaitForExit();
                // The program is killed first so that its output can be read to the end.
                string output = program.StandardOutput.ReadToEnd();
                if (args == "--debug")
                    foreach (string shown in new[] { "CPU:   AMD Ryzen 7 5800X 8-Core Processor", "GPU:   NVIDIA GeForce RTX 4070 Ti",
                        "Board: Gigabyte Technology Co., Ltd. B550 AORUS ELITE", "SENSOR DUMP", "Tctl = 45.5", "Serial: /dev/ttyUSB0" })
                        Assert.Contains(shown, output);
            }
            finally
            {
                // Kills the program if an assert failed before the kill in the try block.
                if (program != null && !program.HasExited) program.Kill();
                // SIGTERM, so that socat removes its link.
                Process.Start("kill", display.Id.ToString()).WaitForExit();
                display.WaitForExit();
            }
        }
    }

    [Fact]
    public void Start_WithoutARequiredFile_PrintsItsNameAndExits()
    {
        string copy = Temp();
        // A copy of the build output without HidSharp.dll, so that the program's check for
        // required files is reached.
        foreach (string file in Directory.GetFiles(BuildOutput).Where(f => Path.GetFileName(f) != "HidSharp.dll"))
            File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        var program = Start("mono", $"\"{copy}/CyberMon.exe\"");
        // A program that hangs instead of exiting fails here within 30 s.
        Assert.True(program.WaitForExit(30000));
        Assert.Contains("ERROR: Missing required file: HidSharp.dll", program.StandardOutput.ReadToEnd());
    }
}

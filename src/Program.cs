/*
 * Reads CPU, GPU, memory, network and motherboard sensors through LibreHardwareMonitor, with WMI
 * and nvidia-smi as fallbacks, and streams them about every two seconds as one-line JSON over a
 * serial port to a display device. Main checks for the libraries it needs beside the executable,
 * loads the config, detects the hardware names once, opens the sensor Computer and the serial
 * port, then loops. Each pass refreshes all hardware, then the Read* methods fill one shared
 * dictionary, which BuildJson turns into a line. The static computer field must be opened before
 * any Read* call, and ReadSystemStats and ReadBoardSensors look at keys that earlier readers may
 * already have set. On first run it also registers itself as a scheduled logon task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Reflection;
using LibreHardwareMonitor.Hardware;

namespace CyberMon
{
    class Program
    {
        /// <summary>
        /// Windows API imports: the console is created only on demand, because Print and
        /// PrintInline write nothing until one exists, and GetTickCount64 gives the milliseconds
        /// since boot that are used for uptime.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern bool AllocConsole();
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern bool FreeConsole();
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern IntPtr GetConsoleWindow();
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern ulong GetTickCount64();
        /// <summary>
        /// Set to true after AllocConsole, either in --debug mode or just before an error message
        /// is shown. While it is false, Print and PrintInline return at once.
        /// </summary>
        static bool hasConsole = false;

        /// <summary>
        /// Console write errors are swallowed so that output can never stop the streaming loop.
        /// </summary>
        static void Print(string msg) { if (!hasConsole) return; try { Console.WriteLine(msg); } catch { } }
        static void PrintInline(string msg) { if (!hasConsole) return; try { Console.Write(msg); } catch { } }

        /// <summary>
        /// Filled only by LoadConfig from the bmc_host, bmc_user and bmc_pass keys. If none of
        /// those keys is present, they stay empty.
        /// </summary>
        static string BmcHost = "";
        static string BmcUser = "";
        static string BmcPass = "";

        static string CpuName = "CPU";
        static string CpuShort = "CPU";
        static string GpuName = "GPU";
        static string GpuShort = "GPU";
        static string BoardName = "Motherboard";
        static string BoardShort = "BOARD";
        static int CpuCores = 0;
        static int CpuThreads = 0;

        static long prevNetRx = 0;
        static long prevNetTx = 0;
        static double prevNetTime = 0;

        /// <summary>
        /// Opened once in Main and read by every Read* method. It is only closed in Main's finally
        /// block.
        /// </summary>
        static Computer computer;

        /// <summary>
        /// Only the first argument is checked. --install-task and --uninstall manage the scheduled
        /// task and exit without reading any sensors, and --debug adds a console plus a one-time
        /// dump of every sensor.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--install-task") { EnsureScheduledTask(); return; }
            if (args.Length > 0 && args[0] == "--uninstall") { RemoveScheduledTask(); return; }

            bool debugMode = args.Length > 0 && args[0] == "--debug";
            if (debugMode) { AllocConsole(); hasConsole = true; }

            Print(new string('=', 55));
            Print("  CYBERMON -> ESP32 Display (Universal)");
            Print(new string('=', 55));

            // Runs on every start. It returns early when the task already exists, so repeated
            // launches cost only one schtasks query.
            EnsureScheduledTask();

            // The libraries are looked up beside the executing assembly, not in the working
            // directory, because a logon task can start with a different working directory.
            string asmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string[] requiredDlls = {
                "LibreHardwareMonitorLib.dll", "HidSharp.dll", "System.Memory.dll",
                "RAMSPDToolkit-NDD.dll", "DiskInfoToolkit.dll", "BlackSharp.Core.dll"
            };
            foreach (string dll in requiredDlls)
            {
                if (!File.Exists(Path.Combine(asmDir, dll)))
                {
                    // Without this console, in non-debug mode the error and the ReadLine pause
                    // would be invisible and the process would just exit.
                    if (!hasConsole) { AllocConsole(); hasConsole = true; }
                    Print("ERROR: Missing required file: " + dll);
                    Print("  Expected at: " + Path.Combine(asmDir, dll));
                    Print("\nPress Enter to exit..."); try { Console.ReadLine(); } catch { }
                    return;
                }
            }

            LoadConfig();
            DetectHardware();

            Print("");
            Print("  Hardware Detected:");
            Print("  CPU:   " + CpuName);
            Print("  GPU:   " + GpuName);
            Print("  Board: " + BoardName);
            Print("");

            computer = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMotherboardEnabled = true,
                IsMemoryEnabled = true,
                IsNetworkEnabled = true,
            };
            computer.Open();
            // An initial Update followed by a short sleep gives the sensors a first reading, so
            // that the debug dump and the first JSON line are not mostly empty.
            foreach (var hw in computer.Hardware) hw.Update();
            Thread.Sleep(500);

            if (debugMode)
            {
                Print("\n  ═══ SENSOR DUMP ═══");
                foreach (var hw in computer.Hardware)
                {
                    hw.Update();
                    Print("\n  [" + hw.HardwareType + "] " + hw.Name);
                    foreach (var s in hw.Sensors)
                        Print("    " + s.SensorType + " | " + s.Name + " = " + s.Value);
                    foreach (var sub in hw.SubHardware)
                    {
                        sub.Update();
                        Print("  [Sub] " + sub.Name);
                        foreach (var s in sub.Sensors)
                            Print("    " + s.SensorType + " | " + s.Name + " = " + s.Value);
                    }
                }
                Print("\n  ═══ END DUMP ═══\n");
            }

            // Returns null only when the system has no COM ports at all. Otherwise it falls back
            // to the first port that is listed.
            string port = FindESP32Port();
            if (port == null)
            {
                if (!hasConsole) { AllocConsole(); hasConsole = true; }
                Print("ERROR: No ESP32 COM port found.");
                Print("Available ports:");
                foreach (string p in SerialPort.GetPortNames())
                    Print("  " + p);
                Print("\nPress Enter to exit..."); try { Console.ReadLine(); } catch { }
                return;
            }

            Print("  Serial: " + port);
            SerialPort serialPort;
            try
            {
                // 115200 baud is used for the device link. The 2000 ms pause after Open leaves
                // time for the device, which may restart when the port opens, before the first
                // line is written.
                serialPort = new SerialPort(port, 115200);
                serialPort.Open();
                Thread.Sleep(2000);
            }
            catch (Exception e)
            {
                if (!hasConsole) { AllocConsole(); hasConsole = true; }
                Print("ERROR: Could not open " + port + ": " + e.Message);
                Print("Press Enter to exit..."); try { Console.ReadLine(); } catch { }
                return;
            }

            Print("\nStreaming data. Press Ctrl+C to stop.\n");

            try
            {
                // Each pass refreshes the top-level hardware and its sub-hardware, builds a fresh
                // dictionary, so keys from earlier passes never carry over, and sends a single
                // newline-terminated JSON object.
                while (true)
                {
                    foreach (var hw in computer.Hardware)
                    {
                        hw.Update();
                        foreach (var sub in hw.SubHardware) sub.Update();
                    }

                    // Call order matters here: ReadSystemStats fills cc only if ReadCpuSensors
                    // left it missing or zero, and ReadBoardSensors keeps an existing cf.
                    var data = new Dictionary<string, object>();
                    ReadCpuSensors(data);
                    ReadGpuSensors(data);
                    ReadSystemStats(data);
                    ReadNetworkStats(data);
                    ReadBoardSensors(data);

                    // The short names from DetectHardware are sent with every line, so a display
                    // that connects late still receives them.
                    data["cn"] = CpuShort;
                    data["gn"] = GpuShort;
                    data["bn"] = BoardShort;

                    string json = BuildJson(data);
                    serialPort.Write(json + "\n");

                    // The ContainsKey guards keep the status line printing when a reader failed
                    // before setting a key, for example mu and mt after a WMI error.
                    int cTemp = Convert.ToInt32(data.ContainsKey("ct") ? data["ct"] : 0);
                    int cLoad = Convert.ToInt32(data.ContainsKey("cl") ? data["cl"] : 0);
                    int gTemp = Convert.ToInt32(data.ContainsKey("gt") ? data["gt"] : 0);
                    int gLoad = Convert.ToInt32(data.ContainsKey("gl") ? data["gl"] : 0);
                    int ramU  = Convert.ToInt32(data.ContainsKey("mu") ? data["mu"] : 0);
                    int ramT  = Convert.ToInt32(data.ContainsKey("mt") ? data["mt"] : 0);

                    // The trailing spaces and the carriage return overwrite the previous status
                    // line in place rather than scrolling.
                    PrintInline("CPU:" + cTemp + "C " + cLoad + "% | GPU:" + gTemp + "C " + gLoad + "% | RAM:" + ramU + "/" + ramT + "MB       \r");

                    // This sleep, plus the time taken by the sensor reads, sets the send rate.
                    Thread.Sleep(2000);
                }
            }
            catch (Exception) { Print("\nStopping..."); }
            finally
            {
                // The close is wrapped so that a port which has already disappeared does not stop
                // the Computer from closing.
                try { serialPort.Close(); } catch { }
                computer.Close();
                Print("Done.");
            }
        }

        /// <summary>
        /// Reads cybermon.cfg beside the executable as key=value lines. A missing file leaves every
        /// BMC field empty.
        /// </summary>
        static void LoadConfig()
        {
            string configPath = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "cybermon.cfg");
            if (!File.Exists(configPath)) return;
            foreach (string line in File.ReadAllLines(configPath))
            {
                string cleaned = line.Trim();
                // Lines starting with # and lines without '=' are skipped, so blank lines are
                // skipped too.
                if (cleaned.StartsWith("#") || !cleaned.Contains("=")) continue;
                // Only the first '=' splits the line, so a value may itself contain '='. For
                // example, "bmc_pass = a=b" gives key bmc_pass and value a=b.
                var parts = cleaned.Split(new[]{'='}, 2);
                // Keys are matched in lower case, and unknown keys are ignored. If a key appears
                // twice, the later line wins.
                string key = parts[0].Trim().ToLower();
                string val = parts[1].Trim();
                if (key == "bmc_host") BmcHost = val;
                else if (key == "bmc_user") BmcUser = val;
                else if (key == "bmc_pass") BmcPass = val;
            }
            if (!string.IsNullOrEmpty(BmcHost)) Print("  BMC configured: " + BmcHost);
        }

        /// <summary>
        /// Fills the display names once at startup. Any WMI failure outside the GPU block jumps to
        /// the outer catch, and the defaults such as "CPU" and "Motherboard" stay in place.
        /// </summary>
        static void DetectHardware()
        {
            try
            {
                // Only the first Win32_Processor row is used, because of the break. Null WMI
                // values become an empty name or zero counts.
                using (var cpuSearch = new ManagementObjectSearcher("SELECT Name, NumberOfCores, ThreadCount FROM Win32_Processor"))
                {
                    foreach (ManagementObject mo in cpuSearch.Get())
                    {
                        CpuName = (mo["Name"] ?? "").ToString().Trim();
                        CpuCores = Convert.ToInt32(mo["NumberOfCores"] ?? 0);
                        CpuThreads = Convert.ToInt32(mo["ThreadCount"] ?? 0);
                        CpuShort = ShortenCpuName(CpuName);
                        break;
                    }
                }

                try
                {
                    // nvidia-smi is tried first. If it cannot be started, the exception sends
                    // control to the WMI Win32_VideoController fallback.
                    var psi = new ProcessStartInfo("nvidia-smi", "--query-gpu=name --format=csv,noheader,nounits")
                    { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                    var p = Process.Start(psi);
                    string result = p.StandardOutput.ReadToEnd().Trim();
                    // Only the first output line is kept, so on a machine with several GPUs the
                    // first one listed names the display.
                    GpuName = result.Split('\n')[0].Trim();
                    p.WaitForExit(5000);
                    GpuShort = ShortenGpuName(GpuName);
                }
                catch
                {
                    using (var gpuSearch = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                    {
                        foreach (ManagementObject mo in gpuSearch.Get())
                        {
                            string n = (mo["Name"] ?? "").ToString().Trim();
                            // The first non-empty controller name that does not contain
                            // "Microsoft" is taken.
                            if (!string.IsNullOrEmpty(n) && !n.Contains("Microsoft")) { GpuName = n; GpuShort = ShortenGpuName(n); break; }
                        }
                    }
                }

                using (var boardSearch = new ManagementObjectSearcher("SELECT Product, Manufacturer FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject mo in boardSearch.Get())
                    {
                        string mfr = (mo["Manufacturer"] ?? "").ToString().Trim();
                        string product = (mo["Product"] ?? "").ToString().Trim();
                        // The full name joins manufacturer and product, but the short name is
                        // built from the product alone.
                        BoardName = mfr + " " + product;
                        BoardShort = ShortenBoardName(product);
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns a short CPU label by trying three rules in order. The first rule returns the
        /// first token that starts with i3-, i5-, i7- or i9- and is at least 5 characters long, so
        /// "Foo i5-1234 CPU" gives "i5-1234".
        /// </summary>
        static string ShortenCpuName(string name)
        {
            foreach(string part in name.Split(' ')){string cleaned=part.Trim(',').Trim(); if(cleaned.Length>=5 && (cleaned.StartsWith("i3-")||cleaned.StartsWith("i5-")||cleaned.StartsWith("i7-")||cleaned.StartsWith("i9-")))return cleaned;}
            // Second rule: "Threadripper" sets series TR, and a lone 3, 5, 7 or 9 right after a
            // token containing "Ryzen" sets series R plus that digit. The last token that starts
            // with a digit, has at least 3 digits and is 4 or more characters long becomes the
            // model.
            string[] parts=name.Split(' '); string series="",model="";
            for(int i=0;i<parts.Length;i++){string cleaned=parts[i].Trim(',').Trim(); if(cleaned=="Threadripper")series="TR";
                if(cleaned=="3"||cleaned=="5"||cleaned=="7"||cleaned=="9"){if(i>0&&parts[i-1].Contains("Ryzen"))series="R"+cleaned;}
                // Tracing "X Ryzen 7 1234X 8-Core Processor": the "7" after "Ryzen" gives R7, and
                // "1234X" qualifies as the model. "8-Core" has only one digit, so the result is
                // "R7 1234X".
                if(cleaned.Length>=4&&char.IsDigit(cleaned[0])&&cleaned.Count(char.IsDigit)>=3){if(char.IsLetterOrDigit(cleaned[cleaned.Length-1]))model=cleaned;}}
            if(!string.IsNullOrEmpty(model))return string.IsNullOrEmpty(series)?model:series+" "+model;
            // Third rule, used when no model was found: it scans from the end for the first token
            // of 3 or more characters without Processor, Core, CPU, (R) or (TM). The last fallback
            // is the first 12 characters of the whole name.
            for(int i=parts.Length-1;i>=0;i--){string p=parts[i].Trim();if(p.Length>=3&&!p.Contains("Processor")&&!p.Contains("Core")&&!p.Contains("CPU")&&!p.Contains("(R)")&&!p.Contains("(TM)"))return p;}
            return name.Length>12?name.Substring(0,12):name;
        }

        /// <summary>
        /// Strips the vendor prefixes, then joins every token that has a digit or is Ti, Super,
        /// SUPER, XT or XTX, with no spaces. For example, "RTX 1234 Ti" skips RTX and gives
        /// "1234Ti". If nothing qualifies, the prefix-stripped name is returned.
        /// </summary>
        static string ShortenGpuName(string name)
        {
            name=name.Replace("NVIDIA GeForce ","").Replace("NVIDIA ","").Replace("AMD Radeon ","").Replace("Intel ","");
            string[] parts=name.Split(' '); string result="";
            foreach(string part in parts) { if(part=="RTX"||part=="GTX"||part=="RX"||part=="Arc")continue; if(part.Any(char.IsDigit)||part=="Ti"||part=="Super"||part=="XT"||part=="XTX"||part=="SUPER")result+=part; }
            return string.IsNullOrEmpty(result)?name:result;
        }

        /// <summary>
        /// Names of 12 characters or fewer are returned unchanged. Longer names lose the WiFi and
        /// GAMING tags, one pass collapses double spaces, and the result is cut to 12 characters.
        /// For example, "ABC-123 GAMING WiFi" becomes "ABC-123".
        /// </summary>
        static string ShortenBoardName(string name)
        {
            if(name.Length<=12)return name;
            name=name.Replace("(Wi-Fi)","").Replace("WiFi","").Replace("GAMING","").Replace("  "," ").Trim();
            return name.Length>12?name.Substring(0,12):name;
        }

        /// <summary>
        /// Each port name is matched against WMI Plug and Play devices, and the first port whose
        /// device description or name mentions a known USB-serial bridge chip or "usb-serial" wins.
        /// </summary>
        static string FindESP32Port()
        {
            foreach (string port in SerialPort.GetPortNames())
            {
                try
                {
                    // Backslashes and single quotes are escaped because the port name is placed
                    // inside a quoted WQL LIKE string.
                    string safePort = port.Replace("\\", "\\\\").Replace("'", "\\'");
                    using (var mgmt = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%" + safePort + "%'"))
                    {
                        foreach (ManagementObject mo in mgmt.Get())
                        {
                            string desc = (mo["Description"] ?? "").ToString().ToLower();
                            string name = (mo["Name"] ?? "").ToString().ToLower();
                            if (desc.Contains("cp210") || desc.Contains("ch340") || desc.Contains("ch910") ||
                                desc.Contains("ftdi") || desc.Contains("silicon labs") ||
                                name.Contains("cp210") || name.Contains("ch340") || name.Contains("usb-serial"))
                                return port;
                        }
                    }
                }
                catch { }
            }
            // If no device matched, or every WMI query threw, the first port the system lists is
            // used whatever its device type.
            string[] ports = SerialPort.GetPortNames();
            return ports.Length > 0 ? ports[0] : null;
        }

        /// <summary>
        /// ct, cl, cp and cf start at zero so that they are always sent. cc is set only when a
        /// matching clock sensor or WMI returns a value.
        /// </summary>
        static void ReadCpuSensors(Dictionary<string, object> data)
        {
            data["ct"] = 0; data["cl"] = 0; data["cp"] = 0; data["cf"] = 0;
            foreach (var hw in computer.Hardware)
            {
                if (hw.HardwareType != HardwareType.Cpu) continue;
                foreach (var sensor in hw.Sensors)
                {
                    if (!sensor.Value.HasValue) continue;
                    float val = sensor.Value.Value;
                    if (sensor.SensorType == SensorType.Temperature)
                    {
                        string n = sensor.Name.ToLower();
                        // A package, tctl or tdie reading always overwrites. A per-core reading is
                        // used only while ct is still 0, so a later package sensor can still
                        // replace it.
                        if (n.Contains("package") || n.Contains("tctl") || n.Contains("tdie")) { data["ct"] = (int)val; }
                        else if (Convert.ToInt32(data["ct"]) == 0 && n.Contains("core")) { data["ct"] = (int)val; }
                    }
                    else if (sensor.SensorType == SensorType.Load && sensor.Name.Contains("Total")) { data["cl"] = (int)val; }
                    else if (sensor.SensorType == SensorType.Power && sensor.Name.ToLower().Contains("package")) { data["cp"] = (int)val; }
                    else if (sensor.SensorType == SensorType.Clock && sensor.Name.Contains("Core #1")) { data["cc"] = (int)val; }
                }
            }
            // If no usable CPU temperature sensor was found, the ACPI thermal zone is read. Its
            // value is in tenths of kelvin, so 3032 becomes 3032/10 - 273 = 30 °C. Only results
            // from 1 to 119 are accepted.
            if (Convert.ToInt32(data["ct"]) == 0)
            {
                try
                {
                    using (var s = new ManagementObjectSearcher("root\\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature"))
                    {
                        foreach (ManagementObject o in s.Get()) { int t = Convert.ToInt32(o["CurrentTemperature"]); int c = t / 10 - 273; if (c > 0 && c < 120) { data["ct"] = c; break; } }
                    }
                }
                catch { }
            }
            // If no "Core #1" clock was found, the WMI CurrentClockSpeed of the first processor is
            // used instead.
            if (!data.ContainsKey("cc") || Convert.ToInt32(data["cc"])==0)
            {            
                try
                {
                    using (var s = new ManagementObjectSearcher("SELECT CurrentClockSpeed FROM Win32_Processor"))
                    {
                        foreach (ManagementObject o in s.Get())
                        {
                            data["cc"] = Convert.ToInt32(o["CurrentClockSpeed"]);
                            break;
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// All seven GPU keys are preset to zero, so the display gets every key even when no GPU is
        /// found. The gf key can only be filled from a hardware fan sensor.
        /// </summary>
        static void ReadGpuSensors(Dictionary<string, object> data)
        {
            data["gt"]=0;data["gl"]=0;data["gp"]=0;data["gmu"]=0;data["gmt"]=0;data["gc"]=0;data["gf"]=0;
            bool lhmFound=false;
            foreach (var hw in computer.Hardware)
            {
                // Only GPU hardware types are read. When at least one is present, the nvidia-smi
                // fallback below is skipped.
                if (hw.HardwareType != HardwareType.GpuNvidia && hw.HardwareType != HardwareType.GpuAmd && hw.HardwareType != HardwareType.GpuIntel) continue;
                lhmFound = true;
                // These flags reset for each GPU, so each device keeps the first temperature,
                // power, clock, fan and memory sensors it lists, and a later GPU overwrites the
                // earlier one. Load instead keeps the highest value seen across all Load sensors
                // of all GPUs.
                bool gt=false,gl=false,gp=false,gmu=false,gmt=false,gc=false,gf=false;
                foreach (var s in hw.Sensors)
                {
                    if (!s.Value.HasValue) continue;
                    float v = s.Value.Value;
                    if (s.SensorType == SensorType.Temperature && !gt) { data["gt"]=(int)v; gt=true; }
                    else if (s.SensorType == SensorType.Load) { if ((int)v > Convert.ToInt32(data["gl"])) data["gl"]=(int)v; gl=true; }
                    else if (s.SensorType == SensorType.Power && !gp) { data["gp"]=(int)v; gp=true; }
                    else if (s.SensorType == SensorType.SmallData && s.Name.Contains("Used") && !gmu) { data["gmu"]=(int)v; gmu=true; }
                    else if (s.SensorType == SensorType.SmallData && s.Name.Contains("Total") && !gmt) { data["gmt"]=(int)v; gmt=true; }
                    else if (s.SensorType == SensorType.Clock && !gc) { data["gc"]=(int)v; gc=true; }
                    else if (s.SensorType == SensorType.Fan && !gf) { data["gf"]=(int)v; gf=true; }
                }
            }
            // This fallback runs only when the sensor library exposed no GPU. It asks nvidia-smi
            // for six values in a fixed order: temperature, utilization, power, memory used,
            // memory total and graphics clock.
            if (!lhmFound)
            {
                try
                {
                    var psi = new ProcessStartInfo("nvidia-smi", "--query-gpu=temperature.gpu,utilization.gpu,power.draw,memory.used,memory.total,clocks.current.graphics --format=csv,noheader,nounits")
                    { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                    string result;
                    using (var p = Process.Start(psi)) { result = p.StandardOutput.ReadToEnd().Trim(); p.WaitForExit(5000); }
                    // Values are parsed with the invariant culture, so decimal points work
                    // whatever the locale, and then truncated to int. For example, "85.43" for
                    // power becomes 85. Output with fewer than six fields, or a parse error,
                    // leaves every GPU key at zero.
                    string[] vals = result.Split(',');
                    if (vals.Length >= 6)
                    {
                        var inv = CultureInfo.InvariantCulture;
                        data["gt"]=(int)float.Parse(vals[0].Trim(), inv); data["gl"]=(int)float.Parse(vals[1].Trim(), inv);
                        data["gp"]=(int)float.Parse(vals[2].Trim(), inv); data["gmu"]=(int)float.Parse(vals[3].Trim(), inv);
                        data["gmt"]=(int)float.Parse(vals[4].Trim(), inv); data["gc"]=(int)float.Parse(vals[5].Trim(), inv);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Adds memory used and total in MB, uptime in seconds, and a CPU clock if one is still
        /// missing. Each part has its own try, so one failure does not block the others.
        /// </summary>
        static void ReadSystemStats(Dictionary<string, object> data)
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        // WMI reports these sizes in KB, so dividing by 1024 gives MB. For
                        // example, 16777216 KB becomes 16384 MB. Used memory is total minus free.
                        long t = Convert.ToInt64(o["TotalVisibleMemorySize"])/1024;
                        long f = Convert.ToInt64(o["FreePhysicalMemory"])/1024;
                        data["mu"] = (int)(t-f); data["mt"] = (int)t;
                    }
                }
            }
            catch { }
            // Milliseconds since boot divided by 1000 gives whole seconds of uptime.
            try { data["up"] = (int)(GetTickCount64()/1000); } catch { }
            if (!data.ContainsKey("cc") || Convert.ToInt32(data["cc"])==0)
            {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT CurrentClockSpeed FROM Win32_Processor"))
                {
                    foreach (ManagementObject o in s.Get()) { data["cc"]=Convert.ToInt32(o["CurrentClockSpeed"]); break; }
                }
            }
            catch { }
            }
        }

        /// <summary>
        /// Takes download and upload rates from the first physical adapter that reports a nonzero
        /// rate. Adapters whose names suggest virtual, loopback or hypervisor interfaces are
        /// skipped.
        /// </summary>
        static void ReadNetworkStats(Dictionary<string, object> data)
        {
            data["nd"]=0; data["nu"]=0;
            try
            {
                foreach (var hw in computer.Hardware)
                {
                    if (hw.HardwareType != HardwareType.Network) continue;
                    string nm = hw.Name.ToLower();
                    if (nm.Contains("virtual") || nm.Contains("loopback") || nm.Contains("vmware") || nm.Contains("vethernet")) continue;
                    foreach (var s in hw.Sensors)
                    {
                        if (!s.Value.HasValue) continue;
                        if (s.SensorType == SensorType.Throughput)
                        {
                            // The raw throughput value is divided by 1024 and truncated, so 2048
                            // becomes 2 and anything below 1024 becomes 0.
                            int rate = (int)(s.Value.Value/1024f);
                            if (s.Name.Contains("Download")) data["nd"]=rate;
                            else if (s.Name.Contains("Upload")) data["nu"]=rate;
                        }
                    }
                    // Stops at the first adapter with any traffic, so an idle adapter listed
                    // earlier does not hide an active one. If every adapter reads zero, both
                    // values stay 0.
                    if (Convert.ToInt32(data["nd"])>0 || Convert.ToInt32(data["nu"])>0) break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads fans and the 12 V rail from the motherboard's sub-hardware, which is where the
        /// library exposes the board's sensor chips. Each sub-hardware is updated again before it
        /// is read.
        /// </summary>
        static void ReadBoardSensors(Dictionary<string, object> data)
        {
            if (!data.ContainsKey("cf")) data["cf"]=0;
            data["sf"]=0; data["xf"]=0; data["v12"]=0;
            foreach (var hw in computer.Hardware)
            {
                if (hw.HardwareType != HardwareType.Motherboard) continue;
                foreach (var sub in hw.SubHardware)
                {
                    sub.Update();
                    foreach (var s in sub.Sensors)
                    {
                        if (!s.Value.HasValue) continue;
                        float v = s.Value.Value;
                        string n = s.Name.ToLower();
                        if (s.SensorType == SensorType.Fan)
                        {
                            // The CPU fan takes the first match on "cpu" or "fan #1" while cf is
                            // still 0. Later matches for system and chipset fans overwrite, so the
                            // last matching sensor wins.
                            if (Convert.ToInt32(data["cf"])==0 && (n.Contains("cpu")||n.Contains("fan #1"))) data["cf"]=(int)v;
                            else if (n.Contains("sys")||n.Contains("fan #2")) data["sf"]=(int)v;
                            else if (n.Contains("chip")||n.Contains("fan #3")) data["xf"]=(int)v;
                        }
                        else if (s.SensorType == SensorType.Voltage)
                        {
                            // The generic "voltage #2" sensor counts as the 12 V rail only when it
                            // reads between 10 and 14 volts.
                            if (n.Contains("+12") || n.Contains("12v") || (n.Contains("voltage #2") && v>10 && v<14))
                            {
                                // Volts are sent as hundredths in an integer, so 12.5 V becomes
                                // 1250.
                                data["v12"]=(int)(v*100);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a flat JSON object by hand. String values are wrapped in quotes and every other
        /// value is written with its ToString, which for the int values here gives plain digits,
        /// such as {"ct":45,"cn":"R7 1234X"}.
        /// </summary>
        static string BuildJson(Dictionary<string, object> data)
        {
            var sb = new StringBuilder("{"); bool first = true;
            foreach (var kvp in data)
            {
                if (!first) sb.Append(",");
                first = false;
                if (kvp.Value is string) sb.Append($"\"{kvp.Key}\":\"{kvp.Value}\"");
                else sb.Append($"\"{kvp.Key}\":{kvp.Value}");
            }
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Writes to the console and appends a timestamped line to cybermon_task.log beside the
        /// executable. Each step is wrapped, so logging can never throw.
        /// </summary>
        static void Log(string msg)
        {
            try { Console.WriteLine(msg); } catch { }
            try
            {
                string logPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "cybermon_task.log");
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + "\r\n");
            }
            catch { }
        }

        /// <summary>
        /// Creates a scheduled task named "CyberMon USB" if it does not already exist. Every step
        /// and every error is logged rather than thrown, so startup always goes on.
        /// </summary>
        static void EnsureScheduledTask()
        {
            try
            {
                Log("EnsureScheduledTask: checking...");
                var checkPsi = new ProcessStartInfo("schtasks.exe", "/query /tn \"CyberMon USB\"")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                var checkP = Process.Start(checkPsi);
                // Both redirected streams are read to the end before waiting, which keeps schtasks
                // from blocking on a full output pipe.
                checkP.StandardOutput.ReadToEnd();
                checkP.StandardError.ReadToEnd();
                checkP.WaitForExit(5000);

                // schtasks /query exits with 0 only when the named task exists.
                if (checkP.ExitCode == 0)
                {
                    Log("EnsureScheduledTask: task already exists.");
                    return;
                }

                Log("EnsureScheduledTask: task missing, creating...");

                string asmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string taskXmlPath = Path.Combine(asmDir, "CyberMonTask.xml");
                string args;

                // A CyberMonTask.xml beside the executable, if present, defines the task.
                // Otherwise the task runs this executable at logon with the highest privileges,
                // and /f overwrites any task with the same name.
                if (File.Exists(taskXmlPath))
                {
                    args = "/create /tn \"CyberMon USB\" /xml \"" + taskXmlPath + "\" /f";
                    Log("EnsureScheduledTask: using XML: " + taskXmlPath);
                }
                else
                {
                    string exePath = Assembly.GetExecutingAssembly().Location;
                    // The executable path is wrapped in escaped quotes inside the /tr value, so a
                    // path with spaces stays one command.
                    args = "/create /tn \"CyberMon USB\" /tr \"\\\"" + exePath + "\\\"\" /sc onlogon /rl highest /f";
                    Log("EnsureScheduledTask: no XML, using direct args");
                }

                var psi = new ProcessStartInfo("schtasks.exe", args)
                    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                var p = Process.Start(psi);
                string stdout = p.StandardOutput.ReadToEnd();
                string stderr = p.StandardError.ReadToEnd();
                p.WaitForExit(10000);

                Log("EnsureScheduledTask: exit code=" + p.ExitCode);
                if (stdout.Length > 0) Log("EnsureScheduledTask: stdout=" + stdout.Trim());
                if (stderr.Length > 0) Log("EnsureScheduledTask: stderr=" + stderr.Trim());

                if (p.ExitCode == 0)
                    Log("EnsureScheduledTask: task created successfully.");
                else
                    Log("EnsureScheduledTask: FAILED to create task.");
            }
            catch (Exception ex)
            {
                Log("EnsureScheduledTask: EXCEPTION: " + ex.ToString());
            }
        }

        /// <summary>
        /// Deletes the task with /f, so there is no confirmation prompt. Any nonzero exit code is
        /// reported as there being no task.
        /// </summary>
        static void RemoveScheduledTask()
        {
            try
            {
                var psi = new ProcessStartInfo("schtasks.exe", "/delete /tn \"CyberMon USB\" /f")
                    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                var p = Process.Start(psi);
                p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit(10000);
                if (p.ExitCode == 0) Console.WriteLine("  Scheduled task removed.");
                else Console.WriteLine("  No task to remove.");
            }
            catch { }
        }
    }
}

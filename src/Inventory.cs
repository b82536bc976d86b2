/*
 * Gathers a hardware and Windows snapshot and turns it into label/value report rows. Collect runs
 * a series of WMI queries through Q, which logs a failure and returns what it has. Each section
 * (processor, video, memory, disks) can therefore end up empty on its own without aborting the
 * others. S and U read a property as trimmed text or unsigned number, giving empty or zero on any
 * error. Disk entries are built from storage WMI classes and then passed to DiskHealth.Fill, and
 * the Windows name comes from the registry; ReportLines only formats what Collect filled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace SolsaTec
{
    /// <summary>
    /// One video adapter as reported by WMI; Vendor stays empty when the PCI vendor ID is not one
    /// of the three mapped in Collect.
    /// </summary>
    internal class GpuInfo
    {
        public string Name = "";
        public string DriverVersion = "";
        public string Vendor = "";
        public DateTime? DriverDate;
        /// <summary>
        /// Set for basic display adapters, which Collect treats as running without a vendor driver.
        /// </summary>
        public bool NoDriver;

        /// <summary>566.36 quando o driver da NVIDIA vier no formato interno.</summary>
        public string FriendlyVersion
        {
            get
            {
                // For other vendors or another part count the raw DriverVersion is returned; if
                // the joined digits are shorter than five characters Substring throws and the raw
                // text is returned too.
                try
                {
                    if (Vendor == "NVIDIA")
                    {
                        // Joins the last two dot-separated parts, pads the last to four digits,
                        // keeps the final five digits and inserts a dot after three: 1.2.34.5678
                        // gives 345678, then 45678, then 456.78.
                        string[] p = DriverVersion.Split('.');
                        if (p.Length == 4)
                        {
                            string d = (p[2] + p[3].PadLeft(4, '0'));
                            d = d.Substring(d.Length - 5);
                            return d.Substring(0, 3) + "." + d.Substring(3);
                        }
                    }
                }
                catch { }
                return DriverVersion;
            }
        }

        public string DriverUrl
        {
            get
            {
                // Returns a download page for the three mapped vendors and null otherwise, so
                // callers must handle a missing link.
                switch (Vendor)
                {
                    case "NVIDIA": return "https://www.nvidia.com/Download/index.aspx?lang=br";
                    case "AMD": return "https://www.amd.com/en/support/download/drivers.html";
                    case "Intel": return "https://www.intel.com/content/www/us/en/support/detect.html";
                    default: return null;
                }
            }
        }
    }

    /// <summary>
    /// One memory module; Speed is the rated speed and Configured the running one, both shown in
    /// MT/s by ReportLines.
    /// </summary>
    internal class RamModule
    {
        public ulong Capacity;
        public int Speed;
        public int Configured;
        public int Type;
        public string Maker = "";
        public string Part = "";
        public string Slot = "";

        public string TypeName
        {
            get
            {
                // Maps the SMBIOS memory type code read from Win32_PhysicalMemory; any unmapped
                // code, including 0 when the property was missing, shows as the generic RAM.
                switch (Type)
                {
                    case 24: return "DDR3";
                    case 26: return "DDR4";
                    case 34: return "DDR5";
                    case 30: return "LPDDR4";
                    case 35: return "LPDDR5";
                    case 29: return "LPDDR3";
                    default: return "RAM";
                }
            }
        }
    }

    /// <summary>
    /// Fields set to -1 mean unknown and are left out of HealthDetails.
    /// </summary>
    internal class DiskInfo
    {
        public int Number;
        public string Name = "";
        /// <summary>
        /// Keeps the unknown text unless Collect recognises SSD or HDD; IsSsd compares against the
        /// literal SSD.
        /// </summary>
        public string Media = L.T("Desconhecido");   // SSD / HDD
        public string Bus = "";
        public int Health;      // 0 ok, 1 aviso, 2 ruim
        public int Temperature = -1;
        public int TemperatureMax = -1;
        public int Wear = -1;       // % de vida usada
        public int Errors = -1;
        public int PowerOnHours = -1;
        public ulong Size;
        public bool IsSystem;

        public bool IsSsd { get { return Media == "SSD"; } }

        public string HealthDetails
        {
            get
            {
                List<string> p = new List<string>();
                // Each reading is listed only when meaningful: temperature, hours and errors above
                // zero, wear from zero up, so 0% wear appears but 0 errors does not; Temperature
                // 38 and Wear 5 with the rest unknown gives 38 °C · 5% da vida útil usada.
                if (Temperature > 0) p.Add(Temperature + " °C");
                if (Wear >= 0) p.Add(Wear + L.T("% da vida útil usada"));
                if (PowerOnHours > 0) p.Add(PowerOnHours.ToString("N0", Fmt.Br) + L.T(" h ligado"));
                if (Errors > 0) p.Add(Errors + L.T(" erros não corrigidos"));
                return string.Join(" · ", p.ToArray());
            }
        }

        public string HealthText
        {
            get
            {
                // Any Health outside 0 to 2 reads as unknown.
                switch (Health) { case 0: return L.T("Saudável"); case 1: return L.T("Atenção"); case 2: return L.T("Com problemas"); default: return L.T("Desconhecido"); }
            }
        }
    }

    internal class Hw
    {
        public string Cpu = "";
        public int Cores, Threads;
        public int CpuMhz;
        public List<GpuInfo> Gpus = new List<GpuInfo>();
        public List<RamModule> Ram = new List<RamModule>();
        public ulong RamTotal;
        public List<DiskInfo> Disks = new List<DiskInfo>();
        public string WinName = "";
        public int Build;
        public List<Display.Mon> Displays = new List<Display.Mon>();
        public char SystemDrive = 'C';
        public bool IsLaptop;

        /// <summary>
        /// First disk holding the system drive letter, or null when none matched.
        /// </summary>
        public DiskInfo SystemDisk { get { return Disks.FirstOrDefault(delegate(DiskInfo d) { return d.IsSystem; }); } }

        // Bateria = notebook. Cache: e uma consulta WMI lenta.
        private static bool? laptopQuick;
        /// <summary>
        /// The battery query is cached in a static field for the process; Collect repeats it
        /// uncached for its own snapshot.
        /// </summary>
        public static bool IsLaptopQuick()
        {
            if (laptopQuick == null)
                laptopQuick = Q("root\\cimv2", "SELECT Name FROM Win32_Battery").Count > 0;
            return laptopQuick.Value;
        }

        private static List<ManagementBaseObject> Q(string ns, string wql)
        {
            // Results are copied out before the searcher is disposed; on an error mid-enumeration
            // the items gathered so far are returned after logging.
            List<ManagementBaseObject> r = new List<ManagementBaseObject>();
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(ns, wql))
                    foreach (ManagementBaseObject o in s.Get()) r.Add(o);
            }
            catch (Exception e) { Log.Write("WMI " + wql + ": " + e.Message); }
            return r;
        }

        private static string S(ManagementBaseObject o, string p)
        {
            // Null becomes an empty string, and an exception from a missing property is swallowed
            // the same way.
            try { object v = o[p]; return v == null ? "" : v.ToString().Trim(); } catch { return ""; }
        }

        private static ulong U(ManagementBaseObject o, string p)
        {
            // Convert.ToUInt64 throws on negative or non-numeric values, which also yields 0.
            try { object v = o[p]; return v == null ? 0 : Convert.ToUInt64(v); } catch { return 0; }
        }

        public static Hw Collect()
        {
            Hw h = new Hw();
            // Takes the letter from the system directory's root; on failure the default C stays.
            try { h.SystemDrive = char.ToUpperInvariant(Path.GetPathRoot(Environment.SystemDirectory)[0]); } catch { }

            foreach (ManagementBaseObject o in Q("root\\cimv2", "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor"))
            {
                // The name comes from the first processor only, with runs of whitespace collapsed;
                // cores and threads are summed over all processor entries and the clock is the
                // highest one.
                if (h.Cpu == "") h.Cpu = Regex.Replace(S(o, "Name"), @"\s+", " ");
                h.Cores += (int)U(o, "NumberOfCores");
                h.Threads += (int)U(o, "NumberOfLogicalProcessors");
                h.CpuMhz = Math.Max(h.CpuMhz, (int)U(o, "MaxClockSpeed"));
            }

            foreach (ManagementBaseObject o in Q("root\\cimv2", "SELECT Name, DriverVersion, DriverDate, PNPDeviceID FROM Win32_VideoController"))
            {
                string pnp = S(o, "PNPDeviceID").ToUpperInvariant();
                string nm = S(o, "Name");
                // Basic display adapters are recognised by name text in several spellings and kept
                // even without a PCI ID; other non-PCI adapters are skipped.
                bool basic = nm.IndexOf("Basic Display", StringComparison.OrdinalIgnoreCase) >= 0
                          || nm.IndexOf("Vídeo Básico", StringComparison.OrdinalIgnoreCase) >= 0
                          || nm.IndexOf("Video Basico", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!pnp.StartsWith("PCI\\") && !basic) continue;
                GpuInfo g = new GpuInfo { Name = nm, DriverVersion = S(o, "DriverVersion"), NoDriver = basic };
                // Vendor comes from the PCI vendor ID inside PNPDeviceID; two different IDs map to
                // the same vendor.
                if (pnp.Contains("VEN_10DE")) g.Vendor = "NVIDIA";
                else if (pnp.Contains("VEN_1002") || pnp.Contains("VEN_1022")) g.Vendor = "AMD";
                else if (pnp.Contains("VEN_8086")) g.Vendor = "Intel";
                try
                {
                    string d = S(o, "DriverDate");
                    // DMTF datetime strings begin with fourteen digits of date and time; shorter
                    // text is skipped and a parse failure leaves DriverDate null.
                    if (d.Length >= 14) g.DriverDate = ManagementDateTimeConverter.ToDateTime(d);
                }
                catch { }
                h.Gpus.Add(g);
            }

            foreach (ManagementBaseObject o in Q("root\\cimv2", "SELECT * FROM Win32_PhysicalMemory"))
            {
                RamModule m = new RamModule
                {
                    Capacity = U(o, "Capacity"),
                    Speed = (int)U(o, "Speed"),
                    Configured = (int)U(o, "ConfiguredClockSpeed"),
                    Type = (int)U(o, "SMBIOSMemoryType"),
                    Maker = S(o, "Manufacturer"),
                    Part = S(o, "PartNumber"),
                    Slot = S(o, "DeviceLocator")
                };
                // A module reporting no configured speed falls back to its rated speed.
                if (m.Configured == 0) m.Configured = m.Speed;
                h.Ram.Add(m);
            }
            // Summed as decimal because LINQ has no Sum for ulong; the total is cast back.
            h.RamTotal = (ulong)h.Ram.Sum(delegate(RamModule r) { return (decimal)r.Capacity; });
            // When the modules report no capacity, total physical memory from Win32_ComputerSystem
            // is used instead.
            if (h.RamTotal == 0)
                foreach (ManagementBaseObject o in Q("root\\cimv2", "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                    h.RamTotal = U(o, "TotalPhysicalMemory");

            // Any battery marks the machine as a laptop.
            h.IsLaptop = Q("root\\cimv2", "SELECT Name FROM Win32_Battery").Count > 0;

            // discos e saúde
            HashSet<int> sysDisks = new HashSet<int>();
            // Collects the numbers of disks holding a partition whose letter equals the system
            // drive; letters are compared upper-cased.
            foreach (ManagementBaseObject o in Q("root\\Microsoft\\Windows\\Storage", "SELECT DiskNumber, DriveLetter FROM MSFT_Partition"))
            {
                string dl = S(o, "DriveLetter");
                if (dl.Length > 0 && char.ToUpperInvariant(dl[0]) == h.SystemDrive)
                    sysDisks.Add((int)U(o, "DiskNumber"));
            }
            foreach (ManagementBaseObject o in Q("root\\Microsoft\\Windows\\Storage", "SELECT DeviceId, FriendlyName, MediaType, BusType, HealthStatus, Size FROM MSFT_PhysicalDisk"))
            {
                DiskInfo d = new DiskInfo { Name = S(o, "FriendlyName"), Size = U(o, "Size"), Health = (int)U(o, "HealthStatus") };
                int num;
                // A non-numeric DeviceId leaves Number at 0.
                int.TryParse(S(o, "DeviceId"), out num);
                d.Number = num;
                int mt = (int)U(o, "MediaType");
                int bt = (int)U(o, "BusType");
                switch (bt) { case 17: d.Bus = "NVMe"; break; case 11: d.Bus = "SATA"; break; case 3: d.Bus = "ATA"; break; case 10: d.Bus = "SAS"; break; case 7: d.Bus = "USB"; break; case 8: d.Bus = "RAID"; break; default: d.Bus = ""; break; }
                // Media type 4 or an NVMe bus means SSD and media type 3 means HDD; anything else
                // keeps the unknown default.
                if (mt == 4 || bt == 17) d.Media = "SSD"; else if (mt == 3) d.Media = "HDD";
                d.IsSystem = sysDisks.Contains(d.Number);
                h.Disks.Add(d);
            }
            // Fills the remaining health fields once the basic list exists; a failure only logs
            // and keeps the disks already found.
            try { DiskHealth.Fill(h.Disks); }
            catch (Exception e) { Log.Write("Saude disco: " + e.Message); }

            // Any registry failure falls back to the runtime's OSVersion text.
            try
            {
                string key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
                string pn = (Reg.Get("HKLM", key, "ProductName") ?? "Windows").ToString();
                string dv = (Reg.Get("HKLM", key, "DisplayVersion") ?? "").ToString();
                string cb = (Reg.Get("HKLM", key, "CurrentBuild") ?? "0").ToString();
                int ubr = Reg.GetInt("HKLM", key, "UBR") ?? 0;
                int.TryParse(cb, out h.Build);
                // From build 22000 on, Windows 10 in the product name text is rewritten as Windows
                // 11.
                if (h.Build >= 22000) pn = pn.Replace("Windows 10", "Windows 11");
                // Format is product name, optional display version, then (build CurrentBuild.UBR);
                // a missing UBR shows as 0.
                h.WinName = pn + (dv != "" ? " " + dv : "") + L.T(" (build ") + cb + "." + ubr + ")";
            }
            catch { h.WinName = Environment.OSVersion.ToString(); }

            h.Displays = Display.List();
            return h;
        }

        public List<string[]> ReportLines()
        {
            List<string[]> l = new List<string[]>();
            // Each row is a two-element array: label, then value.
            l.Add(new[] { "Windows", WinName + (Environment.Is64BitOperatingSystem ? L.T(" 64 bits") : L.T(" 32 bits")) });
            l.Add(new[] { L.T("Tipo"), IsLaptop ? L.T("Notebook") : L.T("Desktop") });
            // MaxClockSpeed is in MHz, so 3600 becomes 3.6 GHz; the GHz part is omitted when the
            // speed is 0.
            l.Add(new[] { L.T("Processador"), Cpu + " — " + Cores + L.T(" núcleos / ") + Threads + L.T(" threads") + (CpuMhz > 0 ? " — " + (CpuMhz / 1000.0).ToString("0.0", Fmt.Br) + L.T(" GHz base") : "") });
            foreach (GpuInfo g in Gpus)
                l.Add(new[] { L.T("Placa de vídeo"), g.Name + (g.NoDriver ? L.T(" — SEM DRIVER") : L.T(" — driver ") + g.FriendlyVersion + (g.DriverDate.HasValue ? " (" + g.DriverDate.Value.ToString(L.T("dd/MM/yyyy"), Fmt.Br) + ")" : "")) });
            RamModule any = Ram.FirstOrDefault();
            // The summary uses the first module's type and configured speed to stand for all
            // modules.
            l.Add(new[] { L.T("Memória RAM"), Fmt.GB(RamTotal) + (Ram.Count > 0 ? " — " + Ram.Count + (Ram.Count == 1 ? L.T(" pente") : L.T(" pentes")) + (any != null ? " — " + any.TypeName + " " + any.Configured + L.T(" MT/s") : "") : "") });
            // Per-module rows are indented with three spaces and use a generic label when the slot
            // name is empty.
            foreach (RamModule m in Ram)
                l.Add(new[] { "   " + (m.Slot == "" ? L.T("Pente") : m.Slot), Fmt.GB(m.Capacity) + " " + m.Maker + " " + m.Part + L.T(" — atual ") + m.Configured + L.T(" / nominal ") + m.Speed + L.T(" MT/s") });
            foreach (DiskInfo d in Disks)
                l.Add(new[] { L.T("Disco ") + d.Number + (d.IsSystem ? L.T(" (Windows)") : ""), d.Name + " — " + (d.Bus != "" ? d.Bus + " " : "") + d.Media + " — " + Fmt.GB(d.Size) + " — " + d.HealthText + (d.HealthDetails != "" ? " — " + d.HealthDetails : "") });
            // Free space of the system drive; the row is skipped if the drive cannot be read.
            try
            {
                DriveInfo di = new DriveInfo(SystemDrive + ":\\");
                l.Add(new[] { L.T("Unidade ") + SystemDrive + ":", Fmt.Size(di.AvailableFreeSpace) + L.T(" livres de ") + Fmt.Size(di.TotalSize) });
            }
            catch { }
            // The maximum refresh rate is added only when it exceeds the current one.
            foreach (Display.Mon m in Displays)
                l.Add(new[] { m.Label, m.W + "×" + m.H + " @ " + m.Hz + L.T(" Hz") + (m.MaxHz > m.Hz ? L.T(" (suporta até ") + m.MaxHz + L.T(" Hz)") : "") });
            return l;
        }
    }
}

/*
 * Finds installed games by reading where each launcher records them: Steam library manifests, Epic
 * item manifests, Riot product settings, uninstall registry entries for Battle.net and EA, and
 * Ubisoft's registry installs. Each source yields a name plus either an executable or a folder,
 * and for a folder the largest non-helper .exe is chosen. Get merges the results, removes
 * duplicates, sorts by name, caches the list under a lock and pushes every fresh scan to
 * GameWatcher.Reload. ProcessMonitor samples all processes, groups them by executable path and
 * derives CPU share and I/O rate from the difference with its previous sample, so its first call
 * reports zeros for both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SolsaTec
{
    // Um jogo instalado. Exe = caminho completo; ExeName = nome do arquivo com ".exe".
    internal class GameInfo
    {
        /// <summary>
        /// Launcher holds the key of the scan that found the game, such as "Steam" or "EA".
        /// </summary>
        public string Name = "", Exe = "", ExeName = "", Launcher = "";
        /// <summary>
        /// Set only when Exe starts with a drive letter found in HddDrives.
        /// </summary>
        public bool OnHdd;
    }

    /// <summary>
    /// Jogos instalados pela Steam, Epic Games, Riot, Battle.net, EA e Ubisoft, lidos de onde cada
    /// launcher os registra. Toda varredura entrega a lista ao GameWatcher.
    /// </summary>
    static class GameLib
    {
        private static readonly object Lock = new object();
        /// <summary>
        /// Cached result of the last scan; null until Get runs once.
        /// </summary>
        private static List<GameInfo> last;
        // Executáveis auxiliares que nunca são o jogo em si.
        private static readonly Regex Helper = new Regex(@"unins|setup|install|crash|report|redist|vc_?redist|dxsetup|prereq|helper|updater|cefprocess|easyanticheat|battleye|dotnet|launcherpatcher|touchup|cleanup", RegexOptions.IgnoreCase);

        public static List<GameInfo> Get(bool rescan)
        {
            lock (Lock)
            {
                // Without rescan, callers get the same list instance that was cached.
                if (!rescan && last != null) return last;
                var found = new List<GameInfo>();
                // Each scan yields (name, path) pairs; the path is either an .exe or a folder to
                // search.
                var scans = new Dictionary<string, Func<IEnumerable<Tuple<string, string>>>>
                {
                    { "Steam", Steam }, { "Epic Games", Epic }, { "Riot", Riot },
                    { "Battle.net", () => Uninstall("Blizzard Entertainment", "Battle.net") },
                    { "EA", () => Uninstall("Electronic Arts", "EA app|Origin") }, { "Ubisoft", Ubisoft }
                };
                // Looked up once per scan and shared by all launchers.
                HashSet<char> hdd = HddDrives();
                foreach (var s in scans)
                {
                    try
                    {
                        // An exception stops only the current launcher; games it had already added
                        // stay, and the other launchers still run.
                        foreach (var t in s.Value())
                        {
                            // Paths ending in .exe are used as they are; anything else is treated
                            // as a folder.
                            string exe = t.Item2.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? t.Item2 : FindExe(t.Item2);
                            if (exe == null || !File.Exists(exe)) continue;
                            exe = Path.GetFullPath(exe);
                            // UNC or relative paths never count as on HDD, because the check needs
                            // the "X:" form.
                            found.Add(new GameInfo { Name = t.Item1, Exe = exe, ExeName = Path.GetFileName(exe), Launcher = s.Key,
                                OnHdd = exe.Length > 1 && exe[1] == ':' && hdd.Contains(char.ToUpperInvariant(exe[0])) });
                        }
                    }
                    catch (Exception ex) { Log.Write("Jogos " + s.Key + ": " + ex.Message); }
                }
                // Duplicates by full executable path, compared case-insensitively, keep the first
                // one found before sorting by name.
                last = found.GroupBy(g => g.Exe, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
                    .OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                // Runs inside the lock, so GameWatcher receives each new list before another Get
                // can replace it.
                GameWatcher.Reload(last);
                return last;
            }
        }

        // O maior executável da pasta (até 5 níveis), fora os auxiliares.
        private static string FindExe(string dir)
        {
            // Returns null for an empty or missing folder.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
            var all = new List<FileInfo>();
            Action<DirectoryInfo, int> walk = null;
            // Depth 0 is the given folder, so the root plus up to five sublevels are searched. A
            // folder that throws, for example on access denied, is skipped along with its subtree.
            walk = (d, depth) =>
            {
                try
                {
                    all.AddRange(d.GetFiles("*.exe").Where(f => !Helper.IsMatch(f.Name)));
                    if (depth < 5) foreach (var sub in d.GetDirectories()) walk(sub, depth + 1);
                }
                catch { }
            };
            walk(new DirectoryInfo(dir), 0);
            // The largest file wins, so an 80 MB game binary beats a 5 MB launcher in the same
            // tree.
            var best = all.OrderByDescending(f => f.Length).FirstOrDefault();
            return best == null ? null : best.FullName;
        }

        /// <summary>
        /// Turns registry and WMI values into strings, using "" for null.
        /// </summary>
        private static string Str(object v) { return Convert.ToString(v) ?? ""; }

        // Steam: pasta do registro, bibliotecas em libraryfolders.vdf e um appmanifest por jogo.
        private static IEnumerable<Tuple<string, string>> Steam()
        {
            // The current user's SteamPath comes first; the machine-wide InstallPath is the
            // fallback.
            string root = Str(Reg.Get("HKCU", @"Software\Valve\Steam", "SteamPath"));
            if (root == "") root = Str(Reg.Get("HKLM", @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath"));
            if (root == "" || !Directory.Exists(root)) yield break;
            var libs = new List<string> { root };
            string vdf = Path.Combine(root, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf))
                foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s*\"((?:[^\"\\\\]|\\\\.)*)\""))
                    libs.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
            // The root usually also appears in libraryfolders.vdf; Distinct keeps it from being
            // scanned twice.
            foreach (string lib in libs.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string apps = Path.Combine(lib, "steamapps");
                if (!Directory.Exists(apps)) continue;
                foreach (string acf in Directory.GetFiles(apps, "appmanifest_*.acf"))
                {
                    string text = File.ReadAllText(acf);
                    string name = Vdf(text, "name"), dir = Vdf(text, "installdir");
                    // Runtimes and tools listed as apps are skipped by name.
                    if (name == "" || dir == "" || Regex.IsMatch(name, "Redistributable|Steam Linux Runtime|Proton|Steamworks", RegexOptions.IgnoreCase)) continue;
                    // Yields the install folder under steamapps\common; Get then picks the
                    // executable with FindExe.
                    yield return Tuple.Create(name, Path.Combine(apps, "common", dir));
                }
            }
        }

        private static string Vdf(string text, string key)
        {
            // Returns the first value for the key, matched case-insensitively, or "" when the key
            // is missing.
            var m = Regex.Match(text, "\"" + key + "\"\\s*\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Replace("\\\\", "\\") : "";
        }

        // Epic: um manifesto .item (JSON) por jogo, com a pasta e o executável de início.
        private static IEnumerable<Tuple<string, string>> Epic()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests");
            if (!Directory.Exists(dir)) yield break;
            foreach (string f in Directory.GetFiles(dir, "*.item"))
            {
                // "chave": "valor" lido com o mesmo padrão do VDF.
                string text = File.ReadAllText(f).Replace("\":", "\" ");
                // After the replacement "DisplayName": "X" reads as "DisplayName" "X", which the
                // Vdf pattern accepts. JSON's doubled backslashes are undone by the same
                // unescaping.
                string name = Vdf(text, "DisplayName"), loc = Vdf(text, "InstallLocation"), exe = Vdf(text, "LaunchExecutable");
                if (name == "" || loc == "") continue;
                // LaunchExecutable is relative to the install folder; when it is empty, the folder
                // is searched instead.
                yield return Tuple.Create(name, exe != "" ? Path.Combine(loc, exe) : loc);
            }
        }

        // Riot: product_settings.yaml de cada produto em ProgramData\Riot Games\Metadata.
        private static IEnumerable<Tuple<string, string>> Riot()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Riot Games", "Metadata");
            if (!Directory.Exists(dir)) yield break;
            foreach (string f in Directory.GetFiles(dir, "*.product_settings.yaml", SearchOption.AllDirectories))
            {
                // Takes the rest of the line after the key, with optional surrounding quotes.
                var m = Regex.Match(File.ReadAllText(f), "product_install_full_path:\\s*\"?([^\"\\r\\n]+)\"?");
                // The Riot Client's own settings file is not a game.
                if (!m.Success || Path.GetFileName(f).StartsWith("Riot Client", StringComparison.OrdinalIgnoreCase)) continue;
                // The product name is the file name before the first dot, with underscores as
                // spaces and then title-cased: league_of_legends.live.product_settings.yaml
                // becomes "League Of Legends".
                string product = Path.GetFileName(f).Split('.')[0].Replace('_', ' ');
                yield return Tuple.Create(System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(product), m.Groups[1].Value.Trim());
            }
        }

        // Battle.net e EA: entradas de desinstalação do editor, fora o próprio launcher.
        private static IEnumerable<Tuple<string, string>> Uninstall(string publisher, string launcherNames)
        {
            var res = new List<Tuple<string, string>>();
            // Both the native and WOW6432Node uninstall roots are read; a missing root is skipped.
            foreach (string root in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                using (var lm = Reg.Base("HKLM"))
                using (var k = lm.OpenSubKey(root))
                {
                    if (k == null) continue;
                    foreach (string sub in k.GetSubKeyNames())
                        using (var e = k.OpenSubKey(sub))
                        {
                            // The publisher must match exactly, including case.
                            if (e == null || Str(e.GetValue("Publisher")) != publisher) continue;
                            string name = Str(e.GetValue("DisplayName")), loc = Str(e.GetValue("InstallLocation")).Trim('"');
                            // launcherNames goes into an anchored alternation, so "EA app|Origin"
                            // excludes exactly those display names and nothing that merely
                            // contains them.
                            if (name == "" || loc == "" || Regex.IsMatch(name, "^(" + launcherNames + ")$", RegexOptions.IgnoreCase)) continue;
                            res.Add(Tuple.Create(name, loc));
                        }
                }
            return res;
        }

        // Ubisoft Connect: Launcher\Installs\<id>\InstallDir.
        private static IEnumerable<Tuple<string, string>> Ubisoft()
        {
            var res = new List<Tuple<string, string>>();
            using (var lm = Reg.Base("HKLM"))
            using (var k = lm.OpenSubKey(@"SOFTWARE\WOW6432Node\Ubisoft\Launcher\Installs"))
            {
                if (k == null) return res;
                foreach (string id in k.GetSubKeyNames())
                    using (var e = k.OpenSubKey(id))
                    {
                        // Trailing slashes are removed so that GetFileName returns the folder
                        // name, which becomes the game name: C:/Games/Far Cry 5/ gives "Far Cry
                        // 5".
                        string dir = e == null ? "" : Str(e.GetValue("InstallDir")).TrimEnd('/', '\\');
                        if (dir != "") res.Add(Tuple.Create(Path.GetFileName(dir), dir));
                    }
            }
            return res;
        }

        // Letras das unidades que ficam em HD mecânico (MediaType 3).
        private static HashSet<char> HddDrives()
        {
            var res = new HashSet<char>();
            try
            {
                var hddDisks = new HashSet<string>();
                // Collects the DeviceId, as a string, of every physical disk whose MediaType is 3.
                using (var s = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk"))
                    foreach (ManagementBaseObject o in s.Get())
                        if (Convert.ToInt32(o["MediaType"]) == 3) hddDisks.Add(Str(o["DeviceId"]));
                // Partitions are linked to those disks by comparing DiskNumber, as a string, with
                // the collected DeviceIds.
                using (var s = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT DiskNumber, DriveLetter FROM MSFT_Partition"))
                    foreach (ManagementBaseObject o in s.Get())
                    {
                        string dl = Str(o["DriveLetter"]);
                        // Partitions without a letter report an empty string or a NUL character
                        // and are skipped.
                        if (dl.Length > 0 && dl[0] != '\0' && hddDisks.Contains(Str(o["DiskNumber"]))) res.Add(char.ToUpperInvariant(dl[0]));
                    }
            }
            catch (Exception ex) { Log.Write("Jogos em HD: " + ex.Message); }
            // Any WMI error leaves this set empty, so no game is marked OnHdd.
            return res;
        }
    }

    /// <summary>
    /// Processos agrupados por programa. A CPU é a fatia usada desde a amostra anterior desta instância.
    /// </summary>
    internal class ProcessMonitor
    {
        /// <summary>
        /// Sequential layout of six 64-bit counters so GetProcessIoCounters can fill it directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct IO_COUNTERS { public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes; }

        [DllImport("kernel32.dll")]
        private static extern bool GetProcessIoCounters(IntPtr h, out IO_COUNTERS c);

        /// <summary>
        /// Full executable paths, compared case-insensitively, used to set AtStartup; a null set
        /// marks nothing.
        /// </summary>
        public HashSet<string> StartupExes { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per PID: CPU time in milliseconds and total I/O bytes at the previous sample.
        /// </summary>
        private Dictionary<int, Tuple<double, double>> prev;
        private DateTime prevAt;
        private readonly Dictionary<string, string> companies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public List<ProcGroup> Sample()
        {
            DateTime now = DateTime.UtcNow;
            // Zero on the first call, which skips every delta below, so that call reports no CPU
            // or I/O.
            double secs = prev == null ? 0 : (now - prevAt).TotalSeconds;
            string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var startup = StartupExes;
            var groups = new Dictionary<string, ProcGroup>(StringComparer.OrdinalIgnoreCase);
            var cur = new Dictionary<int, Tuple<double, double>>();
            foreach (Process p in Process.GetProcesses())
                using (p)
                {
                    try
                    {
                        string path = "";
                        // Processes whose module cannot be read keep an empty path, are grouped by
                        // process name and are marked System.
                        try { path = p.MainModule.FileName; } catch { }
                        double cpu = 0, io = 0;
                        try { cpu = p.TotalProcessorTime.TotalMilliseconds; } catch { }
                        // Read, write and other bytes are summed into one I/O figure.
                        try { IO_COUNTERS c; if (GetProcessIoCounters(p.Handle, out c)) io = c.ReadBytes + c.WriteBytes + c.OtherBytes; } catch { }
                        string key = path != "" ? path : p.ProcessName;
                        ProcGroup g;
                        // The first process seen for a key creates the group. System means no path
                        // or a path under the Windows folder.
                        if (!groups.TryGetValue(key, out g))
                            groups[key] = g = new ProcGroup
                            {
                                Name = p.ProcessName, Path = path, Company = Company(path),
                                System = path == "" || (winDir != "" && path.StartsWith(winDir, StringComparison.OrdinalIgnoreCase)),
                                AtStartup = path != "" && startup != null && startup.Contains(path)
                            };
                        g.Pids.Add(p.Id);
                        try { g.Mem += p.WorkingSet64; } catch { }
                        Tuple<double, double> before;
                        // Only PIDs present in the previous sample contribute, so a newly started
                        // process adds CPU and I/O from the next call on.
                        if (secs > 0 && prev.TryGetValue(p.Id, out before))
                        {
                            // Milliseconds divided by (seconds × 10 × cores) gives a percent of
                            // total machine capacity: 500 ms in 1 s on 4 cores is 500 / 40 = 12.5.
                            // Negative deltas, such as from a reused PID, count as 0.
                            g.Cpu += Math.Max(0, cpu - before.Item1) / (secs * 10 * Environment.ProcessorCount);
                            // Bytes per second since the previous sample.
                            g.IoBps += Math.Max(0, io - before.Item2) / secs;
                        }
                        cur[p.Id] = Tuple.Create(cpu, io);
                    }
                    catch { }
                }
            // The previous sample is replaced entirely, so PIDs that have exited are dropped.
            prev = cur; prevAt = now;
            // Highest CPU first, ties broken by memory.
            return groups.Values.OrderByDescending(g => g.Cpu).ThenByDescending(g => g.Mem).ToList();
        }

        private string Company(string path)
        {
            if (path == "") return "";
            string c;
            // The company name is read once per path and cached, including the empty result when
            // reading fails.
            if (!companies.TryGetValue(path, out c))
            {
                try { c = FileVersionInfo.GetVersionInfo(path).CompanyName ?? ""; } catch { c = ""; }
                companies[path] = c.Trim();
            }
            return companies[path];
        }

        /// <summary>
        /// Kills each PID and waits up to 3 seconds for each one. A PID that has already exited or
        /// is refused is skipped, and the return value counts the Kill calls that did not throw.
        /// </summary>
        public static int Kill(ProcGroup g)
        {
            int n = 0;
            foreach (int pid in g.Pids)
                try { using (var p = Process.GetProcessById(pid)) { p.Kill(); p.WaitForExit(3000); n++; } }
                catch { }
            return n;
        }
    }
}

/*
 * Gathers network diagnostics and a few tweaks: physical adapters from WMI, Wi-Fi link details
 * parsed from netsh text, the IPv4 gateway, ping statistics, and the per-adapter PnPCapabilities
 * registry value. ClassSubkey resolves that registry path from the GUID that Adapters supplies.
 * PowerSavingOn, DisablePowerSaving and EnablePowerSaving all depend on that lookup, and the two
 * setters write only through Reg.SetWithUndo. Appx lists removable packages through PowerShell,
 * filters them and groups them by package name. Its Remove then removes every full name in a
 * group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace SolsaTec
{
    /// <summary>
    /// Result holder filled by Adapters; fields default to empty strings rather than null, so
    /// callers can display them directly.
    /// </summary>
    class NetAdapterInfo { public string Name = "", Desc = "", Guid = ""; public ulong SpeedBps; public bool Wifi, Connected;
        /// <summary>
        /// At or above 1e9 bps the speed shows as Gbps with at most one decimal (2500000000 → 2.5
        /// Gbps, formatted with Fmt.Br); below that it shows whole Mbps (100000000 → 100 Mbps); 0
        /// shows "?".
        /// </summary>
        public string SpeedText => SpeedBps == 0 ? "?" : SpeedBps >= 1000000000UL ? (SpeedBps / 1e9).ToString("0.#", Fmt.Br) + " Gbps" : (SpeedBps / 1e6).ToString("0", Fmt.Br) + " Mbps"; }
    /// <summary>
    /// Signal starts at -1 so a missing signal line can be told apart from 0%; BandGHz of 0 means
    /// the band is unknown.
    /// </summary>
    class WifiInfo { public string Ssid = "", Radio = ""; public double BandGHz; public int Channel, Signal = -1; public bool Router5Available;
        public string BandText => BandGHz == 0 ? "?" : BandGHz.ToString("0.#", Fmt.Br) + " GHz"; }
    /// <summary>
    /// Ok is true once at least one echo succeeded; LossPct guards against Sent of 0, and 20 sent
    /// with 3 lost gives 15.
    /// </summary>
    class PingStats { public string Label, Host; public int Sent, Lost; public double Avg, Jitter, Max; public bool Ok => Sent > Lost;
        public double LossPct => Sent == 0 ? 0 : 100.0 * Lost / Sent; }

    static class Net
    {
        /// <summary>
        /// Network adapter device class key; its numbered subkeys hold the per-adapter driver
        /// settings that ClassSubkey searches.
        /// </summary>
        const string ClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";

        // Adaptadores físicos (HardwareInterface e não virtuais); Wi-Fi quando NdisPhysicalMedium é 9 (802.11) ou 1 (WirelessLan)
        public static List<NetAdapterInfo> Adapters()
        {
            var res = new List<NetAdapterInfo>();
            try
            {
                using (var searcher = new ManagementObjectSearcher(@"root\StandardCimv2", "SELECT Name, InterfaceDescription, InterfaceGuid, Speed, MediaConnectState, NdisPhysicalMedium, HardwareInterface, Virtual FROM MSFT_NetAdapter"))
                foreach (ManagementObject o in searcher.Get())
                {
                    // A missing WMI property counts as false, so an adapter that does not report
                    // HardwareInterface is excluded.
                    bool hw = o["HardwareInterface"] != null && (bool)o["HardwareInterface"];
                    bool virt = o["Virtual"] != null && (bool)o["Virtual"];
                    if (!hw || virt) continue;
                    // A null medium becomes 0, which never classifies the adapter as Wi-Fi.
                    uint medium = o["NdisPhysicalMedium"] == null ? 0 : Convert.ToUInt32(o["NdisPhysicalMedium"]);
                    // Connected is true only when MediaConnectState equals 1; Speed is stored as
                    // reported, in bits per second.
                    res.Add(new NetAdapterInfo
                    {
                        Name = Convert.ToString(o["Name"]) ?? "",
                        Desc = Convert.ToString(o["InterfaceDescription"]) ?? "",
                        Guid = Convert.ToString(o["InterfaceGuid"]) ?? "",
                        SpeedBps = o["Speed"] == null ? 0 : Convert.ToUInt64(o["Speed"]),
                        Connected = o["MediaConnectState"] != null && Convert.ToUInt32(o["MediaConnectState"]) == 1,
                        Wifi = medium == 9 || medium == 1
                    });
                }
            }
            catch (Exception ex) { Log.Write("Adaptadores: " + ex.Message); }
            // On a WMI failure the error is logged and the adapters collected so far are returned,
            // so the list may be partial or empty but is never null.
            return res;
        }

        // A saída do netsh vem no idioma do sistema: o campo é procurado pelos rótulos pt-BR e en.
        static string Field(string text, string keysRegex)
        {
            // Matches a whole "label : value" line in multiline mode, trimming around the colon
            // and the value, and keeps only the first match. keysRegex is inserted unescaped so
            // callers can pass alternations like Canal|Channel. The label is anchored at line
            // start, so "SSID" does not match a "BSSID" line.
            var m = Regex.Match(text, @"^\s*(?:" + keysRegex + @")\s*:\s*(.+?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            // An absent label yields an empty string, which callers test against "".
            return m.Success ? m.Groups[1].Value : "";
        }

        // Extrai a banda (2,4 / 5 / 6 GHz) do texto do netsh, aceitando vírgula ou ponto decimal
        static double ParseBand(string s)
        {
            // Turns "2,4 GHz" into "2.4 GHz" so one test covers both decimal styles.
            s = s.Replace(',', '.');
            // 2.4 is checked first; the \b word boundaries then keep a lone 6 or 5 from matching
            // inside longer numbers, so "5 GHz" gives 5.
            if (s.Contains("2.4")) return 2.4;
            if (Regex.IsMatch(s, @"\b6\b")) return 6;
            if (Regex.IsMatch(s, @"\b5\b")) return 5;
            // 0 means the band was not recognised; Wifi then falls back to the channel number.
            return 0;
        }

        public static WifiInfo Wifi()
        {
            var r = Proc.Run(Paths.Sys("netsh.exe"), "wlan show interfaces");
            // A failing netsh call yields null, the same result as no connected interface.
            if (r.ExitCode != 0) return null;
            var w = new WifiInfo { Ssid = Field(r.Output, "SSID") };
            // An empty SSID means no connected wireless interface was reported, so null is
            // returned before any other field is parsed.
            if (w.Ssid == "") return null;
            // TryParse leaves Channel at 0 when the field is missing or not numeric.
            int.TryParse(Field(r.Output, @"Canal|Channel"), out w.Channel);
            // Only the first run of digits is kept, so "87%" gives 87; without any digits Signal
            // stays -1.
            var sm = Regex.Match(Field(r.Output, @"Sinal|Signal"), @"\d+"); if (sm.Success) w.Signal = int.Parse(sm.Value);
            // The dot in "r.dio" matches any character, so both the accented Portuguese label and
            // "radio" are found.
            w.Radio = Field(r.Output, @"Tipo de r.dio|Radio type");
            w.BandGHz = ParseBand(Field(r.Output, @"Banda|Band"));
            // Fallback when no band line was parsed: channels 1 to 14 count as 2.4 GHz and
            // anything higher as 5, so channel 36 gives 5; 6 GHz is never inferred this way.
            if (w.BandGHz == 0 && w.Channel > 0) w.BandGHz = w.Channel <= 14 ? 2.4 : 5;

            // Conectado em 2,4 GHz: procura em "netsh wlan show networks mode=bssid" um BSSID do mesmo SSID em 5/6 GHz (ou canal >= 32)
            if (w.BandGHz == 2.4)
            {
                // The exit code is not checked here; empty or unexpected output just leaves
                // Router5Available false.
                string nets = Proc.Run(Paths.Sys("netsh.exe"), "wlan show networks mode=bssid").Output;
                // cur tracks which SSID block the scan is inside and stays null until the first
                // "SSID n :" header.
                string cur = null;
                foreach (string ln in nets.Split('\n'))
                {
                    string l = ln.TrimEnd('\r');
                    // Block headers look like "SSID 1 : name" at column 0; indented BSSID lines
                    // don't start with SSID, so they never reset cur.
                    var ssidMatch = Regex.Match(l, @"^SSID \d+\s*:\s*(.*)$");
                    if (ssidMatch.Success) { cur = ssidMatch.Groups[1].Value.Trim(); continue; }
                    // Lines belonging to other networks are skipped; the SSID comparison is exact
                    // and case-sensitive.
                    if (cur != w.Ssid) continue;
                    var bandMatch = Regex.Match(l, @"^\s*(?:Banda|Band)\s*:\s*(.+)$", RegexOptions.IgnoreCase);
                    // Any BSSID of the same SSID that reports a band of 5 or 6 GHz sets the flag.
                    if (bandMatch.Success && ParseBand(bandMatch.Groups[1].Value) >= 5) { w.Router5Available = true; continue; }
                    var chanMatch = Regex.Match(l, @"^\s*(?:Canal|Channel)\s*:\s*(\d+)", RegexOptions.IgnoreCase);
                    // For BSSID entries without a usable band line, a channel of 32 or more also
                    // sets the flag: 36 does, 11 does not.
                    if (chanMatch.Success && int.Parse(chanMatch.Groups[1].Value) >= 32) w.Router5Available = true;
                }
            }
            // Router5Available can only become true when the link itself is 2.4 GHz, because the
            // scan runs only in that case.
            return w;
        }

        // Primeiro gateway IPv4 de uma interface ativa (ignora loopback e 0.0.0.0)
        public static string Gateway()
        {
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Interfaces that are down or loopback are skipped; the first interface in
                    // enumeration order with a non-zero IPv4 gateway wins.
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (GatewayIPAddressInformation g in ni.GetIPProperties().GatewayAddresses)
                        if (g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && g.Address.ToString() != "0.0.0.0")
                            return g.Address.ToString();
                }
            }
            catch { }
            // Null when no qualifying gateway exists or the enumeration throws.
            return null;
        }

        /// <summary>
        /// Sends the echoes one after another with a 1000 ms timeout and a 100 ms pause each. The
        /// default 20 therefore blocks the calling thread for at least 2 s and up to about 22 s.
        /// </summary>
        public static PingStats Ping(string label, string host, int count = 20)
        {
            var st = new PingStats { Label = label, Host = host };
            var times = new List<long>();
            using (var ping = new Ping())
            for (int i = 0; i < count; i++)
            {
                // Sent is incremented before sending, so an echo that throws still counts as sent
                // and lost.
                st.Sent++;
                try
                {
                    PingReply r = ping.Send(host, 1000);
                    // A non-success status and an exception, such as an unresolvable host, both
                    // count as lost; only successful round-trip times are kept.
                    if (r.Status == IPStatus.Success) times.Add(r.RoundtripTime); else st.Lost++;
                }
                catch { st.Lost++; }
                Thread.Sleep(100);
            }
            // With no replies, Avg, Max and Jitter stay 0 and Ok is false.
            if (times.Count > 0)
            {
                st.Avg = times.Average();
                st.Max = times.Max();
                // Jitter is the mean absolute difference between consecutive successful replies:
                // times 10, 14, 12 give (4 + 2) / 2 = 3 ms. Lost echoes are simply absent, so
                // replies on either side of a loss are compared directly.
                st.Jitter = times.Count > 1 ? Enumerable.Range(1, times.Count - 1).Average(i => Math.Abs(times[i] - times[i - 1])) : 0;
            }
            return st;
        }

        // Subchave 00xx da classe de rede cujo NetCfgInstanceId é a GUID do adaptador
        public static string ClassSubkey(string guid)
        {
            try
            {
                using (var lm = Reg.Base("HKLM"))
                using (var cls = lm.OpenSubKey(ClassKey))
                {
                    // Null when the class key cannot be opened.
                    if (cls == null) return null;
                    foreach (string sub in cls.GetSubKeyNames())
                    {
                        // Only four-digit subkey names are instance entries; other names are
                        // skipped.
                        if (!Regex.IsMatch(sub, @"^\d{4}$")) continue;
                        // The per-subkey try lets one unreadable subkey be passed over without
                        // aborting the whole search.
                        try
                        {
                            // The GUID comparison ignores case. The returned path is relative to
                            // HKLM, for example ClassKey\0007.
                            using (var k = cls.OpenSubKey(sub))
                                if (k != null && string.Equals(Convert.ToString(k.GetValue("NetCfgInstanceId")), guid, StringComparison.OrdinalIgnoreCase))
                                    return ClassKey + @"\" + sub;
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // Null when no instance carries this GUID or the registry could not be read; every
            // caller checks for it.
            return null;
        }

        public static bool PowerSavingOn(string guid)
        {
            string sub = ClassSubkey(guid);
            // An adapter whose class entry is not found reports false.
            if (sub == null) return false;
            // A missing value reads as 0. The result is true unless both bits of mask 24 are set,
            // so 0 or 8 give true while 24 or 280 give false.
            return ((Reg.GetInt("HKLM", sub, "PnPCapabilities") ?? 0) & 24) != 24;
        }

        public static bool DisablePowerSaving(NetAdapterInfo a)
        {
            string sub = ClassSubkey(a.Guid);
            if (sub == null) return false;
            // Other bits are preserved because OR only adds the mask: 0 becomes 24 and 256 becomes
            // 280.
            int v = Reg.GetInt("HKLM", sub, "PnPCapabilities") ?? 0;
            Reg.SetWithUndo("HKLM", sub, "PnPCapabilities", v | 24, RegistryValueKind.DWord, L.T("Rede"), L.T("Desativou a economia de energia do adaptador ") + a.Name + L.T(" (requer reiniciar)"));
            return true;
        }

        public static bool EnablePowerSaving(NetAdapterInfo a)
        {
            string sub = ClassSubkey(a.Guid);
            if (sub == null) return false;
            int v = Reg.GetInt("HKLM", sub, "PnPCapabilities") ?? 0;
            // AND with ~24 clears only the mask bits: 280 becomes 256, and 0 stays 0 but is still
            // written.
            Reg.SetWithUndo("HKLM", sub, "PnPCapabilities", v & ~24, RegistryValueKind.DWord, L.T("Rede"), L.T("Reativou a economia de energia do adaptador ") + a.Name + L.T(" (requer reiniciar)"));
            return true;
        }
    }

    /// <summary>
    /// One entry per package name; FullNames collects every full name sharing that name, so Remove
    /// removes them all.
    /// </summary>
    class AppxApp { public string Name = "", Friendly = "", Publisher = ""; public List<string> FullNames = new List<string>(); public bool Suggested; }

    /// <summary>
    /// Hidden entries are matched as case-insensitive substrings of the package name, so "VCLibs"
    /// hides every name containing it. Known is an exact, case-insensitive lookup by package name
    /// that supplies a display name and the default removal suggestion.
    /// </summary>
    static class Appx
    {
        // Trechos de nome de pacotes que nunca aparecem na lista (loja, runtimes, codecs, drivers, shell e apps essenciais)
        static readonly string[] Hidden = {
            "WindowsStore", "StorePurchaseApp", "DesktopAppInstaller", "SecHealthUI", "VCLibs", "UI.Xaml", "NET.Native", "WindowsAppRuntime",
            "Services.Store", "XboxIdentityProvider", "Xbox.TCUI", "XboxSpeechToTextOverlay",
            "VideoExtension", "ImageExtension", "VP9VideoExtensions", "WebMediaExtensions", "WebpImageExtension",
            "ShellExperienceHost", "StartMenuExperienceHost", "LanguageExperiencePack",
            "ApplicationCompatibilityEnhancements", "WindowsTerminal", "WindowsNotepad", "Microsoft.Paint", "ScreenSketch",
            "WindowsCalculator", "Windows.Photos", "MicrosoftEdge",
            "NVIDIACorp", "RealtekSemiconductor", "AdvancedMicroDevices", "IntelGraphicsExperience", "AppUp.Intel",
            "DolbyLaboratories", "WavesAudio", "Synaptics", "ELANMicroelectronics",
            "Microsoft.OneDriveSync", "Microsoft.Winget",
            "Microsoft.HEVC", "Microsoft.AV1", "Microsoft.MPEG2", "Microsoft.DolbyAudioExtensions",
            "Microsoft.StartExperiencesApp", "Microsoft.WidgetsPlatformRuntime",
            "MicrosoftWindows.Client", "Microsoft.Windows.ContentDeliveryManager"
        };

        // Package name (AppName) -> (Nome exibido, marcado "sugerido para remover" por padrão?)
        static readonly Dictionary<string, Tuple<string, bool>> Known = new Dictionary<string, Tuple<string, bool>>(StringComparer.OrdinalIgnoreCase)
        {
            { "Microsoft.BingNews", Tuple.Create(L.T("Notícias (Microsoft Start)"), true) },
            { "Microsoft.BingWeather", Tuple.Create(L.T("Clima"), true) },
            { "Microsoft.BingSearch", Tuple.Create("Pesquisa do Bing", true) },
            { "Microsoft.GetHelp", Tuple.Create(L.T("Obter Ajuda"), true) },
            { "Microsoft.Getstarted", Tuple.Create(L.T("Dicas"), true) },
            { "Microsoft.MicrosoftSolitaireCollection", Tuple.Create("Microsoft Solitaire Collection", true) },
            { "Microsoft.People", Tuple.Create(L.T("Pessoas"), true) },
            { "Microsoft.WindowsFeedbackHub", Tuple.Create(L.T("Hub de Comentários"), true) },
            { "Microsoft.ZuneVideo", Tuple.Create(L.T("Filmes e TV"), true) },
            { "Microsoft.ZuneMusic", Tuple.Create("Media Player", false) },
            { "Clipchamp.Clipchamp", Tuple.Create("Clipchamp", true) },
            { "Microsoft.Todos", Tuple.Create("Microsoft To Do", false) },
            { "Microsoft.MicrosoftOfficeHub", Tuple.Create("Microsoft 365 (Office)", true) },
            { "Microsoft.PowerAutomateDesktop", Tuple.Create("Power Automate", true) },
            { "Microsoft.549981C3F5F10", Tuple.Create("Cortana", true) },
            { "MicrosoftTeams", Tuple.Create(L.T("Microsoft Teams (pessoal)"), false) },
            { "MSTeams", Tuple.Create("Microsoft Teams", false) },
            { "Microsoft.MicrosoftStickyNotes", Tuple.Create(L.T("Notas Autoadesivas"), false) },
            { "Microsoft.WindowsMaps", Tuple.Create(L.T("Mapas"), true) },
            { "Microsoft.MixedReality.Portal", Tuple.Create(L.T("Portal de Realidade Misturada"), true) },
            { "Microsoft.Microsoft3DViewer", Tuple.Create(L.T("Visualizador 3D"), true) },
            { "Microsoft.MSPaint", Tuple.Create("Paint 3D", true) },
            { "Microsoft.SkypeApp", Tuple.Create("Skype", true) },
            { "Microsoft.Messaging", Tuple.Create(L.T("Mensagens"), true) },
            { "Microsoft.Wallet", Tuple.Create(L.T("Carteira"), true) },
            { "Microsoft.Windows.DevHome", Tuple.Create("Dev Home", true) },
            { "Microsoft.WindowsSoundRecorder", Tuple.Create(L.T("Gravador de Som"), false) },
            { "Microsoft.WindowsAlarms", Tuple.Create(L.T("Relógio"), false) },
            { "Microsoft.WindowsCamera", Tuple.Create(L.T("Câmera"), false) },
            { "Microsoft.YourPhone", Tuple.Create(L.T("Vincular ao Celular"), false) },
            { "Microsoft.OutlookForWindows", Tuple.Create(L.T("Outlook (novo)"), false) },
            { "microsoft.windowscommunicationsapps", Tuple.Create(L.T("Email e Calendário"), false) },
            { "Microsoft.GamingApp", Tuple.Create("Xbox", false) },
            { "Microsoft.XboxGamingOverlay", Tuple.Create("Xbox Game Bar", false) },
            { "Microsoft.Copilot", Tuple.Create("Copilot", false) },
            { "MicrosoftCorporationII.QuickAssist", Tuple.Create(L.T("Assistência Rápida"), false) },
            { "Microsoft.Office.OneNote", Tuple.Create("OneNote", false) },
            { "Microsoft.MicrosoftJournal", Tuple.Create("Journal", true) }
        };

        /// <summary>
        /// Blocks for up to 120 seconds on PowerShell, which prints one
        /// "Name|PackageFullName|Publisher" line per package. A line is dropped when it has the
        /// wrong field count, an empty name, fewer than four underscores in the full name, or a
        /// Hidden match.
        /// </summary>
        public static List<AppxApp> List()
        {
            var r = Proc.PowerShell("Get-AppxPackage | Where-Object { -not $_.IsFramework -and -not $_.IsResourcePackage -and -not $_.NonRemovable -and $_.SignatureKind -ne 'System' } | ForEach-Object { @($_.Name, $_.PackageFullName, $_.Publisher) -join '|' }", 120000);
            var map = new Dictionary<string, AppxApp>(StringComparer.OrdinalIgnoreCase);
            // A failing PowerShell run is logged and yields an empty list, the same result as
            // having no removable apps.
            if (r.ExitCode != 0) { Log.Write("Get-AppxPackage falhou: " + r.Output); return new List<AppxApp>(); }
            foreach (string line in r.Output.Split('\n'))
            {
                // Trim strips the trailing "\r" of each line; a "|" inside a field changes the
                // field count, and the line is then dropped.
                string[] p = line.Trim().Split('|');
                if (p.Length != 3 || p[0] == "") continue;
                int underscores = p[1].Count(ch => ch == '_');
                if (underscores < 4) continue; // nome completo fora do formato Nome_Versão_Arq_Recurso_PublisherId
                string name = p[0];
                if (Hidden.Any(h => name.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                AppxApp a;
                if (!map.TryGetValue(name, out a))
                {
                    a = new AppxApp { Name = name };
                    Tuple<string, bool> k;
                    if (Known.TryGetValue(name, out k)) { a.Friendly = k.Item1; a.Suggested = k.Item2; }
                    else
                    {
                        // Unknown names fall back to the text after the first dot, so
                        // "Sample.PhotoTool" becomes "PhotoTool"; a name without a dot is used
                        // whole.
                        a.Friendly = name.Contains(".") ? name.Substring(name.IndexOf('.') + 1) : name;
                        if (name.StartsWith("king.com.", StringComparison.OrdinalIgnoreCase)) a.Suggested = true; // jogos pré-instalados (Candy Crush etc.)
                    }
                    // Only the CN value of the publisher's distinguished name is kept: "CN=Sample,
                    // O=Sample" gives "Sample"; it is empty when there is no CN.
                    var m = Regex.Match(p[2], @"CN=([^,]+)"); a.Publisher = m.Success ? m.Groups[1].Value.Trim() : "";
                    // Display name, suggestion and publisher come from the first line seen for a
                    // name; later lines only add their full names.
                    map[name] = a;
                }
                a.FullNames.Add(p[1].Trim());
            }
            // Suggested apps come first, then the rest alphabetically by friendly name in the
            // current culture, ignoring case.
            return map.Values.OrderByDescending(a => a.Suggested).ThenBy(a => a.Friendly, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Every full name is attempted even after an earlier one fails, and each call may take up
        /// to 180 seconds.
        /// </summary>
        public static bool Remove(AppxApp a)
        {
            bool allOk = true;
            foreach (string full in a.FullNames)
            {
                // Quotes are doubled for the PowerShell single-quoted literal; -ErrorAction Stop
                // turns a removal error into a terminating error.
                var r = Proc.PowerShell("Remove-AppxPackage -Package '" + full.Replace("'", "''") + "' -ErrorAction Stop", 180000);
                if (r.ExitCode != 0) { allOk = false; Log.Write("Remover " + full + ": " + r.Output); }
            }
            // History is written only when every full name was removed; a partial removal is only
            // logged and returns false.
            if (allOk) History.AddInfo(L.T("Apps"), L.T("Removeu o app ") + a.Friendly + " (" + a.Name + L.T("). Para reinstalar, use a Microsoft Store."));
            return allOk;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SolsaTec
{
    /// <summary>
    /// O que inicia com o Windows: chaves Run (usuário, todos, todos 32 bits) e pastas Inicializar.
    /// Ativado/desativado fica em Explorer\StartupApproved, como o Gerenciador de Tarefas faz.
    /// </summary>
    static class StartupManager
    {
        private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
        // 2: proteção do computador; 1: ajudantes de drivers (som, touchpad, atalhos de teclado) e sincronização de arquivos.
        private static readonly Regex Security = new Regex(@"SecurityHealth|Windows Defender|Microsoft Defender|MsMpEng|Avast|AVG|Kaspersky|ESET|Norton|McAfee|Bitdefender|Malwarebytes|Sophos|Trend Micro|Avira|Webroot|F-Secure", RegexOptions.IgnoreCase);
        private static readonly Regex Helper = new Regex(@"Realtek|RtkAud|Audio|Sound|Nahimic|Waves|Dolby|Synaptics|ELAN|Touchpad|Hotkey|HKey|ATKOSD|OneDrive|Dropbox|Google Drive|iCloud|Sync", RegexOptions.IgnoreCase);

        public static List<StartupItem> Load()
        {
            var list = new List<StartupItem>();
            ReadKey(list, "HKCU", Run, L.T("Registro (usuário)"), Approved + "Run");
            ReadKey(list, "HKLM", Run, L.T("Registro (todos)"), Approved + "Run");
            ReadKey(list, "HKLM", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", L.T("Registro (todos, 32 bits)"), Approved + "Run32");
            ReadFolder(list, "HKCU", Environment.GetFolderPath(Environment.SpecialFolder.Startup), L.T("Pasta Inicializar (usuário)"));
            ReadFolder(list, "HKLM", Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), L.T("Pasta Inicializar (todos)"));
            foreach (StartupItem it in list)
            {
                try { if (File.Exists(it.ExePath)) it.Publisher = (FileVersionInfo.GetVersionInfo(it.ExePath).CompanyName ?? "").Trim(); } catch { }
                string text = it.Name + " " + it.Publisher + " " + it.ExePath;
                it.Level = Security.IsMatch(text) ? 2 : Helper.IsMatch(text) ? 1 : 0;
                byte[] v = Reg.Get(it.ApprovedHive, it.ApprovedPath, it.ApprovedName) as byte[];
                // Sem valor = ativado; o primeiro byte ímpar (03) marca desativado.
                it.Enabled = v == null || v.Length == 0 || (v[0] & 1) == 0;
            }
            return list.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        private static void ReadKey(List<StartupItem> list, string hive, string key, string source, string approved)
        {
            try
            {
                using (var b = Reg.Base(hive))
                using (var k = b.OpenSubKey(key))
                {
                    if (k == null) return;
                    foreach (string name in k.GetValueNames())
                    {
                        string cmd = Convert.ToString(k.GetValue(name)) ?? "";
                        if (name == "" || cmd == "") continue;
                        list.Add(new StartupItem { Name = name, Command = cmd, ExePath = ExeOf(cmd), Source = source, ApprovedHive = hive, ApprovedPath = approved, ApprovedName = name });
                    }
                }
            }
            catch (Exception ex) { Log.Write("Inicialização " + key + ": " + ex.Message); }
        }

        private static void ReadFolder(List<StartupItem> list, string hive, string dir, string source)
        {
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                foreach (string f in Directory.GetFiles(dir).Where(f => !Path.GetFileName(f).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                    list.Add(new StartupItem { Name = Path.GetFileNameWithoutExtension(f), Command = f, ExePath = f, Source = source,
                        ApprovedHive = hive, ApprovedPath = Approved + "StartupFolder", ApprovedName = Path.GetFileName(f) });
            }
            catch (Exception ex) { Log.Write("Inicialização " + dir + ": " + ex.Message); }
        }

        // O executável de uma linha de comando: o trecho entre aspas ou até ".exe".
        public static string ExeOf(string cmd)
        {
            cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());
            if (cmd.StartsWith("\"")) { int end = cmd.IndexOf('"', 1); return end > 0 ? cmd.Substring(1, end - 1) : cmd.Trim('"'); }
            int exe = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return exe > 0 ? cmd.Substring(0, exe + 4) : cmd.Split(' ')[0];
        }

        // Grava como o Windows: 12 bytes, 02 = ativado; 03 + a hora (FILETIME) em que foi desativado.
        public static void SetEnabled(StartupItem item, bool enabled)
        {
            var v = new byte[12];
            v[0] = (byte)(enabled ? 2 : 3);
            if (!enabled) Array.Copy(BitConverter.GetBytes(DateTime.Now.ToFileTime()), 0, v, 4, 8);
            Reg.SetWithUndo(item.ApprovedHive, item.ApprovedPath, item.ApprovedName, v, RegistryValueKind.Binary,
                L.T("Inicialização"), (enabled ? L.T("Ativou") : L.T("Desativou")) + L.T(" a inicialização automática de: ") + item.Name);
            item.Enabled = enabled;
        }
    }

    // Iniciar com o Windows (minimizado na bandeja): tarefa no logon com privilégio máximo, sem pedir UAC a cada vez.
    static class AutoStart
    {
        public const string TaskName = "solsaTec Iniciar com o Windows";

        public static bool Set(bool on)
        {
            if (!on)
            {
                var d = Proc.Run(Paths.Sys("schtasks.exe"), "/Delete /TN \"" + TaskName + "\" /F");
                if (d.ExitCode != 0) { Log.Write("Remover início automático: " + d.Output); return false; }
                Settings.Set("autostart_path", null);
                return true;
            }
            string exe = System.Windows.Forms.Application.ExecutablePath.Replace("'", "''");
            string user = System.Security.Principal.WindowsIdentity.GetCurrent().Name.Replace("'", "''");
            var r = Proc.PowerShell(
                "$a = New-ScheduledTaskAction -Execute '" + exe + "' -Argument '" + Program.TrayArg + "'; " +
                "$t = New-ScheduledTaskTrigger -AtLogOn -User '" + user + "'; " +
                "$s = New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -ExecutionTimeLimit (New-TimeSpan -Seconds 0); " +
                "$p = New-ScheduledTaskPrincipal -UserId '" + user + "' -RunLevel Highest -LogonType Interactive; " +
                "Register-ScheduledTask -TaskName '" + TaskName + "' -Action $a -Trigger $t -Settings $s -Principal $p -Force | Out-Null", 60000);
            if (r.ExitCode != 0) { Log.Write("Criar início automático: " + r.Output); return false; }
            Settings.Set("autostart_path", System.Windows.Forms.Application.ExecutablePath);
            return true;
        }
    }
}

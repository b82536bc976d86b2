/*
 * Registers, queries and removes a weekly scheduled task that reruns this executable with
 * /autoclean, and performs that headless run. It also checks the registry for an installed chipset
 * driver package. Create builds the task through PowerShell and then confirms it with Exists,
 * which queries schtasks by the shared TaskName. Remove deletes the task by that same name.
 * RunHeadless executes only the categories whose keys appear in Keys and records one summary
 * history entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace SolsaTec
{
    // Limpeza semanal automática via Agendador de Tarefas: todo domingo às 12:00, roda /autoclean em modo silencioso
    // (apenas as categorias seguras listadas em Keys).
    static class AutoClean
    {
        /// <summary>
        /// Exists, Create and Remove all address the task by this name, so a task registered under
        /// a different value would no longer be found or deleted.
        /// </summary>
        public const string TaskName = "solsaTec Limpeza semanal";
        static readonly string[] Keys = { "usertemp", "wintemp", "wu", "do", "wer" };

        public static bool Exists() => Proc.Run(Paths.Sys("schtasks.exe"), "/Query /TN \"" + TaskName + "\"").ExitCode == 0;

        public static bool Create()
        {
            // Single quotes are doubled because both values are embedded in PowerShell
            // single-quoted strings, where '' is a literal quote: C:\Bob's\app.exe becomes
            // C:\Bob''s\app.exe.
            string exe = System.Windows.Forms.Application.ExecutablePath.Replace("'", "''");
            string user = System.Security.Principal.WindowsIdentity.GetCurrent().Name.Replace("'", "''");
            var r = Proc.PowerShell(
                "$a = New-ScheduledTaskAction -Execute '" + exe + "' -Argument '/autoclean'; " +
                "$t = New-ScheduledTaskTrigger -Weekly -DaysOfWeek Sunday -At 12:00; " +
                "$s = New-ScheduledTaskSettingsSet -StartWhenAvailable -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -ExecutionTimeLimit (New-TimeSpan -Hours 1); " +
                "$p = New-ScheduledTaskPrincipal -UserId '" + user + "' -RunLevel Highest -LogonType Interactive; " +
                "Register-ScheduledTask -TaskName '" + TaskName + "' -Description 'Limpeza segura de arquivos temporários feita pelo solsaTec' -Action $a -Trigger $t -Settings $s -Principal $p -Force | Out-Null", 60000);
            // A zero exit code alone is not accepted; the task must also answer schtasks /Query
            // before success is returned and history is written.
            if (r.ExitCode != 0 || !Exists()) { Log.Write("Criar tarefa: " + r.Output); return false; }
            History.Add(L.T("Limpeza"), L.T("Ativou a limpeza automática semanal (domingo, 12h)"), "TASK", TaskName);
            return true;
        }

        public static bool Remove() => Proc.Run(Paths.Sys("schtasks.exe"), "/Delete /TN \"" + TaskName + "\" /F").ExitCode == 0;

        public static void RunHeadless()
        {
            long total = 0; var done = new List<string>();
            foreach (var cat in Cleaner.Categories().Where(x => Keys.Contains(x.Key)))
            {
                // Each category is isolated: an exception is logged with its key and the loop
                // moves on to the next category.
                try
                {
                    // The wu category is skipped entirely, neither counted nor logged, while
                    // Cleaner.WindowsUpdateBusy reports true.
                    if (cat.Key == "wu" && Cleaner.WindowsUpdateBusy()) continue;
                    long freed = cat.Execute();
                    total += freed;
                    // A category that frees 0 bytes still runs but adds nothing to total and is
                    // left out of the detail list.
                    if (freed > 0) done.Add(cat.Name + ": " + Fmt.Size(freed));
                }
                catch (Exception ex) { Log.Write("Autoclean " + cat.Key + ": " + ex.Message); }
            }
            // The parenthesised detail is appended only when at least one category freed bytes,
            // with entries joined by "; ".
            History.AddInfo(L.T("Limpeza automática"), L.T("Limpeza semanal: ") + Fmt.Size(total) + L.T(" liberados") + (done.Count > 0 ? " (" + string.Join("; ", done) + ")" : ""));
        }
    }

    // Verifica se o pacote de drivers de chipset da AMD está instalado (entrada "AMD Chipset" na lista de programas instalados).
    static class Chipset
    {
        public const string AmdUrl = "https://www.amd.com/en/support/download/drivers.html";
        public static bool AmdInstalled()
        {
            // Both the native and the WOW6432Node uninstall roots are scanned, since 32-bit
            // installers register under the latter on 64-bit Windows.
            string[] roots = { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };
            try
            {
                using (var lm = Reg.Base("HKLM"))
                {
                    foreach (var r in roots)
                    {
                        using (var root = lm.OpenSubKey(r))
                        {
                            if (root == null) continue;
                            foreach (string sub in root.GetSubKeyNames())
                            {
                                // When a subkey cannot be opened, k is null; the null-conditional
                                // and ?? "" then yield an empty name, so the substring test simply
                                // fails.
                                using (var k = root.OpenSubKey(sub))
                                    if ((Convert.ToString(k?.GetValue("DisplayName")) ?? "").IndexOf("AMD Chipset", StringComparison.OrdinalIgnoreCase) >= 0)
                                        return true;
                            }
                        }
                    }
                }
            }
            catch { }
            // Reached when no DisplayName matches, and also when any registry access throws, so an
            // unreadable registry reads as not installed.
            return false;
        }
    }
}

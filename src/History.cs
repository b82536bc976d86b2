/*
 * Keeps a lasting record of every change the program makes and knows how to reverse each one.
 * History writes Change records to a tab-separated file, escaping each field, and rereads and
 * merges that file under one lock whenever it is used. Undo picks the restore helper from the
 * record's UndoType. Reg writes registry values after saving the previous value and kind, so
 * Restore can put the old value back or delete it. Proc runs external programs hidden and with a
 * timeout, and collects their stdout and stderr together. Changes added between BeginGroup and
 * EndGroup share a group id, so UndoGroup can revert them as one package, newest first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace SolsaTec
{
    // Uma alteração registrada no Histórico. Group e GroupLabel são "" fora de um pacote.
    internal class Change
    {
        /// <summary>
        /// Set when the record is created. Together with Description and UndoData, it is how Load
        /// recognizes the same record after rereading the file.
        /// </summary>
        public DateTime When = DateTime.Now;
        public string Category = "", Description = "", UndoType = "INFO", UndoData = "", Group = "", GroupLabel = "";
        public bool Undone;
        /// <summary>
        /// INFO records only inform. Any other type can be undone once; after that, Undone blocks
        /// it.
        /// </summary>
        public bool CanUndo { get { return UndoType != "INFO" && !Undone; } }
    }

    /// <summary>
    /// Tudo o que o programa altera, guardado em Paths.HistoryFile (uma linha por alteração, campos separados
    /// por tabulação) para sobreviver a um reinício. Undo executa o desfazer de cada tipo.
    /// </summary>
    internal static class History
    {
        /// <summary>
        /// Guards items and every read-modify-write of the file. Items, Add and the marking step of
        /// Undo take it, but Run executes outside it.
        /// </summary>
        private static readonly object Lock = new object();
        /// <summary>
        /// Stays null until the first Load. After that it holds the Change objects handed out to
        /// callers, and rereads keep those same instances.
        /// </summary>
        private static List<Change> items;
        /// <summary>
        /// While a group is open, Add stamps this id and label onto every record; otherwise both
        /// are empty. They are static and not locked, so one open group applies to every caller.
        /// </summary>
        private static string group = "", groupLabel = "";

        /// <summary>
        /// Reloads, then returns a new list so callers can enumerate without the lock. The Change
        /// objects inside are shared references, not copies.
        /// </summary>
        public static List<Change> Items { get { lock (Lock) { Load(); return new List<Change>(items); } } }

        /// <summary>
        /// Backslash is escaped first so the later replacements are not doubled. Tab, LF and CR
        /// then become a backslash plus t, n or r. A field therefore never holds a raw tab or line
        /// break.
        /// </summary>
        private static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r"); }

        private static string Unesc(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // A backslash at the very end of the string is kept as is. After any other
                // backslash, the next character is read: t, n and r map back to control
                // characters, and anything else is taken literally, so a doubled backslash gives
                // one.
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }

        // Relido a cada uso: outro processo (a limpeza semanal, /autoclean) pode ter gravado no arquivo.
        // O que já estava carregado continua o mesmo objeto, para Undo marcar a linha certa.
        private static void Load()
        {
            // Records parsed from disk, in file order.
            var read = new List<Change>();
            try
            {
                if (File.Exists(Paths.HistoryFile))
                    foreach (string line in File.ReadAllLines(Paths.HistoryFile, Encoding.UTF8))
                    {
                        // Splits on raw tabs before unescaping. Esc never leaves a raw tab inside
                        // a field, so each tab is a column boundary.
                        string[] f = line.Split('\t').Select(Unesc).ToArray();
                        // Linhas incompletas ou corrompidas são ignoradas.
                        long ticks;
                        // Needs at least eight columns and a numeric first column holding ticks;
                        // any extra columns are ignored.
                        if (f.Length < 8 || !long.TryParse(f[0], out ticks)) continue;
                        read.Add(new Change { When = new DateTime(ticks), Category = f[1], Description = f[2], UndoType = f[3], UndoData = f[4], Group = f[5], GroupLabel = f[6], Undone = f[7] == "1" });
                    }
            }
            catch (Exception ex) { Log.Write("Histórico: " + ex.Message); }
            // The records already in memory. Each one matched by a file record is removed from
            // this list, so what remains are the records the file lacked.
            var left = items ?? new List<Change>();
            var merged = new List<Change>();
            foreach (Change n in read)
            {
                // A match needs equal When, Description and UndoData. If two records are equal on
                // all three, the first match is paired.
                Change o = left.FirstOrDefault(x => x.When == n.When && x.Description == n.Description && x.UndoData == n.UndoData);
                if (o == null) { merged.Add(n); continue; }
                left.Remove(o);
                // Undone only moves from false to true, so the merge never loses a mark made in
                // memory or in the file.
                o.Undone |= n.Undone;
                merged.Add(o);
            }
            // Nada sai do arquivo: o que não foi lido (arquivo em gravação ou ilegível) continua.
            items = merged.Concat(left).OrderBy(c => c.When).ToList();
        }

        /// <summary>
        /// Always called under Lock. It rewrites the whole file from items, eight escaped columns
        /// in the order Load reads them. A failure is only logged, so memory and disk can differ
        /// until the next successful Save.
        /// </summary>
        private static void Save()
        {
            try
            {
                File.WriteAllLines(Paths.HistoryFile, items.Select(c => string.Join("\t", new[] { c.When.Ticks.ToString(), c.Category, c.Description, c.UndoType, c.UndoData, c.Group, c.GroupLabel, c.Undone ? "1" : "0" }.Select(Esc))), Encoding.UTF8);
            }
            catch (Exception ex) { Log.Write("Histórico: " + ex.Message); }
        }

        public static void Add(string category, string description, string undoType, string undoData)
        {
            lock (Lock)
            {
                // Rereads first so records that another process wrote since the last read survive
                // when the file is rewritten.
                Load();
                // Null undo data is stored as empty, and the currently open group id and label are
                // copied onto the record.
                items.Add(new Change { Category = category, Description = description, UndoType = undoType, UndoData = undoData ?? "", Group = group, GroupLabel = groupLabel });
                Save();
            }
            // Written to the log after the lock is released.
            Log.Write("Histórico: [" + category + "] " + description);
        }

        public static void AddInfo(string category, string description) { Add(category, description, "INFO", ""); }

        /// <summary>
        /// Opens a package whose id is the current tick count as text; EndGroup clears it. Groups
        /// do not nest: a new BeginGroup replaces the open one.
        /// </summary>
        public static void BeginGroup(string label) { group = DateTime.Now.Ticks.ToString(); groupLabel = label; }
        public static void EndGroup() { group = ""; groupLabel = ""; }

        public static List<Change> GroupItems(string g) { return Items.Where(c => c.Group == g).ToList(); }

        public static string LastUndoableGroup()
        {
            // Items is sorted by time, so this is the newest group that still has at least one
            // undoable change. It returns null when there is none.
            Change c = Items.LastOrDefault(x => x.Group != "" && x.CanUndo);
            return c == null ? null : c.Group;
        }

        // Só vale depois de reiniciar o que foi registrado com a marca "(requer reiniciar)".
        public static bool NeedsReboot(Change c)
        {
            // Compares against the text L.T returns for the marker, trimmed of its surrounding
            // spaces.
            return c.Description.Contains(L.T(" (requer reiniciar)").Trim());
        }

        public static string Undo(Change c)
        {
            if (!c.CanUndo) return L.T("Esta alteração não pode ser desfeita.");
            string err;
            // An exception thrown by Run is logged with its stack, and its message is returned as
            // the error. A failed undo leaves the record unmarked, so it can be tried again.
            try { err = Run(c.UndoType, c.UndoData); }
            catch (Exception ex) { Log.Write("Desfazer " + c.UndoType + ": " + ex); return ex.Message; }
            if (err != null) return err;
            // Marks after a reload and before saving, under the lock. c is normally the same
            // instance Load keeps in items, so this mark is what gets written.
            lock (Lock) { Load(); c.Undone = true; Save(); }
            return null;
        }

        private static string Run(string type, string data)
        {
            // Fields in undo data are separated by U+001F. Only the types that use d read from it.
            string[] d = data.Split('\u001f');
            switch (type)
            {
                // Reg.Restore receives the whole string and splits it itself.
                case "REG": Reg.Restore(data); return null;
                case "TASK": return AutoClean.Remove() ? null : L.T("O Windows não alterou a tarefa agendada.");
                // MOUSE data is a list of integers separated by pipes.
                case "MOUSE": Mouse.Apply(data.Split('|').Select(int.Parse).ToArray()); return null;
                case "NVDRS": NvidiaProfile.Restore(data); return null;
                case "POWER":
                    // d[0] is the plan to make active again. If d[1] is present and not empty,
                    // that plan is deleted after switching back, and the result of the delete is
                    // not checked.
                    if (!Power.SetActive(d[0])) return L.T("Não foi possível voltar ao plano de energia anterior.");
                    if (d.Length > 1 && d[1] != "") Proc.Run(Paths.Sys("powercfg.exe"), "/delete " + d[1]);
                    return null;
                case "HZ":
                    // d[0] plus four integers go to Display.Apply. A nonzero return is reported
                    // with its code.
                    int r = Display.Apply(d[0], int.Parse(d[1]), int.Parse(d[2]), int.Parse(d[3]), int.Parse(d[4]), false);
                    return r == 0 ? null : L.T("O Windows recusou voltar à taxa anterior (código ") + r + ").";
                case "HIBER": return Power.Cfg("/h on").ExitCode == 0 ? null : L.T("O Windows não reativou a hibernação.");
                // SCHTASK and SCHTASKOFF pass the same list of names and differ only in the
                // boolean.
                case "SCHTASK": AdvancedOpts.SetTasks(d, true); return null;
                case "SCHTASKOFF": AdvancedOpts.SetTasks(d, false); return null;
                // USBSS data is one integer.
                case "USBSS": AdvancedOpts.SetUsbSuspend(int.Parse(data)); return null;
                case "RESERVED": AdvancedOpts.SetReserved(true); return null;
                case "COMPACT": AdvancedOpts.SetCompact(false); return null;
                default: return L.T("Tipo de alteração desconhecido.");
            }
        }

        /// <summary>
        /// Undoes every still-undoable change of group g, newest first. An error is collected as
        /// "description: message" and does not stop the rest. needReboot ends up true if any change
        /// that was undone carries the restart marker.
        /// </summary>
        public static List<string> UndoGroup(string g, out bool needReboot)
        {
            needReboot = false;
            var errors = new List<string>();
            List<Change> all = GroupItems(g);
            int n = 0;
            foreach (Change c in all.Where(x => x.CanUndo).Reverse())
            {
                string err = Undo(c);
                if (err != null) { errors.Add(c.Description + ": " + err); continue; }
                n++;
                if (NeedsReboot(c)) needReboot = true;
            }
            // n above zero guarantees that all has a first element, so its GroupLabel is safe to
            // read. The summary is logged only when something was actually undone.
            if (n > 0)
                AddInfo(L.T("Desfazer"), L.T("Desfez o pacote \"") + all[0].GroupLabel + "\" (" + n + L.T(" alterações)") + (needReboot ? L.T(" [requer reiniciar]") : ""));
            return errors;
        }
    }

    // Registro por nome de colmeia ("HKCU"/"HKLM"), na visão de 64 bits.
    internal static class Reg
    {
        /// <summary>
        /// "HKLM" selects LocalMachine, and any other name selects CurrentUser. On a 64-bit OS the
        /// 64-bit view is forced, so a 32-bit process sees the same keys.
        /// </summary>
        public static RegistryKey Base(string hive)
        {
            return RegistryKey.OpenBaseKey(hive == "HKLM" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default);
        }

        public static object Get(string hive, string key, string name)
        {
            // Returns null for a missing key, a missing value or any exception, such as denied
            // access.
            try
            {
                using (var b = Base(hive))
                using (var k = b.OpenSubKey(key))
                    return k == null ? null : k.GetValue(name);
            }
            catch { return null; }
        }

        public static int? GetInt(string hive, string key, string name)
        {
            object v = Get(hive, key, name);
            // Only DWORD values arrive as int; every other kind gives null.
            return v is int ? (int?)(int)v : null;
        }

        /// <summary>
        /// Binary becomes Base64, multi-string is joined with U+001E, and everything else becomes
        /// invariant-culture text, so Decode can parse it back.
        /// </summary>
        private static string Encode(object v, RegistryValueKind kind)
        {
            if (kind == RegistryValueKind.Binary) return Convert.ToBase64String((byte[])v);
            if (kind == RegistryValueKind.MultiString) return string.Join("\u001e", (string[])v);
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reverses Encode for the kinds it handles. String and ExpandString are returned unchanged
        /// as text.
        /// </summary>
        private static object Decode(string s, RegistryValueKind kind)
        {
            switch (kind)
            {
                case RegistryValueKind.DWord: return int.Parse(s);
                case RegistryValueKind.QWord: return long.Parse(s);
                case RegistryValueKind.Binary: return Convert.FromBase64String(s);
                case RegistryValueKind.MultiString: return s == "" ? new string[0] : s.Split('\u001e');
                default: return s;
            }
        }

        // Grava o valor e registra no Histórico: hive␟key␟name␟ seguido de tipo␟valor anterior, ou "-" se não existia.
        public static void SetWithUndo(string hive, string key, string name, object value, RegistryValueKind kind, string category, string description)
        {
            string old;
            using (var b = Base(hive))
            using (var k = b.CreateSubKey(key))
            {
                // Reads the raw value without expanding environment variables, so an ExpandString
                // is restored with its %VAR% references still in place.
                object prev = k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                RegistryValueKind pk = prev == null ? RegistryValueKind.Unknown : k.GetValueKind(name);
                // DWord's enum value is 4, so a previous DWord of 1 is stored as 4, U+001F, then
                // 1. A missing value is stored as "-".
                old = prev == null ? "-" : (int)pk + "\u001f" + Encode(prev, pk);
                k.SetValue(name, value, kind);
            }
            // Reached only after the write succeeded. An exception from opening or setting the key
            // skips the record entirely.
            History.Add(category, description, "REG", hive + "\u001f" + key + "\u001f" + name + "\u001f" + old);
        }

        public static void Restore(string data)
        {
            // Splits into at most five parts, so anything after the fourth separator stays part of
            // the value.
            string[] d = data.Split(new[] { '\u001f' }, 5);
            using (var b = Base(d[0]))
            using (var k = b.CreateSubKey(d[1]))
            {
                // Passing false makes deleting a value that is already gone do nothing instead of
                // throwing.
                if (d[3] == "-") k.DeleteValue(d[2], false);
                else { var kind = (RegistryValueKind)int.Parse(d[3]); k.SetValue(d[2], Decode(d[4], kind), kind); }
            }
        }
    }

    // Programas externos, sempre escondidos e com tempo limite; nunca lança exceção.
    internal static class Proc
    {
        public class Result
        {
            /// <summary>
            /// Set to -1 on a timeout or when the process could not be started or waited on.
            /// </summary>
            public int ExitCode;
            public string Output = "";
        }

        public static Result Run(string exe, string args, int timeoutMs = 60000, string input = null)
        {
            var res = new Result();
            var output = new StringBuilder();
            try
            {
                var psi = new ProcessStartInfo(exe, args ?? "")
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
                    RedirectStandardError = true, RedirectStandardInput = input != null
                };
                using (var p = new Process { StartInfo = psi })
                {
                    // Both streams go into one buffer, in the order lines arrive. The lock is
                    // needed because these handlers run on other threads.
                    p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                    p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                    p.Start();
                    // Reading starts before input is written or the wait begins, so a program that
                    // prints a lot cannot stall on a full pipe.
                    p.BeginOutputReadLine(); p.BeginErrorReadLine();
                    if (input != null) { p.StandardInput.Write(input); p.StandardInput.Close(); }
                    // On timeout the process is killed and "timeout" is added to the output. On a
                    // normal exit, the parameterless WaitForExit lets the asynchronous readers
                    // finish before the output is collected.
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        res.ExitCode = -1; output.AppendLine("timeout");
                    }
                    else { p.WaitForExit(); res.ExitCode = p.ExitCode; }
                }
            }
            catch (Exception ex) { res.ExitCode = -1; output.AppendLine(ex.Message); }
            lock (output) res.Output = output.ToString();
            return res;
        }

        public static Result PowerShell(string script, int timeoutMs)
        {
            // Inner double quotes are escaped with a backslash so the script stays one -Command
            // argument. Callers must give a timeout, because Run's default is not used here.
            return Run(Paths.PowerShell, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"", timeoutMs);
        }

        // Entrega ao shell: arquivo, pasta (pelo explorer.exe), URL, URI ou um programa com argumentos.
        public static void Open(string target, string args = null)
        {
            // A folder with no args is opened by passing its quoted path to explorer.exe.
            // Everything else goes to ShellExecute, and failures are only logged.
            if (args == null && Directory.Exists(target)) { args = "\"" + target + "\""; target = "explorer.exe"; }
            try { Process.Start(new ProcessStartInfo(target, args ?? "") { UseShellExecute = true }); }
            catch (Exception ex) { Log.Write("Abrir " + target + ": " + ex.Message); }
        }
    }
}

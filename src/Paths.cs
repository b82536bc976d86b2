using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SolsaTec
{
    internal static class Paths
    {
        public static string Dir;
        public static string HistoryFile;
        public static string LogFile;
        public static string SettingsFile;

        public static void Init()
        {
            Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "solsaTec");
            // CreateDirectory does nothing if the folder already exists. The other paths assume
            // the folder is present.
            Directory.CreateDirectory(Dir);
            HistoryFile = Path.Combine(Dir, "historico.txt");
            LogFile = Path.Combine(Dir, "solsatec.log");
            SettingsFile = Path.Combine(Dir, "config.txt");
        }

        public static string Sys(string exe)
        {
            return Path.Combine(Environment.SystemDirectory, exe);
        }

        public static string PowerShell
        {
            get { return Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"); }
        }
    }

    internal static class Log
    {
        private static readonly object Lock = new object();

        public static void Write(string msg)
        {
            try
            {
                lock (Lock)
                {
                    // Nothing is written until Paths.Init has run.
                    if (Paths.LogFile == null) return;
                    FileInfo fi = new FileInfo(Paths.LogFile);
                    // Once the log passes 2 MB it is deleted and started again, so old entries are
                    // lost.
                    if (fi.Exists && fi.Length > 2 * 1024 * 1024) fi.Delete();   // rotação simples
                    // The lock serialises writes from several threads. Any IO failure is
                    // swallowed, so logging never throws.
                    File.AppendAllText(Paths.LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
        }
    }

    // Preferências pequenas (tema, etc.), uma linha "chave=valor" por item.
    internal static class Settings
    {
        private static Dictionary<string, string> data;

        private static void Load()
        {
            // The file is read once, lazily. After that all reads and writes use the in-memory
            // dictionary. A failed read leaves data null, so the next call reads again and no Set
            // rewrites the file from an empty dictionary.
            if (data != null) return;
            data = new Dictionary<string, string>();
            try
            {
                if (File.Exists(Paths.SettingsFile))
                    foreach (string line in File.ReadAllLines(Paths.SettingsFile))
                    {
                        int i = line.IndexOf('=');
                        // The key is the text before the first '='. Lines with no '=' or an empty
                        // key are skipped, and later duplicates overwrite earlier ones.
                        if (i > 0) data[line.Substring(0, i)] = line.Substring(i + 1);
                    }
            }
            catch { data = null; }
        }

        public static string Get(string key)
        {
            Load();
            string v; return data != null && data.TryGetValue(key, out v) ? v : null;
        }

        public static void Set(string key, string value)
        {
            Load();
            // A null value deletes the key. The whole file is rewritten on every Set, and write
            // errors are ignored, as is a Set while the file cannot be read.
            if (data == null) return;
            if (value == null) data.Remove(key); else data[key] = value;
            try { File.WriteAllLines(Paths.SettingsFile, data.Select(kv => kv.Key + "=" + kv.Value)); }
            catch { }
        }
    }

    internal static class Fmt
    {
        private static CultureInfo br;
        /// <summary>
        /// The culture is read from L.Culture on first use and then cached.
        /// </summary>
        public static CultureInfo Br { get { return br ?? (br = L.Culture); } }

        public static string Size(long bytes)
        {
            if (bytes < 0) bytes = 0;
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes; int i = 0;
            // The value is divided by 1024 until it is below 1024 or reaches TB. Example: 1536000
            // bytes becomes 1500 KB, then 1.46 MB, shown as "1.5 MB". B and KB are shown without
            // decimals.
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return v.ToString(i <= 1 ? "0" : "0.0", Br) + " " + units[i];
        }

        /// <summary>
        /// This uses binary gigabytes (1024³), rounded to a whole number.
        /// </summary>
        public static string GB(ulong bytes) { return (bytes / 1073741824.0).ToString("0", Br) + " GB"; }
    }
}

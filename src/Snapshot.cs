/*
 * Captures point-in-time PC measurements so they can be compared later. BootTimes pulls boot
 * durations from the Windows diagnostics event log. Snapshot.Take combines the latest boot time
 * with memory use, the startup count, free space and the display rate. Serialize and Parse
 * round-trip a snapshot as one semicolon-separated line, and Uptime reports time since startup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace SolsaTec
{
    // Lê o tempo de boot de cada partida, para o usuário ver a diferença depois.
    static class BootTimes
    {
        public class Entry
        {
            public DateTime When;
            public int Ms;
        }

        /// <summary>
        /// Any exception, including the type-load failure described below, is logged. The entries
        /// read so far are still returned, reversed from newest-first to oldest-first.
        /// </summary>
        public static List<Entry> Read(int max = 12)
        {
            var list = new List<Entry>();
            try { ReadCore(list, max); }
            catch (Exception ex) { Log.Write("Boot times: " + ex.Message); }
            list.Reverse(); // cronológico
            return list;
        }

        // System.Diagnostics.Eventing.Reader não carrega em Mono. Isolado em NoInlining para
        // o resto da classe carregar e o try/catch acima pegar o TypeLoadException.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void ReadCore(List<Entry> list, int max)
        {
            // Lê do novo para o antigo, parando em `max`
            var q = new EventLogQuery("Microsoft-Windows-Diagnostics-Performance/Operational",
                PathType.LogName, "*[System[(EventID=100)]]");
            // Reads the newest events first, so the loop can stop at max and keep the most recent
            // boots.
            q.ReverseDirection = true;
            using (var r = new EventLogReader(q))
            {
                EventRecord ev;
                while (list.Count < max && (ev = r.ReadEvent()) != null)
                    using (ev)
                    {
                        var m = Regex.Match(ev.ToXml(), @"<Data Name='BootTime'>(\d+)</Data>");
                        // Events without a BootTime value or a timestamp are skipped and do not
                        // count toward max.
                        if (!m.Success || !ev.TimeCreated.HasValue) continue;
                        list.Add(new Entry { When = ev.TimeCreated.Value, Ms = int.Parse(m.Groups[1].Value) });
                    }
            }
        }
    }

    // Retrato do estado do PC num momento
    class Snapshot
    {
        public DateTime When = DateTime.Now;
        /// <summary>
        /// Stays -1 when no boot event could be read.
        /// </summary>
        public int BootSec = -1;
        public int StartupOn = -1;
        public double RamUsedGB;
        public long FreeBytes;   // espaço livre na unidade do sistema
        public int Hz;           // maior taxa de atualização atual

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static Snapshot Take(Ctx c = null)
        {
            var s = new Snapshot();
            var bt = BootTimes.Read(1);
            // Read(1) returns only the latest boot, and its milliseconds round to seconds: 23,600
            // ms gives 24.
            if (bt.Count > 0) s.BootSec = (int)Math.Round(bt[0].Ms / 1000.0);
            var m = Native.Memory();
            // Used physical memory in GiB. For example, 16 GiB total with 6 GiB available gives
            // 10.0.
            s.RamUsedGB = (m.ullTotalPhys - m.ullAvailPhys) / 1024.0 / 1024 / 1024;
            // Só conta os itens habilitados
            s.StartupOn = c != null ? c.StartupOn : StartupManager.Load().Count(i => i.Enabled);
            s.FreeBytes = Cleaner.FreeSpace();
            var mons = c != null ? c.Hw.Displays : Display.List();
            // Zero when no display is listed.
            s.Hz = mons.Count > 0 ? mons.Max(x => x.Hz) : 0;
            return s;
        }

        /// <summary>
        /// Writes six fields in a fixed order that Parse reads by position. When is stored as
        /// ticks, RamUsedGB keeps two decimals, and invariant culture makes the text parse the same
        /// under any locale.
        /// </summary>
        public string Serialize()
        {
            return string.Join(";", new[] { When.Ticks.ToString(Inv), BootSec.ToString(Inv),
                RamUsedGB.ToString("0.00", Inv), StartupOn.ToString(Inv),
                FreeBytes.ToString(Inv), Hz.ToString(Inv) });
        }

        /// <summary>
        /// Returns null instead of throwing for null input, fewer than six fields, or any field
        /// that fails to parse.
        /// </summary>
        public static Snapshot Parse(string s)
        {
            try
            {
                var p = s.Split(';');
                return new Snapshot { When = new DateTime(long.Parse(p[0], Inv)), BootSec = int.Parse(p[1], Inv),
                    RamUsedGB = double.Parse(p[2], Inv), StartupOn = int.Parse(p[3], Inv),
                    FreeBytes = long.Parse(p[4], Inv), Hz = int.Parse(p[5], Inv) };
            }
            catch { return null; }
        }
    }

    static class Uptime
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern ulong GetTickCount64();

        public static TimeSpan Get()
        {
            // GetTickCount64 gives milliseconds since startup. If the call fails, this returns
            // zero.
            try { return TimeSpan.FromMilliseconds(GetTickCount64()); }
            catch { return TimeSpan.Zero; }
        }
    }
}

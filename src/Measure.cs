/*
 * Takes an averaged snapshot of a resting PC (CPU load, process count, physical memory in use and
 * the last recorded boot time), compares two snapshots row by row, and stores them as text.
 * Meter.Take holds off sampling while keyboard or mouse input is recent, so its figures reflect
 * background load. Comparison.Build turns a before and an after Measurement, plus an optional
 * later boot, into rows with a verdict. Measurement.Serialize and Parse carry snapshots to and
 * from text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace SolsaTec
{
    /// <summary>
    /// Measures the PC in a resting state: background processes, memory in
    /// use, CPU and boot time. Several quick samples are taken and the
    /// average is kept. User activity is detected through GetLastInputInfo.
    /// </summary>
    static class Meter
    {
        public const int DefaultSamples = 6;

        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("kernel32.dll")]
        private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO lii);

        [DllImport("kernel32.dll")]
        private static extern uint GetTickCount();

        /// <summary>
        /// Any exception from the native call becomes false with all three times zero, and Take
        /// records such a sample as 0% CPU.
        /// </summary>
        private static bool SysTimes(out long idle, out long kernel, out long user)
        {
            try { return GetSystemTimes(out idle, out kernel, out user); }
            catch { idle = kernel = user = 0; return false; }
        }

        /// <summary>Milliseconds since last keyboard or mouse input.</summary>
        private static double IdleMs()
        {
            try
            {
                var lii = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
                // Both values are uint ticks, so the unchecked subtraction still gives the right
                // gap when the tick counter has wrapped since the last input.
                if (GetLastInputInfo(ref lii)) return unchecked(GetTickCount() - lii.dwTime);
            }
            catch { }
            // On failure the user is reported as long idle, so the input check never holds
            // sampling back.
            return 999999;
        }

        public static Measurement Take(int samples = DefaultSamples, Action<int, int, bool> progress = null)
        {
            var m = new Measurement();
            // Give the system time to settle after the program starts.
            try
            {
                var up = DateTime.Now - Process.GetCurrentProcess().StartTime;
                // If the program has been running for 4 seconds, this sleeps the remaining 6.
                if (up.TotalSeconds < 10) Thread.Sleep(TimeSpan.FromSeconds(10) - up);
            }
            catch { }

            var cpu = new List<double>(); var proc = new List<double>();
            var ramGb = new List<double>(); var ramPct = new List<double>();
            int waited = 0, tries = 0;
            // At most samples × 8 passes are made (48 for the default 6), counting both waits and
            // samples, so ongoing input cannot keep the loop running indefinitely.
            while (cpu.Count < samples && tries++ < samples * 8)
            {
                // After 20 waits the input check is dropped for the rest of the run, and samples
                // are then taken regardless and the result is marked Noisy.
                if (waited < 20 && IdleMs() < 1500)
                {
                    // user active: do not measure (CPU would be idle% - activity)
                    if (progress != null) progress(cpu.Count, samples, true);
                    Thread.Sleep(1000);
                    waited++;
                    continue;
                }
                if (waited >= 20) m.Noisy = true; // gave up waiting, accept
                long i1, k1, u1;
                bool ok = SysTimes(out i1, out k1, out u1);
                Thread.Sleep(1000);
                long i2, k2, u2;
                bool ok2 = SysTimes(out i2, out k2, out u2);
                // Input during the one-second window discards the sample, because the CPU delta
                // would include that activity.
                if (waited < 20 && IdleMs() < 1000) { waited++; continue; }
                long busy = (u2 - u1) + (k2 - k1); // kernel time includes idle
                // With user 200, kernel 800 and idle 700 ticks, busy is 1000 and the load is 100 ×
                // 300 / 1000 = 30%. A failed read or zero busy time records 0, and the result is
                // clamped to 0–100.
                cpu.Add(ok && ok2 && busy > 0 ? Math.Max(0, Math.Min(100, 100.0 * (busy - (i2 - i1)) / busy)) : 0);
                int pc = 0;
                foreach (var p in Process.GetProcesses()) { pc++; p.Dispose(); }
                proc.Add(pc);
                var mem = Native.Memory();
                // Memory is skipped when total physical memory reads as zero, so the RAM averages
                // may cover fewer samples than the CPU one.
                if (mem.ullTotalPhys > 0)
                {
                    ramGb.Add((mem.ullTotalPhys - mem.ullAvailPhys) / (1024.0 * 1024 * 1024));
                    ramPct.Add(100.0 * (mem.ullTotalPhys - mem.ullAvailPhys) / mem.ullTotalPhys);
                }
                if (progress != null) progress(cpu.Count, samples, false);
            }
            // With no sample taken, CPU is reported as 0 and the snapshot is flagged Noisy, so the
            // average below never runs on an empty list.
            if (cpu.Count == 0) { cpu.Add(0); m.Noisy = true; }
            // Drop the highest sample.
            var sorted = cpu.OrderBy(x => x).ToList();
            if (sorted.Count > 3) sorted.RemoveAt(sorted.Count - 1); // a single spike must not count
            // With six samples the highest is dropped and the lowest five are averaged. With three
            // or fewer, all of them are kept.
            m.CpuPct = sorted.Average();
            m.Processes = proc.Count > 0 ? proc.Average() : 0;
            m.RamGB = ramGb.Count > 0 ? ramGb.Average() : 0;
            m.RamPct = ramPct.Count > 0 ? ramPct.Average() : 0;
            m.Samples = cpu.Count;
            if (Uptime.Get().TotalMinutes < 3) m.Noisy = true;

            var boots = BootTimes.Read(1);
            // Only the most recent boot entry is used, and its milliseconds are rounded to whole
            // seconds. BootSec stays 0 when no entry is found.
            if (boots.Count > 0) { m.BootSec = (int)Math.Round(boots[0].Ms / 1000.0); m.BootWhen = boots[0].When; }
            m.When = DateTime.Now;
            Log.Write(string.Format(CultureInfo.InvariantCulture,
                "Medicao: {0:0.0} processos, {1:0.00} GB ({2:0}%), CPU {3:0.0}%, boot {4}s, amostras {5}{6}",
                m.Processes, m.RamGB, m.RamPct, m.CpuPct, m.BootSec, m.Samples, m.Noisy ? L.T(" (com ruído)") : ""));
            return m;
        }
    }

    /// <summary>
    /// Before/after comparison between two Measurement snapshots.
    /// </summary>
    static class Comparison
    {
        public class Row
        {
            public string Name, Before, After, Result;
            public Verdict V;
        }

        public enum Verdict { Better, Same, Worse, Pending }

        /// <summary>First boot recorded after the "before" snapshot.</summary>
        public static BootTimes.Entry FirstBootAfter(Measurement before)
        {
            // Reads BootTimes.Read(30) and picks the earliest entry later than the before
            // snapshot, or null when there is none.
            return BootTimes.Read(30).Where(b => b.When > before.When)
                .OrderBy(b => b.When).FirstOrDefault();
        }

        private static readonly CultureInfo Br = Fmt.Br;

        public static List<Row> Build(Measurement b, Measurement a, BootTimes.Entry bootAfter)
        {
            var rows = new List<Row>();
            // Thresholds: changes smaller than these are treated as noise.
            int bp = (int)Math.Round(b.Processes), ap = (int)Math.Round(a.Processes);
            // Each difference is before minus after, so a drop counts as Better. Counts are
            // rounded first: 120.4 and 116.6 become 120 and 117, a difference of 3, which reaches
            // the threshold.
            int dp = bp - ap;
            rows.Add(new Row { Name = L.T("Processos em segundo plano"), Before = bp.ToString(), After = ap.ToString(),
                V = dp >= 3 ? Verdict.Better : dp <= -3 ? Verdict.Worse : Verdict.Same,
                Result = dp >= 3 ? dp.ToString() + L.T(" processos a menos")
                       : dp <= -3 ? (-dp).ToString() + L.T(" processos a mais") : L.T("sem mudança") });

            // For example, 3.40 GB before and 3.20 after give 0.2, which is at least 0.15 and so
            // counts as Better.
            double dr = b.RamGB - a.RamGB;
            rows.Add(new Row { Name = L.T("RAM em uso (PC parado)"),
                Before = b.RamGB.ToString("0.0", Br) + L.T(" GB (") + b.RamPct.ToString("0", Br) + "%)",
                After = a.RamGB.ToString("0.0", Br) + L.T(" GB (") + a.RamPct.ToString("0", Br) + "%)",
                V = dr >= 0.15 ? Verdict.Better : dr <= -0.15 ? Verdict.Worse : Verdict.Same,
                Result = dr >= 0.15 ? dr.ToString("0.0", Br) + L.T(" GB de RAM liberada")
                       : dr <= -0.15 ? (-dr).ToString("0.0", Br) + L.T(" GB a mais em uso") : L.T("sem mudança") });

            // The difference is in percentage points: 5% before and 3.5% after give 1.5, which is
            // Better.
            double dc = b.CpuPct - a.CpuPct;
            string bc = b.CpuPct.ToString("0", Br) + "%", ac = a.CpuPct.ToString("0", Br) + "%";
            rows.Add(new Row { Name = L.T("CPU em repouso"), Before = bc, After = ac,
                V = dc >= 1 ? Verdict.Better : dc <= -1 ? Verdict.Worse : Verdict.Same,
                Result = dc >= 1 ? L.T("caiu de ") + bc + L.T(" para ") + ac
                       : dc <= -1 ? L.T("subiu de ") + bc + L.T(" para ") + ac : L.T("sem mudança") });

            // Without a before boot time the row stays Pending. With one but no later boot it asks
            // for a restart, and only with both is a verdict computed.
            if (b.BootSec <= 0)
                rows.Add(new Row { Name = L.T("Tempo de boot"), Before = "—", After = "—", V = Verdict.Pending,
                    Result = L.T("o Windows não registrou o boot anterior") });
            else if (bootAfter == null)
                rows.Add(new Row { Name = L.T("Tempo de boot"), Before = b.BootSec.ToString() + " s", After = "—",
                    V = Verdict.Pending, Result = L.T("reinicie para ver o ganho no boot") });
            else
            {
                // The later boot is rounded the same way as BootSec: 31.6 s becomes 32, and
                // against 35 s before that gives 3, which is Better.
                int bsec = (int)Math.Round(bootAfter.Ms / 1000.0), diff = b.BootSec - bsec;
                rows.Add(new Row { Name = L.T("Tempo de boot"), Before = b.BootSec.ToString() + " s", After = bsec.ToString() + " s",
                    V = diff >= 2 ? Verdict.Better : diff <= -2 ? Verdict.Worse : Verdict.Same,
                    Result = diff >= 2 ? L.T("boot ") + diff.ToString() + L.T(" segundos mais rápido")
                           : diff <= -2 ? L.T("boot ") + (-diff).ToString() + L.T(" segundos mais lento") : L.T("sem mudança") });
            }
            return rows;
        }

        public static string Summary(List<Row> rows)
        {
            return string.Join("; ", rows.Select(r => r.Name + ": " + r.Before + " → " + r.After + " (" + r.Result + ")"));
        }
    }

    /// <summary>
    /// Result of Meter.Take, saved in Settings (m_before, m_after, m_afterboot). Same ';' format as
    /// Snapshot.Serialize, invariant culture; Parse gives null for null or malformed text.
    /// </summary>
    class Measurement
    {
        public DateTime When = DateTime.Now, BootWhen;
        public double CpuPct, RamGB, RamPct, Processes;
        public int BootSec, Samples;
        public bool Noisy;

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public string Serialize()
        {
            // Field order here is the order in which Parse reads by index. Dates travel as ticks
            // in invariant culture, and values keep two or one decimals, so a round trip rounds
            // them.
            return string.Join(";", new[] { When.Ticks.ToString(Inv), CpuPct.ToString("0.00", Inv), RamGB.ToString("0.00", Inv),
                RamPct.ToString("0.0", Inv), Processes.ToString("0.0", Inv), BootSec.ToString(Inv), BootWhen.Ticks.ToString(Inv),
                Samples.ToString(Inv), Noisy ? "1" : "0" });
        }

        public static Measurement Parse(string s)
        {
            try
            {
                // Text with fewer than nine fields or any unparsable field throws and yields null,
                // while any extra fields are ignored.
                var p = s.Split(';');
                return new Measurement { When = new DateTime(long.Parse(p[0], Inv)), CpuPct = double.Parse(p[1], Inv), RamGB = double.Parse(p[2], Inv),
                    RamPct = double.Parse(p[3], Inv), Processes = double.Parse(p[4], Inv), BootSec = int.Parse(p[5], Inv),
                    BootWhen = new DateTime(long.Parse(p[6], Inv)), Samples = int.Parse(p[7], Inv), Noisy = p[8] == "1" };
            }
            catch { return null; }
        }
    }
}

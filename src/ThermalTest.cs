/*
 * Measures whether the CPU drops below its base speed under full load, and keeps the latest
 * result. Run starts one busy thread per logical processor. Every half second for Seconds it
 * samples the "% Processor Performance" counter, a utility counter and a TempSensor. It then stops
 * the threads, averages the readings into a ThermalResult and stores a compact string in Settings.
 * Last parses that string back, and AsBottleneck turns a result into the finding shape
 * Bottlenecks.Detect uses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Threading;
using System.Windows.Forms;

namespace SolsaTec
{
    // Antes de recomendar limpeza ou troca de pasta térmica, um teste de 20 segundos
    // confirma se o PC realmente perde velocidade sob carga.
    sealed class ThermalResult
    {
        public DateTime When;
        public double PerfPct;        // média de % Processor Performance (100 = velocidade base ou mais)
        public int BaseMhz;
        public bool OnBattery;
        public bool Cancelled;
        public double? TempMin, TempMax;
        /// <summary>
        /// A PerfPct of 0 means no reading and never counts as throttled; a positive PerfPct below
        /// 95 does.
        /// </summary>
        public bool Throttled { get { return PerfPct > 0 && PerfPct < 95; } }
        /// <summary>
        /// Scales the base clock by the average: base 3600 at 80% gives 2880 MHz.
        /// </summary>
        public int EffectiveMhz { get { return (int)Math.Round(BaseMhz * PerfPct / 100.0); } }
        /// <summary>
        /// A spread under 1 °C between the lowest and highest samples marks the sensor as not
        /// tracking the load.
        /// </summary>
        public bool TempLooksStatic { get { return TempMin.HasValue && TempMax.HasValue && TempMax.Value - TempMin.Value < 1.0; } }
    }

    /// <summary>
    /// One tick of the test. Elapsed is clamped to Seconds, and Util is capped at 100 and is 0 when
    /// no utility counter could be opened.
    /// </summary>
    sealed class ThermalSample
    {
        public double Elapsed;
        public float Perf;
        public float Util;
        public double? TempC;
    }

    sealed class TempSensor : IDisposable
    {
        /// <summary>
        /// Set when no thermal-zone counter exists; Read then queries the ACPI WMI class instead.
        /// </summary>
        bool useWmi;
        readonly List<PerformanceCounter> counters = new List<PerformanceCounter>();

        public TempSensor()
        {
            try
            {
                // Any failure here leaves the list empty, which switches to WMI below.
                var cat = new PerformanceCounterCategory("Thermal Zone Information");
                foreach (var inst in cat.GetInstanceNames())
                    counters.Add(new PerformanceCounter("Thermal Zone Information", "Temperature", inst, true));
            }
            catch { }
            if (counters.Count == 0) useWmi = true;
        }

        // Celsius da zona térmica mais quente, null se ninguém fala
        public double? Read()
        {
            // Starts below any reading, so only an accepted value can replace it. Values outside 1
            // to 125 °C are not accepted.
            double best = double.MinValue;
            try
            {
                if (!useWmi)
                {
                    foreach (var c in counters)
                    {
                        double k = c.RawValue;
                        // algumas zonas respondem em décimos de K, outras em K inteiros
                        if (k > 1000) k /= 10.0;
                        double cel = k - 273.15;
                        if (cel > 1 && cel < 125) best = Math.Max(best, cel);
                    }
                }
                else
                {
                    using (var s = new ManagementObjectSearcher(@"root\wmi", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature"))
                        foreach (ManagementObject o in s.Get())
                        {
                            double cel = Convert.ToDouble(o["CurrentTemperature"]) / 10.0 - 273.15;
                            if (cel > 1 && cel < 125) best = Math.Max(best, cel);
                        }
                }
            }
            catch { useWmi = false; foreach (var c in counters) c.Dispose(); counters.Clear(); }
            return best > double.MinValue ? Math.Round(best, 1) : (double?)null;
        }

        public void Dispose()
        {
            foreach (var c in counters) c.Dispose();
        }
    }

    static class ThermalTest
    {
        public const int Seconds = 20;

        // onSample recebe um ponto a cada meio segundo, na thread do teste: quem usa marshala pra UI
        public static ThermalResult Run(int baseMhz, Action<ThermalSample> onSample, CancellationToken cancel)
        {
            // When is the start time, which Bottlenecks later compares against its 30-day window.
            // OnBattery stays false if the power status can't be read.
            var r = new ThermalResult { When = DateTime.Now, BaseMhz = baseMhz };
            try { r.OnBattery = SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline; } catch { }

            var stop = new ManualResetEvent(false);
            var workers = new List<Thread>();
            // One background thread per logical processor at below-normal priority. Each spins on
            // arithmetic and checks the stop event between batches of 200000 steps.
            for (int i = 0; i < Environment.ProcessorCount; i++)
            {
                var t = new Thread(() =>
                {
                    double x = 1.0001;
                    while (!stop.WaitOne(0))
                        for (int k = 0; k < 200000; k++) x = x * 1.0000001 + Math.Sqrt(x) * 0.000000001;
                    if (x < 0) Console.WriteLine(x);
                }) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
                workers.Add(t);
                t.Start();
            }

            var perf = new List<double>();
            var temps = new List<double>();
            PerformanceCounter pc = null, util = null;
            var sensor = new TempSensor();
            try
            {
                pc = new PerformanceCounter("Processor Information", "% Processor Performance", "_Total");
                try { util = new PerformanceCounter("Processor Information", "% Processor Utility", "_Total"); util.NextValue(); }
                catch
                {
                    // "% Processor Utility" vem com o Windows 8.1/Server 2012 R2: sem ele usa o % Processor Time
                    try { util = new PerformanceCounter("Processor", "% Processor Time", "_Total"); util.NextValue(); } catch { util = null; }
                }
                // The first NextValue of a rate counter returns 0, so each counter is primed once
                // before the loop.
                pc.NextValue();
                var sw = Stopwatch.StartNew();
                while (sw.Elapsed.TotalSeconds < Seconds)
                {
                    // Each tick waits up to 500 ms on the cancel handle, so a cancel ends the loop
                    // at once. Otherwise about 40 ticks fit in the 20 seconds.
                    if (cancel.WaitHandle.WaitOne(500)) { r.Cancelled = true; break; }
                    float p = pc.NextValue();
                    float u = util != null ? Math.Min(100, util.NextValue()) : 0;
                    double? c = sensor.Read();
                    double el = sw.Elapsed.TotalSeconds;
                    // Performance samples from the first 5 seconds are dropped, so PerfPct
                    // averages roughly the last 15. Temperatures skip only the first 2 seconds.
                    if (el > 5 && p > 0) perf.Add(p); // ignora o arranque
                    if (c.HasValue && el > 2) temps.Add(c.Value);
                    if (onSample != null) onSample(new ThermalSample { Elapsed = Math.Min(Seconds, el), Perf = p, Util = u, TempC = c });
                }
            }
            catch (Exception ex) { Log.Write("Teste de temperatura: " + ex.Message); }
            finally
            {
                // Runs after an exception too, so the load always stops; each worker gets up to 2
                // seconds to end.
                stop.Set();
                foreach (var t in workers) t.Join(2000);
                // A worker still running after its join keeps polling the event, so it is released
                // only once every worker has ended.
                if (workers.All(t => !t.IsAlive)) stop.Dispose();
                if (pc != null) pc.Dispose();
                if (util != null) util.Dispose();
                sensor.Dispose();
            }

            // Computed even after an error. With no kept samples the average is 0, which Throttled
            // and ThermalUi treat as no reading.
            r.PerfPct = perf.Count > 0 ? perf.Average() : 0;
            if (temps.Count > 0) { r.TempMin = temps.Min(); r.TempMax = temps.Max(); }

            // A cancelled run is returned without saving, so it never replaces the stored
            // thermal_last; neither does a run with no reading.
            if (r.Cancelled)
            {
                Log.Write("Teste de temperatura interrompido pelo usuário");
                return r;
            }
            // Stored as ticks;percent;base MHz;battery flag. Temperatures are not stored, so a
            // result from Last has none.
            if (r.PerfPct > 0) Settings.Set("thermal_last", r.When.Ticks.ToString(CultureInfo.InvariantCulture) + ";" + r.PerfPct.ToString("0.0", CultureInfo.InvariantCulture) + ";" + r.BaseMhz + ";" + (r.OnBattery ? "1" : "0"));
            Log.Write(string.Format(CultureInfo.InvariantCulture, "Teste de temperatura: {0:0.0}% da base ({1} MHz), bateria={2}, sensor={3}-{4}", r.PerfPct, r.BaseMhz, r.OnBattery, r.TempMin, r.TempMax));
            return r;
        }

        public static ThermalResult Last()
        {
            try
            {
                // A missing key becomes an empty string, which splits into one part and returns
                // null; any parse error also returns null.
                var v = (Settings.Get("thermal_last") ?? "").Split(';');
                if (v.Length < 4) return null;
                return new ThermalResult {
                    When = new DateTime(long.Parse(v[0], CultureInfo.InvariantCulture)),
                    PerfPct = double.Parse(v[1], CultureInfo.InvariantCulture),
                    BaseMhz = int.Parse(v[2], CultureInfo.InvariantCulture),
                    OnBattery = v[3] == "1"
                };
            }
            catch { return null; }
        }

        public static Bottleneck AsBottleneck(ThermalResult r)
        {
            // For a run on battery, the cleaning steps are replaced by a single step asking for a
            // new run on mains power.
            return new Bottleneck {
                Id = "thermal", Sev = Severity.Problem,
                Title = L.F("Processador perdendo velocidade sob carga ({0} MHz, base {1} MHz)", r.EffectiveMhz, r.BaseMhz),
                What = L.T("No teste de temperatura, o processador trabalhou abaixo da velocidade base. Isso acontece por calor ou por limite de energia."),
                Cost = L.T("Perda de FPS que piora com o tempo de jogo, conforme o PC esquenta."),
                Steps = r.OnBattery
                    ? new[] { L.T("O teste foi feito na bateria, que limita o processador. Ligue o notebook na tomada e teste de novo.") }
                    : new[] {
                        L.T("Limpe a poeira das ventoinhas e dos dissipadores (com o PC desligado da tomada)."),
                        L.T("Confira se as ventoinhas do processador e do gabinete estão girando."),
                        L.T("Se o PC tem mais de 3 anos, troque a pasta térmica do processador."),
                        L.T("Em notebooks, use na tomada, sobre uma superfície dura, e o modo de desempenho do fabricante."),
                        L.T("Depois, rode o teste de novo em Meu PC.") }
            };
        }
    }
}

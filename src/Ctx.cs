/*
 * Gathers a snapshot of the machine's current state into one Ctx object. It also defines Opt,
 * which describes one optimization with delegates to read and toggle it, and Cleanup, the quick
 * clean behind the default button. Collect calls each probe once, in a fixed order. The startup
 * count and the NVIDIA check are wrapped in try/catch, so a failure there leaves that field at its
 * default instead of aborting the snapshot. Cleanup filters both measuring and running by the same
 * key array, so DefaultSize and RunDefault walk the same categories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace SolsaTec
{
    // Estado atual do Windows, usado para decidir o que está otimizado.
    internal class Ctx
    {
        public Hw Hw;
        public string PlanGuid, PlanName;
        public List<NetAdapterInfo> Adapters = new List<NetAdapterInfo>();
        public Dictionary<string, bool> NetPowerSaving = new Dictionary<string, bool>();
        public int StartupOn;
        public bool AutoCleanOn;
        public bool? ReservedStorage, CompactOs;
        /// <summary>
        /// -1 means not measured; it stays -1 when Collect is called with measureCleanup false.
        /// </summary>
        public long CleanupBytes = -1;
        /// <summary>
        /// -1 until Collect stores the probe's result.
        /// </summary>
        public int PhysicalPrinters = -1;
        public bool NvReapply;   // perfil NVIDIA aplicado mas driver/reinstalação o desfez
        public List<GameInfo> Games = new List<GameInfo>();

        public static Ctx Collect(bool measureCleanup)
        {
            var c = new Ctx { Hw = Hw.Collect() };
            string name;
            c.PlanGuid = Power.ActiveGuid(out name);
            c.PlanName = name;
            c.Adapters = Net.Adapters();
            // One entry per adapter, keyed by its Guid; a repeated Guid overwrites the earlier
            // entry.
            foreach (var a in c.Adapters) c.NetPowerSaving[a.Guid] = Net.PowerSavingOn(a.Guid);
            // If the startup list fails to load, StartupOn keeps 0, so a failure reads the same as
            // no enabled startup items.
            try { c.StartupOn = StartupManager.Load().Count(s => s.Enabled); } catch { }
            c.AutoCleanOn = AutoClean.Exists();
            if (measureCleanup) c.CleanupBytes = Cleanup.DefaultSize();
            c.ReservedStorage = SysState.ReservedStorageOn();
            c.CompactOs = SysState.CompactOsOn();
            c.PhysicalPrinters = SysState.PhysicalPrinters();
            c.Games = GameLib.Get(true);
            try
            {
                // Só vale para quem usa placa NVIDIA; em AMD/Intel não há perfil a aplicar.
                bool nv = c.Hw.Gpus.Any(g => g.Vendor == "NVIDIA");
                // Any exception while querying the driver profile leaves NvReapply false, so a
                // driver error never raises a reapply prompt.
                c.NvReapply = nv && NvidiaProfile.NeedsReapply(c.Hw.IsLaptop);
            }
            catch { }
            return c;
        }
    }

    /// <summary>
    /// One optimization entry; IsOn reports its current state and TurnOn/TurnOff change it, each
    /// receiving the owner window.
    /// </summary>
    internal class Opt
    {
        public string Id, Category, Title, Desc, Details;
        public Impact Impact;
        public bool Reboot, Recommended;
        public bool HomeDefault = true, ShowInOptimize = true;
        public int Profile = -1;
        public Func<bool> IsOn;
        public Func<System.Windows.Forms.IWin32Window, bool> TurnOn, TurnOff;
    }

    // O que a Limpeza padrão (botão Limpar) faz: só o que é barato e nunca perigoso.
    internal static class Cleanup
    {
        static readonly string[] Keys = { "usertemp", "wintemp", "wu", "do", "wer" };

        public static long DefaultSize()
        {
            long total = 0;
            foreach (var c in Cleaner.Categories().Where(x => Keys.Contains(x.Key)))
                try { long v = c.Measure(); if (v > 0) total += v; } catch { }
            return total;
        }

        public static long RunDefault()
        {
            long freed = 0;
            foreach (var c in Cleaner.Categories().Where(x => Keys.Contains(x.Key)))
            {
                // Windows Update files are skipped while updates are busy; DefaultSize does not
                // make this check, so its estimate can exceed what is actually freed.
                if (c.Key == "wu" && Cleaner.WindowsUpdateBusy()) continue;
                try { freed += c.Execute(); }
                catch (Exception e) { Log.Write("Limpeza " + c.Key + ": " + e.Message); }
            }
            // The history entry is written even when nothing was freed or every category failed.
            History.AddInfo(L.T("Limpeza"), L.T("Limpeza rápida: ") + Fmt.Size(freed) + L.T(" liberados"));
            return freed;
        }
    }
}

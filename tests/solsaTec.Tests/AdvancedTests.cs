/*
 * Checks which diagnostic findings reach the attention list, that each rare advanced option turns
 * on and is fully undone through History, and that disk type and printer count decide which of
 * those options are offered. HddMachine builds a slow machine that the tests feed to Bottlenecks,
 * Diagnostics and AdvancedOpts. Registry writes go through Reg.Base, and scheduled-task state goes
 * through stub files under TestEnv.StubState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace SolsaTec.Tests
{
    public class AdvancedTests
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// xUnit creates a new instance for each test, so TestEnv.Init runs before every test.
        /// </summary>
        public AdvancedTests() { TestEnv.Init(); }

        static Hw HddMachine()
        {
            // 8UL << 30 is 8 GiB. The first test expects this machine to yield ram_slow,
            // ram_single, hdd and gpu_nodriver: one module configured below its rated speed, an
            // HDD system disk and a GPU with no driver.
            var hw = new Hw { RamTotal = 8UL << 30 };
            hw.Ram.Add(new RamModule { Capacity = 8UL << 30, Speed = 3200, Configured = 2133, Type = 26 });
            hw.Disks.Add(new DiskInfo { Name = "HD", Media = "HDD", IsSystem = true });
            hw.Gpus.Add(new GpuInfo { Name = "Basic Display", NoDriver = true });
            return hw;
        }

        [Fact]
        public void AttentionListKeepsFindingsWithoutAModifyingActionAndDropsBottlenecks()
        {
            // Twelve Run entries are what make the startup finding a Warning in this test.
            using (var k = Reg.Base("HKCU").CreateSubKey(Run))
                for (int i = 0; i < 12; i++) k.SetValue("App" + i, "/opt/app" + i + "/app.exe --tray");
            Hw hw = HddMachine();
            var bottleneckIds = new HashSet<string>(Bottlenecks.Detect(hw).Select(b => b.Id));
            List<Finding> all = Diagnostics.Run(hw);
            // Builds the attention list as the test expects it: findings that are not Good, offer
            // no modifying action, and are not already reported as bottlenecks.
            var attention = all.Where(f => f.Sev != Severity.Good && !f.Actions.Any(a => a.Modifies) && !bottleneckIds.Contains(f.Key)).ToList();

            foreach (string id in new[] { "ram_slow", "ram_single", "hdd", "gpu_nodriver" })
            {
                Assert.Contains(id, bottleneckIds);
                Assert.Contains(all, f => f.Key == id && f.Sev != Severity.Good);
                Assert.DoesNotContain(attention, f => f.Key == id);
            }
            Finding startup = attention.Single(f => f.Key == "startup");
            Assert.Equal(Severity.Warning, startup.Sev);
            Assert.Contains(attention, f => f.Key == "ram_low" && f.Sev == Severity.Info);
            Assert.DoesNotContain(all, f => f.Key == "disk_health" || f.Key == "gpu_old" || f.Key.StartsWith("hz_"));
            Assert.NotEqual("", Diagnostics.XmpHelp);

            // Game mode is switched off first, so the gamemode finding appears with one modifying
            // action, and that action's Run turns game mode back on.
            Tweaks.SetGameMode(false);
            Finding gm = Diagnostics.Run(new Hw()).Single(f => f.Key == "gamemode");
            Assert.True(gm.Actions.Single().Modifies);
            Assert.True(gm.Actions.Single().Run(null));
            Assert.True(Tweaks.GameModeOn());
            // Removes every value under the Run key, not only the App entries added above.
            using (var k = Reg.Base("HKCU").CreateSubKey(Run)) foreach (string n in k.GetValueNames()) k.DeleteValue(n);
        }

        static void Task(string name, bool enabled)
        {
            Directory.CreateDirectory(Path.Combine(TestEnv.StubState, "tasks"));
            // Backslashes become underscores, so the defrag task is stored as
            // _Microsoft_Windows_Defrag_ScheduledDefrag; the first line of the file holds its
            // enabled or disabled state.
            File.WriteAllText(Path.Combine(TestEnv.StubState, "tasks", name.Replace('\\', '_')), (enabled ? "enabled" : "disabled") + "\ncmd\n");
        }

        [Fact]
        public void RareOptionsOfEachKindTurnOnAndUndo()
        {
            // These task states, together with the Ctx flags below, set up the starting state in
            // which the loop expects each option to read as off.
            Task(@"\Microsoft\Windows\Application Experience\Microsoft Compatibility Appraiser", true);
            Task(@"\Microsoft\Windows\Defrag\ScheduledDefrag", false);
            var ctx = new Ctx { Hw = HddMachine(), PhysicalPrinters = 0, ReservedStorage = true, CompactOs = false };
            var list = new List<Opt>();
            AdvancedOpts.Add(list, ctx);
            string[] kinds = { "storebg", "telemetry", "usbsuspend", "reserved", "compactos", "defrag", "spooler", "search" };
            TestEnv.Ui(() =>
            {
                foreach (string id in kinds)
                {
                    Opt o = list.Single(x => x.Id == id);
                    Assert.False(o.IsOn(), id);
                    int n = History.Items.Count;
                    Assert.True(o.TurnOn(null), id);
                    Assert.True(o.IsOn(), id);
                    List<Change> made = History.Items.Skip(n).ToList();
                    Assert.NotEmpty(made);
                    // The changes recorded during TurnOn are undone newest first, and each Undo
                    // returns null when it succeeds.
                    foreach (Change c in made.AsEnumerable().Reverse()) Assert.Null(History.Undo(c));
                    Assert.False(o.IsOn(), id);
                }
            });
            // Undoing the spooler option must leave no Start value behind.
            Assert.Null(Reg.Get("HKLM", @"SYSTEM\CurrentControlSet\Services\Spooler", "Start"));
        }

        [Fact]
        public void HddAndPrinterConditionsDecideWhichRareOptionsAppear()
        {
            var ssd = new Hw();
            ssd.Disks.Add(new DiskInfo { Media = "SSD", IsSystem = true });
            var list = new List<Opt>();
            AdvancedOpts.Add(list, new Ctx { Hw = ssd, PhysicalPrinters = 1 });
            // An SSD system disk with one printer offers none of these four options.
            Assert.DoesNotContain(list, o => o.Id == "search" || o.Id == "spooler" || o.Id == "reserved" || o.Id == "compactos");

            list.Clear();
            AdvancedOpts.Add(list, new Ctx { Hw = HddMachine(), PhysicalPrinters = 0 });
            Assert.Contains(list, o => o.Id == "search");
            Assert.Contains(list, o => o.Id == "spooler");
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SolsaTec.Tests
{
    public class HomeTests
    {
        public HomeTests() { TestEnv.Init(); }

        /// <summary>
        /// Shows the page and waits up to 120000 ms until scanning has ended and the ring holds a
        /// score of 0 or more, since a negative score means there is no score yet.
        /// </summary>
        static HomePage Scanned()
        {
            var page = new HomePage();
            TestEnv.Show(page);
            page.OnPageShown();
            TestEnv.Pump(() => !TestEnv.Field<bool>(page, "scanning") && TestEnv.Field<ScoreRing>(page, "ring").Score >= 0, 120000);
            return page;
        }

        /// <summary>
        /// PlanFor is private, so it is reached through TestEnv.Call; profiles 0, 1 and 2 give
        /// plans that grow in turn.
        /// </summary>
        static List<Opt> Plan(HomePage p, int profile) { return (List<Opt>)TestEnv.Call(p, "PlanFor", profile); }

        [Fact]
        public void ScanGivesAScoreAndAPlanThatGrowsWithTheProfile()
        {
            TestEnv.Ui(() =>
            {
                var page = Scanned();
                int now = (int)TestEnv.Call(page, "ScoreNow");
                Assert.InRange(now, 0, 100);
                Assert.Equal(now, TestEnv.Field<ScoreRing>(page, "ring").Score);
                List<Opt> p0 = Plan(page, 0), p1 = Plan(page, 1), p2 = Plan(page, 2);
                Assert.NotEmpty(p0);
                // Each profile's plan must contain all of the previous profile's options.
                Assert.All(p0, o => Assert.Contains(o, p1));
                Assert.All(p1, o => Assert.Contains(o, p2));
                Assert.All(p2, o => Assert.InRange(o.Profile, 0, 2));
                // The ultimate and power options never appear together in one plan.
                Assert.False(p2.Any(o => o.Id == "ultimate") && p2.Any(o => o.Id == "power"));
                int a0 = (int)TestEnv.Call(page, "ScoreAfter", 0), a2 = (int)TestEnv.Call(page, "ScoreAfter", 2);
                // The predicted score never drops as the profile grows, and none falls below the
                // current score.
                Assert.True(now <= a0 && a0 <= a2);
                Assert.NotEmpty(TestEnv.Field<List<Opt>>(page, "planned"));
                page.FindForm().Dispose();
            });
        }

        [Fact]
        public void OneClickAppliesThePlanInOnePackageThatUndoes()
        {
            TestEnv.Ui(() =>
            {
                // Profile 0 fixes which plan, and which profile name, the package label must show.
                Settings.Set("profile", "0");
                var page = Scanned();
                var planned = TestEnv.Field<List<Opt>>(page, "planned");
                Assert.NotEmpty(planned);
                // Answers No to any dialog the optimization shows until Stop is called.
                var answer = TestEnv.Answer(DialogResult.No);
                int before = History.Items.Count;
                TestEnv.Call(page, "OptimizeNow");
                // The wait covers both the busy and scanning flags, for up to 180000 ms, since
                // either may still be set after OptimizeNow returns.
                TestEnv.Pump(() => !TestEnv.Field<bool>(page, "busy") && !TestEnv.Field<bool>(page, "scanning"), 180000);
                answer.Stop();
                // The before and after measurements are stored in settings and must parse.
                Assert.NotNull(Measurement.Parse(Settings.Get("m_before")));
                Assert.NotNull(Measurement.Parse(Settings.Get("m_after")));
                string g = History.LastUndoableGroup();
                List<Change> pack = History.GroupItems(g);
                // The group label is "1 clique · " followed by the profile's name.
                Assert.Equal(L.T("1 clique · ") + Optimizations.ProfileNames[0], pack[0].GroupLabel);
                Assert.True(pack.Count(c => c.UndoType == "REG") >= 3);
                // cleanup is left out of the IsOn check; every other planned option must now read
                // as on.
                Assert.All(planned.Where(o => o.Id != "cleanup"), o => Assert.True(o.IsOn(), o.Id));

                bool reboot;
                Assert.Empty(History.UndoGroup(g, out reboot));
                foreach (Change c in pack.Where(c => c.UndoType == "REG").Reverse())
                {
                    // Splits into at most 5 fields: hive, key, value name, earlier state and the
                    // rest. A "-" in the fourth field means the value did not exist before, so
                    // after the undo it must be gone again.
                    string[] d = c.UndoData.Split(new[] { '\u001f' }, 5);
                    if (d[3] == "-") Assert.Null(Reg.Get(d[0], d[1], d[2]));
                }
                page.FindForm().Dispose();
            });
        }

        [Fact]
        public void PowerPlansSwitchThroughPowercfgAndUndo()
        {
            TestEnv.ResetStub("powercfg");
            string name;
            Assert.Equal(Power.Balanced, Power.ActiveGuid(out name));
            // From Balanced, the high performance plan becomes active, and its History entry is
            // kept so it can be undone later.
            Assert.True(Diagnostics.ApplyHighPerformance(null));
            Assert.True(Power.IsHigh(Power.ActiveGuid(out name)));
            Change high = History.Items.Last();

            Assert.True(Diagnostics.ApplyUltimate(null));
            string ult = Power.ActiveGuid(out name);
            Assert.True(Power.LooksUltimate(ult, name));
            // The ultimate plan is created in the stub's scheme list; undoing it deletes that
            // scheme and returns to the high plan, not straight to Balanced.
            Assert.Contains(ult, TestEnv.Stub("powercfg/schemes"));
            Assert.Null(History.Undo(History.Items.Last()));
            Assert.True(Power.IsHigh(Power.ActiveGuid(out name)));
            Assert.DoesNotContain(ult, TestEnv.Stub("powercfg/schemes"));

            // Undoing the older high entry then restores Balanced, along with its name.
            Assert.Null(History.Undo(high));
            Assert.Equal(Power.Balanced, Power.ActiveGuid(out name));
            Assert.Equal("Balanced", name);
        }

        [Fact]
        public void AdvancedPowerRowSwitchesBalancedHighUltimateAndBack()
        {
            TestEnv.ResetStub("powercfg");
            TestEnv.Ui(() =>
            {
                var page = new OptimizePage();
                TestEnv.Show(page);
                page.OnPageShown();
                // Waits until the page is not busy and a chip with that text exists, then returns
                // that chip.
                Func<string, ModernButton> chip = t => { ModernButton b = null; TestEnv.Pump(() => !TestEnv.Field<bool>(page, "busy") && (b = Find(page, t)) != null); return b; };
                Assert.True(chip(L.T("Equilibrado")).Primary);
                string name;
                foreach (string t in new[] { L.T("Alto"), L.T("Máximo"), L.T("Equilibrado") })
                {
                    // Each click is awaited until that chip becomes the primary one, which marks
                    // the active plan; the sequence ends back on Balanced.
                    chip(t).PerformClick();
                    TestEnv.Pump(() => { var b = Find(page, t); return b != null && b.Primary; });
                }
                Assert.Equal(Power.Balanced, Power.ActiveGuid(out name));
                // Another startup program, every option the same: shown again, the page counts it.
                using (var k = Reg.Base("HKCU").CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) k.SetValue("Novo", @"C:\Novo\novo.exe");
                // Showing the page again rereads the startup entries, so the new Run value must be
                // counted.
                page.OnPageShown();
                TestEnv.Pump(() => !TestEnv.Field<bool>(page, "busy"));
                var startup = TestEnv.Field<DBFlow>(page, "Stack").Controls.OfType<InfoRow>().Single(r => r.Title == L.T("Inicialização"));
                // The detail starts with the number of enabled startup items followed by a space.
                Assert.StartsWith(StartupManager.Load().Count(i => i.Enabled) + " ", startup.Detail);
                using (var k = Reg.Base("HKCU").OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)) k.DeleteValue("Novo");
                page.FindForm().Dispose();
            });
        }

        static ModernButton Find(Control c, string text)
        {
            // Looks only inside rows titled with the power plan caption, so buttons with the same
            // text elsewhere are not matched.
            return TestEnv.All(c).OfType<InfoRow>().Where(r => r.Title == L.T("Plano de energia"))
                .SelectMany(TestEnv.All).OfType<ModernButton>().FirstOrDefault(b => b.Text == text);
        }

        [Fact]
        public void RebootOfferGoesThroughTheShutdownStandIn()
        {
            TestEnv.ResetStub("shutdown.log");
            TestEnv.Ui(() =>
            {
                var answer = TestEnv.Answer(DialogResult.Yes);
                OptPageBase.OfferReboot(null, "x");
                answer.Stop();
            });
            // A restart with a five-second delay is requested, and it is logged in History.
            Assert.StartsWith("/r /t 5", TestEnv.Stub("shutdown.log"));
            Assert.Equal(L.T("Reiniciou o PC para concluir ajustes"), History.Items.Last().Description);
        }

        [Fact]
        public void HibernationTurnsOffThroughPowercfgAndUndoes()
        {
            // Turning on the hiber option is recorded as a HIBER change, and undoing that change
            // turns the option off again.
            Opt row = Optimizations.Build(new Ctx { Hw = new Hw() }).Single(o => o.Id == "hiber");
            Assert.True(row.TurnOn(null));
            Assert.True(row.IsOn());
            Change c = History.Items.Last();
            Assert.Equal("HIBER", c.UndoType);
            Assert.Null(History.Undo(c));
            Assert.False(row.IsOn());
        }

        [Fact]
        public void PowerPlansAreRecognised()
        {
            // The ultimate GUID matches regardless of letter case.
            Assert.True(Power.LooksUltimate(Power.Ultimate.ToUpperInvariant(), "x"));
            // An unknown GUID still counts as ultimate when its name says so, whether that is the
            // English plan name or the localized name the app gives to the plan it creates.
            Assert.True(Power.LooksUltimate("11111111-2222-3333-4444-555555555555", "Ultimate Performance (2)"));
            Assert.True(Power.LooksUltimate("11111111-2222-3333-4444-555555555555", L.T("Desempenho máximo") + L.T(" (plano criado pelo solsaTec)")));
            Assert.False(Power.LooksUltimate(Power.High, "High performance"));
            Assert.True(Power.IsPerformance(Power.High, null));
            // High performance counts as a performance plan even with no name; Balanced does not.
            Assert.False(Power.IsPerformance(Power.Balanced, "Balanced"));
        }

        [Fact]
        public void PagefileStatesAreReadAndSetAutoUndoes()
        {
            const string key = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
            // Writes PagingFiles as given, or deletes it when given null, then reads the state
            // back.
            Func<object, RegistryValueKind, Pagefile.State> read = (v, kind) =>
            {
                using (var k = Reg.Base("HKLM").CreateSubKey(key)) { if (v == null) k.DeleteValue("PagingFiles", false); else k.SetValue("PagingFiles", v, kind); }
                long mb; return Pagefile.Read(out mb);
            };
            long max;
            // No value gives Unknown, an empty list gives Disabled, and sizes of 0 0 mean the
            // system manages the file.
            Assert.Equal(Pagefile.State.Unknown, read(null, 0));
            Assert.Equal(Pagefile.State.Disabled, read(new string[0], RegistryValueKind.MultiString));
            Assert.Equal(Pagefile.State.SystemManaged, read(new[] { @"c:\pagefile.sys 0 0" }, RegistryValueKind.MultiString));
            Assert.Equal(Pagefile.State.Custom, read(new[] { @"c:\pagefile.sys 1024 4096", @"d:\pagefile.sys 512 2048" }, RegistryValueKind.MultiString));
            Assert.Equal(Pagefile.State.Custom, Pagefile.Read(out max));
            // Maximum sizes add up across all files: 4096 plus 2048 is 6144 MB.
            Assert.Equal(6144, max);
            // A single String with a ?: drive reads as None, which is described as managed by
            // Windows.
            Assert.Equal(Pagefile.State.None, read(@"?:\pagefile.sys", RegistryValueKind.String));
            Assert.Equal(L.T("Gerenciado automaticamente pelo Windows"), Pagefile.Describe(Pagefile.State.None, 0));

            read(new string[0], RegistryValueKind.MultiString);
            Pagefile.SetAuto();
            Assert.Equal(Pagefile.State.None, Pagefile.Read(out max));
            // Starting from Disabled, SetAuto gives None and records a change that needs a reboot;
            // its undo brings back Disabled.
            Assert.True(History.NeedsReboot(History.Items.Last()));
            Assert.Null(History.Undo(History.Items.Last()));
            Assert.Equal(Pagefile.State.Disabled, Pagefile.Read(out max));
        }

        [Fact]
        public void MeasurementRoundTripsAndRejectsBadInput()
        {
            // Fields of every kind are set, so the round trip covers dates, decimals, counts and
            // the Noisy flag.
            var m = new Measurement { When = new DateTime(2026, 1, 2, 3, 4, 5), CpuPct = 12.34, RamGB = 5.5, RamPct = 40.1, Processes = 180.5, BootSec = 31, BootWhen = new DateTime(2026, 1, 2), Samples = 6, Noisy = true };
            var back = Measurement.Parse(m.Serialize());
            Assert.Equal(m.When, back.When);
            Assert.Equal(m.CpuPct, back.CpuPct);
            Assert.Equal(m.RamGB, back.RamGB);
            Assert.Equal(m.Processes, back.Processes);
            Assert.Equal(m.BootWhen, back.BootWhen);
            Assert.Equal(31, back.BootSec);
            Assert.True(back.Noisy);
            Assert.Null(Measurement.Parse(null));
            // Null input, too few fields, and a field that is not a number each give null instead
            // of throwing.
            Assert.Null(Measurement.Parse("1;2;3"));
            Assert.Null(Measurement.Parse(m.Serialize().Replace("12.34", "x")));
        }

        [Fact]
        public void LatencyTestPingsTheTargetsOfTheSettings()
        {
            // All three targets point at the local machine, so every ping should succeed with no
            // loss.
            foreach (string k in new[] { "ping_router", "ping_cloudflare", "ping_google" }) Settings.Set(k, "127.0.0.1");
            TestEnv.Ui(() =>
            {
                var page = new MyPcPage();
                TestEnv.Show(page);
                page.OnPageShown();
                TestEnv.Pump(() => !TestEnv.Field<bool>(page, "busy"), 120000);
                TestEnv.Call(page, "RunPing");
                TestEnv.Pump(() => !TestEnv.Field<bool>(page, "busy"), 120000);
                foreach (InfoRow row in TestEnv.Field<InfoRow[]>(page, "pingRows"))
                {
                    // Each row shows the time and 0% loss, and its stripe is the Accent color.
                    Assert.Contains(L.T(" ms, perda ") + "0%", row.Title);
                    Assert.Equal(Theme.Accent, row.Stripe);
                }
                page.FindForm().Dispose();
            });
            // Setting the targets to null clears them, so other tests are not affected.
            foreach (string k in new[] { "ping_router", "ping_cloudflare", "ping_google" }) Settings.Set(k, null);
        }
    }
}

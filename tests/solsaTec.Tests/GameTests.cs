/*
 * Exercises game support from start to finish: finding a Steam game from its library files,
 * applying and reverting per-game tweaks through History, ending a process from the processes
 * page, the watcher that starts and stops game mode, priority lowering by Balancer, and the logon
 * task of AutoStart. The tests assume a Unix host: they copy /bin/sleep and /bin/sh under new
 * names so that process names match what the code looks for, and they read /proc to see whether a
 * process has ended. SteamGame builds a library on disk and in HKCU, then returns the single
 * GameInfo the app finds for it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SolsaTec.Tests
{
    public class GameTests
    {
        public GameTests() { TestEnv.Init(); }

        /// <summary>A Steam install whose libraryfolders.vdf names a second library holding one game.</summary>
        static GameInfo SteamGame()
        {
            // The root holds only libraryfolders.vdf; the game lives in a second directory that
            // the vdf names, so detection must follow that path.
            string root = TestEnv.NewDir("steam"), lib = TestEnv.NewDir("library");
            Directory.CreateDirectory(Path.Combine(root, "steamapps"));
            File.WriteAllText(Path.Combine(root, "steamapps", "libraryfolders.vdf"),
                "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + lib + "\"\n\t}\n}\n");
            string game = Path.Combine(lib, "steamapps", "common", "Test Game", "bin");
            Directory.CreateDirectory(game);
            File.WriteAllText(Path.Combine(lib, "steamapps", "appmanifest_42.acf"), "\"AppState\"\n{\n\t\"appid\"\t\t\"42\"\n\t\"name\"\t\t\"Test Game\"\n\t\"installdir\"\t\t\"Test Game\"\n}\n");
            // There are three executables of different sizes; the test below expects testgame.exe
            // to be chosen even though unins000.exe is larger.
            File.WriteAllBytes(Path.Combine(game, "testgame.exe"), new byte[4096]);
            File.WriteAllBytes(Path.Combine(game, "unins000.exe"), new byte[8192]);
            File.WriteAllBytes(Path.Combine(game, "tool.exe"), new byte[100]);
            // The lookup starts from SteamPath in HKCU.
            using (var k = Reg.Base("HKCU").CreateSubKey(@"Software\Valve\Steam")) k.SetValue("SteamPath", root);
            return GameLib.Get(true).Single(g => g.Name == "Test Game");
        }

        static Process StartNamed(string name)
        {
            string exe = Path.Combine(TestEnv.NewDir("bin"), name);
            // A copy of sleep under the given name makes the process appear with that name; it
            // runs for 60 seconds unless killed.
            File.Copy("/bin/sleep", exe);
            return Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
        }

        [Fact]
        public void SteamLibraryGameIsFoundWithItsExecutable()
        {
            GameInfo g = SteamGame();
            // Checks the full path under the second library, not a path relative to it.
            Assert.EndsWith(Path.Combine("steamapps", "common", "Test Game", "bin", "testgame.exe"), g.Exe);
            Assert.True(Path.IsPathRooted(g.Exe));
            Assert.Equal("testgame.exe", g.ExeName);
            Assert.Equal("Steam", g.Launcher);
            Assert.True(GameWatcher.IsLibraryGame(g.Exe));
        }

        [Fact]
        public void GameOptimizedAndRevertedThroughHistory()
        {
            GameInfo g = SteamGame();
            Assert.False(GameTweaks.IsOptimized(g));
            GameTweaks.Apply(g);
            Assert.True(GameTweaks.PriorityOn(g));
            Assert.True(GameTweaks.IsOptimized(g));
            // Apply records a History entry whose description names the game, and Revert marks
            // that entry undone.
            Assert.Contains(g.Name, History.Items.Last().Description);
            GameTweaks.Revert(g);
            Assert.False(GameTweaks.PriorityOn(g));
            Assert.True(History.Items.Last(c => c.Description.Contains(g.Name)).Undone);
        }

        [Fact]
        public void GenericExeNamesGetNoPriority()
        {
            var g = new GameInfo { Name = "Generic", Exe = "/games/x/Launcher.exe", ExeName = "Launcher.exe" };
            // Launcher.exe counts as generic, so Apply records nothing yet still treats the game
            // as optimized; launcher2.exe is not generic, so the match is on the whole name.
            Assert.False(GameTweaks.CanPriority(g));
            int n = History.Items.Count;
            GameTweaks.Apply(g);
            Assert.Equal(n, History.Items.Count);
            Assert.True(GameTweaks.IsOptimized(g));
            Assert.True(GameTweaks.CanPriority(new GameInfo { ExeName = "launcher2.exe" }));
        }

        [Fact]
        public void ProcessesPageListsAStartedProcessAndFinalizarEndsIt()
        {
            // Started through a shell in the background: Mono reports no CPU time for its own children.
            string exe = Path.Combine(TestEnv.NewDir("bin"), "solsaspin");
            File.Copy("/bin/sh", exe);
            // The copied shell spins in a busy loop in the background, and the outer sh prints its
            // pid with echo $!.
            int pid = int.Parse(Proc.Run("sh", "-c \"'" + exe + "' -c 'while :; do :; done' >/dev/null 2>&1 & echo $!\"").Output.Trim());
            TestEnv.Ui(() =>
            {
                var page = new ProcessesPage();
                TestEnv.Show(page);
                page.OnPageShown();
                var list = TestEnv.Field<ListView>(page, "list");
                ListViewItem li = null;
                // Waits until the list shows a group that holds that pid with a Cpu above 10, so
                // the busy loop has been sampled.
                TestEnv.Pump(() => (li = list.Items.Cast<ListViewItem>().FirstOrDefault(x => ((ProcGroup)x.Tag).Pids.Contains(pid) && ((ProcGroup)x.Tag).Cpu > 10)) != null);
                var g = (ProcGroup)li.Tag;
                Assert.Equal("solsaspin", g.Name);
                Assert.Equal(exe, g.Path);
                Assert.False(g.System);
                Assert.True(g.Mem > 0);
                li.Selected = true;
                // Answers Yes to the confirmation that Kill shows, and is stopped right afterwards
                // so that later dialogs are not answered.
                var answer = TestEnv.Answer(DialogResult.Yes);
                TestEnv.Call(page, "Kill");
                answer.Stop();
                page.FindForm().Dispose();
            });
            string stat = "/proc/" + pid + "/stat";
            // A killed process that has not yet been reaped stays as a zombie, with state Z in its
            // stat line, so that case also counts as ended.
            Assert.True(!File.Exists(stat) || File.ReadAllText(stat).Contains(") Z "), "still running");
        }

        [Fact]
        public void WatcherStartsAndStopsGameModeForALibraryGame()
        {
            GameInfo game = SteamGame();
            // Auto must be on before MainForm is built, so the form starts its watcher timer.
            GameBoost.Auto = true;
            TestEnv.Ui(() =>
            {
                var f = new MainForm();
                f.Show();
                TestEnv.Pump(() => GameWatcher.IsLibraryGame(game.Exe));
                var watcher = TestEnv.Field<GameWatcher>(f, "watcher");
                // A 100 ms interval lets the watcher notice the game quickly.
                TestEnv.Field<Timer>(watcher, "timer").Interval = 100;
                Assert.True(TestEnv.Field<Timer>(watcher, "timer").Enabled, "timer");
                Process chat = StartNamed("chatapp");
                // chatapp is started before it is listed as chosen; the assertion below expects
                // game mode to close it.
                GameBoost.Chosen = new List<string> { "chatapp" };
                Process p = StartNamed("testgame");
                TestEnv.Pump(() => GameBoost.Active && GameBoost.AutoStarted);
                Assert.True(chat.WaitForExit(5000), "chosen app closed");
                Assert.True(Balancer.Running, "balancer");
                string name;
                Assert.True(Power.IsPerformance(Power.ActiveGuid(out name), name), name);
                var home = TestEnv.Field<Dictionary<string, PageBase>>(f, "pages")["inicio"];
                TestEnv.Pump(() => TestEnv.Field<Button>(home, "gameBtn").Text == L.T("Sair do Modo Jogo"));
                p.Kill(); p.WaitForExit();
                // Killing the game must end game mode and log the deactivation as the newest
                // History entry, after which Balancer must no longer be running.
                TestEnv.Pump(() => !GameBoost.Active && History.Items.Last().Description == L.T("Modo Jogo desativado"));
                Assert.False(Balancer.Running);
                GameBoost.Auto = false;
                // Auto is turned off and applied so that the watcher stops before the form is
                // disposed.
                f.ApplyBackgroundSettings();
                f.Dispose();
            });
        }

        [Fact]
        public void WatcherStopsOnlyAfterFourMissedTicks()
        {
            var g = new GameInfo { Name = "G" };
            int started = 0, stopped = 0;
            var w = new GameWatcher(x => started++, x => stopped++);
            Action<GameInfo> step = x => TestEnv.Call(w, "Step", x);
            // Two hits in a row start the game only once.
            step(g); step(g);
            Assert.Equal(1, started);
            // Three misses followed by a hit reset the miss count, so the next three misses do not
            // stop the game.
            step(null); step(null); step(null); step(g);
            step(null); step(null); step(null);
            Assert.Equal(0, stopped);
            // The fourth miss in a row stops the game, and a fifth does not stop it again.
            step(null);
            Assert.Equal(1, stopped);
            step(null);
            Assert.Equal(1, stopped);
        }

        [Fact]
        public void BalancerRestoresOnlyWhatItLowered()
        {
            using (Process lowered = StartNamed("bglowered"))
            using (Process own = StartNamed("bgown"))
            using (Process changed = StartNamed("bgchanged"))
            {
                // own starts at BelowNormal, so Balancer has nothing to lower there; the other two
                // start at Normal.
                lowered.PriorityClass = changed.PriorityClass = ProcessPriorityClass.Normal;
                own.PriorityClass = ProcessPriorityClass.BelowNormal;
                // End is called in finally, so priorities are put back even when an assertion
                // inside fails.
                Balancer.Begin(null);
                try
                {
                    lowered.Refresh(); changed.Refresh();
                    Assert.Equal(ProcessPriorityClass.BelowNormal, lowered.PriorityClass);
                    Assert.Equal(ProcessPriorityClass.BelowNormal, changed.PriorityClass);
                    // Changed from outside while balancing; End must leave it at Idle because it
                    // no longer holds the priority Balancer set.
                    changed.PriorityClass = ProcessPriorityClass.Idle;
                }
                finally { Balancer.End(); }
                lowered.Refresh(); own.Refresh(); changed.Refresh();
                Assert.Equal(ProcessPriorityClass.Normal, lowered.PriorityClass);
                Assert.Equal(ProcessPriorityClass.BelowNormal, own.PriorityClass);
                Assert.Equal(ProcessPriorityClass.Idle, changed.PriorityClass);
                foreach (var p in new[] { lowered, own, changed }) p.Kill();
            }
        }

        [Fact]
        public void AutoStartRegistersAndRemovesTheLogonTask()
        {
            string task = Path.Combine(TestEnv.StubState, "tasks", AutoStart.TaskName);
            // Set(true) writes the task file into the stub state and stores the executable's path
            // in settings; the task must carry the tray argument.
            Assert.True(AutoStart.Set(true));
            Assert.Equal(Application.ExecutablePath, Settings.Get("autostart_path"));
            Assert.Contains(Program.TrayArg, File.ReadAllText(task));
            // The stub scheduler logs each call; the latest call naming the task must request the
            // highest run level.
            Assert.Contains("-RunLevel Highest", File.ReadLines(Path.Combine(TestEnv.StubState, "calls.log")).Last(l => l.Contains(AutoStart.TaskName)));
            Assert.True(AutoStart.Set(false));
            Assert.False(File.Exists(task));
            Assert.Null(Settings.Get("autostart_path"));
            // With the task already gone, Set(false) returns false.
            Assert.False(AutoStart.Set(false));
        }
    }
}

/*
 * Checks the History change log: registry undo that restores a value's earlier type or absence,
 * grouped packages undone as one, the log file read back after the in-memory list is dropped,
 * refusals and failures of Undo, how Proc.Run reports errors, the history page, and a headless
 * /autoclean run that shares the log file with this process. Entries are added by calling Tweaks
 * or History directly, and Last returns the newest one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SolsaTec.Tests
{
    public class HistoryTests
    {
        /// <summary>
        /// These are the registry keys touched by the game mode, background recording and HAGS
        /// tweaks.
        /// </summary>
        const string GameBar = @"Software\Microsoft\GameBar", GameDvr = @"Software\Microsoft\Windows\CurrentVersion\GameDVR", GfxDrv = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";

        public HistoryTests() { TestEnv.Init(); }

        static Change Last() { return History.Items.Last(); }

        [Fact]
        public void RegistryTweakUndoLeavesValueAsItWasAbsentOrNot()
        {
            // The value is removed first, so the recorded undo data must describe an absent value.
            using (var k = Reg.Base("HKCU").CreateSubKey(GameBar)) k.DeleteValue("AutoGameModeEnabled", false);
            Tweaks.SetGameMode(false);
            Assert.False(Tweaks.GameModeOn());
            Change c = Last();
            Assert.Equal("REG", c.UndoType);
            Assert.StartsWith("HKCU\u001f" + GameBar + "\u001fAutoGameModeEnabled\u001f", c.UndoData);
            Assert.Null(History.Undo(c));
            Assert.Null(Reg.Get("HKCU", GameBar, "AutoGameModeEnabled"));

            // A String value that SetGameMode(true) replaces with the number 1; the undo must
            // bring back both the text and the String kind.
            using (var k = Reg.Base("HKCU").CreateSubKey(GameBar)) k.SetValue("AutoGameModeEnabled", "x", RegistryValueKind.String);
            Tweaks.SetGameMode(true);
            Assert.Equal(1, Reg.GetInt("HKCU", GameBar, "AutoGameModeEnabled"));
            Assert.Null(History.Undo(Last()));
            Assert.Equal("x", Reg.Get("HKCU", GameBar, "AutoGameModeEnabled"));
            using (var k = Reg.Base("HKCU").OpenSubKey(GameBar)) Assert.Equal(RegistryValueKind.String, k.GetValueKind("AutoGameModeEnabled"));
        }

        [Fact]
        public void PackageUndoesAsAWholeAndTellsOfTheReboot()
        {
            History.BeginGroup("pacote de teste");
            Tweaks.SetBackgroundRecording(true);
            Tweaks.SetHags(true);
            History.EndGroup();
            // Added after EndGroup, so this entry belongs to no group and its Group is empty.
            History.AddInfo("x", "fora do pacote");
            string g = History.LastUndoableGroup();
            Assert.Equal(2, History.GroupItems(g).Count);
            Assert.Equal("pacote de teste", History.GroupItems(g)[0].GroupLabel);
            Assert.Equal("", Last().Group);

            bool reboot;
            // No error messages come back, and reboot is set because the package holds a change
            // that needs a restart.
            Assert.Empty(History.UndoGroup(g, out reboot));
            Assert.True(reboot);
            Assert.Null(Reg.Get("HKCU", GameDvr, "HistoricalCaptureEnabled"));
            Assert.Null(Reg.Get("HKLM", GfxDrv, "HwSchMode"));
            Assert.All(History.GroupItems(g), c => Assert.True(c.Undone));
            Assert.Contains("pacote de teste", Last().Description);
            // Undoing a group appends an INFO entry that names the package.
            Assert.Equal("INFO", Last().UndoType);
        }

        [Fact]
        public void LogIsReadBackAfterRestart()
        {
            // A tab in the label and a newline in the description must both survive the
            // tab-separated log line.
            History.BeginGroup("grupo\tcom tab");
            // A "-" in the fourth undo field marks a value that did not exist before, as HomeTests
            // also reads it.
            History.Add("Cat", "linha 1\nlinha 2", "REG", "HKCU\u001fSoftware\\X\u001fv\u001f-");
            History.EndGroup();
            Change before = Last();
            History.Undo(before);
            // Clearing the private static list through reflection forces the next access to reload
            // it from the log file.
            typeof(History).GetField("items", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            Change after = Last();
            Assert.Equal(before.When, after.When);
            Assert.Equal("linha 1\nlinha 2", after.Description);
            Assert.Equal(before.UndoData, after.UndoData);
            Assert.Equal("grupo\tcom tab", after.GroupLabel);
            Assert.Equal(before.Group, after.Group);
            Assert.True(after.Undone);
        }

        [Fact]
        public void UndoRefusesWhatCannotBeUndoneAndKeepsFailures()
        {
            History.AddInfo("Cat", "só registro");
            Assert.Equal(L.T("Esta alteração não pode ser desfeita."), History.Undo(Last()));

            History.Add("Cat", "tipo estranho", "XYZ", "");
            Assert.Equal(L.T("Tipo de alteração desconhecido."), History.Undo(Last()));
            // An unknown type is refused with a message, but the entry stays undoable.
            Assert.True(Last().CanUndo);

            History.Add("Energia", "plano que não existe", "POWER", "00000000-0000-0000-0000-000000000000\u001f");
            // Undoing a power plan that does not exist returns an error, and the entry is not
            // marked undone.
            Assert.NotNull(History.Undo(Last()));
            Assert.False(Last().Undone);

            Tweaks.SetGameMode(false);
            Assert.Null(History.Undo(Last()));
            // A second Undo of an entry that is already undone is refused with the same message as
            // an INFO entry.
            Assert.Equal(L.T("Esta alteração não pode ser desfeita."), History.Undo(Last()));
        }

        [Fact]
        public void ProcReportsFailuresWithoutThrowing()
        {
            // A program that cannot start yields a non-zero exit code and some output text instead
            // of an exception.
            var r = Proc.Run("/nonexistent/program.exe", "");
            Assert.NotEqual(0, r.ExitCode);
            Assert.NotEqual("", r.Output.Trim());
            // With a 300 ms limit, a 5-second sleep is cut off and reported with exit code -1.
            var slow = Proc.Run("sleep", "5", 300);
            Assert.Equal(-1, slow.ExitCode);
            // Standard output and standard error both end up in Output, and the script's exit code
            // 3 is kept.
            var ok = Proc.Run("sh", "-c \"echo out; echo err >&2; exit 3\"");
            Assert.Equal(3, ok.ExitCode);
            Assert.Contains("out", ok.Output);
            Assert.Contains("err", ok.Output);
        }

        [Fact]
        public void HistoryPageListsNewestFirstAndUndoesTheSelectedRow()
        {
            TestEnv.Ui(() =>
            {
                Tweaks.SetBackgroundRecording(true);
                var page = new HistoryPage();
                TestEnv.Show(page);
                page.OnPageShown();
                var list = TestEnv.Field<ListView>(page, "list");
                Assert.Equal(History.Items.Count, list.Items.Count);
                // The first row is the newest entry, and column 2 shows its state.
                Assert.Same(Last(), list.Items[0].Tag);
                Assert.Equal(L.T("Aplicado"), list.Items[0].SubItems[2].Text);
                list.Items[0].Selected = true;
                TestEnv.Call(page, "UndoSelected");
                Assert.Null(Reg.Get("HKCU", GameDvr, "HistoricalCaptureEnabled"));
                Assert.Equal(L.T("Desfeito"), list.Items[0].SubItems[2].Text);
            });
        }

        [Fact]
        public void AutocleanRunsHeadlessDeletesOnlyOldFilesAndLeavesItsEntry()
        {
            string tmp = TestEnv.NewDir("tmp"), cwd = TestEnv.NewDir("cwd");
            string oldF = Path.Combine(tmp, "old.tmp"), newF = Path.Combine(tmp, "new.tmp");
            File.WriteAllText(oldF, "velho"); File.WriteAllText(newF, "novo");
            // Both the write time and the access time are set three days back, so the file counts
            // as old by either one.
            File.SetLastWriteTimeUtc(oldF, DateTime.UtcNow.AddDays(-3)); File.SetLastAccessTimeUtc(oldF, DateTime.UtcNow.AddDays(-3));
            History.AddInfo("Cat", "antes da limpeza semanal");
            // Runs the built program under mono; TMPDIR points the cleanup at the test directory,
            // and an empty DISPLAY keeps it from opening a window.
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(TestEnv.Repo, "bin/Debug/net48/solsaTec.exe") + "\" /autoclean")
                { UseShellExecute = false, WorkingDirectory = cwd };
            psi.EnvironmentVariables["TMPDIR"] = tmp;
            psi.EnvironmentVariables["DISPLAY"] = "";
            using (var p = Process.Start(psi))
            {
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(0, p.ExitCode);
            }
            Assert.False(File.Exists(oldF));
            Assert.True(File.Exists(newF));
            Change weekly = Last();
            Assert.Equal(L.T("Limpeza automática"), weekly.Category);

            // Another process's entries stay beside this one's Add and Undo, and can be undone here.
            File.AppendAllText(Paths.HistoryFile, DateTime.Now.Ticks + "\tOutro\tde outro processo\tREG\tHKCU\u001fSoftware\\SolsaTecTest\u001fv\u001f-\t\t\t0\n");
            Tweaks.SetGameMode(true);
            Change mine = Last();
            Assert.Null(History.Undo(mine));
            Assert.Null(History.Undo(History.Items.Single(c => c.Description == "de outro processo")));
            string[] lines = File.ReadAllLines(Paths.HistoryFile);
            // The last tab field of each line is the undone flag: the weekly entry stays at 0, and
            // the other process's entry becomes 1 once it is undone here.
            Assert.EndsWith("\t0", lines.Single(l => l.Contains(weekly.Description)));
            Assert.EndsWith("\t1", lines.Single(l => l.Contains("de outro processo")));
            Assert.EndsWith("\t1", lines.Last());
            // The in-memory list still holds the entry written by the child process.
            Assert.Contains(History.Items, c => c.Description == weekly.Description);
        }
    }
}

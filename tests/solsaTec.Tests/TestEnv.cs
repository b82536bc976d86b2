using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolsaTec.Tests
{
    /// <summary>
    /// Every test runs in folders of its own (test.runsettings sets HOME and TMPDIR for the test host):
    /// Mono's registries, the program's data and the stand-ins' state start empty, and stubs/ comes first on PATH.
    /// </summary>
    internal static class TestEnv
    {
        public static readonly string Home = Environment.GetEnvironmentVariable("HOME");
        public static string Repo, StubState;
        private static bool ready;

        public static void Init()
        {
            if (ready) return;
            Assert.StartsWith("/tmp/solsatec-tests", Home);
            foreach (string d in new[] { ".mono", ".local", "machine", "stubs" })
                if (Directory.Exists(Path.Combine(Home, d))) Directory.Delete(Path.Combine(Home, d), true);
            Repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(Repo, "stubs"))) Repo = Path.GetDirectoryName(Repo);
            StubState = Path.Combine(Home, "stubs");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Home, "machine"));
            Environment.SetEnvironmentVariable("STUB_STATE", StubState);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Directory.CreateDirectory(StubState);
            Paths.Init();
            ready = true;
        }

        /// <summary>Shows a page in a window of its own, as MainForm does, so that its controls have handles.</summary>
        public static Form Show(Control page)
        {
            var f = new Form { ClientSize = new System.Drawing.Size(1100, 760) };
            page.Dock = DockStyle.Fill;
            f.Controls.Add(page);
            f.Show();
            Application.DoEvents();
            return f;
        }

        /// <summary>Every control under c, depth first.</summary>
        public static System.Collections.Generic.IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

        public static string Stub(string file) { string p = Path.Combine(StubState, file); return File.Exists(p) ? File.ReadAllText(p) : ""; }

        public static void ResetStub(string name) { string p = Path.Combine(StubState, name); if (Directory.Exists(p)) Directory.Delete(p, true); else File.Delete(p); }

        public static string NewDir(string name)
        {
            string d = Path.Combine(Home, "data", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Runs a body on the one UI thread of the tests (Mono's WinForms marshals async continuations to the first),
        /// where async continuations come back through the message loop.</summary>
        public static void Ui(Action body)
        {
            lock (Work)
            {
                if (uiThread == null)
                {
                    uiThread = new Thread(() =>
                    {
                        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                        foreach (Action a in Work.GetConsumingEnumerable()) a();
                    }) { IsBackground = true };
                    uiThread.SetApartmentState(ApartmentState.STA);
                    uiThread.Start();
                }
            }
            Exception err = null;
            using (var done = new ManualResetEventSlim())
            {
                Work.Add(() => { try { body(); } catch (Exception e) { err = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (err != null) throw new Exception("UI: " + err.Message, err);
        }

        private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new System.Collections.Concurrent.BlockingCollection<Action>();
        private static Thread uiThread;

        public static void Pump(Func<bool> until, int timeoutMs = 60000)
        {
            var sw = Stopwatch.StartNew();
            while (!until())
            {
                Application.DoEvents();
                Thread.Sleep(20);
                Assert.True(sw.ElapsedMilliseconds < timeoutMs, "timed out; open: " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + (f.Modal ? "*" : ""))));
            }
        }

        /// <summary>Answers every modal dialog (message boxes, reports, confirmations) that opens while the timer runs.</summary>
        public static System.Windows.Forms.Timer Answer(DialogResult r)
        {
            var t = new System.Windows.Forms.Timer { Interval = 200 };
            t.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) if (f.Modal) f.DialogResult = r; };
            t.Start();
            return t;
        }

        public static T Field<T>(object o, string name)
        {
            var t = o as Type ?? o.GetType();
            return (T)t.GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static).GetValue(o is Type ? null : o);
        }

        public static object Call(object o, string name, params object[] args)
        {
            var t = o as Type ?? o.GetType();
            return t.GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static).Invoke(o is Type ? null : o, args);
        }
    }
}

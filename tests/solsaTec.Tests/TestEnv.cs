using System;
using System.Diagnostics;
using System.IO;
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

        public static string Stub(string file) { string p = Path.Combine(StubState, file); return File.Exists(p) ? File.ReadAllText(p) : ""; }

        public static string NewDir(string name)
        {
            string d = Path.Combine(Home, "data", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Runs a body on a UI thread of its own, where async continuations come back through the message loop.</summary>
        public static void Ui(Action body)
        {
            Exception err = null;
            var t = new Thread(() =>
            {
                try
                {
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    body();
                }
                catch (Exception e) { err = e; }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start(); t.Join();
            if (err != null) throw new Exception("UI: " + err.Message, err);
        }

        public static void Pump(Func<bool> until, int timeoutMs = 60000)
        {
            var sw = Stopwatch.StartNew();
            while (!until())
            {
                Application.DoEvents();
                Thread.Sleep(20);
                Assert.True(sw.ElapsedMilliseconds < timeoutMs, "timed out");
            }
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

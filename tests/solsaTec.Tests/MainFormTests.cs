using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SolsaTec.Tests
{
    public class MainFormTests
    {
        public MainFormTests() { TestEnv.Init(); }

        [Fact]
        public void SidebarSwitchesPagesAndSettingsRedrawsInTheOtherTheme()
        {
            TestEnv.Ui(() =>
            {
                Settings.Set("theme", "dark");
                Theme.Reload();
                var dark = Theme.Bg;
                var f = new MainForm();
                f.Show();
                var pages = TestEnv.Field<Dictionary<string, PageBase>>(f, "pages");
                foreach (NavButton b in TestEnv.All(f).OfType<NavButton>().ToList())
                {
                    TestEnv.Call(b, "OnClick", EventArgs.Empty);
                    Application.DoEvents();
                    Assert.True(b.Selected);
                    Assert.True(pages[b.Key].Visible);
                    Assert.Single(pages.Values, p => p.Visible);
                }
                Assert.Equal(new[] { "inicio", "otimizar", "jogos", "meupc", "historico", "config" }, pages.Keys.ToArray());
                f.Navigate("limpeza");
                Assert.True(TestEnv.All(f).OfType<NavButton>().Single(b => b.Selected).Key == "otimizar");

                f.Navigate("config");
                var light = TestEnv.All(pages["config"]).OfType<ModernButton>().Single(b => b.Text == L.T("Claro"));
                light.PerformClick();
                TestEnv.Pump(() => !Theme.Dark);
                Application.DoEvents();
                Assert.Equal("light", Settings.Get("theme"));
                Assert.NotEqual(dark, Theme.Bg);
                Assert.Equal(Theme.Bg, f.BackColor);
                Assert.True(pages["config"].Visible);
                Assert.Single(pages);
                f.Dispose();
                Settings.Set("theme", "dark");
                Theme.Reload();
            });
        }

        [Fact]
        public void SevenClicksOnTheBrandToggleDeveloperMode()
        {
            TestEnv.Ui(() =>
            {
                var f = new MainForm();
                f.Show();
                f.Navigate("config");
                Label brand = TestEnv.All(f).OfType<Label>().Single(l => l.Text == L.T("solsaTec v") + MainForm.Version);
                var answer = TestEnv.Answer(DialogResult.OK);
                for (int i = 0; i < 7; i++) TestEnv.Call(brand, "OnClick", EventArgs.Empty);
                Assert.Equal("1", Settings.Get("dev"));
                var pages = TestEnv.Field<Dictionary<string, PageBase>>(f, "pages");
                Assert.Contains(TestEnv.All(pages["config"]).OfType<ModernButton>(), b => b.Text == L.T("Capturar meu perfil NVIDIA"));
                for (int i = 0; i < 7; i++) TestEnv.Call(brand, "OnClick", EventArgs.Empty);
                answer.Stop();
                Assert.Null(Settings.Get("dev"));
                Assert.DoesNotContain(TestEnv.All(pages["config"]).OfType<ModernButton>(), b => b.Text == L.T("Capturar meu perfil NVIDIA"));
                f.Dispose();
            });
        }

        [Fact]
        public void TrayArgumentStartsHiddenAndClosingStaysInTheTrayWhileInBackground()
        {
            TestEnv.Ui(() =>
            {
                var f = new MainForm(true);
                f.Show();
                TestEnv.Pump(() => !f.Visible, 5000);
                f.Dispose();

                Settings.Set("autostart_path", "/x/solsaTec.exe");
                f = new MainForm();
                f.Show();
                f.Close();
                Application.DoEvents();
                Assert.False(f.IsDisposed);
                Assert.False(f.Visible);
                Settings.Set("autostart_path", null);
                f.Close();
                Assert.True(f.IsDisposed);
            });
        }
    }
}

/*
 * The settings page holds language, theme, startup and automatic Game Mode controls. A developer
 * row appears only when the "dev" setting is "1". The rows are built lazily on the first
 * OnPageShown, so the page costs nothing until opened. Most handlers write the change through
 * Settings, AutoStart or GameBoost and then read the stored value back into the control, so the
 * control shows what was actually applied rather than what was clicked.
 */
using System;
using System.Windows.Forms;

namespace SolsaTec
{
    internal class SettingsPage : PageBase
    {
        /// <summary>
        /// Guards against building twice. Showing the page again would otherwise add every section
        /// and row again.
        /// </summary>
        private bool built;

        public SettingsPage()
            : base(L.T("Configurações"), L.T("Idioma, aparência e o que o solsaTec faz em segundo plano."))
        {
            UseStack();
        }

        public override void OnPageShown()
        {
            if (built) return;
            built = true;
            // Batches all AddSection and AddRow calls into one layout pass. FitWidths runs after
            // layout resumes, so it sees the final rows.
            Stack.SuspendLayout();
            Build();
            Stack.ResumeLayout();
            FitWidths();
        }

        private void Build()
        {
            if (Settings.Get("dev") == "1")
            {
                AddSection(L.T("Desenvolvedor"));
                Button cap = Theme.Btn(L.T("Capturar meu perfil NVIDIA"), false);
                cap.Click += delegate
                {
                    try
                    {
                        // BusyForm.Run shows the message while the capture runs and returns the
                        // saved file path. Any exception reaches the catch below, where it is
                        // logged and shown as a warning.
                        string f = BusyForm.Run(FindForm(), L.T("Lendo o Painel de Controle da NVIDIA..."),
                            delegate { return NvidiaProfile.Capture(); });
                        MessageBox.Show(FindForm(), L.T("Perfil salvo na Área de Trabalho:\n") + f,
                            "solsaTec", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Capturar NVIDIA: " + ex);
                        MessageBox.Show(FindForm(), L.T("Não foi possível ler o perfil da NVIDIA:\n") + ex.Message,
                            "solsaTec", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                };
                AddRow(L.T("Perfil NVIDIA atual"),
                    L.T("Salva todas as configurações 3D globais do Painel de Controle da NVIDIA num arquivo de texto na Área de Trabalho."),
                    Theme.Border, cap);
            }

            AddSection(L.T("Idioma"));
            var lang = new Chips(L.Names);
            // Math.Max clamps a negative L.Index to the first entry, so an index of -1 selects
            // chip 0.
            lang.Selected = Math.Max(0, L.Index);
            AddRow(L.T("Idioma do app"), L.T("O solsaTec reabre sozinho para trocar o idioma."), Theme.Border, lang);
            lang.Changed += delegate(int i)
            {
                if (MessageBox.Show(FindForm(), L.T("O solsaTec vai reabrir para trocar o idioma. Continuar?"),
                        "solsaTec", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    // Declining puts the chip back on the language in use, so the selection
                    // matches what is active.
                    lang.Selected = Math.Max(0, L.Index);
                    return;
                }
                // L.Codes is indexed by the same position as the L.Names chips, so chip i saves
                // the code at i.
                Settings.Set("lang", L.Codes[i]);
                Log.Write("Idioma alterado para " + L.Codes[i]);
                Program.Restart();
            };

            AddSection(L.T("Aparência"));
            // The order must match the chip labels below: dark is Escuro, light is Claro, system
            // is Windows.
            string[] modes = new[] { "dark", "light", "system" };
            var theme = new Chips(L.T("Escuro"), L.T("Claro"), L.T("Windows"));
            theme.Selected = Array.IndexOf(modes, Theme.Mode);
            AddRow(L.T("Tema"), L.T("\"Windows\" acompanha o tema do sistema e troca sozinho quando ele muda."),
                Theme.Border, theme);
            theme.Changed += delegate(int ix)
            {
                Settings.Set("theme", modes[ix]);
                // BeginInvoke queues the theme application on the UI thread, so it runs after this
                // Changed handler returns.
                MainForm.Instance.BeginInvoke((Action)(delegate { MainForm.Instance.ApplyTheme("config"); }));
            };

            AddSection(L.T("Segundo plano"));
            var start = new ToggleSwitch { Checked = Settings.Get("autostart_path") != null };
            AddRow(L.T("Iniciar com o Windows (minimizado)"),
                L.T("O solsaTec abre sozinho na bandeja, perto do relógio, sem pedir permissão a cada vez. " +
                    "Necessário para o Modo Jogo automático funcionar desde o início."),
                Theme.Border, start);
            start.Toggled += delegate
            {
                // The requested state is the opposite of Checked when Toggled fires.
                bool want = !start.Checked;
                bool ok = false;
                // An exception is logged and then handled like a false result, so the same warning
                // appears.
                try { ok = AutoStart.Set(want); }
                catch (Exception ex) { Log.Write("Iniciar com o Windows: " + ex); }
                if (!ok)
                    MessageBox.Show(FindForm(), L.T("O Windows não aceitou a alteração de iniciar com o Windows. " +
                        "Veja o log no Histórico → Abrir pasta de logs."), "solsaTec",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Re-reads the real state from autostart_path. After a failure the switch falls
                // back to its previous position.
                start.Checked = Settings.Get("autostart_path") != null;
                // Background behaviour is reapplied whether or not the change succeeded.
                MainForm.Instance.ApplyBackgroundSettings();
            };
            var autoGm = new ToggleSwitch { Checked = GameBoost.Auto };
            Button cfg = Theme.Btn(L.T("Configurar"), false);
            cfg.Click += delegate
            {
                // The dialog is disposed when ShowCard returns. Both toggles are then refreshed
                // from GameBoost.Auto and autostart_path.
                using (var d = new GameModeForm(Hw.IsLaptopQuick()))
                    d.ShowCard(FindForm());
                autoGm.Checked = GameBoost.Auto;
                start.Checked = Settings.Get("autostart_path") != null;
            };
            AddRow(L.T("Modo Jogo automático"),
                L.T("Ativa o Modo Jogo sozinho quando um jogo da aba Jogos abre e desativa quando ele fecha. Desligado por padrão."),
                Theme.Border, cfg, autoGm);
            autoGm.Toggled += delegate
            {
                GameBoost.Auto = !autoGm.Checked;
                // Reads back the stored value instead of trusting the assignment, keeping the
                // switch consistent with GameBoost.
                autoGm.Checked = GameBoost.Auto;
                MainForm.Instance.ApplyBackgroundSettings();
            };
        }
    }
}

/*
 * Edits the Game Mode settings stored in GameBoost: which programs to close, the reopen, plan,
 * priority and auto switches, and whether the app starts with Windows. The constructor builds a
 * checked program list on the left and two option groups on the right. It fills the list from
 * GameBoost.Candidates() plus the saved names, then wires a summary closure that rewrites the
 * count label and the footer note on every change. Nothing is written back until Save is clicked.
 * Cancel leaves GameBoost as it was.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SolsaTec
{
    // Janela do Modo Jogo
    class GameModeForm : ModalCard
    {
        readonly CheckedListBox list;
        /// <summary>
        /// plan stays null on laptops, so every later use checks it for null first.
        /// </summary>
        readonly ToggleSwitch reopen, plan, balance, auto, startup;
        readonly Label countLbl;
        readonly bool laptop;
        /// <summary>
        /// Autostart state when the dialog opened; Save calls AutoStart.Set only if the switch
        /// differs from this.
        /// </summary>
        readonly bool autoStartOn;
        public GameModeForm(bool isLaptop)
            : base(L.T("Modo Jogo"), L.T("Escolha o que acontece quando o Modo Jogo liga. Ao desligar, tudo volta como estava."), Theme.S(820))
        {
            // Not read again; the constructor uses isLaptop directly to decide
            // whether the plan row exists.
            laptop = isLaptop;
            // Layout: lista dos programas à esquerda, opções à direita
            int gap = Theme.S(24), listW = Theme.S(330);
            // The option column starts after the list column and the gap, and takes the rest of
            // the card's inner width.
            int optX = Pad + listW + gap;
            int optW = Width - 2 * Pad - listW - gap;
            int top = Theme.S(4);
            Label closeLbl = new Label { Text = L.T("Fechar ao ativar").ToUpperInvariant(), Font = Theme.Small, ForeColor = Theme.Muted, AutoSize = false, BackColor = Theme.Card, Bounds = new Rectangle(Pad, top, listW, Theme.S(22)) };
            Label hint = new Label { Text = L.T("Launchers, atualizadores, apps de RGB, navegador... Programas do Windows nunca aparecem aqui. Trabalho não salvo nesses programas será perdido."), Font = Theme.Small, ForeColor = Theme.Muted, AutoSize = false, BackColor = Theme.Card, Bounds = new Rectangle(Pad, top + Theme.S(26), listW, Theme.S(48)) };
            DBPanel frame = new DBPanel { Bounds = new Rectangle(Pad, top + Theme.S(80), listW, Theme.S(330)), BackColor = Theme.Card };
            list = new CheckedListBox
            {
                BackColor = Theme.Bg, ForeColor = Theme.Text, BorderStyle = BorderStyle.None,
                CheckOnClick = true, IntegralHeight = false, Font = Theme.Body
            };
            list.SetBounds(Theme.S(10), Theme.S(8), listW - Theme.S(20), Theme.S(330) - Theme.S(16));
            frame.Controls.Add(list);
            // Paints the frame as a rounded Bg box with a Border outline; the list sits inset
            // inside it so the rounded corners stay visible.
            frame.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.Clear(Theme.Card);
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (SolidBrush b = new SolidBrush(Theme.Bg)) using (Pen p = new Pen(Theme.Border))
                using (System.Drawing.Drawing2D.GraphicsPath gp = NavButton.Round(new Rectangle(0, 0, frame.Width - 1, frame.Height - 1), Theme.S(10)))
                { e.Graphics.FillPath(b, gp); e.Graphics.DrawPath(p, gp); }
            };
            countLbl = new Label { Font = Theme.Small, ForeColor = Theme.Muted, AutoSize = false, BackColor = Theme.Card, Bounds = new Rectangle(Pad, top + Theme.S(418), listW, Theme.S(20)) };
            Body.Controls.AddRange(new Control[] { closeLbl, hint, frame, countLbl });

            OptionGroup playGroup = new OptionGroup(L.T("Durante o jogo"));
            reopen = playGroup.Add(L.T("Reabrir os programas ao sair"),
                L.T("O que foi fechado abre de novo quando o Modo Jogo desliga."),
                GameBoost.Reopen);
            // On laptops no plan row is created, so Save never touches GameBoost.UsePlan and keeps
            // its stored value.
            plan = isLaptop ? null : playGroup.Add(L.T("Plano Desempenho máximo"),
                L.T("O processador fica sem as pausas de economia enquanto você joga."),
                GameBoost.UsePlan);
            balance = playGroup.Add(L.T("Segundo plano com prioridade mais baixa"),
                L.T("Navegador e atualizadores ficam atrás do jogo. Discord, OBS, Spotify e anticheats não mudam."),
                GameBoost.Balance);
            playGroup.SetBounds(optX, top, optW, playGroup.Measure(optW));
            OptionGroup autoGroup = new OptionGroup(L.T("Automático"));
            auto = autoGroup.Add(L.T("Ativar sozinho ao abrir um jogo"),
                L.T("Liga quando um jogo da aba Jogos abre e desliga quando ele fecha."),
                GameBoost.Auto);
            // Autostart counts as on whenever an autostart_path setting exists, whatever its
            // value.
            autoStartOn = Settings.Get("autostart_path") != null;
            startup = autoGroup.Add(L.T("Iniciar com o Windows (minimizado)"),
                L.T("Fica na bandeja, perto do relógio, gastando quase nada. Necessário para o modo automático funcionar desde o início."),
                autoStartOn);
            autoGroup.SetBounds(optX, playGroup.Bottom + Theme.S(16), optW, autoGroup.Measure(optW));
            Body.Controls.Add(playGroup); Body.Controls.Add(autoGroup);
            // The dialog is sized to the taller of the two columns: the list column ends near
            // S(446), the options column at autoGroup.Bottom.
            FitHeight(Math.Max(top + Theme.S(446), autoGroup.Bottom + Theme.S(16)));

            // Save gets DialogResult.None; its Click handler stores the values, then sets OK and
            // closes by itself.
            ModernButton okBtn = AddFootButton(L.T("Salvar"), true, DialogResult.None);
            AddFootButton(L.T("Cancelar"), false, DialogResult.Cancel);
            AcceptButton = okBtn;

            // Case-insensitive, so a saved name still checks its candidate when the letter case
            // differs.
            HashSet<string> checkedSet = new HashSet<string>(GameBoost.Chosen, StringComparer.OrdinalIgnoreCase);
            SortedSet<string> items = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
            // If enumerating candidates throws, the list shows only the saved names.
            try { foreach (ProcGroup g in GameBoost.Candidates()) items.Add(g.Name); } catch { }
            // Saved names that are not among the current candidates are still listed, so they stay
            // checked and can be unchecked; the SortedSet drops case-only duplicates.
            foreach (string pinned in checkedSet) items.Add(pinned);
            foreach (string name in items) list.Items.Add(name, checkedSet.Contains(name));
            Action summary = () =>
            {
                int n = list.CheckedItems.Count;
                // For example, n = 3 gives "3 programas selecionados".
                countLbl.Text = n == 1 ? L.T("1 programa selecionado") : n == 0 ? L.T("Nenhum programa selecionado") : L.F("{0} programas selecionados", n);
                List<string> parts = new List<string>();
                if (n > 0) parts.Add(n == 1 ? L.T("fecha 1 programa") : L.F("fecha {0} programas", n));
                if (plan != null && plan.Checked) parts.Add(L.T("liga o Desempenho máximo"));
                if (balance.Checked) parts.Add(L.T("baixa a prioridade do segundo plano"));
                // With 2 programs checked and balance and auto on, this reads "Ao ativar: fecha 2
                // programas · baixa a prioridade do segundo plano (sozinho, ao abrir um jogo)".
                // Reopen never appears here, and the auto suffix only appears when parts is not
                // empty.
                FootNote.Text = parts.Count == 0 ? L.T("Ao ativar: nada muda. Escolha pelo menos uma opção.")
                    : L.T("Ao ativar: ") + string.Join(" · ", parts) + (auto.Checked ? L.T(" (sozinho, ao abrir um jogo)") : "");
            };
            // ItemCheck fires before the check state changes, so the summary is deferred with
            // BeginInvoke and then counts the new CheckedItems.
            list.ItemCheck += delegate { BeginInvoke((Action)summary); };
            // reopen and startup are not wired because the summary does not read them; plan may be
            // null.
            foreach (ToggleSwitch sw in new[] { plan, balance, auto })
                if (sw != null) sw.Toggled += delegate { summary(); };

            summary();
            okBtn.Click += delegate
            {
                // Replaces the whole chosen list with the checked names, in the list's sorted
                // order.
                GameBoost.Chosen = list.CheckedItems.Cast<string>().ToList();
                GameBoost.Reopen = reopen.Checked;
                if (plan != null) GameBoost.UsePlan = plan.Checked;
                GameBoost.Balance = balance.Checked;
                GameBoost.Auto = auto.Checked;
                // If AutoStart.Set returns false or throws (the exception is logged), a warning is
                // shown, but the other settings are still saved and the dialog still closes.
                if (startup.Checked != autoStartOn)
                {
                    bool ok = false;
                    try { ok = AutoStart.Set(startup.Checked); } catch (Exception ex) { Log.Write("Iniciar com o Windows: " + ex); }
                    if (!ok) MessageBox.Show(this, L.T("O Windows não aceitou a alteração de iniciar com o Windows. Veja o log no Histórico → Abrir pasta de logs."), "solsaTec", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                if (MainForm.Instance != null) MainForm.Instance.ApplyBackgroundSettings();
                DialogResult = DialogResult.OK; Close();
            };
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            // Runs after the base call; reading list.Handle makes sure the list's window exists
            // before Native.DarkScrollbars is applied to it.
            Native.DarkScrollbars(list.Handle);
        }
    }
}

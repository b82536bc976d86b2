/*
 * Shared helpers for settings pages built on PageBase, plus a segmented chip control. AddOptRow
 * builds an InfoRow for an Opt with an impact badge, an optional reboot badge, an optional ⓘ icon
 * and a ToggleSwitch. It either leaves the switch display-only or wires it to apply or undo the
 * Opt, reading the real state back afterwards. OfferReboot asks before scheduling a restart
 * through shutdown.exe. Chips is a row of buttons where exactly one is filled, raising Changed
 * when a different one is clicked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SolsaTec
{
    /// <summary>Base das telas de ajustes: linhas com selos, ⓘ e aviso de reinício.</summary>
    class OptPageBase : PageBase
    {
        public OptPageBase(string t, string s)
            : base(t, s)
        {
        }
        protected static bool SafeIsOn(Opt o)
        {
            // Any exception from IsOn counts as off, so a failing check shows the switch off
            // instead of breaking the page.
            try { return o.IsOn(); }
            catch { return false; }
        }
        /// <summary>Oferece reiniciar logo depois daqueles ajustes que só valem no próximo boot. Nunca reinicia sozinho.</summary>
        public static void OfferReboot(IWin32Window owner, string what)
        {
            if (MessageBox.Show(owner, what + L.T("\n\nReiniciar o computador agora? Salve o que estiver aberto antes."), "solsaTec",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The restart is recorded in History before shutdown.exe runs; "/r /t 5" restarts
            // after a five-second delay.
            History.AddInfo(L.T("Sistema"), L.T("Reiniciou o PC para concluir ajustes"));
            Proc.Run(Paths.Sys("shutdown.exe"), "/r /t 5 /c \"solsaTec: reiniciando para concluir os ajustes\"", 15000, null);
        }
        /// <summary>O ⓘ da linha: alterna entre a descrição e o texto completo.</summary>
        protected Label InfoIcon(InfoRow row, string desc, string details)
        {
            Label info = new Label
            {
                Text = "\uE946", Font = Theme.Icon, ForeColor = Theme.Muted, AutoSize = true,
                Cursor = Cursors.Hand, BackColor = Color.Transparent,
                Margin = new Padding(Theme.S(8), Theme.S(3), 0, 0)
            };
            info.MouseEnter += delegate { if (info.ForeColor != Theme.Accent) info.ForeColor = Theme.Text; };
            info.MouseLeave += delegate { if (info.ForeColor != Theme.Accent) info.ForeColor = Theme.Muted; };
            // Each icon captures its own open flag. The accent color marks the open state, so the
            // hover handlers above leave it alone while open.
            bool open = false;
            info.Click += delegate
            {
                open = !open;
                row.Detail = open ? desc + "\n\n" + details : desc;
                info.ForeColor = open ? Theme.Accent : Theme.Muted;
                FitWidths();
            };
            return info;
        }
        /// <summary>Linha com selos e ToggleSwitch; com applyOnToggle, o clique aplica ou desfaz o ajuste.</summary>
        protected ToggleSwitch AddOptRow(Opt o, bool applyOnToggle, bool initial, bool? knownOn = null, Action<bool> changed = null)
        {
            InfoRow row = new InfoRow(o.Title, o.Desc, Theme.Border);
            ToggleSwitch sw = new ToggleSwitch { Checked = initial };
            row.AddAction(Badge.ForImpact(o.Impact));
            if (o.Reboot) row.AddAction(Badge.Reboot());
            if (!string.IsNullOrEmpty(o.Details)) row.AddAction(InfoIcon(row, o.Desc, o.Details));
            row.AddAction(sw);
            Stack.Controls.Add(row);
            if (!applyOnToggle)
            {
                // Display-only rows never call TurnOn or TurnOff; the handler only inverts
                // Checked.
                sw.Toggled += delegate { sw.Checked = !sw.Checked; };
                return sw;
            }
            Action<bool> show = delegate(bool on)
            {
                sw.Checked = on;
                // An Opt with no TurnOff locks once it is on, so it cannot be switched off from
                // the page; a click then explains that History is the way back.
                sw.Locked = on && o.TurnOff == null;
                row.Stripe = on ? Theme.Accent : Theme.Border;
            };
            // knownOn lets the caller pass a state it already has instead of querying IsOn again.
            show(knownOn ?? SafeIsOn(o));
            sw.Toggled += delegate
            {
                if (sw.Locked)
                {
                    MessageBox.Show(FindForm(), L.T("Este ajuste já está otimizado. Para voltar ao estado anterior, use o Histórico."),
                        "solsaTec", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                bool target = !sw.Checked;
                if (!target && o.TurnOff == null) return;
                bool done = Guarded(() => target ? o.TurnOn(FindForm()) : o.TurnOff(FindForm()));
                // The state is read back from the system rather than taken from target, so a
                // failed or partial change shows what is really in effect, and changed gets that
                // value.
                bool on = SafeIsOn(o);
                show(on);
                if (changed != null) changed(on);
                // A reboot is offered only when Guarded reports success and the Opt needs a
                // restart.
                if (done && o.Reboot) OfferReboot(FindForm(), "\"" + o.Title + L.T("\" só tem efeito depois de reiniciar."));
            };
            return sw;
        }
    }

    // Segmentado: a aba escolhida fica cheia, as outras vazadas.
    class Chips : FlowLayoutPanel
    {
        public event Action<int> Changed;
        int selected;
        public int Selected
        {
            get { return selected; }
            set
            {
                selected = value;
                // Only the button at value is filled; an out-of-range value leaves every button
                // unfilled. Setting Selected directly never raises Changed.
                for (int k = 0; k < buttons.Count; k++) buttons[k].Primary = (k == value);
                foreach (ModernButton m in buttons) m.Invalidate();
            }
        }
        readonly List<ModernButton> buttons = new List<ModernButton>();
        public Chips(params string[] items)
        {
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; WrapContents = false;
            BackColor = Color.Transparent; Margin = new Padding(0); Padding = new Padding(0);
            for (int k = 0; k < items.Length; k++)
            {
                // A copy per iteration, so each click handler keeps its own index.
                int idx = k;
                ModernButton b = (ModernButton)Theme.Btn(items[k], false);
                b.Margin = new Padding(k == 0 ? 0 : Theme.S(6), 0, 0, 0);
                b.Click += delegate
                {
                    // Clicking the chip that is already selected does nothing and raises no
                    // Changed.
                    if (selected == idx) return;
                    Selected = idx;
                    if (Changed != null) Changed(idx);
                };
                buttons.Add(b);
                Controls.Add(b);
            }
            Selected = 0;
            // Sized once to fit all the buttons in one unwrapped row.
            Size = GetPreferredSize(Size.Empty);
        }
    }
}

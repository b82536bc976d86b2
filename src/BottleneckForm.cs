/*
 * Shows a borderless dialog that fades in and lists detected performance problems as stacked
 * cards. Each card has a cost line, optional numbered steps and an optional one-click fix. ShowFor
 * builds the form and shows it through DimForm. It then stores a signature of the items if the
 * checkbox was ticked, and returns whether any fix succeeded. Each BottleneckCard lays out its own
 * labels and height, then asks the form to relayout its flow and scroll panels so the list grows
 * when steps are opened.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace SolsaTec
{
    // Aviso de gargalos: explica o que está roubando FPS, quanto custa e como resolver. Um card por gargalo, com ação de um clique.
    internal class BottleneckForm : Form
    {
        /// <summary>
        /// Set to true by a card only when its Action returns true; ShowFor hands it back to the
        /// caller.
        /// </summary>
        public bool Changed;       // algum gargalo foi resolvido: a tela de cima avisa e recarrega
        /// <summary>
        /// Copied from the checkbox in FormClosing, so it holds the final state whether the form
        /// closes via the close icon, the Entendi button or Escape.
        /// </summary>
        public bool DontShowAgain; // marcado ao fechar: não insistir no mesmo conserto
        protected override CreateParams CreateParams { get { var cp = base.CreateParams; cp.ClassStyle |= 0x20000; return cp; } }

        /// <summary>
        /// Auto-scrolling panel between header and footer; the card stack sits inside it, so long
        /// lists scroll instead of growing the window.
        /// </summary>
        private readonly Panel scroll;
        /// <summary>
        /// Top-down, non-wrapping, auto-sized panel with one card per item; its preferred height
        /// sets the initial window height.
        /// </summary>
        private readonly FlowLayoutPanel stack;
        private readonly CheckBox dontShow;
        /// <summary>
        /// Each 15 ms tick adds 0.12 to Opacity, so starting from 0 it reaches the clamp of 1 on
        /// the ninth tick, about 135 ms.
        /// </summary>
        private readonly Timer fade = new Timer { Interval = 15 };

        public BottleneckForm(List<Bottleneck> items)
        {
            // Largura fixa e altura que acompanha o conteúdo, até um limite; depois disso a lista rola.
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false; AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Card; ForeColor = Theme.Text; Font = Theme.Body;
            KeyPreview = true; Opacity = 0;
            int W = Theme.S(600), pad = Theme.S(24);

            var header = new DBPanel { Dock = DockStyle.Top, Height = Theme.S(92), BackColor = Theme.Card };
            var ico = new Label { Text = "\uE7BA", Font = Theme.IconBig, ForeColor = Theme.Warn, AutoSize = true, BackColor = Theme.Card, Location = new Point(pad, Theme.S(22)) };
            // Exactly one item uses the singular text; otherwise the count is formatted in, e.g. 3
            // items gives the plural with 3.
            var title = new Label { Text = items.Count == 1 ? L.T("Encontramos 1 coisa roubando FPS") : L.F("Encontramos {0} coisas roubando FPS", items.Count), Font = Theme.Subtitle, ForeColor = Theme.Text, AutoSize = true, BackColor = Theme.Card, Location = new Point(pad + Theme.S(36), Theme.S(20)) };
            var sub = new Label { Text = L.T("Corrigir isso costuma dar mais FPS do que qualquer ajuste do Windows."), Font = Theme.Small, ForeColor = Theme.Muted, AutoSize = true, BackColor = Theme.Card, Location = new Point(pad + Theme.S(37), Theme.S(50)) };
            var close = new Label { Text = "\uE711", Font = Theme.Icon, ForeColor = Theme.Muted, AutoSize = true, Cursor = Cursors.Hand, BackColor = Theme.Card };
            close.MouseEnter += (s, e) => { close.ForeColor = Theme.Text; };
            close.MouseLeave += (s, e) => { close.ForeColor = Theme.Muted; };
            close.Click += (s, e) => Close();
            header.Controls.AddRange(new Control[] { ico, title, sub, close });
            // The close icon is placed on resize because the header width is known only after
            // docking sizes it; it keeps 18 scaled units from the right edge.
            header.Resize += (s, e) => { close.Location = new Point(header.Width - close.Width - Theme.S(18), Theme.S(18)); };
            // The press handler goes on the header, its text and its icon but not on the close
            // icon, so a click on close is not forwarded as a window message.
            foreach (var c in new Control[] { header, title, sub, ico })
                c.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, 0x2, 0); } };

            var footer = new DBPanel { Dock = DockStyle.Bottom, Height = Theme.S(68), BackColor = Theme.Card };
            dontShow = new CheckBox { Text = L.T("Não mostrar estes avisos de novo"), AutoSize = true, ForeColor = Theme.Muted, BackColor = Theme.Card, Font = Theme.Small, Location = new Point(pad, Theme.S(24)), Cursor = Cursors.Hand };
            var ok = Theme.Btn(L.T("Entendi"), true); ok.Click += (s, e) => Close();
            footer.Controls.Add(dontShow); footer.Controls.Add(ok);
            footer.Resize += (s, e) => { ok.Location = new Point(footer.Width - ok.Width - pad, Theme.S(17)); };
            footer.Paint += (s, e) => { using (var p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, 0, 0, footer.Width, 0); };

            scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Card, Padding = new Padding(pad, 0, pad, Theme.S(8)) };
            stack = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Theme.Card, Location = new Point(pad, 0) };
            scroll.Controls.Add(stack);
            // Card width leaves room for both side paddings and a vertical scrollbar, so cards
            // aren't clipped when the list scrolls; e.g. with S as identity and a 17 px scrollbar,
            // 600 - 48 - 17 = 535.
            int w = W - 2 * pad - SystemInformation.VerticalScrollBarWidth;
            foreach (var it in items) stack.Controls.Add(new BottleneckCard(it, w, this));

            // The fill panel is added first, so the docked header and footer claim their edges and
            // scroll gets only what remains.
            Controls.Add(scroll); Controls.Add(footer); Controls.Add(header);
            // List height is capped: with S as identity, a 300 stack gives 308, while a 700 one is
            // cut to 470 and the panel scrolls. The window adds header 92 and footer 68.
            int wanted = Math.Min(Theme.S(470), stack.PreferredSize.Height + Theme.S(8));
            ClientSize = new Size(W, header.Height + footer.Height + wanted);
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            // Opacity starts at 0, so the form stays invisible until this timer runs.
            fade.Tick += (s, e) => { Opacity = Math.Min(1, Opacity + 0.12); if (Opacity >= 1) fade.Stop(); };
            FormClosing += (s, e) => { DontShowAgain = dontShow.Checked; };
        }

        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr h, int msg, int wp, int lp);

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Any exception from this call is swallowed, so a failure here never stops handle
            // creation.
            try { int dark = 2; DwmSetWindowAttribute(Handle, 33, ref dark, 4); } catch { }
            Native.DarkTitleBar(Handle, Theme.Card);
            // Reading scroll.Handle forces the scroll panel's handle to exist before the scrollbar
            // styling is applied.
            Native.DarkScrollbars(scroll.Handle); // barra da lista escura, como o resto do aviso
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (Owner != null)
            {
                var o = Owner.Bounds;
                // Centres horizontally on the owner and sits a third of the way down, never closer
                // than 70 scaled units to its top; e.g. owner 1000x800 at (0,0) and form 600x468
                // gives (200, 110).
                Location = new Point(o.Left + (o.Width - Width) / 2, o.Top + Math.Max(Theme.S(70), (o.Height - Height) / 3));
            }
            fade.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // One-pixel outline, since the form has no border of its own.
            using (var p = new Pen(Theme.Border)) e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }

        // Depois de abrir um detalhe, manda a lista recalcular para baixo.
        public void Relayout() { stack.PerformLayout(); scroll.PerformLayout(); }

        public static bool ShowFor(IWin32Window owner, List<Bottleneck> items)
        {
            // Null or empty input shows nothing and reports no change.
            if (items == null || items.Count == 0) return false;
            using (var form = new BottleneckForm(items))
            {
                DimForm.ShowDimmed(form, owner);
                // The signature of this exact list is stored under bn_dismissed, and only when the
                // box was ticked at close.
                if (form.DontShowAgain) Settings.Set("bn_dismissed", Bottlenecks.Signature(items));
                return form.Changed;
            }
        }
    }

    // Um cartão por gargalo: o quê, quanto custa em FPS e a ação de um clique.
    internal class BottleneckCard : DBPanel
    {
        private readonly Bottleneck b;
        private readonly BottleneckForm form;
        private readonly Label title, what, cost, steps;
        private readonly FlowLayoutPanel buttons;
        /// <summary>
        /// Whether the steps are shown; the how button toggles it and mirrors it in its text and in
        /// steps.Visible.
        /// </summary>
        private bool open;

        public BottleneckCard(Bottleneck item, int width, BottleneckForm owner)
        {
            b = item; form = owner;
            Width = width; Margin = new Padding(0, 0, 0, Theme.S(10));
            BackColor = Theme.Card;

            title = new Label { Text = b.Title, Font = Theme.BodyBold, ForeColor = Theme.Text, AutoSize = false, BackColor = Color.Transparent };
            what = new Label { Text = L.T("O que é: ") + b.What, Font = Theme.Small, ForeColor = Theme.Muted, AutoSize = false, BackColor = Color.Transparent };
            cost = new Label { Text = L.T("Quanto custa: ") + b.Cost, Font = Theme.Small, ForeColor = Theme.Sev(b.Sev), AutoSize = false, BackColor = Color.Transparent };
            steps = new Label { Font = Theme.Small, ForeColor = Theme.Text, AutoSize = false, BackColor = Color.Transparent, Visible = false };

            // Numbers steps from 1 and joins them with newlines, e.g. {"A","B"} becomes "1. A\n2.
            // B"; an empty Steps array gives empty text.
            steps.Text = string.Join("\n", b.Steps.Select((t, i) => (i + 1) + ". " + t));

            buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Color.Transparent, Margin = new Padding(0) };
            var how = Theme.Btn(L.T("Ver como resolver"), false);
            how.Margin = new Padding(0);
            how.Click += (s, e) =>
            {
                open = !open; how.Text = open ? L.T("Esconder passo a passo") : L.T("Ver como resolver");
                // Relayout must follow the Visible change, because layout measures steps only when
                // they are visible.
                steps.Visible = open; Relayout();
            };
            buttons.Controls.Add(how);
            // Without an Action the card offers only the steps toggle.
            if (b.Action != null)
            {
                var act = Theme.Btn(b.ActionText ?? L.T("Corrigir"), true);
                act.Click += (s, e) =>
                {
                    // A false return leaves the button enabled for another try. On success the
                    // button is disabled and relabelled. Exceptions are logged with the item Id
                    // and the button is left unchanged.
                    try { if (b.Action(form)) { form.Changed = true; act.Enabled = false; act.Text = L.T("Feito"); } }
                    catch (Exception ex) { Log.Write("Gargalo " + b.Id + ": " + ex.Message); }
                };
                buttons.Controls.Add(act);
            }
            Controls.AddRange(new Control[] { title, what, cost, steps, buttons });
            // The first layout runs before the card joins the stack. form.Relayout still works
            // here because the form created its panels before its cards.
            Relayout();
        }

        private int H(Label l, int w)
        {
            // Height 0 leaves the height unbounded, so the result is the wrapped text height at
            // width w.
            return TextRenderer.MeasureText(l.Text, l.Font, new Size(w, 0), TextFormatFlags.WordBreak).Height;
        }

        private void Relayout()
        {
            // Text starts at 34 to leave the left margin for the severity dot; e.g. with S as
            // identity and width 535, w = 535 - 34 - 16 = 485.
            int pad = Theme.S(16), left = Theme.S(34), w = Width - left - pad;   // o ponto colorido ocupa a margem esquerda
            int y = Theme.S(14);
            int h = H(title, w); title.SetBounds(left, y, w, h); y += h + Theme.S(6);
            h = H(what, w); what.SetBounds(left, y, w, h); y += h + Theme.S(4);
            h = H(cost, w); cost.SetBounds(left, y, w, h); y += h + Theme.S(10);
            if (steps.Visible) { h = H(steps, w); steps.SetBounds(left, y, w, h + Theme.S(4)); y += h + Theme.S(12); }
            buttons.Location = new Point(left, y); y += buttons.PreferredSize.Height + Theme.S(14);
            // The card height is the running y, so the flow and scroll panels see the new size
            // when form.Relayout runs next.
            Height = y;
            Invalidate();
            if (form != null) form.Relayout();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Clearing to the dialog colour first makes the corners outside the rounded rectangle
            // match the form behind it.
            g.Clear(Theme.Card);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var card = new SolidBrush(Theme.Bg))
            using (var path = NavButton.Round(new Rectangle(0, 0, Width - 1, Height - 1), Theme.S(10)))
                g.FillPath(card, path);
            // Same severity colour as the cost line, drawn in the left margin that Relayout keeps
            // free.
            using (var dot = new SolidBrush(Theme.Sev(b.Sev)))
                g.FillEllipse(dot, Theme.S(14), Theme.S(19), Theme.S(9), Theme.S(9));
        }
    }

    // Um gargalo encontrado e como corrigi-lo.
    internal class Bottleneck
    {
        public string Id;
        public Severity Sev;
        public string Title;
        public string What;
        public string Cost;
        /// <summary>
        /// Defaults to an empty array so the card's step join works when no steps are given.
        /// </summary>
        public string[] Steps = new string[0];
        public string ActionText;
        /// <summary>
        /// Receives the dialog as owner and returns true when fixed; null means no fix button, and
        /// a null ActionText falls back to Corrigir.
        /// </summary>
        public Func<IWin32Window, bool> Action;
    }
}

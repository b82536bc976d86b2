/*
 * Holds small owner-drawn controls: an animated on/off switch, a colored label pill and a metric
 * card with three stacked labels. The switch keeps its real state in on and, on each AnimTick,
 * eases a slide position and a hover level toward it. Clicking only raises Toggled, so a handler
 * must set Checked for the switch to move. Badge sizes itself from its text once in its
 * constructor, and MetricTile places its labels in OnLayout.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SolsaTec
{
    /// <summary>
    /// Botão liga/desliga: pílula fina com a bolinha deslizando. Posição e
    /// cores são animadas, e a bolinha se estica enquanto o botão está apertado.
    /// </summary>
    internal class ToggleSwitch : Control, IAnimated
    {
        private bool on;
        private float pos;     // 0 desligado … 1 ligado
        private float h;       // foco do cursor
        private bool down;

        public event EventHandler Toggled;
        /// <summary>
        /// Setting Checked repaints but does not raise Toggled, so code can sync the switch to
        /// system state without running handlers.
        /// </summary>
        public bool Checked { get { return on; } set { on = value; Invalidate(); } }

        /// <summary>
        /// Marca que o interruptor está sustentado por outra configuração.
        /// <c>on</c> continua refletindo o estado real do sistema; a superfície
        /// ligada passa a ser desenhada em cinza.
        /// </summary>
        public bool Locked;

        public ToggleSwitch()
        {
            SetStyle(ControlStyles.UserPaint
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(Theme.S(46), Theme.S(24));
            Cursor = Cursors.Hand;
            Margin = new Padding(Theme.S(10), Theme.S(2), 0, 0);
            Anim.Register(this);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            pos = on ? 1 : 0;   // painel recriado não anima do zero
        }

        public void AnimTick(bool hovered)
        {
            // The two steps are kept in separate variables so both always run and ease together;
            // movement in either one triggers a repaint.
            var posMoved = Anim.Step(ref pos, on ? 1 : 0, 0.30f);
            var hoverMoved = Anim.Step(ref h, hovered ? 1 : 0, 0.25f);
            if (posMoved || hoverMoved) { Invalidate(); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            down = true;
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            down = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        /// <summary>
        /// Clicking does not flip on; Toggled handlers decide and set Checked.
        /// </summary>
        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (Toggled != null)
            {
                Toggled(this, e);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Anim.Back(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Trilho fino, bolinha deslizando.
            var track = new Rectangle(1, 1, Width - 3, Height - 3);
            // The off and on colors are each blended with hover first, then with each other by
            // pos, so mid-slide the track shows a mix of both.
            Color offBg = Anim.Mix(Theme.Border, Theme.ToggleOffHover, h);
            // Locked changes only the on color; a locked switch that is off looks like any other
            // off switch.
            Color onBg = Locked
                ? Theme.ToggleLocked
                : Anim.Mix(Theme.Accent, Theme.AccentHover, h);
            using (var bg = new SolidBrush(Anim.Mix(offBg, onBg, pos)))
            using (var p = NavButton.Round(track, track.Height / 2))
            {
                g.FillPath(bg, p);
            }

            int knob = track.Height - Theme.S(6);
            int press = down ? Theme.S(4) : 0;   // estica a bolinha ao apertar
            // While pressed, the knob widens by press and its travel shrinks by the same amount,
            // so its right edge still stops at the track's inner margin. Taking the S values as
            // plain pixels, a 46x24 switch has a 43x21 track, a 15-pixel knob and 22 pixels of
            // travel. At pos 1 the knob spans 26 to 41, and pressed it spans 22 to 41.
            float left = track.Left + Theme.S(3) + (track.Width - knob - Theme.S(6) - press) * pos;
            // The knob color blends from the text color when off to the on-accent color when on.
            using (var kb = new SolidBrush(Anim.Mix(Theme.Text, Theme.OnAccent, pos)))
            using (var p = NavButton.Round(new Rectangle((int)left, track.Top + Theme.S(3), knob + press, knob), knob / 2))
            {
                g.FillPath(kb, p);
            }
        }
    }

    /// <summary>Etiqueta pequena colorida para indicar "Alto/Médio/Reiniciar".</summary>
    internal class Badge : Control
    {
        private readonly Color bg;
        private readonly Color fg;

        public Badge(string text, Color background, Color foreground)
        {
            SetStyle(ControlStyles.UserPaint
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            Text = text;
            bg = background;
            fg = foreground;
            Font = Theme.Small;
            // The size is fixed from the text at construction, 16 wider than the measured text, so
            // changing Text later does not resize the badge.
            Size s = TextRenderer.MeasureText(text, Font, Size.Empty,
                TextFormatFlags.NoPadding);
            Size = new Size(s.Width + Theme.S(16), Theme.S(22));
            Margin = new Padding(Theme.S(6), Theme.S(3), 0, 0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Anim.Back(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var b = new SolidBrush(bg))
            using (var r = NavButton.Round(new Rectangle(0, 0, Width - 1, Height - 1), Theme.S(6)))
            {
                g.FillPath(b, r);
            }
            TextRenderer.DrawText(g, Text, Font, new Rectangle(0, 0, Width, Height), fg,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Any value other than Alto or Medio falls through to the Baixo badge.
        /// </summary>
        public static Badge ForImpact(Impact i)
        {
            switch (i)
            {
                case Impact.Alto: return new Badge(L.T("Alto"), Theme.BadgeHighBg, Theme.Accent);
                case Impact.Medio: return new Badge(L.T("Médio"), Theme.BadgeMedBg, Theme.Info);
                default: return new Badge(L.T("Baixo"), Theme.CardAlt, Theme.Muted);
            }
        }

        public static Badge Reboot()
        {
            return new Badge(L.T("Reiniciar"), Theme.BadgeRebootBg, Theme.Warn);
        }
    }

    /// <summary>Caixinha de dado resumido: rótulo, valor e linha de apoio.</summary>
    internal class MetricTile : RoundPanel
    {
        private readonly Label label;
        private readonly Label value;
        private readonly Label sub;

        public MetricTile(string lbl, string val, string subText, Color valueColor)
        {
            Hoverable = true;   // o cartão também reage ao cursor
            // Setting Height here can run OnLayout before the labels exist, which is why OnLayout
            // returns early while label is null.
            Height = Theme.S(88);
            label = new Label { Text = lbl, Font = Theme.Small, ForeColor = Theme.Muted, AutoSize = false, AutoEllipsis = true, BackColor = Color.Transparent };
            value = new Label { Text = val, Font = Theme.Subtitle, ForeColor = valueColor, AutoSize = false, AutoEllipsis = true, BackColor = Color.Transparent };
            sub = new Label { Text = subText, Font = Theme.Small, ForeColor = Theme.Muted, AutoSize = false, AutoEllipsis = true, BackColor = Color.Transparent };
            Controls.Add(label);
            Controls.Add(value);
            Controls.Add(sub);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            if (label == null) { return; }
            int pad = Theme.S(14);
            int w = Width - 2 * pad;
            // The labels stack at offsets 10, 30 and 60 with a 14 inset on both sides; the 88
            // height leaves 8 below the last one.
            label.SetBounds(pad, Theme.S(10), w, Theme.S(20));
            value.SetBounds(pad, Theme.S(30), w, Theme.S(28));
            sub.SetBounds(pad, Theme.S(60), w, Theme.S(20));
        }
    }
}

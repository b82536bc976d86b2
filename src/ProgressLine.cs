/*
 * Draws a thin capsule-shaped progress bar whose fill glides toward the value that was set. Value
 * stores a clamped target, and each AnimTick eases the displayed fraction toward it, repainting
 * only when it moved. OnPaint draws the full track and then the filled capsule over it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SolsaTec
{
    /// <summary>Linha fina de progresso, cápsula inteira e animada.</summary>
    internal class ProgressLine : Control, IAnimated
    {
        private float value;
        private float shown;

        public float Value
        {
            get { return value; }
            // Clamped to 0..1, so 1.3 becomes 1 and -0.2 becomes 0.
            set { this.value = Math.Max(0f, Math.Min(1f, value)); }
        }

        public ProgressLine()
        {
            SetStyle(ControlStyles.UserPaint
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            Anim.Register(this);
        }

        public void AnimTick(bool hovered)
        {
            if (Anim.Step(ref shown, value, 0.15f))
            {
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Anim.Back(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var track = new SolidBrush(Theme.CardAlt))
            using (var p = NavButton.Round(new Rectangle(0, 0, Width - 1, Height - 1), Height / 2))
            {
                g.FillPath(track, p);
            }
            int fw = (int)(Width * shown);
            // The fill is skipped until it is at least as wide as the bar is tall, since a rounded
            // capsule needs that much width. On a 300-pixel bar of height 6, shown 0.01 gives fw 3
            // and no fill.
            if (fw >= Height)
            {
                using (var fill = new SolidBrush(Theme.Accent))
                using (var p = NavButton.Round(new Rectangle(0, 0, fw - 1, Height - 1), Height / 2))
                {
                    g.FillPath(fill, p);
                }
            }
        }
    }
}

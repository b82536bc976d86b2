/*
 * Draws a rounded card with one vertical bar per boot-time entry, in list order, with whole
 * seconds above each bar and its date below. Assigning Data repaints, and Marker decides which
 * bars count as later than a change. With no entries a centred message replaces the chart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace SolsaTec
{
    internal class BootChart : Control
    {
        /// <summary>
        /// A null assignment becomes an empty list. The list itself is kept, so adding to it later
        /// does not repaint; assign Data again to redraw.
        /// </summary>
        public List<BootTimes.Entry> Data { get { return data; } set { data = value ?? new List<BootTimes.Entry>(); Invalidate(); } }
        private List<BootTimes.Entry> data = new List<BootTimes.Entry>();

        /// <summary>
        /// DateTime.MinValue means no marker. Otherwise bars whose When is strictly later get
        /// Theme.Accent, and that colour wins over the colour of the last bar.
        /// </summary>
        public DateTime Marker = DateTime.MinValue;

        public BootChart()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = Theme.S(170);
            BackColor = Theme.Card;
            Margin = new Padding(0, 0, 0, Theme.S(8));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Anim.Back(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush bg = new SolidBrush(Theme.Card))
            using (GraphicsPath path = NavButton.Round(new Rectangle(0, 0, Width - 1, Height - 1), Theme.S(12)))
                g.FillPath(bg, path);

            if (data.Count == 0)
            {
                TextRenderer.DrawText(g, L.T("O Windows ainda não registrou tempos de inicialização."), Theme.Small, ClientRectangle, Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int left = Theme.S(16), right = Theme.S(16), bottom = Theme.S(26), top = Theme.S(26);
            int plotW = Width - left - right, plotH = Height - top - bottom;
            // The scale never drops below 10 seconds, so short boots stay short. A 4500 ms maximum
            // still scales to 10, while 25000 ms scales to 25 and that bar fills plotH.
            double max = Math.Max(10, data.Max(d => d.Ms) / 1000.0);
            int n = data.Count;
            int seg = plotW / n;
            int w = Math.Max(Theme.S(8), Math.Min(Theme.S(36), seg - Theme.S(10)));
            for (int i = 0; i < n; i++)
            {
                double secs = data[i].Ms / 1000.0;
                // Bars are at least 2 high so a zero entry stays visible. With plotH 100 and max
                // 25, a 5 s boot gives 20.
                int h = Math.Max(2, (int)(plotH * secs / max));
                int x = left + i * seg + (seg - w) / 2;
                int y = top + plotH - h;
                bool changed = Marker != DateTime.MinValue && data[i].When > Marker;
                // Latest means the last entry in the list, whatever its date.
                bool latest = i == n - 1;

                using (SolidBrush b = new SolidBrush(changed ? Theme.Accent : latest ? Theme.Info : Theme.ChartBar))
                using (GraphicsPath path = NavButton.Round(new Rectangle(x, y, w, h), Math.Min(Theme.S(4), h / 2)))
                    g.FillPath(b, path);
                TextRenderer.DrawText(g, secs.ToString("0", Fmt.Br) + "s", Theme.Small, new Rectangle(x - Theme.S(10), y - Theme.S(20), w + Theme.S(20), Theme.S(18)), (latest || changed) ? Theme.Text : Theme.Muted, TextFormatFlags.HorizontalCenter);
                TextRenderer.DrawText(g, data[i].When.ToString(L.T("dd/MM"), Fmt.Br), Theme.Small, new Rectangle(x - Theme.S(14), Height - bottom + Theme.S(4), w + Theme.S(28), Theme.S(18)), Theme.Muted, TextFormatFlags.HorizontalCenter);
            }
        }
    }
}

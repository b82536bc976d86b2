/*
 * Shows a plan of adjustments as a numbered table inside a card. Each Opt gets a number, title,
 * wrapped description, area, impact badge, and either a reboot badge or a "no" label. Arrange lays
 * these out from the right edge inward, records each row's Y for OnPaint and stores the full
 * content height in fullH. AnimTick, the IAnimated hook registered with Anim, moves reveal toward
 * target and sets Height to an eased fraction of fullH. Collapse sets target to zero and runs its
 * callback once the list is nearly closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SolsaTec
{
    // Lista de ajustes. Ao ser mostrada, cresce suavemente e empurra o conteúdo abaixo dela;
    // ao ser recolhida, encolhe da mesma forma.
    internal class PlanList : DBPanel, IAnimated
    {
        /// <summary>
        /// Left offset of the card; the three fixed column widths below are laid out from the right
        /// edge inward.
        /// </summary>
        private int Inset { get { return Theme.S(24); } }
        private int ColArea { get { return Theme.S(120); } }
        private int ColImpact { get { return Theme.S(84); } }
        private int ColReboot { get { return Theme.S(92); } }

        private readonly Label hNum, hTitle, hArea, hImpact, hReboot;
        /// <summary>
        /// Zero until Arrange runs; OnPaint uses it for the header separator.
        /// </summary>
        private int headerH = 0;

        private readonly List<Item> items = new List<Item>();
        private int fullH = 1;
        /// <summary>
        /// target starts at 1 and reveal at 0, so a new list opens from closed to full height.
        /// fullH starts at 1 to match the 1-pixel height set before the first Arrange.
        /// </summary>
        private float target = 1f, reveal = 0f;
        private Action whenClosed;

        public PlanList(List<Opt> plan)
        {
            BackColor = Theme.Bg;
            Margin = new Padding(0, 0, 0, Theme.S(10));
            // If this resizes the panel, OnResize calls Arrange before the header labels exist.
            // Arrange returns early while hNum is null.
            Height = 1;

            Func<string, ContentAlignment, Label> hd = (t, a) => new Label
            {
                Text = t.ToUpperInvariant(), Font = Theme.Small, ForeColor = Theme.Faint, AutoSize = false,
                TextAlign = a, BackColor = Color.Transparent
            };
            hNum = hd("#", ContentAlignment.MiddleCenter);
            hTitle = hd(L.T("Ajuste"), ContentAlignment.MiddleLeft);
            hArea = hd(L.T("Área"), ContentAlignment.MiddleLeft);
            hImpact = hd(L.T("Impacto"), ContentAlignment.MiddleLeft);
            hReboot = hd(L.T("Reiniciar"), ContentAlignment.MiddleLeft);
            Controls.AddRange(new Control[] { hNum, hTitle, hArea, hImpact, hReboot });

            int n = 0;
            foreach (Opt o in plan)
            {
                // Rows are numbered from 1 in plan order.
                n++;
                Item it = new Item();
                it.Num = new Label { Text = n.ToString(), Font = Theme.Small, ForeColor = Theme.Accent, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent };
                it.Title = new Label { Text = o.Title, Font = Theme.Body, ForeColor = Theme.Text, AutoSize = false, AutoEllipsis = true, BackColor = Color.Transparent };
                it.Desc = new Label { Text = o.Desc, Font = Theme.Small, ForeColor = Theme.Muted, AutoSize = false, BackColor = Color.Transparent };
                it.Area = new Label { Text = o.Category, Font = Theme.Small, ForeColor = Theme.Muted, AutoSize = false, AutoEllipsis = true, BackColor = Color.Transparent };
                it.Impact = Badge.ForImpact(o.Impact);
                if (o.Reboot) it.Reboot = Badge.Reboot();
                else it.NoReboot = new Label { Text = L.T("Não"), Font = Theme.Small, ForeColor = Theme.Faint, AutoSize = false, BackColor = Color.Transparent };
                Controls.AddRange(new Control[] { it.Num, it.Title, it.Desc, it.Area, it.Impact });
                // Exactly one of Reboot and NoReboot is set per item, and only that one is added
                // and later positioned.
                Controls.Add(it.Reboot != null ? (Control)it.Reboot : it.NoReboot);
                items.Add(it);
            }
            Anim.Register(this);
        }

        public void Collapse(Action done) { whenClosed = done; target = 0f; }

        public void AnimTick(bool hovered)
        {
            // When Step reports no change, the height and callback are left alone. For example,
            // fullH 300 with an eased value of 0.5 gives a height of 150, and the Max keeps at
            // least 1.
            if (!Anim.Step(ref reveal, target, 0.2f)) return;
            int vis = Math.Max(1, (int)Math.Round(fullH * Ease.OutCubic(reveal)));
            if (vis != Height) Height = vis;
            // The callback is cleared before it runs, so it fires only once even if later ticks
            // still see reveal near zero.
            if (target == 0f && reveal <= 0.01f && whenClosed != null) { Action a = whenClosed; whenClosed = null; a(); }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Arrange();
        }

        private void Arrange()
        {
            if (hNum == null || Width < 50) return;
            int left = Inset + Theme.S(14);

            int col3 = Width - Theme.S(16) - ColReboot, col2 = col3 - ColImpact, col1 = col2 - ColArea;
            int x = left + Theme.S(40);
            // The title column takes the space left of the Area column but never less than S(140),
            // even when that reaches past col1.
            int titleW = Math.Max(Theme.S(140), col1 - x - Theme.S(16));
            int pad = Theme.S(8);
            headerH = Theme.S(30);
            hNum.SetBounds(left, pad, Theme.S(28), Theme.S(22));
            hTitle.SetBounds(x, pad, titleW, Theme.S(22));
            hArea.SetBounds(col1, pad, ColArea, Theme.S(22));
            hImpact.SetBounds(col2, pad, ColImpact, Theme.S(22));
            hReboot.SetBounds(col3, pad, ColReboot, Theme.S(22));

            int y = headerH + Theme.S(10);
            foreach (Item it in items)
            {
                it.Y = y;
                int dh = TextRenderer.MeasureText(it.Desc.Text, it.Desc.Font, new Size(titleW, 0), TextFormatFlags.WordBreak).Height;
                it.Num.SetBounds(left + Theme.S(2), y, Theme.S(24), Theme.S(24));
                it.Title.SetBounds(x, y + Theme.S(2), titleW, Theme.S(22));
                it.Desc.SetBounds(x, y + Theme.S(24), titleW, dh + Theme.S(2));
                it.Area.SetBounds(col1, y + Theme.S(4), ColArea - Theme.S(8), Theme.S(20));
                it.Impact.Location = new Point(col2, y + Theme.S(2));
                if (it.Reboot != null) it.Reboot.Location = new Point(col3, y + Theme.S(2));
                else it.NoReboot.SetBounds(col3 + Theme.S(4), y + Theme.S(4), ColReboot, Theme.S(20));
                // A row is as tall as the number circle or the title plus description, whichever
                // is taller, then an S(16) gap. OnPaint draws each separator S(8) above the next
                // row's Y.
                y += Math.Max(Theme.S(30), Theme.S(24) + dh) + Theme.S(16);
            }
            fullH = y + Theme.S(2);
            // Height is rebuilt with the current reveal, so a re-layout during the animation keeps
            // the same opened fraction of the new fullH.
            int nh = Math.Max(1, (int)Math.Round(fullH * Ease.OutCubic(reveal)));
            if (Height != nh) Height = nh;
            Invalidate();      // o fundo e os separadores se ajustam quando o conteúdo é inserido
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Anim.Back(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // O fundo segue o conteúdo inteiro, não a área recortada pela animação
            Rectangle box = new Rectangle(Inset, 0, Width - Inset - 1, Math.Max(fullH, Height) - 1);
            using (SolidBrush bg = new SolidBrush(Theme.Card))
            using (Pen p = new Pen(Theme.Border))
            using (GraphicsPath path = NavButton.Round(box, Theme.S(10)))
            { g.FillPath(bg, path); g.DrawPath(p, path); }

            int left = Inset + Theme.S(14), right = Width - Theme.S(16);
            using (Pen p = new Pen(Theme.Border))
            using (Pen accent = new Pen(Theme.Accent, Math.Max(1, Theme.S(1))))
            {
                g.DrawLine(p, Inset + 1, headerH, Width - 2, headerH);
                for (int i = 0; i < items.Count; i++)
                {
                    int y = items[i].Y;
                    // The first row has no separator because the header line sits above it. The
                    // circle outlines the same S(24) square as the Num label.
                    if (i > 0) g.DrawLine(p, left + Theme.S(40), y - Theme.S(8), right, y - Theme.S(8));
                    g.DrawEllipse(accent, left + Theme.S(2), y, Theme.S(24) - 1, Theme.S(24) - 1);
                }
            }
        }

        private class Item { public Label Num, Title, Desc, Area; public Badge Impact, Reboot; public Label NoReboot; public int Y; }
    }
}

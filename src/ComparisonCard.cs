/*
 * Paints a before-and-after table on a rounded card: a title block, column headings, one row per
 * Comparison.Row with a coloured verdict glyph, then optional word-wrapped notes. Callers do not
 * set its height. OnSizeChanged recomputes it from the row count and the measured note heights, so
 * OnPaint and that calculation must keep the same offsets and measurements.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SolsaTec
{
    internal class ComparisonCard : Control
    {
        private readonly string title, sub;
        private readonly List<Comparison.Row> rows;
        private readonly List<string> notes;

        public ComparisonCard(string title, string sub, List<Comparison.Row> rows, List<string> notes)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // These fields must be set before Height below, because changing Height runs
            // OnSizeChanged, which reads rows.Count and notes. Null notes become an empty list.
            this.title = title; this.sub = sub; this.rows = rows; this.notes = notes ?? new List<string>();
            Margin = new Padding(0, 0, 0, Theme.S(8));
            Height = Theme.S(300);
        }

        private int NotesHeight(int w)
        {
            int h = 0;
            // Measures each note at the same wrap width OnPaint uses and adds the S(6) gap OnPaint
            // leaves after each one, so the total matches what is drawn.
            foreach (string n in notes) h += TextRenderer.MeasureText(n, Theme.Small, new Size(w, 0), TextFormatFlags.WordBreak).Height + Theme.S(6);
            return h;
        }

        /// <summary>
        /// The control sets its own height from its content. The header is 72+30, each row 44, then
        /// the notes block and a 14-pixel bottom margin. Any width change can change note wrapping
        /// and so the height.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            int pad = Theme.S(20);
            int h = Theme.S(72) + Theme.S(30) + rows.Count * Theme.S(44) + (notes.Count > 0 ? Theme.S(10) + NotesHeight(Width - 2 * pad) : 0) + Theme.S(14);
            // Setting Height raises this method again. The second pass computes the same h, and
            // this check ends the loop.
            if (Height != h) Height = h;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Anim.Back(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush bg = new SolidBrush(Theme.Card))
            using (GraphicsPath path = NavButton.Round(new Rectangle(0, 0, Width - 1, Height - 1), Theme.S(12)))
                g.FillPath(bg, path);

            int pad = Theme.S(20);
            // Column starts are fixed fractions of the inner width. With Width 540 and pad 20 the
            // inner width is 500, giving x1 180, x2 270 and x3 360.
            int x0 = pad, x1 = pad + (int)((Width - 2 * pad) * 0.32), x2 = pad + (int)((Width - 2 * pad) * 0.5), x3 = pad + (int)((Width - 2 * pad) * 0.68);
            TextFormatFlags ef = TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            TextRenderer.DrawText(g, L.T("Antes × depois"), Theme.Subtitle, new Rectangle(pad, Theme.S(14), Width - 2 * pad, Theme.S(26)), Theme.Text, ef);
            TextRenderer.DrawText(g, title + "  ·  " + sub, Theme.Small, new Rectangle(pad, Theme.S(42), Width - 2 * pad, Theme.S(20)), Theme.Muted, ef);

            int y = Theme.S(72);
            TextRenderer.DrawText(g, L.T("Antes"), Theme.Small, new Rectangle(x1, y, x2 - x1, Theme.S(24)), Theme.Muted, ef);
            TextRenderer.DrawText(g, L.T("Depois"), Theme.Small, new Rectangle(x2, y, x3 - x2, Theme.S(24)), Theme.Muted, ef);
            TextRenderer.DrawText(g, L.T("Resultado"), Theme.Small, new Rectangle(x3, y, Width - pad - x3, Theme.S(24)), Theme.Muted, ef);
            y += Theme.S(30);

            foreach (Comparison.Row row in rows)
            {
                // Each row gets a border line along its top edge, not below it.
                using (Pen p = new Pen(Theme.Border)) g.DrawLine(p, pad, y, pad + Width - 2 * pad, y);
                // Better maps to Accent with a down arrow, Worse to Warn with an up arrow, Pending
                // to Info with a clock, and any other verdict to Muted with an equals sign.
                Color c = row.V == Comparison.Verdict.Better ? Theme.Accent : row.V == Comparison.Verdict.Worse ? Theme.Warn : row.V == Comparison.Verdict.Pending ? Theme.Info : Theme.Muted;
                string arrow = row.V == Comparison.Verdict.Better ? "▼ " : row.V == Comparison.Verdict.Worse ? "▲ " : row.V == Comparison.Verdict.Pending ? "◷ " : "= ";
                TextRenderer.DrawText(g, row.Name, Theme.Body, new Rectangle(x0, y, x1 - x0 - Theme.S(8), Theme.S(44)), Theme.Text, ef);
                TextRenderer.DrawText(g, row.Before, Theme.Body, new Rectangle(x1, y, x2 - x1 - Theme.S(8), Theme.S(44)), Theme.Muted, ef);
                TextRenderer.DrawText(g, row.After, Theme.BodyBold, new Rectangle(x2, y, x3 - x2 - Theme.S(8), Theme.S(44)), Theme.Text, ef);
                TextRenderer.DrawText(g, arrow + row.Result, Theme.BodyBold, new Rectangle(x3, y, Width - pad - x3, Theme.S(44)), c, ef);
                y += Theme.S(44);
            }

            if (notes.Count > 0)
            {
                // This is the same S(10) gap that OnSizeChanged adds when there are notes.
                y += Theme.S(10);
                foreach (string n in notes)
                {
                    // Measured with the same width and flags as NotesHeight, so each note's box
                    // fits its wrapped text and the computed height.
                    int h = TextRenderer.MeasureText(n, Theme.Small, new Size(Width - 2 * pad, 0), TextFormatFlags.WordBreak).Height;
                    TextRenderer.DrawText(g, n, Theme.Small, new Rectangle(pad, y, Width - 2 * pad, h), Theme.Muted, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                    y += h + Theme.S(6);
                }
            }
        }
    }
}

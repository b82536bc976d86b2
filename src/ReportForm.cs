/*
 * Builds a modal card that lists report lines, each with a status icon, plus an optional footer in
 * Warn colour. It then fits the card to the content and adds a footer button that returns
 * DialogResult.OK as the AcceptButton. Show creates, shows and disposes it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace SolsaTec
{
    internal class ReportForm : ModalCard
    {
        public ReportForm(string title, IEnumerable<string> lines, string footer) : base(title, null, Theme.S(520))
        {
            int w = Width, y = Theme.S(2);
            foreach (string line in lines)
            {
                // A line that is exactly "~" only adds S(10) of space. It is checked before the
                // prefix test, so it never becomes an empty neutral row.
                if (line == "~") { y += Theme.S(10); continue; }
                // A leading "!" gives a ✕ in Warn, a leading "~" a • in Muted, and anything else a
                // ✔ in Accent. Only one prefix is stripped, so "!~x" shows ✕ with "~x".
                bool noApply = line.StartsWith("!");
                bool neutral = line.StartsWith("~");
                string t = noApply || neutral ? line.Substring(1) : line;
                Label icon = new Label { Text = noApply ? "✕" : neutral ? "•" : "✔", Font = Theme.BodyBold, ForeColor = noApply ? Theme.Warn : neutral ? Theme.Muted : Theme.Accent, AutoSize = false, BackColor = Theme.Card };
                icon.SetBounds(Pad, y, Theme.S(22), Theme.S(24));
                int h = TextRenderer.MeasureText(t, Theme.Body, new Size(w - 2 * Pad - Theme.S(26), 0), TextFormatFlags.WordBreak).Height;
                Label lbl = new Label { Text = t, Font = Theme.Body, ForeColor = Theme.Text, AutoSize = false, BackColor = Theme.Card };
                lbl.SetBounds(Pad + Theme.S(26), y, w - 2 * Pad - Theme.S(26), h + Theme.S(2));
                Body.Controls.Add(icon); Body.Controls.Add(lbl);
                // Rows take at least S(26), and more when the wrapped text needs it.
                y += Math.Max(Theme.S(26), h + Theme.S(6));
            }
            if (!string.IsNullOrEmpty(footer))
            {
                y += Theme.S(8);
                int h = TextRenderer.MeasureText(footer, Theme.Small, new Size(w - 2 * Pad, 0), TextFormatFlags.WordBreak).Height;
                Label lbl = new Label { Text = footer, Font = Theme.Small, ForeColor = Theme.Warn, AutoSize = false, BackColor = Theme.Card };
                lbl.SetBounds(Pad, y, w - 2 * Pad, h + Theme.S(2));
                Body.Controls.Add(lbl);
                y += h + Theme.S(8);
            }
            // y now holds the bottom of the last row or of the footer.
            FitHeight(y + Theme.S(14));
            AcceptButton = AddFootButton(L.T("Fechar"), true, DialogResult.OK);
        }

        public static void Show(IWin32Window owner, string title, IEnumerable<string> lines, string footer = null)
        {
            using (ReportForm dlg = new ReportForm(title, lines, footer)) dlg.ShowCard(owner);
        }
    }
}

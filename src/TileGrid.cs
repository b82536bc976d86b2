using System;
using System.Windows.Forms;

namespace SolsaTec
{
    // Mosaico de cartões: em janela larga vão lado a lado, em janela estreita empilham.
    // Desloca automaticamente os cartões que estão abaixo quando um deles cresce (e recolhe).
    internal class TileGrid : DBPanel
    {
        public int MinTile = 200;

        public TileGrid()
        {
            BackColor = Theme.Bg;
            Margin = new Padding(0, 0, 0, Theme.S(8));
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // With no children or no width the grid collapses to one pixel rather than zero, so it
            // stays in the layout.
            int gap = Theme.S(8), n = Controls.Count;
            if (n == 0 || Width <= 0) { Height = 1; return; }
            // Columns fit as many MinTile-wide tiles as the width allows, capped at the tile
            // count. Example with scale 1: width 650, gap 8 gives 658/208 = 3 columns.
            int cols = Math.Max(1, Math.Min(n, (Width + gap) / (Theme.S(MinTile) + gap)));
            int w = (Width - gap * (cols - 1)) / cols;
            int y = 0, rowH = 0;
            for (int i = 0; i < n; i++)
            {
                Control c = Controls[i];
                int col = i % cols;
                if (col == 0 && i > 0) { y += rowH + gap; rowH = 0; }
                c.SetBounds(col * (w + gap), y, w, c.Height);
                rowH = Math.Max(rowH, c.Height);
            }
            int h = y + rowH;
            if (Height != h) Height = h;
        }
    }
}

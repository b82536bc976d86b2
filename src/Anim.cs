using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SolsaTec
{
    internal static class Ease
    {
        public static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;
        /// <summary>
        /// t is clamped to [0,1]. Example: t=0.5 gives 1-0.125=0.875.
        /// </summary>
        public static float OutCubic(float t) { t = Math.Max(0, Math.Min(1, t)); float u = 1 - t; return 1 - u * u * u; }
        public static float InOutCubic(float t)
        {
            t = Math.Max(0, Math.Min(1, t));
            // Cubic ease-in for the first half and mirrored ease-out for the second; both halves
            // give 0.5 at t=0.5.
            return t < 0.5f ? 4 * t * t * t : 1 - (float)Math.Pow(-2 * t + 2, 3) / 2;
        }
    }

    // Quadro de velatura que escurece a janela do app por trás de um dialogo modal
    internal class DimForm : Form
    {
        /// <summary>
        /// The Opacity the fade approaches; FadeTo sets it.
        /// </summary>
        float target;
        readonly Timer t = new Timer { Interval = 15 };
        public DimForm(Form over)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Color.Black;
            Opacity = 0;
            // The overlay covers only the owner's client area, in screen coordinates.
            Bounds = over.RectangleToScreen(over.ClientRectangle);
            t.Tick += (s, e) => {
                // Moves 30% of the remaining distance every 15 ms. From 0 toward 0.38 the steps
                // are 0.114, then 0.194, and so on. It snaps to the target once within 0.01 and
                // stops the timer.
                double v = Opacity + (target - Opacity) * 0.30;
                if (Math.Abs(v - target) < 0.01) { v = target; t.Stop(); }
                Opacity = v;
            };
        }
        /// <summary>
        /// The overlay must not take focus from the main window or the dialog.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        public void FadeTo(float o) { target = o; t.Start(); }
        /// <summary>
        /// The timer is not a child control, so it is disposed here.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) t.Dispose(); base.Dispose(disposing); }

        // Mostra o dialogo com a janela do app velada por tras.
        // No Wine/Mono o dialogo abre como sempre.
        public static DialogResult ShowDimmed(Form dialog, IWin32Window owner)
        {
            Control c = owner as Control;
            Form mf = (c != null ? c.FindForm() : null);
            // The overlay is used only over the visible, non-minimized main form, and not under
            // Mono.
            if (mf == null || mf != MainForm.Instance || !mf.Visible || mf.WindowState == FormWindowState.Minimized || Ease.IsMono)
                return dialog.ShowDialog(owner);
            using (var dim = new DimForm(mf))
            {
                dim.Show(mf);
                dim.FadeTo(0.38f);
                // The overlay is the dialog's owner, so the dialog stays above it.
                DialogResult r = dialog.ShowDialog(dim);
                // Focus goes back to the main form before the overlay is disposed.
                mf.Activate();
                return r;
            }
        }
    }
}

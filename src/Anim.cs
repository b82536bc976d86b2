/*
 * Provides animation helpers for a WinForms UI: cubic easing curves, a black overlay that fades in
 * over the main window while a modal dialog is open, and one shared timer that drives every
 * registered control. A control registered with Anim must implement IAnimated. On each tick, every
 * visible control gets one AnimTick call with a flag saying whether the cursor is over it.
 * Controls can use Step and Mix inside AnimTick to ease values and blend colours. Back finds the
 * colour a control sits on. DimForm runs its own timer to ease its opacity toward a target.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace SolsaTec
{
    internal static class Ease
    {
        /// <summary>
        /// True when the Mono runtime type can be loaded. ShowDimmed then skips the overlay.
        /// </summary>
        public static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;
        /// <summary>
        /// Clamps t to 0..1 and returns 1-(1-t)^3, so motion starts fast and settles; t=0.5 gives
        /// 1-0.125=0.875.
        /// </summary>
        public static float OutCubic(float t) { t = Math.Max(0, Math.Min(1, t)); float u = 1 - t; return 1 - u * u * u; }
        public static float InOutCubic(float t)
        {
            t = Math.Max(0, Math.Min(1, t));
            // The first half is 4t^3 (t=0.25 gives 0.0625). The second half mirrors it (t=0.75
            // gives 1-0.125/2=0.9375). Both halves meet at 0.5.
            return t < 0.5f ? 4 * t * t * t : 1 - (float)Math.Pow(-2 * t + 2, 3) / 2;
        }
    }

    // Quadro de velatura que escurece a janela do app por trás de um dialogo modal
    internal class DimForm : Form
    {
        /// <summary>
        /// The opacity the tick handler eases toward; FadeTo sets it.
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
            // Covers the owner's client area, converted to screen coordinates because this form is
            // top-level.
            Bounds = over.RectangleToScreen(over.ClientRectangle);
            t.Tick += (s, e) => {
                // Each tick closes 30% of the remaining gap; from 0 toward 0.38 it goes 0.114,
                // then 0.194. Within 0.01 it snaps to the target and stops the timer.
                double v = Opacity + (target - Opacity) * 0.30;
                if (Math.Abs(v - target) < 0.01) { v = target; t.Stop(); }
                Opacity = v;
            };
        }
        /// <summary>
        /// The overlay appears without taking focus, so activation stays where it is until the
        /// dialog opens.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        public void FadeTo(float o) { target = o; t.Start(); }
        protected override void Dispose(bool disposing) { if (disposing) t.Dispose(); base.Dispose(disposing); }

        // Mostra o dialogo com a janela do app velada por tras.
        // No Wine/Mono o dialogo abre como sempre.
        public static DialogResult ShowDimmed(Form dialog, IWin32Window owner)
        {
            Control c = owner as Control;
            Form mf = (c != null ? c.FindForm() : null);
            // Falls back to a plain modal dialog when the owner's form is not the main form, is
            // hidden or minimized, or when running on Mono.
            if (mf == null || mf != MainForm.Instance || !mf.Visible || mf.WindowState == FormWindowState.Minimized || Ease.IsMono)
                return dialog.ShowDialog(owner);
            using (var dim = new DimForm(mf))
            {
                dim.Show(mf);
                dim.FadeTo(0.38f);
                // The overlay owns the dialog, so the dialog stays above the veil.
                DialogResult r = dialog.ShowDialog(dim);
                // Reactivates the main form before the overlay that owned the dialog is disposed.
                mf.Activate();
                return r;
            }
        }
    }

    internal interface IAnimated
    {
        void AnimTick(bool hovered);
    }

    // Um único timer de UI anima todos os controles registrados, dizendo a cada um se o mouse está em cima.
    internal static class Anim
    {
        private static readonly List<Control> items = new List<Control>();
        private static Timer timer;

        public static void Register(Control c)
        {
            items.Add(c);
            c.Disposed += (s, e) => items.Remove(c);
            // The timer is created on the first registration and never stopped; later
            // registrations only join the list.
            if (timer != null) return;
            timer = new Timer { Interval = 15 };
            timer.Tick += (s, e) =>
            {
                Point mouse = Control.MousePosition;
                // Loops over a copy, because a Disposed handler removes items from the list.
                foreach (Control x in items.ToArray())
                {
                    // Skips controls without a handle or that are hidden; PointToClient needs a
                    // handle.
                    if (!x.IsHandleCreated || !x.Visible) continue;
                    // Each control's exception is caught and logged, so one failing control does
                    // not stop the rest.
                    try { ((IAnimated)x).AnimTick(x.ClientRectangle.Contains(x.PointToClient(mouse))); }
                    catch (Exception ex) { Log.Write("Anim: " + ex.Message); }
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Moves current a fraction of the gap toward target, snapping once within 0.01. Returns
        /// false only when already at target, so the caller can skip a repaint. With speed 0.25
        /// from 0 to 1: 0.25, then 0.4375.
        /// </summary>
        public static bool Step(ref float current, float target, float speed)
        {
            if (current == target) return false;
            float d = target - current;
            current = Math.Abs(d) < 0.01f ? target : current + d * speed;
            return true;
        }

        public static Color Mix(Color a, Color b, float t)
        {
            t = Math.Max(0, Math.Min(1, t));
            // Interpolates each channel linearly and truncates; black to white at 0.5 gives 127
            // per channel.
            return Color.FromArgb((int)(a.A + (b.A - a.A) * t), (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }

        // A cor por trás do controle: o cartão arredondado onde ele está ou o primeiro fundo opaco acima dele.
        public static Color Back(Control c)
        {
            for (Control p = c.Parent; p != null; p = p.Parent)
            {
                RoundPanel rp = p as RoundPanel;
                if (rp != null) return rp.Fill;
                // A RoundPanel answers with its Fill at any alpha. Other parents count only when
                // fully opaque; translucent ones are skipped.
                if (p.BackColor.A == 255) return p.BackColor;
            }
            // Used when no ancestor qualifies.
            return Theme.Bg;
        }
    }
}

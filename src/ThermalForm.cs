/*
 * Runs the processor stress test in a modal card, shows its live readings, and supplies the ring
 * gauge that displays them. The constructor lays out value labels beside a RingGauge. OnShown
 * starts ThermalTest.Run on a worker task; its samples are marshalled to the UI thread with
 * BeginInvoke and rendered by Show. Enter, Esc, the stop button and closing the window all lead to
 * Stop, which only cancels the token. The form really closes when the task's continuation sets
 * Result and finished and then calls Close.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolsaTec
{
    /// <summary>
    /// Teste de estresse modal de 20s. Mostra a temperatura do processador ao vivo
    /// e aceita Enter/Esc para interromper na hora. A temperatura é a do sensor
    /// do próprio Windows; em alguns PCs ele só reporta a placa-mãe, então a
    /// leitura é indicativa e o aplicativo deixa isso explícito em vez de
    /// inventar um número.
    /// </summary>
    internal class ThermalForm : ModalCard
    {
        /// <summary>
        /// Nominal clock in MHz, used for the subtitle and to turn each sample's Perf percentage
        /// into an effective clock.
        /// </summary>
        private readonly int baseMhz;
        /// <summary>
        /// Its token is shared with the worker; Stop cancels it and Dispose releases it.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private readonly RingGauge ring;
        private readonly Label usage;
        private readonly Label mhz;
        private readonly Label mhzSub;
        private readonly Label timeLbl;
        private readonly Label note;
        private readonly ProgressLine bar;
        private readonly ModernButton stopBtn;
        private bool started;
        private bool finished;
        /// <summary>
        /// Set once any sample carries a temperature. After that, samples without one leave the
        /// ring on the last temperature instead of switching to MHz.
        /// </summary>
        private bool sawTemp;

        /// <summary>
        /// Null when the test task faulted; otherwise the value ThermalTest.Run returned.
        /// </summary>
        public ThermalResult Result;

        public ThermalForm(int baseMhzValue)
            : base(L.T("Teste de temperatura"), L.T("Processador a 100% por 20 segundos. Ventoinhas acelerando é normal."), Theme.S(600))
        {
            baseMhz = baseMhzValue;
            int x = Pad;
            int top = Theme.S(6);

            ring = new RingGauge
            {
                Bounds = new Rectangle(x, top, Theme.S(210), Theme.S(210))
            };
            ring.Set(0f, "…", L.T("Temperatura"), Theme.Accent);

            int rightX = x + Theme.S(240);
            // Width of the right-hand column: the form width minus the column's left edge and a
            // right margin equal to Pad.
            int rw = Width - rightX - x;

            Func<string, int, Label> addLabel = (t, ty) =>
            {
                var l = new Label
                {
                    Text = t.ToUpperInvariant(),
                    Font = Theme.Small,
                    ForeColor = Theme.Muted,
                    AutoSize = false,
                    BackColor = Theme.Card,
                    Bounds = new Rectangle(rightX, ty, rw, Theme.S(20))
                };
                Body.Controls.Add(l);
                return l;
            };
            Func<int, Label> addValue = ty =>
            {
                var l = new Label
                {
                    Text = "—",
                    Font = Theme.Title,
                    ForeColor = Theme.Text,
                    AutoSize = false,
                    BackColor = Theme.Card,
                    Bounds = new Rectangle(rightX, ty, rw, Theme.S(40))
                };
                Body.Controls.Add(l);
                return l;
            };

            addLabel(L.T("Uso do processador"), top + Theme.S(4));
            usage = addValue(top + Theme.S(24));
            addLabel(L.T("Velocidade"), top + Theme.S(76));
            mhz = addValue(top + Theme.S(96));
            mhzSub = new Label
            {
                Text = L.F("base {0} MHz", baseMhz),
                Font = Theme.Small,
                ForeColor = Theme.Muted,
                AutoSize = false,
                BackColor = Theme.Card,
                Bounds = new Rectangle(rightX, top + Theme.S(136), rw, Theme.S(20))
            };
            Body.Controls.Add(mhzSub);

            timeLbl = new Label
            {
                Text = L.F("{0} s restantes", ThermalTest.Seconds),
                Font = Theme.Small,
                ForeColor = Theme.Muted,
                AutoSize = false,
                BackColor = Theme.Card,
                Bounds = new Rectangle(rightX, top + Theme.S(168), rw, Theme.S(20))
            };

            bar = new ProgressLine
            {
                Bounds = new Rectangle(rightX, top + Theme.S(192), rw, Theme.S(6))
            };

            note = new Label
            {
                Font = Theme.Small,
                ForeColor = Theme.Muted,
                AutoSize = false,
                BackColor = Theme.Card,
                Bounds = new Rectangle(x, top + Theme.S(226), Width - 2 * x, Theme.S(36))
            };

            Body.Controls.AddRange(new Control[] { ring, timeLbl, bar, note });
            FitHeight(top + Theme.S(268));

            FootNote.Text = L.T("Enter ou Esc param o teste na hora.");
            // DialogResult.None keeps the button from closing the dialog by itself; the click goes
            // to Stop instead.
            stopBtn = AddFootButton(L.T("Parar teste (Enter)"), true, DialogResult.None);
            stopBtn.Click += delegate { Stop(); };
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) { e.Handled = true; Stop(); }
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The guard keeps a repeated Shown from launching a second worker.
            if (started)
            {
                return;
            }
            started = true;

            CancellationToken token = cts.Token;
            Task.Run(() => ThermalTest.Run(
                    baseMhz,
                    s => {
                        // BeginInvoke throws once the handle is gone; swallowing that lets late
                        // samples from a closing form drop quietly.
                        try { BeginInvoke((Action)(() => Show(s))); }
                        catch { }
                    },
                    token))
                .ContinueWith(t => {
                    try
                    {
                        BeginInvoke((Action)(() => {
                            // A faulted task leaves Result null instead of rethrowing on the UI
                            // thread.
                            Result = t.Exception == null ? t.Result : null;
                            // finished must be set before Close, or OnFormClosing would turn the
                            // close into another cancel request.
                            finished = true;
                            DialogResult = DialogResult.OK;
                            Close();
                        }));
                    }
                    catch { }
                });
        }

        private void Show(ThermalSample s)
        {
            // Samples still queued when the test ends are ignored once finished is set.
            if (IsDisposed || finished)
            {
                return;
            }
            // A utilisation of zero shows a dash instead of 0%.
            usage.Text = s.Util > 0 ? Math.Round(s.Util).ToString("0", Fmt.Br) + "%" : "—";

            // For example, base 3600 MHz at Perf 85 gives round(3060.0) = 3060 MHz.
            int effectiveMhz = (int)Math.Round(baseMhz * s.Perf / 100.0);
            mhz.Text = s.Perf > 0 ? effectiveMhz.ToString("N0", Fmt.Br) + " MHz" : "—";
            // The warning color marks a clock below 95 percent of base after the first 5 seconds,
            // the slowdown the note describes; earlier samples are exempt.
            mhz.ForeColor = s.Perf > 0 && s.Elapsed > 5 && s.Perf < 95 ? Theme.Warn : Theme.Text;

            // Ceiling keeps the counter from showing 0 while time remains: with 20 s in total and
            // 12.3 s elapsed, 7.7 rounds up to 8.
            int remain = Math.Max(0, (int)Math.Ceiling(ThermalTest.Seconds - s.Elapsed));
            timeLbl.Text = remain == 1 ? L.T("1 s restante") : L.F("{0} s restantes", remain);
            // ProgressLine clamps this, so an elapsed time past the total still shows a full bar.
            bar.Value = (float)(s.Elapsed / ThermalTest.Seconds);

            // Without a temperature, the else branch fills the ring by Perf/130 capped at 1. A
            // clock at base (Perf 100) fills about 77%, and Perf 130 or more fills it completely.
            if (s.TempC.HasValue)
            {
                sawTemp = true;
                double t = s.TempC.Value;
                // 90 °C and above shows as bad, and 80 up to 90 shows as a warning.
                Color col = t >= 90 ? Theme.Bad : t >= 80 ? Theme.Warn : Theme.Accent;
                // The ring is scaled to 105 °C, so 84 °C fills 0.8 of the arc.
                ring.Set((float)(t / 105.0), t.ToString("0", Fmt.Br) + "°C", L.T("Temperatura"), col);
                note.Text = L.T("Temperatura lida do sensor do próprio Windows. Em alguns PCs ele mede a placa-mãe e não o processador.");
            }
            else if (!sawTemp)
            {
                // Sem sensor: usa o anel para mostrar a frequência efetiva, deixando claro o que é.
                ring.Set(Math.Min(1f, s.Perf / 130f),
                         s.Perf > 0 ? effectiveMhz.ToString("N0", Fmt.Br) : "—",
                         L.T("MHz"),
                         s.Perf > 0 && s.Elapsed > 5 && s.Perf < 95 ? Theme.Warn : Theme.Accent);
                note.Text = L.T("Este PC não informa a temperatura do processador ao Windows. O círculo mostra a velocidade real, que cai quando ele esquenta demais.");
            }
        }

        private void Stop()
        {
            // Presses after the first cancel, or after the test has ended, do nothing.
            if (finished || cts.IsCancellationRequested)
            {
                return;
            }
            cts.Cancel();
            stopBtn.Enabled = false;
            stopBtn.Text = L.T("Parando...");
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true consumes the key, so no further key handling runs for Enter or Esc.
            if (keyData == Keys.Return || keyData == Keys.Escape)
            {
                Stop();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Any close while the test runs, including the window's close button, becomes a cancel
            // request; the continuation's own Close then succeeds.
            if (!finished)
            {
                Stop();
                e.Cancel = true;   // só fecha quando o teste terminar de verdade
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                cts.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>Anel de progresso grande com o número no centro.</summary>
    internal class RingGauge : Control, IAnimated
    {
        private float value;
        private float shown;
        private string big = "";
        private string small = "";
        private Color color = Theme.Accent;

        public RingGauge()
        {
            SetStyle(ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            Anim.Register(this);
        }

        public void Set(float v, string bigText, string smallText, Color c)
        {
            // Only the target is clamped and stored here. The arc catches up through AnimTick,
            // while the texts and color change on the next paint.
            value = Math.Max(0f, Math.Min(1f, v));
            big = bigText;
            small = smallText;
            color = c;
            Invalidate();
        }

        public void AnimTick(bool hovered)
        {
            if (Anim.Step(ref shown, value, 0.12f))
            {
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Anim.Back(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // The box is inset by half the pen width plus 2 on each side, so the thick
            // round-capped stroke stays inside the control; a pen of 14 gives an inset of 9.
            int pen = Theme.S(14);
            // O anel é aberto em baixo.
            var box = new Rectangle(pen / 2 + 2, pen / 2 + 2, Width - pen - 4, Height - pen - 4);
            using (var track = new Pen(Theme.CardAlt, pen) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                // Angles run clockwise from the positive x axis, so a 270° sweep from 135° ends at
                // 45°, leaving a 90° gap at the bottom.
                g.DrawArc(track, box, 135, 270);
            }
            // Near zero the arc is skipped, since it would otherwise draw a lone round cap as a
            // dot.
            if (shown > 0.005f)
            {
                using (var p = new Pen(color, pen) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    // The sweep is proportional to shown; 0.5 draws 135° of the 270°.
                    g.DrawArc(p, box, 135, 270 * shown);
                }
            }

            // The large value sits slightly above center, with the caption drawn below it.
            TextRenderer.DrawText(g, big, Theme.Huge,
                new Rectangle(0, Height / 2 - Theme.S(34), Width, Theme.S(52)),
                Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, small, Theme.Small,
                new Rectangle(0, Height / 2 + Theme.S(18), Width, Theme.S(20)),
                Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}

/*
 * A topmost dialog asks whether the screen works at the given refresh rate and counts down from 15
 * seconds. Keep sets DialogResult.OK. Revert, Escape, or the countdown reaching zero set Cancel. A
 * one-second timer lowers the shared seconds field and calls UpdateText, which rewrites the
 * message label each tick.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolsaTec
{
    // Confirmação de troca de taxa de atualização (segurança: volta sozinho em 15s).
    internal class ConfirmDisplayForm : Form
    {
        private readonly Label lbl;
        private readonly Timer timer;
        /// <summary>
        /// Counts down from 15, so the label reads 15 s, 14 s and so on. It reaches 0 on the
        /// fifteenth tick.
        /// </summary>
        private int seconds = 15;

        public ConfirmDisplayForm(int hz)
        {
            Text = "solsaTec";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Card;
            ClientSize = new Size(Theme.S(460), Theme.S(170));

            Label title = Theme.Lbl(L.T("A tela está funcionando bem em ") + hz + L.T(" Hz?"),
                Theme.Subtitle, Theme.Text, true);
            title.Location = new Point(Theme.S(24), Theme.S(20));

            lbl = Theme.Lbl("", Theme.Body, Theme.Muted, false);
            lbl.Bounds = new Rectangle(Theme.S(24), Theme.S(56), Theme.S(412), Theme.S(44));

            Button keep = Theme.Btn(L.T("Manter"), true);
            Button revert = Theme.Btn(L.T("Reverter"), false);
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
                BackColor = Theme.Card
            };
            buttons.Controls.Add(keep);
            buttons.Controls.Add(revert);
            buttons.Location = new Point(Theme.S(24), Theme.S(116));
            buttons.Width = Theme.S(412);

            keep.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            revert.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            Controls.Add(title);
            Controls.Add(lbl);
            Controls.Add(buttons);
            // Enter keeps the new rate and Escape reverts, matching the two buttons' results.
            AcceptButton = keep;
            CancelButton = revert;

            timer = new Timer();
            timer.Interval = 1000;
            timer.Tick += delegate
            {
                seconds--;
                UpdateText();
                // The check runs after UpdateText, so the label briefly reads 0 s before the form
                // closes with Cancel.
                if (seconds <= 0)
                {
                    timer.Stop();
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
            };
            // Fills the label before the first tick, which comes only after a full second.
            UpdateText();
            timer.Start();
            // Ties the timer's lifetime to the form, so ticks stop once the dialog is gone.
            FormClosed += delegate { timer.Dispose(); };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Needs a window handle, so it runs here rather than in the constructor.
            Native.DarkTitleBar(Handle, Theme.Card);
        }

        private void UpdateText()
        {
            // Only the fixed sentence goes through L.T as one key. The number and unit are
            // appended untranslated.
            lbl.Text = L.T("Se a imagem estiver normal, clique em Manter. " +
                "Caso contrário, a taxa anterior volta automaticamente em ") + seconds + " s.";
        }
    }
}

/*
 * Keeps the app's look in one static place: a DPI factor that S uses to scale pixel sizes, a
 * 19-color palette chosen from the "theme" setting, fixed fonts, and small factories for buttons
 * and labels. Each color property reads the palette through P, which loads the palette on first
 * use. After the setting changes, Reload must be called, or the old colors stay in use. Sev maps a
 * Severity to one of those palette colors.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolsaTec
{
    /// <summary>
    /// Sev gives Problem, Warning and Info their own colors; Good, and any other value, falls
    /// through to Accent.
    /// </summary>
    internal enum Severity { Good, Info, Warning, Problem }

    internal enum Impact { Baixo, Medio, Alto }

    /// <summary>
    /// Aparência central: escala de DPI, paleta do tema (Configurações "theme": dark, light ou system),
    /// fontes e as fábricas do botão e do rótulo padrão. A paleta é relida por Reload quando o tema muda.
    /// </summary>
    internal static class Theme
    {
        /// <summary>
        /// -1 marks the factor as not yet measured; once S sets it, the factor is kept for the life
        /// of the process, so later DPI changes are not picked up.
        /// </summary>
        private static float scale = -1;

        public static int S(int px)
        {
            if (scale < 0)
            {
                // The factor is the screen's DPI divided by 96: at 144 DPI it is 1.5, so S(10)
                // returns 15. If reading the screen fails, the factor is 1 and sizes pass through
                // unchanged.
                try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiX / 96f; }
                catch { scale = 1; }
            }
            // Math.Round rounds halves to even: at a factor of 1.5, S(5) gives 7.5, which becomes
            // 8; at 1.25, S(2) gives 2.5, which becomes 2.
            return (int)Math.Round(px * scale);
        }

        public static string Mode
        {
            // Any stored value other than "light" or "system", including no value at all, reads as
            // "dark".
            get { string m = Settings.Get("theme"); return m == "light" || m == "system" ? m : "dark"; }
        }

        // "system" segue o tema de apps do Windows (AppsUseLightTheme = 0 é escuro).
        public static bool SystemDark()
        {
            // A missing value falls back to 0 through ??, so it is also treated as dark.
            return (Reg.GetInt("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "AppsUseLightTheme") ?? 0) == 0;
        }

        /// <summary>
        /// Stays null until the first Reload; P fills it on demand.
        /// </summary>
        private static Color[] pal;
        public static bool Dark { get; private set; }

        public static void Reload()
        {
            Dark = Mode == "dark" || (Mode == "system" && SystemDark());
            // Both arrays hold 19 colors in the same order, and each position matches the P(i)
            // call of a property below, so a new color must go into the same position in both
            // arrays.
            pal = Dark
                ? new[] { Hex(0x111318), Hex(0x1B1E25), Hex(0x262A33), Hex(0x2F343E), Hex(0xE8EAED), Hex(0x9AA0AA), Hex(0x5F6570),
                          Hex(0x22C55E), Hex(0x4ADE80), Hex(0x06210F), Hex(0x60A5FA), Hex(0xF59E0B), Hex(0xEF4444), Hex(0x4B5563),
                          Hex(0x3D434F), Hex(0x55606E), Hex(0x173A26), Hex(0x172B45), Hex(0x3D2A0B) }
                : new[] { Hex(0xF3F4F6), Hex(0xFFFFFF), Hex(0xEEF0F3), Hex(0xDCDFE4), Hex(0x15181D), Hex(0x5B6270), Hex(0x9CA3AF),
                          Hex(0x16A34A), Hex(0x15803D), Hex(0xFFFFFF), Hex(0x2563EB), Hex(0xD97706), Hex(0xDC2626), Hex(0xB8BEC8),
                          Hex(0xC8CDD5), Hex(0xA3AAB5), Hex(0xDCFCE7), Hex(0xDBEAFE), Hex(0xFEF3C7) };
        }

        /// <summary>
        /// Splits a 0xRRGGBB integer into its channels with full opacity; for example, 0x102030
        /// gives red 16, green 32 and blue 48.
        /// </summary>
        private static Color Hex(int rgb) { return Color.FromArgb(255, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255); }
        private static Color P(int i) { if (pal == null) Reload(); return pal[i]; }

        public static Color Bg { get { return P(0); } }
        public static Color Card { get { return P(1); } }
        public static Color CardAlt { get { return P(2); } }
        public static Color Border { get { return P(3); } }
        public static Color Text { get { return P(4); } }
        public static Color Muted { get { return P(5); } }
        public static Color Faint { get { return P(6); } }
        public static Color Accent { get { return P(7); } }
        public static Color AccentHover { get { return P(8); } }
        public static Color OnAccent { get { return P(9); } }
        public static Color Info { get { return P(10); } }
        public static Color Warn { get { return P(11); } }
        public static Color Bad { get { return P(12); } }
        public static Color ChartBar { get { return P(13); } }
        public static Color ToggleOffHover { get { return P(14); } }
        public static Color ToggleLocked { get { return P(15); } }
        public static Color BadgeHighBg { get { return P(16); } }
        public static Color BadgeMedBg { get { return P(17); } }
        public static Color BadgeRebootBg { get { return P(18); } }

        /// <summary>
        /// Each font is created once and shared by every caller; the sizes are in points and do not
        /// pass through S.
        /// </summary>
        public static readonly Font Title = new Font("Segoe UI", 17f, FontStyle.Bold);
        public static readonly Font Subtitle = new Font("Segoe UI", 12.5f, FontStyle.Bold);
        public static readonly Font Body = new Font("Segoe UI", 9.75f);
        public static readonly Font BodyBold = new Font("Segoe UI", 9.75f, FontStyle.Bold);
        public static readonly Font Small = new Font("Segoe UI", 8.75f);
        public static readonly Font Icon = new Font("Segoe MDL2 Assets", 11f);
        public static readonly Font IconBig = new Font("Segoe MDL2 Assets", 20f);
        public static readonly Font Huge = new Font("Segoe UI", 28f, FontStyle.Bold);

        public static Button Btn(string text, bool primary = false)
        {
            // Returned as a plain Button, so a caller can set Primary only through this parameter
            // unless it casts the result.
            return new ModernButton { Text = text, Primary = primary };
        }

        public static Label Lbl(string text, Font font, Color color, bool autoSize)
        {
            // A transparent background lets the label show whatever its parent paints behind it.
            return new Label { Text = text, Font = font, ForeColor = color, AutoSize = autoSize, BackColor = Color.Transparent };
        }

        public static Color Sev(Severity s)
        {
            return s == Severity.Problem ? Bad : s == Severity.Warning ? Warn : s == Severity.Info ? Info : Accent;
        }
    }
}

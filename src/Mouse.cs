namespace SolsaTec
{
    // Aceleração do mouse ("Aumentar precisão do ponteiro"): configuração global lida e gravada com SystemParametersInfo
    // (SPI_GETMOUSE/SPI_SETMOUSE), com gravação no perfil e broadcast da mudança.
    static class Mouse
    {
        const uint SPI_GETMOUSE = 3, SPI_SETMOUSE = 4;
        const uint SPIF_UPDATEINIFILE = 1, SPIF_SENDCHANGE = 2;

        static int[] Current()
        {
            // SPI_GETMOUSE fills three ints: two thresholds and the acceleration flag; on failure
            // all stay zero, reading as acceleration off.
            var v = new int[3];
            try { Native.SystemParametersInfo(SPI_GETMOUSE, 0, v, 0); }
            catch { }
            return v;
        }

        /// <summary>
        /// Index 2 is the acceleration flag; any nonzero value counts as on.
        /// </summary>
        public static bool AccelOn() => Current()[2] != 0;

        public static void Apply(int[] v) => Native.SystemParametersInfo(SPI_SETMOUSE, 0, v, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);

        public static void SetAccel(bool on)
        {
            var current = Current();
            // Turning on writes 6, 10, 1 as the thresholds and flag; turning off writes all zeros.
            Apply(on ? new[] { 6, 10, 1 } : new[] { 0, 0, 0 });
            // The previous three values are saved joined by "|", for example "6|10|1", so undo can
            // restore them exactly.
            History.Add(L.T("Jogos"), (on ? L.T("Ativou") : L.T("Desativou")) + L.T(" a aceleração do mouse (Aumentar precisão do ponteiro)"), "MOUSE", string.Join("|", current));
        }
    }
}

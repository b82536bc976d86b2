/*
 * Reads and changes registry values for Game Mode, background game recording, hardware GPU
 * scheduling and SSD TRIM. Each getter maps the stored DWORD, or its absence, to a state. Each
 * setter writes the matching value through Reg.SetWithUndo along with a category and a
 * description.
 */
using Microsoft.Win32;

namespace SolsaTec
{
    /// <summary>
    /// Gaming and disk tweaks. Every write goes through Reg.SetWithUndo.
    /// </summary>
    static class Tweaks
    {
        private const string GameBar = @"Software\Microsoft\GameBar";
        private const string GameDvr = @"Software\Microsoft\Windows\CurrentVersion\GameDVR";
        private const string GfxDrv = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";
        private const string FileSys = @"SYSTEM\CurrentControlSet\Control\FileSystem";

        public static bool GameModeOn()
        {
            int? v = Reg.GetInt("HKCU", GameBar, "AutoGameModeEnabled");
            return v == null || v.Value != 0; // default is on
        }
        public static void SetGameMode(bool on)
        {
            Reg.SetWithUndo("HKCU", GameBar, "AutoGameModeEnabled", on ? 1 : 0, RegistryValueKind.DWord, L.T("Jogos"), on ? L.T("Ativou o Modo de Jogo") : L.T("Desativou o Modo de Jogo"));
        }

        public static bool BackgroundRecordingOn()
        {
            int? v = Reg.GetInt("HKCU", GameDvr, "HistoricalCaptureEnabled");
            // Only a stored 1 counts as on, and a missing value reads as off.
            return v != null && v.Value == 1;
        }
        public static void SetBackgroundRecording(bool on)
        {
            Reg.SetWithUndo("HKCU", GameDvr, "HistoricalCaptureEnabled", on ? 1 : 0, RegistryValueKind.DWord, L.T("Jogos"), on ? L.T("Ativou a gravação em segundo plano") : L.T("Desativou a gravação em segundo plano (Xbox Game Bar)"));
        }

        public static int HagsMode()
        {
            // Returns the raw stored value, or 0 when it is absent. SetHags writes 2 to turn
            // scheduling on and 1 to turn it off.
            return Reg.GetInt("HKLM", GfxDrv, "HwSchMode") ?? 0;
        }
        public static void SetHags(bool on)
        {
            Reg.SetWithUndo("HKLM", GfxDrv, "HwSchMode", on ? 2 : 1, RegistryValueKind.DWord, L.T("Jogos"), (on ? L.T("Ativou") : L.T("Desativou")) + L.T(" o agendamento de GPU acelerado por hardware (requer reiniciar)"));
        }

        public static bool TrimEnabled()
        {
            int? v = Reg.GetInt("HKLM", FileSys, "DisableDeleteNotification");
            // TRIM counts as enabled when the value is absent or 0. This class only ever writes 0
            // to it.
            return v == null || v.Value == 0;
        }
        public static void EnableTrim()
        {
            Reg.SetWithUndo("HKLM", FileSys, "DisableDeleteNotification", 0, RegistryValueKind.DWord, L.T("Disco"), L.T("Ativou o TRIM do SSD"));
        }
    }
}

/*
 * Reads and toggles one flag inside the semicolon-separated DirectXUserGlobalSettings string under
 * the current user's GPU preferences key. State turns the flag into a three-way code, and Set
 * rewrites the string while keeping every other entry.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SolsaTec
{
    // Otimizações para jogos em janela: flag SwapEffectUpgradeEnable dentro do valor DirectXUserGlobalSettings (REG_SZ)
    // em HKCU\Software\Microsoft\DirectX\UserGpuPreferences.
    static class WindowedGames
    {
        const string Key = @"Software\Microsoft\DirectX\UserGpuPreferences";
        const string Val = "DirectXUserGlobalSettings";

        public static int State() // 2 = ligado, 1 = flag presente mas desligado, 0 = valor ou flag ausente
        {
            string cur = Reg.Get("HKCU", Key, Val) as string;
            if (cur == null) return 0;
            var m = Regex.Match(cur, @"SwapEffectUpgradeEnable=(\d)");
            if (!m.Success) return 0;
            // Only the first digit after the key is read: "=1" gives 2 and any other digit gives
            // 1.
            return m.Groups[1].Value == "1" ? 2 : 1;
        }

        public static void Set(bool on)
        {
            // Blank entries and every existing entry for this flag are dropped before one fresh
            // entry is appended. So "A=1;SwapEffectUpgradeEnable=0;" with on becomes
            // "A=1;SwapEffectUpgradeEnable=1;", and an absent value starts from empty.
            var parts = (Reg.Get("HKCU", Key, Val) as string ?? "").Split(';')
                .Select(p => p.Trim()).Where(p => p != "" && !p.StartsWith("SwapEffectUpgradeEnable=", System.StringComparison.OrdinalIgnoreCase)).ToList();
            parts.Add("SwapEffectUpgradeEnable=" + (on ? "1" : "0"));
            Reg.SetWithUndo("HKCU", Key, Val, string.Join(";", parts) + ";", RegistryValueKind.String,
                L.T("Jogos"), (on ? L.T("Ativou") : L.T("Desativou")) + L.T(" as Otimizações para jogos em janela"));
        }
    }
}

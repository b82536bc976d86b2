/*
 * Reads and writes two per-game registry tweaks and shows them as a page of switches. GameTweaks
 * checks and sets a per-executable GPU preference string under the current user. It also sets a
 * CPU priority value under Image File Execution Options, keyed by the executable's file name.
 * Every write goes through Reg.SetWithUndo so it lands in History, and Revert undoes those History
 * entries instead of writing old values back. GamesPage loads the game list on a worker thread,
 * then builds a summary row, an optional hard-disk warning and one row per game whose switch calls
 * Apply or Revert and then re-reads the registry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SolsaTec
{
    /// <summary>
    /// Ajustes por jogo: placa de vídeo dedicada e prioridade alta do processador.
    /// </summary>
    internal static class GameTweaks
    {
        /// <summary>
        /// Value names under this key are full executable paths; each value is a
        /// semicolon-terminated settings string that Apply edits without discarding its other
        /// entries.
        /// </summary>
        private const string GpuKey = @"Software\Microsoft\DirectX\UserGpuPreferences";
        /// <summary>
        /// The trailing backslash lets the executable's file name be appended directly, followed by
        /// \PerfOptions.
        /// </summary>
        private const string Ifeo = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\";

        /// <summary>
        /// Nomes de arquivo genéricos. Se um deles entrasse na lista, mudar a prioridade
        /// afetaria todos os jogos que usassem o mesmo nome, porque a chave em
        /// Image File Execution Options é só o nome do .exe, não o caminho completo.
        /// </summary>
        private static readonly string[] Generic = { "game.exe", "launcher.exe", "client.exe",
            "start.exe", "main.exe", "app.exe", "play.exe", "win64.exe", "bin.exe",
            "run.exe", "setup.exe", "explorer.exe", "steam.exe" };

        /// <summary>
        /// Null means not yet detected; after the first read the answer is kept for the rest of the
        /// process, so a hardware change is not seen until restart.
        /// </summary>
        private static bool? multiGpu;
        /// <summary>true só em notebook/desktop com mais de uma placa de vídeo.
        /// Em PC com uma placa só o ajuste de placa não faz ESCOLHA nenhuma.</summary>
        public static bool MultiGpu
        {
            get
            {
                if (multiGpu == null)
                {
                    // Any WMI failure makes the answer false, so the GPU tweak is then neither
                    // checked, shown nor applied.
                    try
                    {
                        // Counts only controllers whose PNPDeviceID starts with PCI\; a null ID
                        // converts to an empty string and adds nothing, and two or more PCI
                        // adapters make the result true.
                        int n = 0;
                        using (var s = new System.Management.ManagementObjectSearcher("root\\cimv2",
                            "SELECT PNPDeviceID FROM Win32_VideoController"))
                            foreach (System.Management.ManagementBaseObject o in s.Get())
                                if (Convert.ToString(o["PNPDeviceID"])
                                        .StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase)) n++;
                        multiGpu = n > 1;
                    }
                    catch { multiGpu = false; }
                }
                return multiGpu.Value;
            }
        }

        /// <summary>Tem prioridade (nome próprio, não é genérico)?</summary>
        public static bool CanPriority(GameInfo g)
        {
            // The file name is lowercased before the exact comparison because every Generic entry
            // is lowercase; Game.EXE matches game.exe, so the result is false and no priority
            // change is offered.
            return !Array.Exists(Generic, delegate(string n) { return n == g.ExeName.ToLowerInvariant(); });
        }

        public static bool GpuOn(GameInfo g)
        {
            // True only when the stored string contains GpuPreference=2; with its semicolon, the
            // entry Apply writes; a missing or non-string value reads as off.
            object v = Reg.Get("HKCU", GpuKey, g.Exe);
            string s = v as string;
            return s != null && Regex.IsMatch(s, @"GpuPreference=2;");
        }

        public static bool PriorityOn(GameInfo g)
        {
            // Only the value 3, the one Apply writes, counts as on; a missing key gives null and
            // any other number also reads as normal priority.
            int? v = Reg.GetInt("HKLM", Ifeo + g.ExeName + @"\PerfOptions", "CpuPriorityClass");
            return v == 3;
        }

        public static bool IsOptimized(GameInfo g)
        {
            // Each tweak counts only where it applies: on a single-GPU machine the GPU half is
            // skipped, and for a generic file name the priority half is skipped, so a game with
            // both skipped is always reported as optimized.
            return (!MultiGpu || GpuOn(g)) && (!CanPriority(g) || PriorityOn(g));
        }

        /// <summary>Aplica. Cada mudança entra no Histórico com Desfazer próprio.</summary>
        public static void Apply(GameInfo g)
        {
            // Each half is written only while it is off, so applying twice adds no duplicate
            // History entries.
            if (MultiGpu && !GpuOn(g))
            {
                string cur = Reg.Get("HKCU", GpuKey, g.Exe) as string ?? "";
                // Strips any existing preference entry before appending the new one and keeps the
                // rest: Other=1;GpuPreference=1; becomes Other=1;GpuPreference=2;, and an empty
                // value becomes just GpuPreference=2;.
                string novo = Regex.Replace(cur, @"GpuPreference=\d+;?", "") + "GpuPreference=2;";
                Reg.SetWithUndo("HKCU", GpuKey, g.Exe, novo, RegistryValueKind.String,
                    L.T("Jogos"), L.F("{0}: usar a placa de vídeo dedicada", g.Name));
            }
            if (CanPriority(g) && !PriorityOn(g))
            {
                // The key uses only the executable's file name, which is why CanPriority must
                // first rule out generic names.
                Reg.SetWithUndo("HKLM", Ifeo + g.ExeName + @"\PerfOptions", "CpuPriorityClass", 3, RegistryValueKind.DWord,
                    L.T("Jogos"), L.F("{0}: prioridade alta do processador", g.Name));
            }
        }

        public static void Revert(GameInfo g)
        {
            string gpuId = "HKCU\u001f" + GpuKey + "\u001f" + g.Exe + "\u001f";
            string prioId = "HKLM\u001f" + Ifeo + g.ExeName + @"\PerfOptions" + "\u001f" + "CpuPriorityClass" + "\u001f";
            // Pela ORDEM INVERSA.
            IEnumerable<Change> mudancas = History.Items.Where(delegate(Change c) {
                // Only changes that can still be undone and are of type REG are taken; the prefix
                // comparison ignores case, as registry names do.
                return c.CanUndo && c.UndoType == "REG"
                    && (c.UndoData.StartsWith(gpuId, StringComparison.OrdinalIgnoreCase)
                     || c.UndoData.StartsWith(prioId, StringComparison.OrdinalIgnoreCase));
            });
            // Undoing newest first lets each undo restore the state that existed before that
            // change; ToList copies the matches before any undo runs, so History.Items is not
            // enumerated lazily while undos are performed.
            foreach (Change c in mudancas.Reverse().ToList()) History.Undo(c);
        }

        /// <summary>Otimiza em lote.</summary>
        public static int ApplyAll(List<GameInfo> games)
        {
            // Counts games that were not optimized before Apply ran; this is the number shown in
            // the confirmation message.
            int n = 0;
            foreach (GameInfo g in games)
                if (!IsOptimized(g)) { Apply(g); n++; }
            return n;
        }

        public static bool AllOptimized(List<GameInfo> games)
        {
            // An empty list gives true.
            return games.TrueForAll(IsOptimized);
        }
    }

    internal class GamesPage : PageBase
    {
        /// <summary>
        /// Null until the first load completes, then replaced as a whole on each reload.
        /// </summary>
        private List<GameInfo> games;

        public GamesPage()
            : base(L.T("Jogos"), L.T("Seus jogos instalados, com os ajustes que deixam cada um mais rápido."))
        {
            UseStack();
            Button reload = Theme.Btn(L.T("Procurar de novo"), false);
            // The header button always forces a new scan.
            reload.Click += delegate { Reload(true); };
            HeaderActions.Controls.Add(reload);
        }

        /// <summary>
        /// Set during a load so a second click or page show while scanning is ignored instead of
        /// starting a parallel scan.
        /// </summary>
        private bool loading;

        public override void OnPageShown()
        {
            // Scans only on the first visit; later visits keep the existing list until the user
            // asks to search again.
            if (games == null) Reload(true);
        }

        private async void Reload(bool rescan)
        {
            if (loading) return;
            loading = true;
            // The placeholder row stays visible while the scan runs.
            ClearStack();
            AddRow(L.T("Procurando jogos…"),
                L.T("Steam, Epic Games, Riot, Battle.net, EA e Ubisoft."), Theme.Border);
            try
            {
                // The scan runs on a thread-pool thread; after the await, the code continues on
                // the UI thread, so Build can touch controls.
                games = await System.Threading.Tasks.Task.Run(delegate { return GameLib.Get(rescan); });
            }
            catch (Exception e)
            {
                Log.Write("Jogos: " + e);
                // A failed scan is logged and shown as an empty library instead of leaving games
                // null for Build.
                games = new List<GameInfo>();
            }
            // Reset before Build, so an exception there cannot leave later reloads blocked.
            loading = false;
            Build();
        }

        private void Build()
        {
            ClearStack();
            // Read once per build and passed to every row, so all rows and the summary use the
            // same answer.
            bool multi = GameTweaks.MultiGpu;

            if (games.Count == 0)
            {
                AddRow(L.T("Nenhum jogo encontrado"),
                    L.T("O solsaTec procura jogos instalados pela Steam, Epic Games, Riot, Battle.net, EA e Ubisoft. Jogos de outras lojas ainda não aparecem aqui."),
                    Theme.Border);
                return;
            }

            // The optimized count drives the summary text, the accent stripe when every game is
            // done, and disables the batch button when nothing remains.
            int opt = games.Count(GameTweaks.IsOptimized);
            Button all = Theme.Btn(L.T("Otimizar todos os jogos"), true);
            all.Enabled = opt < games.Count;
            all.Click += delegate
            {
                // Opens one History group so the whole batch can be undone as a package; EndGroup
                // sits in finally so the group is closed even if the batch throws.
                History.BeginGroup(L.T("Jogos: otimizar todos"));
                int n = 0;
                try { Guarded(delegate { n = GameTweaks.ApplyAll(games); return true; }); }
                finally { History.EndGroup(); }
                // Rebuilds all rows so switches and counts show the new registry state.
                Build();
                if (n > 0)
                    MessageBox.Show(FindForm(),
                        L.F("{0} jogos otimizados. Vale na próxima vez que cada jogo abrir.", n)
                        + "\n\n" + L.T("Para voltar como estava: Histórico → Desfazer pacote."),
                        "solsaTec", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            string msg = multi
                ? L.T("Otimizar = o jogo sempre roda na placa de vídeo dedicada (nunca na integrada) e com prioridade alta no processador, na frente de navegador, Discord e outros programas.")
                : L.T("Otimizar = o jogo roda com prioridade alta no processador, na frente de navegador, Discord e outros programas. Seu PC tem uma placa de vídeo só, então não precisa escolher placa.");
            AddRow(games.Count == 1 ? L.T("1 jogo encontrado") : L.F("{0} jogos encontrados", games.Count),
                L.F("{0} de {1} otimizados. ", opt, games.Count) + msg,
                opt == games.Count ? Theme.Accent : Theme.Border, all);

            // -------- Jogo em disco mecânico --------
            List<GameInfo> hdd = games.Where(delegate(GameInfo g) { return g.OnHdd; }).ToList();
            // Names at most four games; with six on a hard disk the text shows the first four
            // followed by an ellipsis.
            if (hdd.Count > 0)
                AddRow(hdd.Count == 1 ? L.T("1 jogo está em HD") : L.F("{0} jogos estão em HD", hdd.Count),
                    string.Join(", ", hdd.Take(4).Select(delegate(GameInfo g) { return g.Name; }).ToArray())
                    + (hdd.Count > 4 ? "…" : "") + ". "
                    + L.T("Em HD os mapas e texturas carregam devagar e o jogo pode travar ao entrar em áreas novas. Mova para um SSD pelo próprio launcher (na Steam: Propriedades → Arquivos instalados → Mover pasta de instalação)."),
                    Theme.Warn);

            AddSection(L.T("Biblioteca"));
            foreach (GameInfo g in games) AddGame(g, multi);
        }

        private void AddGame(GameInfo g, bool multi)
        {
            ToggleSwitch sw = new ToggleSwitch();
            InfoRow row = new InfoRow(g.Name, "", Theme.Border);
            if (g.OnHdd) row.AddAction(new Badge(L.T("HD"), Theme.BadgeRebootBg, Theme.Warn));
            // Ícone da pasta entra antes do interruptor.
            Label folder = new Label
            {
                Text = "\uE838", Font = Theme.Icon, ForeColor = Theme.Muted, AutoSize = true,
                Cursor = Cursors.Hand, BackColor = Color.Transparent,
                Margin = new Padding(Theme.S(8), Theme.S(3), Theme.S(4), 0)
            };
            folder.MouseEnter += delegate { folder.ForeColor = Theme.Text; };
            folder.MouseLeave += delegate { folder.ForeColor = Theme.Muted; };
            folder.Click += delegate
            {
                // Opens Explorer with the executable selected, only while the file still exists;
                // the path is quoted so spaces survive.
                if (File.Exists(g.Exe)) Proc.Open("explorer.exe", "/select,\"" + g.Exe + "\"");
            };
            row.AddAction(folder);
            row.AddAction(sw);
            Stack.Controls.Add(row);

            // Refreshes switch, stripe and detail text from the registry; called once at creation
            // and again after each toggle.
            Action show = delegate
            {
                bool on = GameTweaks.IsOptimized(g);
                sw.Checked = on;
                row.Stripe = on ? Theme.Accent : Theme.Border;
                List<string> parts = new List<string> { g.Launcher + " · " + g.ExeName };
                // The GPU part appears only on multi-GPU machines, matching what IsOptimized
                // checks.
                if (multi) parts.Add(GameTweaks.GpuOn(g) ? L.T("placa dedicada") : L.T("placa: o Windows escolhe"));
                if (!GameTweaks.CanPriority(g)) parts.Add(L.T("prioridade: nome de arquivo genérico, não alterado"));
                else parts.Add(GameTweaks.PriorityOn(g) ? L.T("prioridade alta") : L.T("prioridade normal"));
                row.Detail = string.Join(" · ", parts);
            };
            show();

            sw.Toggled += delegate
            {
                // The target is the opposite of the switch's current state; show() then resets
                // Checked from the registry, so the switch ends up showing what was actually
                // written.
                bool target = !sw.Checked;
                Guarded(delegate
                {
                    if (target) GameTweaks.Apply(g); else GameTweaks.Revert(g);
                    return true;
                });
                show();
            };
        }
    }
}

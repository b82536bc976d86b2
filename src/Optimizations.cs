/*
 * Builds the list of tweak rows (Opt) that the app can show and apply. Each row pairs text and
 * metadata with delegates that read live state (IsOn) and change it (TurnOn, TurnOff). Build
 * decides which rows exist from the context's hardware, games, adapters and cleanup size. It
 * computes Recommended once, from the state at build time, while IsOn queries again each time it
 * is called. ForProfile picks rows for a profile number that also indexes ProfileNames and
 * ProfileDesc, and Weight scores rows by impact. LastCleanupFreed is the only mutable shared
 * state, and only the cleanup row writes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace SolsaTec
{
    static class Optimizations
    {
        /// <summary>
        /// Maps an impact level to its translated label. Baixo, and any value other than Medio or
        /// Alto, falls to the default branch and reads as low impact.
        /// </summary>
        public static string ImpactText(Impact i)
        {
            switch (i)
            {
                case Impact.Medio: return L.T("Impacto médio");
                case Impact.Alto: return L.T("Impacto alto");
                default: return L.T("Impacto baixo");
            }
        }

        /// <summary>
        /// Holds the bytes freed by the latest run of the cleanup row's TurnOn, as returned through
        /// BusyForm.Run. It keeps its old value until that row runs again, so it is only meaningful
        /// after a cleanup.
        /// </summary>
        public static long LastCleanupFreed;

        // profile: 0 Equilibrado, 1 Competitivo, 2 Extremo. -1 fica fora dos perfis.
        public static List<Opt> Build(Ctx c)
        {
            var list = new List<Opt>();
            var hw = c.Hw;

            // Adds one row per display that reports a maximum rate above zero. Each foreach
            // iteration gets its own m, so every row's delegates act on their own monitor.
            // Recommended and Title use the rates that were read when Build ran.
            foreach (var m in hw.Displays)
            {
                if (m.MaxHz <= 0) continue;
                list.Add(new Opt
                {
                    Id = "monitor" + m.Index, Profile = 0, Category = L.T("Desempenho"),
                    Impact = Impact.Alto, Recommended = m.CanGoHigher,
                    Title = m.CanGoHigher
                        ? m.Label + L.T(": usar ") + m.MaxHz + L.T(" Hz (hoje ") + m.Hz + L.T(" Hz)")
                        : m.Label + ": " + m.Hz + L.T(" Hz (máximo)"),
                    Desc = L.T("Imagem e mouse muito mais fluidos. Volta sozinho se você não confirmar em 15 s."),
                    Details = L.T("O Windows às vezes deixa monitores de 120/144/165 Hz rodando a 60 Hz. O solsaTec testa a taxa máxima que o monitor informa para a resolução atual e pede confirmação."),
                    IsOn = delegate
                    {
                        // Lists the displays again and matches by Device instead of trusting the
                        // captured m. A monitor that is no longer listed counts as on, so a
                        // disconnected display is not offered again.
                        var cur = Display.List().FirstOrDefault(x => x.Device == m.Device);
                        return cur == null || !cur.CanGoHigher;
                    },
                    TurnOn = delegate(IWin32Window o) { return RefreshRateFix.Run(o, m); }
                });
            }

            // ---------- Desempenho ----------
            long sz;
            var ps = Pagefile.Read(out sz);
            if (ps != Pagefile.State.Unknown)
            {
                // A pagefile counts as good when it is None, system-managed, or Custom with a size
                // of at least 4096 in the unit that Pagefile.Read returns. IsOn repeats this test
                // on a fresh read, so the two must change together. An Unknown state adds no row.
                bool good = ps == Pagefile.State.None || ps == Pagefile.State.SystemManaged
                    || (ps == Pagefile.State.Custom && sz >= 4096);
                list.Add(new Opt
                {
                    Id = "pagefile", Profile = 0, Category = L.T("Desempenho"), Impact = Impact.Alto, Reboot = true,
                    Recommended = !good,
                    Title = L.T("Arquivo de paginação gerenciado pelo Windows"),
                    Desc = L.T("Evita jogos fechando sozinhos e travamentos quando a memória enche. Atual: ") + Pagefile.Describe(ps, sz).ToLowerInvariant() + ".",
                    Details = L.T("Desativar ou limitar o arquivo de paginação é uma \"dica\" comum na internet que causa instabilidade. O mais seguro é deixar o Windows gerenciar."),
                    IsOn = delegate { long s; var st = Pagefile.Read(out s); return st == Pagefile.State.None || st == Pagefile.State.SystemManaged || (st == Pagefile.State.Custom && s >= 4096); },
                    TurnOn = delegate(IWin32Window o) { Pagefile.SetAuto(); return true; }
                });
            }

            // The TRIM row exists only when at least one disk is an SSD. Recommended is read once
            // here, while IsOn reads again on each call.
            if (hw.Disks.Any(d => d.IsSsd))
                list.Add(new Opt
                {
                    Id = "trim", Profile = 0, Category = L.T("Desempenho"), Impact = Impact.Medio,
                    Recommended = !Tweaks.TrimEnabled(),
                    Title = L.T("TRIM do SSD ativo"),
                    Desc = L.T("Mantém o SSD rápido e aumenta a vida útil."),
                    Details = L.T("O TRIM avisa o SSD quais blocos foram apagados. Deveria estar sempre ativo; alguns programas antigos desligam."),
                    IsOn = delegate { return Tweaks.TrimEnabled(); },
                    TurnOn = delegate(IWin32Window o) { Tweaks.EnableTrim(); return true; }
                });

            // This row is desktop-only and has Profile -1, so ForProfile never selects it. It is
            // recommended only when the context captured an active plan GUID and that plan is not
            // a performance plan. TurnOff switches to the Balanced plan.
            if (!hw.IsLaptop)
                list.Add(new Opt
                {
                    Id = "power", Profile = -1, Category = L.T("Desempenho"), Impact = Impact.Baixo,
                    ShowInOptimize = false, HomeDefault = false,
                    Recommended = c.PlanGuid != null && !Power.IsPerformance(c.PlanGuid, c.PlanName),
                    Title = L.T("Plano de energia Alto desempenho"),
                    Desc = L.T("O processador responde mais rápido a picos de uso. Consumo um pouco maior."),
                    IsOn = delegate { string n; return Power.IsPerformance(Power.ActiveGuid(out n), n); },
                    TurnOn = delegate(IWin32Window o) { return Diagnostics.ApplyHighPerformance(o); },
                    TurnOff = delegate(IWin32Window o) { return Diagnostics.ApplyPlan(Power.Balanced, L.T("Equilibrado")); }
                });

            // Added only when some NVIDIA GPU has a driver and NvidiaProfile reports itself
            // available.
            if (hw.Gpus.Any(g => g.Vendor == "NVIDIA" && !g.NoDriver) && NvidiaProfile.Available)
            {
                bool laptop = hw.IsLaptop;
                // Drops desktop-only items on laptops, so Details lists only the items for this
                // machine type. The same captured laptop flag goes to IsApplied and Apply.
                var applicable = NvidiaProfile.Items().Where(i => !(i.DesktopOnly && laptop)).ToList();
                list.Add(new Opt
                {
                    Id = "nvidia", Profile = -1, Category = L.T("Placa de vídeo"), Impact = Impact.Alto,
                    Title = L.T("Perfil competitivo da NVIDIA"),
                    Desc = L.T("Ajusta o Painel de Controle da NVIDIA (configurações 3D globais) para menos atraso e FPS mais estável."),
                    Details = string.Join("\n", applicable.Select(i => "• " + i.Name + ": " + i.Why)) + "\n\n" + L.T("Limite de FPS, DSR, GPU do OpenGL e GPUs do CUDA não são alterados. O valor anterior de cada item fica salvo: desligar volta exatamente como estava."),
                    IsOn = delegate { return NvidiaProfile.IsApplied(laptop); },
                    TurnOn = delegate(IWin32Window o) { return NvidiaProfile.Apply(laptop); },
                    TurnOff = delegate(IWin32Window o) { return NvidiaProfile.Undo(); }
                });
            }

            // Every games delegate shares the same captured list, so IsOn, TurnOn and TurnOff all
            // act on the games found when Build ran. Zero games means no row. The Title uses the
            // singular text for exactly one game.
            var games = c.Games;
            if (games.Count > 0)
                list.Add(new Opt
                {
                    Id = "games", Profile = 1, Category = L.T("Jogos"), Impact = Impact.Medio,
                    Recommended = !GameTweaks.AllOptimized(games),
                    Title = games.Count == 1 ? L.T("1 jogo da biblioteca otimizado") : L.F("{0} jogos da biblioteca otimizados", games.Count),
                    Desc = GameTweaks.MultiGpu ? L.T("Cada jogo instalado roda sempre na placa de vídeo dedicada e com prioridade alta no processador.") : L.T("Cada jogo instalado roda com prioridade alta no processador, na frente dos programas em segundo plano."),
                    Details = L.T("Encontrados na Steam, Epic, Riot, Battle.net, EA e Ubisoft. Detalhes de cada jogo na aba Jogos."),
                    IsOn = delegate { return GameTweaks.AllOptimized(games); },
                    TurnOn = delegate(IWin32Window o) { GameTweaks.ApplyAll(games); return true; },
                    TurnOff = delegate(IWin32Window o) { foreach (var g in games) GameTweaks.Revert(g); return true; }
                });

            list.Add(new Opt
            {
                Id = "gamemode", Profile = 0, Category = L.T("Jogos"), Impact = Impact.Medio,
                Title = L.T("Modo de Jogo do Windows"), Recommended = !Tweaks.GameModeOn(),
                Desc = L.T("Prioriza o jogo aberto e impede instalações do Windows Update durante a partida."),
                IsOn = delegate { return Tweaks.GameModeOn(); },
                TurnOn = delegate(IWin32Window o) { Tweaks.SetGameMode(true); return true; },
                TurnOff = delegate(IWin32Window o) { Tweaks.SetGameMode(false); return true; }
            });

            // This row is on when recording is off, so Recommended and IsOn are inverted relative
            // to BackgroundRecordingOn, and TurnOn passes false.
            list.Add(new Opt
            {
                Id = "bgrec", Profile = 0, Category = L.T("Jogos"), Impact = Impact.Medio,
                Title = L.T("Sem gravação em segundo plano (Game Bar)"), Recommended = Tweaks.BackgroundRecordingOn(),
                Desc = L.T("Para de gravar os últimos minutos de jogo o tempo todo, o que consome GPU e disco."),
                Details = L.T("Gravar manualmente com Win+Alt+R continua funcionando."),
                IsOn = delegate { return !Tweaks.BackgroundRecordingOn(); },
                TurnOn = delegate(IWin32Window o) { Tweaks.SetBackgroundRecording(false); return true; },
                TurnOff = delegate(IWin32Window o) { Tweaks.SetBackgroundRecording(true); return true; }
            });

            // Added only when hw.Build is at least 22000. Recommended and IsOn both compare
            // WindowedGames.State() with 2, so they stay consistent.
            if (hw.Build >= 22000)
                list.Add(new Opt
                {
                    Id = "windowed", Profile = 1, Category = L.T("Jogos"), Impact = Impact.Medio,
                    Title = L.T("Otimizações para jogos em janela"), Recommended = WindowedGames.State() != 2,
                    Desc = L.T("Menos input lag em jogos DirectX 10/11 em janela ou janela sem bordas: a imagem vai direto para a tela, como em tela cheia."),
                    Details = L.T("Troca o modo antigo de apresentação da imagem (blt) pelo modo flip, que pula uma etapa do Windows e reduz o atraso."),
                    IsOn = delegate { return WindowedGames.State() == 2; },
                    TurnOn = delegate(IWin32Window o) { WindowedGames.Set(true); return true; },
                    TurnOff = delegate(IWin32Window o) { WindowedGames.Set(false); return true; }
                });

            // No Profile and no Recommended are set here, so this row keeps Opt's defaults for
            // both. It also asks for a reboot.
            list.Add(new Opt
            {
                Id = "hags", Category = L.T("Jogos"), Impact = Impact.Baixo, Reboot = true,
                Title = L.T("Agendamento de GPU acelerado por hardware"),
                Desc = L.T("Pode reduzir a latência em alguns PCs; necessário para Geração de Quadros (DLSS 3 / FSR 3)."),
                Details = L.T("O efeito varia de PC para PC: em alguns o input lag diminui, em outros aumenta. Teste no seu jogo com e sem, e fique com o melhor."),
                IsOn = delegate { return Tweaks.HagsMode() == 2; },
                TurnOn = delegate(IWin32Window o) { Tweaks.SetHags(true); return true; },
                TurnOff = delegate(IWin32Window o) { Tweaks.SetHags(false); return true; }
            });

            list.Add(new Opt
            {
                Id = "mouse", Profile = 1, Category = L.T("Jogos"), Impact = Impact.Medio,
                Title = L.T("Sem aceleração do mouse"),
                Desc = L.T("Desliga \"Aumentar precisão do ponteiro\": o mesmo movimento da mão leva a mira sempre ao mesmo lugar."),
                Details = L.T("Com a aceleração, o cursor anda mais quando você move o mouse rápido, o que atrapalha a memória muscular. É o padrão em jogos competitivos."),
                IsOn = delegate { return !Mouse.AccelOn(); },
                TurnOn = delegate(IWin32Window o) { Mouse.SetAccel(false); return true; },
                TurnOff = delegate(IWin32Window o) { Mouse.SetAccel(true); return true; }
            });

            // ---------- Rede ----------
            foreach (var a in c.Adapters)
            {
                // An adapter missing from c.NetPowerSaving gets no row.
                if (!c.NetPowerSaving.ContainsKey(a.Guid)) continue;
                // The adapter GUID in Id keeps each adapter's row distinct. Each iteration
                // captures its own a, so the delegates act on that adapter.
                list.Add(new Opt
                {
                    Id = "netps_" + a.Guid, Profile = 1, Category = L.T("Rede"), Impact = Impact.Baixo, Reboot = true,
                    Title = L.T("Sem economia de energia: ") + a.Name,
                    Desc = L.T("Impede o Windows de desligar o adaptador, o que em alguns causa picos de ping."),
                    Details = a.Desc + L.T(". Se você usa Wake-on-LAN para ligar o PC pela rede, deixe desligado."),
                    IsOn = delegate { return !Net.PowerSavingOn(a.Guid); },
                    TurnOn = delegate(IWin32Window o) { return Net.DisablePowerSaving(a); },
                    TurnOff = delegate(IWin32Window o) { return Net.EnablePowerSaving(a); }
                });
            }

            // ---------- Manutenção ----------
            list.Add(new Opt
            {
                Id = "autoclean", Profile = 2, Category = L.T("Manutenção"), Impact = Impact.Baixo,
                Title = L.T("Limpeza automática semanal"),
                Desc = L.T("Todo domingo às 12h, sem abrir janela. Nunca esvazia a Lixeira."),
                Details = "Limpa temporários, cache de atualizações e relatórios de erro. Se mover o solsaTec.exe de pasta, ative de novo.",
                IsOn = delegate { return AutoClean.Exists(); },
                TurnOn = delegate(IWin32Window o) { return AutoClean.Create(); },
                TurnOff = delegate(IWin32Window o)
                {
                    // Records the removal in History only when AutoClean.Remove reports success.
                    // The same boolean is returned unchanged.
                    bool ok = AutoClean.Remove();
                    if (ok) History.AddInfo(L.T("Limpeza"), L.T("Desativou a limpeza automática semanal"));
                    return ok;
                }
            });

            if (!hw.IsLaptop)
            {
                // The hibernation file size is read once, only for the Title. At zero or below,
                // the Title has no size suffix.
                long hb = Hibernation.FileSize();
                list.Add(new Opt
                {
                    Id = "hiber", Profile = 2, Category = L.T("Manutenção"), Impact = Impact.Baixo,
                    Title = L.T("Hibernação desligada") + (hb > 0 ? L.T(" (libera ") + Fmt.Size(hb) + ")" : ""),
                    Desc = "Apaga o hiberfil.sys. Desliga também a Inicialização Rápida.",
                    Details = L.T("Em desktops a hibernação quase nunca é usada. O PC pode levar alguns segundos a mais para ligar do zero; reiniciar continua igual."),
                    IsOn = delegate { return !Hibernation.Enabled(); },
                    TurnOn = delegate(IWin32Window o) { return Hibernation.Disable(); },
                    TurnOff = delegate(IWin32Window o)
                    {
                        // Re-enables hibernation through powercfg with a 30000 timeout argument.
                        // Only exit code 0 counts as success, and only then is History written.
                        bool ok = Proc.Run(Paths.Sys("powercfg.exe"), "/h on", 30000, null).ExitCode == 0;
                        if (ok) History.AddInfo(L.T("Limpeza"), L.T("Reativou a hibernação"));
                        return ok;
                    }
                });
            }

            // A desktop-only row with Profile 1 that is hidden from Optimize and has no TurnOff.
            // IsOn checks whether the active plan looks like the ultimate plan.
            if (!hw.IsLaptop)
                list.Add(new Opt
                {
                    Id = "ultimate", Profile = 1, Category = L.T("Desempenho"), Impact = Impact.Baixo,
                    ShowInOptimize = false,
                    Title = L.T("Plano de energia Desempenho máximo"),
                    Desc = L.T("Também remove as pequenas pausas de economia do processador. Mais consumo parado."),
                    IsOn = delegate { string n; return Power.LooksUltimate(Power.ActiveGuid(out n), n); },
                    TurnOn = delegate(IWin32Window o) { return Diagnostics.ApplyUltimate(o); }
                });

            // ---------- Raros ----------
            AdvancedOpts.Add(list, c);

            // A limpeza não aparece no plano do Otimizar; aqui vira uma linha na lista.
            if (c.CleanupBytes >= 300 * 1024 * 1024)
            {
                // The threshold is 300 * 1024 * 1024 = 314,572,800 bytes, and below it no cleanup
                // row is added. IsOn always returns false, so a caller testing it always sees the
                // row as not applied, even right after it runs.
                list.Add(new Opt
                {
                    Id = "cleanup", Profile = 0, Category = L.T("Limpeza"), Impact = Impact.Medio, Recommended = true,
                    ShowInOptimize = false,
                    Title = L.T("Limpar ") + Fmt.Size(c.CleanupBytes) + L.T(" de arquivos temporários"),
                    Desc = L.T("Temporários, cache de atualizações e relatórios de erro. Não toca nos seus arquivos."),
                    IsOn = delegate { return false; },
                    TurnOn = delegate(IWin32Window o)
                    {
                        // Runs the default cleanup inside BusyForm and stores its result in
                        // LastCleanupFreed. TurnOn reports true whatever amount was freed.
                        LastCleanupFreed = BusyForm.Run(o, L.T("Limpando arquivos temporários..."), delegate { return Cleanup.RunDefault(); });
                        return true;
                    }
                });
            }
            // Rows come back in insertion order: monitors, performance, games, network,
            // maintenance, the AdvancedOpts rows, then cleanup last.
            return list;
        }

        /// <summary>
        /// Scores a row by impact: Alto 12, Medio 5, anything else 2. For example, one Alto row
        /// plus two Baixo rows sum to 12 + 2 + 2 = 16.
        /// </summary>
        public static int Weight(Opt o)
        {
            return o.Impact == Impact.Alto ? 12 : (o.Impact == Impact.Medio ? 5 : 2);
        }

        /// <summary>
        /// Both arrays are indexed by the same profile number as Opt.Profile and must keep the same
        /// order and length. Their texts are translated once, when the class's static fields are
        /// initialized.
        /// </summary>
        public static readonly string[] ProfileNames = { L.T("Equilibrado"), L.T("Competitivo"), L.T("Extremo") };
        public static readonly string[] ProfileDesc = {
            L.T("Só correções seguras para qualquer PC."),
            L.T("Equilibrado + menos input lag: mouse sem aceleração, Desempenho máximo, USB e rede sem economia de energia."),
            L.T("Tudo o que se aplica ao seu PC, incluindo ajustes com pequenas trocas.") };

        public static List<Opt> ForProfile(List<Opt> all, int profile, Func<Opt, bool> isOn)
        {
            // Profiles are cumulative: profile 1 returns rows with Profile 0 or 1, and profile 2
            // returns rows 0 through 2. Rows with -1 never match, and rows that the caller's isOn
            // reports as already on are left out. A negative profile yields an empty list.
            return all.Where(o => o.Profile >= 0 && o.Profile <= profile && !isOn(o)).ToList();
        }
    }
}

/*
 * Builds the diagnostic screen's list of findings from a hardware snapshot (Hw) and several live
 * system queries. Each finding pairs a severity and text with optional action buttons. Run calls
 * one topic method per area (RAM, disks, GPU, chipset, power plan, tweaks, pagefile, startup,
 * uptime, network and monitor refresh rates) through a wrapper that drops nulls and logs errors,
 * so a failing topic only loses its own findings. Many checks emit a Good finding under the same
 * Key as the matching problem, so a Key names a topic rather than a fault. Actions are closures
 * run later with an owner window, and the power-plan helpers record every successful change
 * through History.Add.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SolsaTec
{
    // Um achado geral do diagnóstico. Key usa o Id do gargalo quando o problema é o mesmo.
    internal class Finding
    {
        public string Key = "", Title = "", Detail = "";
        public Severity Sev;
        /// <summary>
        /// Filled from the params array passed to F, so a finding created without buttons has an
        /// empty list rather than null.
        /// </summary>
        public List<FindingAction> Actions = new List<FindingAction>();
    }

    // Botão de um achado; Modifies = altera o sistema (a linha de ajuste do Avançado já cobre).
    internal class FindingAction
    {
        public string Text;
        public bool Modifies;
        /// <summary>
        /// Returns whether the action went through. Most actions shown here always return true; the
        /// power-saver button returns ApplyPlan's result.
        /// </summary>
        public Func<IWin32Window, bool> Act;
        /// <summary>
        /// Only forwards to Act, so a FindingAction built without Act throws when clicked.
        /// </summary>
        public bool Run(IWin32Window owner) { return Act(owner); }
    }

    static class Diagnostics
    {
        /// <summary>
        /// Rebuilt on every read. Each sentence goes through L.T separately and the pieces are
        /// concatenated.
        /// </summary>
        public static string XmpHelp
        {
            get
            {
                return L.T("Como ativar o XMP / EXPO (perfil de velocidade da RAM):\n\n")
                    + L.T("1. Reinicie o PC e entre na BIOS (geralmente a tecla Del ou F2 logo ao ligar).\n")
                    + L.T("2. Procure a opção XMP (Intel), EXPO ou DOCP (AMD/ASUS) ou A-XMP (MSI).\n")
                    + L.T("3. Selecione o Perfil 1, salve e saia (normalmente F10).\n\n")
                    + L.T("Isso só faz a memória trabalhar na velocidade para a qual ela foi vendida.\n")
                    + L.T("Se o PC não ligar depois da mudança, ele normalmente volta sozinho ao padrão após algumas tentativas. ")
                    + L.T("Se não voltar, basta limpar a CMOS (veja o manual da placa-mãe).\n\n")
                    + L.T("Em notebooks essa opção normalmente não existe — a RAM já vem configurada pelo fabricante.");
            }
        }

        /// <summary>
        /// Shorthand used by every topic; the variable actions array becomes the Actions list.
        /// </summary>
        private static Finding F(string key, Severity sev, string title, string detail, params FindingAction[] actions)
        {
            return new Finding { Key = key, Sev = sev, Title = title, Detail = detail, Actions = actions.ToList() };
        }

        private static FindingAction A(string text, bool modifies, Func<IWin32Window, bool> act)
        {
            return new FindingAction { Text = text, Modifies = modifies, Act = act };
        }

        // Cada tópico entra só quando o dado pôde ser lido; um tópico que falha fica de fora.
        public static List<Finding> Run(Hw hw)
        {
            var list = new List<Finding>();
            // The factory runs inside the try and AddRange enumerates there too, so exceptions
            // thrown lazily by iterator topics (yield return) are caught and logged by message
            // instead of aborting Run.
            Action<Func<IEnumerable<Finding>>> topic = f =>
            {
                try { list.AddRange(f().Where(x => x != null)); }
                catch (Exception ex) { Log.Write("Diagnóstico: " + ex.Message); }
            };

            topic(() => Ram(hw));
            topic(() => Disks(hw));
            topic(() => Gpu(hw));
            // Both return a single Finding or null. Wrapping them in an array reuses the wrapper,
            // whose null filter removes absent ones. If AmdChipset throws while the array is
            // built, PowerPlan is never evaluated.
            topic(() => new[] { AmdChipset(hw), PowerPlan(hw) });
            topic(() => Tweaked(hw));
            // Same pattern: an exception in PagefileFinding or StartupFinding also drops the
            // findings that follow it in this array.
            topic(() => new[] { PagefileFinding(), StartupFinding(), UptimeFinding() });
            topic(() => Network());
            // Displays whose MaxHz is 0 get no finding. Keys include the display index so each
            // monitor has its own entry, and the fix action hands that monitor to
            // RefreshRateFix.Run.
            topic(() => hw.Displays.Where(m => m.MaxHz > 0).Select(m => m.CanGoHigher
                ? F("hz_" + m.Index, Severity.Problem, m.Label + L.T(" está em ") + m.Hz + L.T(" Hz, mas suporta ") + m.MaxHz + " Hz",
                    L.T("Esta é uma das melhorias mais perceptíveis: imagem e mouse bem mais fluidos. O solsaTec testa a nova taxa e volta sozinho para a anterior se você não confirmar em 15 segundos."),
                    A(L.T("Usar ") + m.MaxHz + " Hz", true, o => RefreshRateFix.Run(o, m)))
                : F("hz_" + m.Index, Severity.Good, m.Label + ": " + m.Hz + " Hz", L.T("Já está na maior taxa de atualização disponível nesta resolução."))));
            return list;
        }

        private static IEnumerable<Finding> Ram(Hw hw)
        {
            // The first module supplies the type, configured speed and part number for the JEDEC
            // hint and the Good text; only the slow check looks at every module.
            RamModule r = hw.Ram.FirstOrDefault();
            if (r != null)
            {
                // A module counts as slow when it runs below 90% of its rated speed. Example:
                // rated 3200, configured 2666, and 2666 < 2880 gives a Warning; 2933 would pass.
                // Modules reporting 0 for either value are ignored.
                RamModule slow = hw.Ram.FirstOrDefault(x => x.Speed > 0 && x.Configured > 0 && x.Configured < x.Speed * 0.9);
                // True for type 26 at or below 2400 MT/s or type 34 at or below 4800 MT/s, judged
                // from the first module only.
                bool jedec = (r.Type == 26 && r.Configured <= 2400) || (r.Type == 34 && r.Configured <= 4800);
                // Checked in order: a slow module wins, then the XMP hint (desktops only),
                // otherwise Good. A laptop at a default speed therefore gets the Good result under
                // ram_slow.
                if (slow != null)
                    yield return F("ram_slow", Severity.Warning, L.T("Memória RAM abaixo da velocidade nominal (") + slow.Configured + " / " + slow.Speed + L.T(" MT/s)"),
                        L.T("A RAM está trabalhando mais devagar do que foi fabricada para trabalhar. Ativar o XMP/EXPO na BIOS costuma dar ganho real em jogos. O solsaTec não mexe na BIOS — mostramos o passo a passo."));
                else if (jedec && !hw.IsLaptop)
                    yield return F("ram_xmp", Severity.Info, L.T("RAM em ") + r.Configured + L.T(" MT/s — verifique se o XMP/EXPO está ativo"),
                        L.T("Essa é a velocidade padrão de segurança. Se os seus pentes forem vendidos como mais rápidos (veja a etiqueta ou o modelo ") + r.Part + L.T("), ative o XMP/EXPO na BIOS."));
                else
                    yield return F("ram_slow", Severity.Good, L.T("RAM na velocidade correta (") + r.Configured + L.T(" MT/s)"), L.T("A memória está trabalhando na velocidade nominal."));

                // r is non-null here, so the count is at least 1. Exactly one module gives a
                // Warning; any other count gives Good.
                yield return hw.Ram.Count == 1
                    ? F("ram_single", Severity.Warning, L.T("Memória em canal único (1 pente)"),
                        L.T("Com 2 pentes iguais (dual channel) a banda de memória dobra — ganho visível em jogos, principalmente com vídeo integrado. Vale a pena se o seu PC tiver um slot livre."))
                    : F("ram_single", Severity.Good, hw.Ram.Count + L.T(" pentes de RAM instalados"), L.T("Configuração compatível com dual channel."));
            }
            if (hw.RamTotal > 0)
            {
                // Bytes to GiB. Under 7.5 gives a Warning, from 7.5 to under 15 gives Info, and 15
                // or more gives Good. For example, 8 GiB reported as about 7.8 lands in Info, and
                // 16 GiB reported as 15.9 is Good.
                double gb = hw.RamTotal / 1073741824.0;
                yield return gb < 15
                    ? F("ram_low", gb < 7.5 ? Severity.Warning : Severity.Info, L.T("Pouca memória RAM (") + Fmt.GB(hw.RamTotal) + ")",
                        L.T("Para o Windows 11 com navegador e jogos, 16 GB é o recomendado hoje. Com 8 GB ou menos, fechar programas em segundo plano ajuda bastante."))
                    : F("ram_low", Severity.Good, L.T("Memória RAM") + ": " + Fmt.GB(hw.RamTotal), L.T("Adequado para este computador."));
            }
        }

        private static IEnumerable<Finding> Disks(Hw hw)
        {
            var list = new List<Finding>();
            // Drive letter plus colon, reused in the finding text; the backslash is appended only
            // for DriveInfo.
            string drive = hw.SystemDrive + ":";
            try
            {
                var di = new DriveInfo(drive + "\\");
                long free = di.AvailableFreeSpace, total = di.TotalSize;
                // Integer percentage: 40 GB free of 500 GB gives 8, which is a Warning; under 5 is
                // a Problem. A zero total adds nothing, and any DriveInfo failure is swallowed so
                // the per-disk checks still run.
                if (total > 0)
                    list.Add(free * 100 / total < 15
                        ? F("disk_space", free * 100 / total < 5 ? Severity.Problem : Severity.Warning,
                            L.T("Pouco espaço livre no ") + drive + L.T(": quase cheio (") + Fmt.Size(free) + L.T(" livres)"),
                            L.T("Com pouco espaço o Windows fica lento, atualizações falham e jogos travam. Deixe pelo menos 15% livre."),
                            A(L.T("Ir para Limpeza"), false, o => { MainForm.Instance.Navigate("limpeza"); return true; }))
                        : F("disk_space", Severity.Good, L.T("Espaço em disco OK (") + Fmt.Size(free) + L.T(" livres)"),
                            drive + L.T(": com espaço suficiente.") + " " + L.T("O ideal é manter pelo menos 15% do disco livre.")));
            }
            catch { }

            // The checks are independent, so one disk can add several findings. Two disks failing
            // the same check produce findings with the same Key.
            foreach (DiskInfo d in hw.Disks)
            {
                // Health code 2 is reported only for the disk marked as the system disk.
                if (d.IsSystem && d.Health == 2)
                    list.Add(F("disk_health", Severity.Problem, L.T("O disco do Windows está reportando problemas de saúde"),
                        d.Name + L.T(" — status: ") + d.HealthText + L.T(". Faça backup dos seus arquivos importantes o quanto antes.")));
                if (d.Errors > 0)
                    list.Add(F("disk_errors", Severity.Problem, d.Name + L.T(" com erros de leitura/gravação"),
                        d.Errors + L.T(" erros não corrigidos registrados pelo próprio disco. Faça backup dos arquivos importantes.")));
                // Wear from 70% gives a Warning and from 90% a Problem, with the advice chosen by
                // the same 90 threshold.
                if (d.IsSsd && d.Wear >= 70)
                    list.Add(F("ssd_wear", d.Wear >= 90 ? Severity.Problem : Severity.Warning, L.T("SSD ") + d.Name + L.T(" perto do fim da vida útil (") + d.Wear + L.T("% usado)"),
                        d.Wear >= 90 ? L.T("Faça backup e planeje a troca deste SSD.") : L.T("Ainda funciona normalmente, mas vale manter backup em dia.")));
                if (d.IsSsd && d.Temperature >= 70)
                    list.Add(F("ssd_hot", Severity.Warning, d.Name + L.T(" quente (") + d.Temperature + " °C)",
                        L.T("SSDs reduzem a velocidade acima de ~70 °C. Melhore a ventilação ou use um dissipador no NVMe.")));
            }
            DiskInfo sys = hw.SystemDisk;
            // Compares Media to the exact string "HDD"; a null SystemDisk skips the check.
            if (sys != null && sys.Media == "HDD")
                list.Add(F("hdd", Severity.Warning, L.T("Windows instalado em HD (disco mecânico)"),
                    L.T("Trocar por um SSD é, de longe, a melhoria com maior impacto: o Windows inicia e abre programas várias vezes mais rápido.")));
            return list;
        }

        private static IEnumerable<Finding> Gpu(Hw hw)
        {
            foreach (GpuInfo g in hw.Gpus)
            {
                // Only GPUs with a DriverUrl get the site button; otherwise an empty array leaves
                // the finding without actions.
                var site = g.DriverUrl == null ? new FindingAction[0] : new[] { A(L.T("Site oficial"), false, o => { Proc.Open(g.DriverUrl); return true; }) };
                if (g.NoDriver)
                    yield return F("gpu_nodriver", Severity.Problem, L.T("Driver de vídeo: ") + g.Name,
                        L.T("O Windows está usando o driver básico: sem aceleração 3D e com desempenho muito baixo. Instale o driver oficial."), site);
                else if (g.DriverDate.HasValue && (DateTime.Now - g.DriverDate.Value).TotalDays > 365)
                    yield return F("gpu_old", Severity.Info, L.T("Driver de vídeo com mais de 1 ano (") + g.DriverDate.Value.ToString(L.T("dd/MM/yyyy"), Fmt.Br) + ")",
                        g.Name + L.T(" — versão ") + g.FriendlyVersion + L.T(". Drivers novos costumam trazer ganhos e correções para jogos recentes."), site);
                else if (g.DriverDate.HasValue)
                    yield return F("gpu_old", Severity.Good, L.T("Driver de vídeo recente"), g.Name + L.T(" — versão ") + g.FriendlyVersion);
            }
        }

        private static Finding AmdChipset(Hw hw)
        {
            // Only CPU names containing "AMD" (any case) are checked. The null return is removed
            // by Run's filter.
            if (hw.Cpu.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) < 0) return null;
            if (Chipset.AmdInstalled())
                return F("amd_chipset", Severity.Good, L.T("Driver de chipset AMD instalado"), L.T("O processador está com o software de chipset oficial."));
            // The X3D case raises severity to Problem and adds the V-Cache sentence ahead of the
            // general text.
            bool x3d = hw.Cpu.IndexOf("X3D", StringComparison.OrdinalIgnoreCase) >= 0;
            return F("amd_chipset", x3d ? Severity.Problem : Severity.Warning, L.T("Driver de chipset AMD não encontrado"),
                (x3d ? L.T("Nos Ryzen X3D ele é essencial: inclui o otimizador que coloca os jogos nos núcleos com 3D V-Cache. ") : "")
                + L.T("O driver de chipset oficial da AMD melhora o gerenciamento de energia e a distribuição de tarefas entre os núcleos."),
                A(L.T("Baixar no site da AMD"), false, o => { Proc.Open(Chipset.AmdUrl); return true; }));
        }

        private static Finding PowerPlan(Hw hw)
        {
            // ActiveGuid returns the GUID and gives the plan name through name. A null GUID means
            // no finding.
            string name, guid = Power.ActiveGuid(out name);
            if (guid == null) return null;
            if (guid == Power.Saver)
                return F("power_saver", Severity.Warning, L.T("Plano de energia em Economia"),
                    L.T("O plano de economia limita bastante o processador. Para uso normal, o Equilibrado é o recomendado."),
                    A(L.T("Usar Equilibrado"), true, o => ApplyPlan(Power.Balanced, L.T("Equilibrado"))));
            // Every plan other than Saver counts as Good. The detail carries the performance-plan
            // tip only on desktops not already on a performance plan; otherwise it is empty.
            return F("power_saver", Severity.Good, L.T("Plano de energia: ") + name,
                !hw.IsLaptop && !Power.IsPerformance(guid, name) ? L.T("Em desktops, os planos de desempenho deixam o processador responder mais rápido a picos de uso. Ganho pequeno mas real em jogos; consumo um pouco maior.") : "");
        }

        // Achados que espelham os ajustes do Avançado: as ações alteram o sistema.
        private static IEnumerable<Finding> Tweaked(Hw hw)
        {
            // TRIM is only checked when at least one disk is an SSD.
            if (hw.Disks.Any(d => d.IsSsd))
                yield return Tweaks.TrimEnabled()
                    ? F("trim", Severity.Good, L.T("TRIM do SSD ativo"), L.T("O SSD está configurado corretamente."))
                    : F("trim", Severity.Problem, L.T("TRIM do SSD está desativado"), L.T("O TRIM mantém o SSD rápido e aumenta sua vida útil. Deveria estar sempre ativo."),
                        A(L.T("Ativar TRIM"), true, o => { Tweaks.EnableTrim(); return true; }));
            yield return Tweaks.GameModeOn()
                ? F("gamemode", Severity.Good, L.T("Modo de Jogo ativado"), L.T("O Windows prioriza o jogo que está aberto."))
                : F("gamemode", Severity.Warning, L.T("Modo de Jogo desativado"), L.T("O Modo de Jogo do Windows prioriza o jogo aberto e evita que atualizações rodem durante a partida."),
                    A(L.T("Ativar"), true, o => { Tweaks.SetGameMode(true); return true; }));
            if (Tweaks.BackgroundRecordingOn())
                yield return F("bgrec", Severity.Warning, L.T("Gravação em segundo plano ligada (Xbox Game Bar)"),
                    L.T("O Windows fica gravando os últimos minutos de jogo o tempo todo, o que consome desempenho da GPU e do disco. Desativar não impede gravar manualmente (Win+Alt+R)."),
                    A(L.T("Desativar"), true, o => { Tweaks.SetBackgroundRecording(false); return true; }));
            // Only for builds 22000 and up. A state of 2 counts as enabled; any other value offers
            // the activation button.
            if (hw.Build >= 22000)
                yield return WindowedGames.State() == 2
                    ? F("windowed", Severity.Good, L.T("Otimizações para jogos em janela ativadas"), L.T("Menos input lag em jogos no modo janela."))
                    : F("windowed", Severity.Info, L.T("Otimizações para jogos em janela desligadas"), L.T("Recurso do Windows 11 que reduz o input lag em jogos DirectX 10/11 em modo janela ou janela sem bordas."),
                        A(L.T("Ativar"), true, o => { WindowedGames.Set(true); return true; }));
        }

        private static Finding PagefileFinding()
        {
            long max;
            // max comes back through the out parameter and is treated as MiB, as the later
            // multiplication by 1024*1024 for Fmt.Size shows.
            var st = Pagefile.Read(out max);
            // The same fix action is shared by both pagefile findings.
            var fix = A(L.T("Deixar o Windows gerenciar"), true, o => { Pagefile.SetAuto(); return true; });
            if (st == Pagefile.State.Disabled)
                return F("pagefile", Severity.Problem, L.T("Arquivo de paginação desativado"),
                    L.T("Sem ele, jogos e programas pesados podem fechar sozinhos ou travar quando a memória enche, mesmo com bastante RAM. O recomendado é deixar o Windows gerenciar. Requer reiniciar."), fix);
            // A custom limit under 4096 MiB (4 GiB) warns; for example 2048 is shown as a 2 GB
            // limit. Any other state returns null, so Run shows no pagefile finding.
            if (st == Pagefile.State.Custom && max < 4096)
                return F("pagefile", Severity.Warning, L.T("Arquivo de paginação pequeno demais (") + Fmt.Size(max * 1024 * 1024) + ")",
                    L.T("Um limite tão baixo pode causar travamentos e erros de 'memória insuficiente'. O recomendado é deixar o Windows gerenciar. Requer reiniciar."), fix);
            return null;
        }

        private static Finding StartupFinding()
        {
            // Counts only enabled entries. Above 10 gives a Warning, above 20 a Problem; for
            // example 15 gives a Warning with the Revisar button that opens the startup page.
            int n = StartupManager.Load().Count(i => i.Enabled);
            return n > 10
                ? F("startup", n > 20 ? Severity.Problem : Severity.Warning, n + L.T(" programas iniciam junto com o Windows"),
                    L.T("Cada programa na inicialização deixa o boot mais lento e consome memória em segundo plano. Revise e desative o que você não usa sempre."),
                    A(L.T("Revisar"), false, o => { MainForm.Instance.Navigate("inicializacao"); return true; }))
                : F("startup", Severity.Good, n + L.T(" programas na inicialização"), L.T("Quantidade razoável."));
        }

        private static Finding UptimeFinding()
        {
            // The cast truncates, so 6.9 days becomes 6 and gives no finding; from 7 whole days
            // on, an Info finding appears.
            int days = (int)Uptime.Get().TotalDays;
            return days < 7 ? null : F("uptime", Severity.Info, L.T("PC ligado há ") + days + L.T(" dias sem reiniciar"),
                L.T("Com a Inicialização Rápida, desligar e ligar não reinicia o Windows de verdade. Reiniciar de vez em quando limpa a memória e conclui atualizações."));
        }

        private static IEnumerable<Finding> Network()
        {
            var list = new List<Finding>();
            var openNet = A(L.T("Abrir Rede"), false, o => { Proc.Open("ms-settings:network-wifi"); return true; });
            WifiInfo w = null;
            // Any error reading Wi-Fi is treated as no Wi-Fi, so the wired check still runs.
            try { w = Net.Wifi(); } catch { }
            // Requires BandGHz to be exactly 2.4 and a 5 GHz network to be available.
            if (w != null && w.BandGHz == 2.4 && w.Router5Available)
                list.Add(F("wifi_24", Severity.Warning, L.T("Wi-Fi em 2,4 GHz, mas sua rede também tem 5 GHz"),
                    L.T("Em 5 GHz o Wi-Fi costuma ser muito mais rápido e estável (menos interferência). Se o roteador tiver uma rede separada de 5 GHz, conecte-se a ela; se for o mesmo nome, o Windows escolhe 2,4 GHz quando o sinal de 5 GHz está fraco, então aproximar o PC do roteador ajuda."), openNet));
            // Negative signal values are skipped; 0 to 49% warns.
            if (w != null && w.Signal >= 0 && w.Signal < 50)
                list.Add(F("wifi_signal", Severity.Warning, L.T("Sinal do Wi-Fi fraco (") + w.Signal + "%)",
                    L.T("Sinal fraco causa ping alto e quedas. Aproxime o PC do roteador ou use cabo para jogar."), openNet));
            // One finding per connected wired adapter with a known link speed below 1 Gbps, such
            // as 100 Mbps. Net.Adapters is not wrapped here, so an exception from it discards the
            // Wi-Fi findings gathered above as well.
            foreach (NetAdapterInfo a in Net.Adapters().Where(a => a.Connected && !a.Wifi && a.SpeedBps > 0 && a.SpeedBps < 1000000000UL))
                list.Add(F("eth_slow", Severity.Warning, L.T("Cabo de rede conectado a apenas ") + a.SpeedText,
                    L.T("A maioria das placas de rede é de 1 Gbps. Isso costuma indicar cabo danificado, cabo antigo (use Cat5e ou superior) ou porta ruim. Limita internet acima de 100 mega.")));
            return list;
        }

        // ---- Planos de energia (com Desfazer no Histórico: volta ao anterior e apaga o plano que o solsaTec criou)
        private static void RecordPlan(string previous, string created, string description)
        {
            // The undo payload joins the previous GUID and the GUID of any newly created plan with
            // the U+001F separator; a null becomes an empty string. "POWER" marks the entry type.
            History.Add(L.T("Energia"), description, "POWER", (previous ?? "") + "\u001f" + (created ?? ""));
        }

        public static bool ApplyHighPerformance(IWin32Window owner)
        {
            // The previous GUID is read before switching, so History can point back to it.
            string n, prev = Power.ActiveGuid(out n), detail;
            if (!Power.ActivateHigh(out detail))
            {
                Log.Write("Alto desempenho: " + detail);
                MessageBox.Show(owner, L.T("O Windows não permitiu ativar o plano Alto desempenho neste computador."), "solsaTec", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // A failure is logged with Power's detail text and reported to the user; nothing
                // is recorded in History.
                return false;
            }
            RecordPlan(prev, null, L.T("Plano de energia alterado para Alto desempenho"));
            return true;
        }

        public static bool ApplyUltimate(IWin32Window owner)
        {
            string n, prev = Power.ActiveGuid(out n), detail;
            bool created;
            // created is true when ActivateUltimate had to make a new plan.
            if (!Power.ActivateUltimate(out detail, out created))
            {
                Log.Write("Desempenho máximo: " + detail);
                MessageBox.Show(owner, L.T("O Windows não permitiu criar ou ativar o plano Desempenho máximo neste computador."), "solsaTec", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // After a successful activation the active GUID is the new plan, so it is recorded as
            // the created plan only when one was made; otherwise the second field stays empty.
            RecordPlan(prev, created ? Power.ActiveGuid(out n) : null, L.T("Plano de energia alterado para Desempenho máximo"));
            return true;
        }

        /// <summary>
        /// Unlike the other two helpers, a failure here shows no message and only returns false to
        /// the caller.
        /// </summary>
        public static bool ApplyPlan(string guid, string name)
        {
            string n, prev = Power.ActiveGuid(out n);
            if (!Power.SetActive(guid)) return false;
            RecordPlan(prev, null, L.T("Plano de energia alterado para ") + name);
            return true;
        }
    }
}

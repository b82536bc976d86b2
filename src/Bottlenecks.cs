/*
 * Turns a hardware snapshot into a list of bottleneck findings, each with a cause, an FPS cost,
 * physical repair steps and, for some, an action button. Detect runs nine independent checks
 * against the Hw object in a fixed order. Along the way it uses the name classifiers IsDiscrete
 * and IsIntegrated, nvidia-smi through PcieWidth, a PowerShell package query and the stored result
 * of ThermalTest. It then sorts the list by severity. Signature reduces a list to its sorted Ids
 * so that two lists can be compared regardless of order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SolsaTec
{
    // Gargalos graves de hardware (monitor no integrado, PCIe abaixo do suportado,
    // DIMM em canal único...). Aqui cada um vira uma checagem viva, com a causa,
    // o custo em FPS e o passo a passo físico.
    static class Bottlenecks
    {
        // placas dedicadas, por nome
        public static bool IsDiscrete(string name)
        {
            // A null name becomes empty, so neither classifier matches it. Any name containing
            // NVIDIA counts as dedicated. AMD counts only with a dedicated pattern: RX followed by
            // a digit, Radeon Pro, R7/R9 with a number, Vega 56/64 or Radeon VII. Intel counts
            // only for Arc A or B series. So "AMD Radeon(TM) Graphics" is not dedicated, while
            // "AMD Radeon RX 6600" is.
            string n = name ?? "";
            if (n.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (Regex.IsMatch(n, @"\bRX\s?\d|Radeon\s?\(TM\)?\s?Pro|Radeon Pro|\bR[79] \d|Vega (56|64)|Radeon VII", RegexOptions.IgnoreCase)) return true;
            if (Regex.IsMatch(n, @"Arc(\(TM\))?\s+[AB]\d", RegexOptions.IgnoreCase)) return true;
            return false;
        }
        public static bool IsIntegrated(string name)
        {
            string n = name ?? "";
            // The dedicated test must run first, because "Intel(R) Arc(TM) A770" would otherwise
            // match Intel here. A name from any other vendor is neither integrated nor dedicated.
            if (IsDiscrete(n)) return false;
            return Regex.IsMatch(n, @"Intel|Radeon|AMD", RegexOptions.IgnoreCase);
        }

        // nvidia-smi vem junto com o driver da NVIDIA, fica em System32
        static string NvidiaSmi
        {
            get
            {
                // Looks in the system directory first, then under Program Files. A null result
                // means no nvidia-smi, and PcieWidth then reports nothing.
                string p = Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe");
                if (File.Exists(p)) return p;
                p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"NVIDIA Corporation\NVSMI\nvidia-smi.exe");
                return File.Exists(p) ? p : null;
            }
        }

        // {atual, máxima}: o barramento entre CPU e placa. x16 costuma cair pra x8
        // por slot errado ou pente de RAM instalado no lugar errado.
        public static void PcieWidth(out int current, out int max)
        {
            // Both outputs stay 0 whenever a width can't be read: no tool, a nonzero exit or no
            // line with a comma. int.TryParse also writes 0 on an unparsable field, and callers
            // treat 0 as unknown. A line "8, 16" gives current 8 and max 16.
            current = max = 0;
            string smi = NvidiaSmi;
            if (smi == null) return;
            var r = Proc.Run(smi, "--query-gpu=pcie.link.width.current,pcie.link.width.max --format=csv,noheader,nounits", 15000);
            if (r.ExitCode != 0) return;
            // com SLI aparecem várias linhas: usa a primeira
            var line = r.Output.Split('\n').FirstOrDefault(l => l.Contains(","));
            if (line == null) return;
            var p = line.Split(',');
            int.TryParse(p[0].Trim(), out current);
            int.TryParse(p[1].Trim(), out max);
        }

        // O app "Xbox Game Bar" (Microsoft.XboxGamingOverlay) é quem o driver AMD usa
        // pra reconhecer se um jogo abriu. O Windows funciona normal sem ele:
        // por isso a falta passa despercebida.
        static bool GameBarInstalled()
        {
            // A query that fails with a nonzero exit counts as installed. So the X3D warning
            // appears only when PowerShell ran and did not print yes.
            var r = Proc.PowerShell("if (Get-AppxPackage -Name Microsoft.XboxGamingOverlay) { 'yes' } else { 'no' }", 60000);
            return r.ExitCode != 0 || r.Output.Contains("yes");
        }

        public static List<Bottleneck> Detect(Hw hw)
        {
            var list = new List<Bottleneck>();
            // The first dedicated GPU that has a driver. A GPU without a driver is reported
            // separately by check 8.
            var gpu = hw.Gpus.FirstOrDefault(g => !g.NoDriver && IsDiscrete(g.Name));

            // 1) monitor ligado no integrado com placa dedicada sobrando
            if (!hw.IsLaptop && gpu != null)
            {
                // Only the primary display is checked. It is flagged when an integrated adapter
                // drives it while a dedicated card is present; laptops skip this check entirely.
                var mon = hw.Displays.FirstOrDefault(m => m.Primary && IsIntegrated(m.Adapter));
                if (mon != null)
                {
                    list.Add(new Bottleneck {
                        Id = "monitor_port", Sev = Severity.Problem,
                        Title = L.T("O monitor está ligado na placa-mãe, não na placa de vídeo"),
                        What = L.F("Seu monitor principal recebe imagem do vídeo integrado ({0}), mas o PC tem uma {1}.", mon.Adapter, gpu.Name),
                        Cost = L.T("Os jogos rodam no vídeo integrado: de 50% a 80% menos FPS, ou nem abrem."),
                        Steps = new[] {
                            L.T("Desligue o PC."),
                            L.T("Atrás do gabinete, tire o cabo do monitor (HDMI ou DisplayPort) da saída da placa-mãe. Ela fica no alto, perto das portas USB."),
                            L.T("Ligue o cabo numa saída da placa de vídeo. Ela fica mais embaixo, numa fileira na horizontal."),
                            L.T("Ligue o PC. De preferência use DisplayPort ou HDMI 2.0 ou mais novo, para ter a taxa máxima do monitor.") } });
                }
            }

            // 2) PCIe abaixo do suportado (placa no slot errado, riser ou x4/x8)
            if (!hw.IsLaptop)
            {
                // The width comes only from nvidia-smi, so this check runs only when an NVIDIA GPU
                // has a driver.
                if (hw.Gpus.Any(g => g.Vendor == "NVIDIA" && !g.NoDriver))
                {
                    int cur, max;
                    PcieWidth(out cur, out max);
                    // A zero from PcieWidth means unknown and skips the check. x4 or less is a
                    // Problem, a smaller reduction a Warning: 8 of 16 gives a Warning, 4 of 16 a
                    // Problem.
                    if (cur > 0 && max > 0 && cur < max)
                    {
                        bool bad = cur <= 4;
                        list.Add(new Bottleneck {
                            Id = "pcie", Sev = bad ? Severity.Problem : Severity.Warning,
                            Title = L.F("Placa de vídeo conectada em PCIe x{0}, mas ela suporta x{1}", cur, max),
                            What = L.T("A placa de vídeo está recebendo menos vias de comunicação do que suporta. Costuma ser o slot errado, um cabo riser ou um ajuste da BIOS."),
                            Cost = bad ? L.T("Com x4 ou menos, a perda costuma ficar entre 10% e 30% de FPS, com mais travadinhas.")
                                       : L.T("Com x8 no lugar de x16 a perda costuma ser pequena (até 5%), mas pode indicar encaixe ruim."),
                            Steps = new[] {
                                L.T("Com o PC desligado da tomada, confira se a placa está no slot PCIe mais de cima, o mais perto do processador. Normalmente é o slot x16."),
                                L.T("Se usa cabo riser ou suporte vertical, teste a placa encaixada direto no slot."),
                                L.T("Retire e encaixe a placa de novo até ouvir o clique da trava."),
                                L.T("Na BIOS, deixe a configuração do slot PCIe em \"Auto\". Algumas placas-mãe dividem as vias quando há SSDs M.2 em certos slots: veja o manual.") } });
                    }
                }
            }

            // 3) Ryzen X3D sem o Game Bar
            if (Regex.IsMatch(hw.Cpu ?? "", @"(7900|7950|9900|9950)X3D", RegexOptions.IgnoreCase)
                && !GameBarInstalled())
            {
                // Reached only for the 7900, 7950, 9900 and 9950 X3D models. Because of the &&,
                // the PowerShell package query runs only for those CPUs.
                list.Add(new Bottleneck {
                    Id = "x3d_gamebar", Sev = Severity.Problem,
                    Title = L.T("Ryzen X3D sem o Xbox Game Bar instalado"),
                    What = L.T("Nos Ryzen X3D com dois blocos de núcleos, o driver da AMD usa o Game Bar para reconhecer jogos e colocá-los nos núcleos com 3D V-Cache."),
                    Cost = L.T("Sem o Game Bar, o jogo pode rodar nos núcleos errados: de 10% a 30% menos FPS em muitos jogos."),
                    Steps = new[] {
                        L.T("Instale o Xbox Game Bar pela Microsoft Store (botão abaixo)."),
                        L.T("Instale o driver de chipset AMD mais recente, pelo site da AMD."),
                        L.T("Reinicie o PC.") },
                    ActionText = L.T("Abrir na Microsoft Store"),
                    Action = o => { Proc.Open("ms-windows-store://pdp/?ProductId=9NZKPSTSNW4P"); return false; } });
            }

            // 4) ligado em 60 Hz com suporte a mais
            foreach (var m in hw.Displays.Where(x => x.CanGoHigher))
            {
                // One entry per display with CanGoHigher set. The Id carries the display Index, so
                // several monitors give distinct Ids for Signature. Each foreach iteration has its
                // own m, so every Action lambda keeps the display it was built for.
                list.Add(new Bottleneck {
                    Id = "hz_" + m.Index,
                    Sev = Severity.Problem,
                    Title = L.F("{0} está em {1} Hz, mas suporta {2} Hz", m.Label, m.Hz, m.MaxHz),
                    What = L.T("O Windows está usando uma taxa de atualização menor do que a do seu monitor."),
                    Cost = L.F("Você só enxerga {0} quadros por segundo, mesmo que o jogo rode a mais. A imagem e o mouse ficam bem menos fluidos.", m.Hz),
                    Steps = new[] {
                        L.F("Clique em \"Usar {0} Hz\" abaixo. O solsaTec testa e volta sozinho se você não confirmar em 15 segundos.", m.MaxHz),
                        L.T("Se a opção não aparecer no monitor certo, troque o cabo por um DisplayPort ou HDMI 2.0 ou mais novo.") },
                    ActionText = L.F("Usar {0} Hz", m.MaxHz),
                    Action = owner => RefreshRateFix.Run(owner, m) });
            }

            // 5) memória rodando abaixo da velocidade do pente (XMP/EXPO desligado)
            var slow = hw.Ram.FirstOrDefault(r => r.Speed > 0 && r.Configured > 0 && r.Configured < r.Speed * 0.9);
            // Only the first module running below 90% of its rated speed is reported, and zero
            // speeds are skipped. Rated 3200 and configured 2133 is flagged (2133 < 2880);
            // configured 3000 is within the margin.
            if (slow != null)
            {
                list.Add(new Bottleneck {
                    Id = "ram_slow", Sev = Severity.Warning,
                    Title = L.F("Memória RAM a {0} MT/s, mas ela é de {1} MT/s", slow.Configured, slow.Speed),
                    What = L.T("O perfil de velocidade da memória (XMP ou EXPO) está desligado na BIOS. Isso é o padrão de fábrica de quase toda placa-mãe."),
                    Cost = L.T("Perda típica de 5% a 15% de FPS, ainda maior nos 1% lows (as travadinhas)."),
                    Steps = new[] {
                        L.T("Reinicie o PC e entre na BIOS (normalmente a tecla Del ou F2 logo ao ligar)."),
                        L.T("Procure a opção XMP (Intel), EXPO ou DOCP (AMD/ASUS) ou A-XMP (MSI)."),
                        L.T("Selecione o Perfil 1, salve e saia (normalmente F10)."),
                        L.T("Se o PC não ligar depois, ele normalmente volta sozinho ao padrão após algumas tentativas.") } });
            }

            // 6) um pente só = dual channel desligado, 10-20% de FPS e mais nos lows
            if (hw.Ram.Count == 1)
            {
                // Counts module entries in hw.Ram, so exactly one entry triggers this whatever its
                // size; zero entries do not.
                list.Add(new Bottleneck {
                    Id = "ram_single", Sev = Severity.Warning,
                    Title = L.T("Memória em canal único (só 1 pente)"),
                    What = L.T("Com um pente só, o processador conversa com a memória por metade do caminho."),
                    Cost = L.T("Em média de 10% a 20% menos FPS, mais nos 1% lows; com vídeo integrado, até 40%."),
                    Steps = new[] {
                        L.T("Compre um pente igual ao seu: mesma capacidade e velocidade, de preferência o mesmo modelo."),
                        L.T("Instale nos slots indicados no manual da placa-mãe para dual channel (normalmente o 2º e o 4º, A2 e B2)."),
                        L.T("Em notebooks, confira antes se há um slot livre.") } });
            }

            // 7) Windows em HD mecânico
            var sys = hw.SystemDisk;
            // No system disk means no finding, and the media type must equal "HDD" exactly.
            if (sys != null && sys.Media == "HDD")
            {
                list.Add(new Bottleneck {
                    Id = "hdd", Sev = Severity.Warning,
                    Title = L.T("Windows instalado em HD mecânico"),
                    What = L.T("O disco onde o Windows está é um HD, muito mais lento que um SSD."),
                    Cost = L.T("Não muda tanto o FPS médio, mas causa travadas ao carregar mapas e texturas, além de boot e carregamentos lentos."),
                    Steps = new[] {
                        L.T("Instale um SSD (de preferência NVMe, se a placa-mãe tiver slot M.2)."),
                        L.T("Instale o Windows no SSD ou clone o disco atual para ele."),
                        L.T("Instale os jogos no SSD também.") } });
            }

            // 8) driver de vídeo ausente
            var nodrv = hw.Gpus.FirstOrDefault(g => g.NoDriver);
            // Only the first driverless GPU is reported. When its DriverUrl is null, the Windows
            // Update settings page is opened instead.
            if (nodrv != null)
            {
                list.Add(new Bottleneck {
                    Id = "gpu_nodriver", Sev = Severity.Problem,
                    Title = L.T("Placa de vídeo sem driver instalado"),
                    What = L.T("O Windows está usando o driver básico de vídeo."),
                    Cost = L.T("Sem aceleração 3D: os jogos rodam muito mal ou nem abrem."),
                    Steps = new[] { L.T("Baixe e instale o driver oficial da sua placa de vídeo."), L.T("Reinicie o PC.") },
                    ActionText = L.T("Baixar driver"),
                    Action = owner => { Proc.Open(nodrv.DriverUrl ?? "ms-settings:windowsupdate"); return false; } });
            }

            // 9) resultado do teste de temperatura (vale por 30 dias)
            var th = ThermalTest.Last();
            // Missing, non-throttled or 30-day-old results add nothing; the age is measured from
            // the run's own start time.
            if (th != null && th.Throttled && (DateTime.Now - th.When).TotalDays < 30)
                list.Add(ThermalTest.AsBottleneck(th));

            // Higher Severity values come first. OrderByDescending is stable, so findings of equal
            // severity keep the check order above.
            return list.OrderByDescending(b => b.Sev).ToList();
        }

        public static string Signature(List<Bottleneck> list)
        {
            // Ids are sorted before joining, so the same set of findings always gives the same
            // string, e.g. "hdd,pcie,ram_single", whatever order Detect produced. An empty list
            // gives an empty string.
            return string.Join(",", list.Select(b => b.Id).OrderBy(x => x));
        }
    }
}

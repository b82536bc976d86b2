/*
 * Shows a read-only report of the machine: summary tiles, boot times, health rows, network state
 * and an on-demand latency test. Build gathers everything in one background task, then rebuilds
 * the stack on the UI thread from those results. It also creates the ping rows and test button
 * that RunPing later updates in place. The busy flag is shared by Build and RunPing, so a rebuild
 * and a ping test never run at the same time, and built makes the first showing start one
 * automatic Build. The hw and boots fields keep the last results for CopyReport and the thermal
 * test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolsaTec
{
    /// <summary>"O que está na sua máquina": hardware real, tempos de boot, saúde e rede, com um teste de latência sob demanda.</summary>
    internal class MyPcPage : PageBase
    {
        /// <summary>
        /// Guards Build and RunPing against each other and against re-entry; each returns at once
        /// while it is set.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Null until the first background collection assigns it; RunThermal and CopyReport do
        /// nothing while it is null.
        /// </summary>
        private Hw hw;
        private List<BootTimes.Entry> boots;
        private Button testBtn;
        /// <summary>
        /// Recreated by each Build in the same order as RunPing's targets: router first, then the
        /// two internet hosts.
        /// </summary>
        private InfoRow[] pingRows;
        /// <summary>
        /// Set at the start of Build and cleared only when collection fails, so a failed read is
        /// retried on the next showing.
        /// </summary>
        private bool built;

        public MyPcPage() : base(L.T("Meu PC"), L.T("Informações do seu computador. Nada nesta tela altera o sistema."))
        {
            UseStack();
            Button copy = Theme.Btn(L.T("Copiar relatório"));
            Button reload = Theme.Btn(L.T("Atualizar"));
            HeaderActions.Controls.Add(copy);
            HeaderActions.Controls.Add(reload);
            reload.Click += (s, e) => Build();
            copy.Click += (s, e) => CopyReport();
        }

        public override void OnPageShown() { if (!built) Build(); }

        /// <summary>
        /// Wraps a theme button whose click runs the given action; used for the link buttons inside
        /// rows.
        /// </summary>
        private static Button Link(string text, Action a)
        {
            Button b = Theme.Btn(text);
            b.Click += (s, e) => a();
            return b;
        }

        private async void Build()
        {
            if (busy) return;
            busy = true;
            built = true;
            ClearStack();
            AddRow(L.T("Lendo informações do sistema..."));

            // -1 is kept unless MemoryIntegrity reports otherwise; only 1 and 0 get a named state
            // in the row below, anything else reads as unknown.
            int hvci = -1;
            bool amdChipset = false;
            WifiInfo wifi = null;
            List<NetAdapterInfo> adapters = null;
            try
            {
                // All reads run in one background task; controls are touched only after the await
                // comes back to the page's thread.
                await Task.Run(() =>
                {
                    hw = Hw.Collect();
                    boots = BootTimes.Read(12);
                    hvci = CoreIsolation.MemoryIntegrity();
                    amdChipset = Chipset.AmdInstalled();
                    adapters = Net.Adapters();
                    // A Wi-Fi read failure is swallowed and leaves wifi null, so the Wi-Fi row
                    // then shows just the plain title.
                    try { wifi = Net.Wifi(); } catch { }
                });
            }
            catch (Exception ex)
            {
                // The loading row gives way to the error, and built is cleared so that showing the
                // page again tries once more.
                Log.Write("Meu PC: " + ex);
                ClearStack();
                AddRow(L.T("Não foi possível concluir a análise"), ex.Message, Theme.Warn);
                built = false; busy = false; return;
            }

            ClearStack();
            Stack.SuspendLayout();

            // === Resumo
            AddSection(L.T("Resumo"));
            TileGrid g = new TileGrid { MinTile = 230 };
            g.Controls.Add(new MetricTile(L.T("Processador"), ShortCpu(hw.Cpu), hw.Cores + L.T(" núcleos / ") + hw.Threads + L.T(" threads"), Theme.Text));
            GpuInfo gpu = hw.Gpus.FirstOrDefault();
            g.Controls.Add(new MetricTile(L.T("Placa de vídeo"), gpu != null ? gpu.Name : "—",
                gpu != null ? (gpu.NoDriver ? L.T("sem driver") : L.T("driver ") + gpu.FriendlyVersion) : "",
                gpu != null && gpu.NoDriver ? Theme.Bad : Theme.Text));
            RamModule r = hw.Ram.FirstOrDefault();
            // The subtitle uses the first module's type and configured speed plus the module
            // count, e.g. two modules at 3200 give "3200 MT/s · 2 pentes"; with no modules it is
            // empty.
            g.Controls.Add(new MetricTile(L.T("Memória"), Fmt.GB(hw.RamTotal), r != null
                ? r.TypeName + " " + r.Configured + L.T(" MT/s · ") + hw.Ram.Count + (hw.Ram.Count == 1 ? L.T(" pente") : L.T(" pentes")) : "", Theme.Text));
            DiskInfo sys = hw.SystemDisk;
            DriveInfo sd = null;
            // If the drive cannot be opened, sd stays null and the tile shows a dash.
            try { sd = new DriveInfo(hw.SystemDrive + ":\\"); } catch { }
            g.Controls.Add(new MetricTile(L.T("Disco do Windows"), sd != null ? Fmt.Size(sd.AvailableFreeSpace) + L.T(" livres") : "—",
                (sys != null ? sys.Media + (sys.Bus != "" ? " " + sys.Bus : "") + " · " : "") + (sd != null ? L.T("de ") + Fmt.Size(sd.TotalSize) : ""), Theme.Text));
            Display.Mon m = hw.Displays.FirstOrDefault();
            // The subtitle shows the maximum rate only when the first monitor can go higher, which
            // also switches to the warning color; otherwise it gives the monitor count when there
            // are several.
            g.Controls.Add(new MetricTile(L.T("Monitor"), m != null ? m.W + "×" + m.H + " @ " + m.Hz + L.T(" Hz") : "—",
                m != null && m.CanGoHigher ? L.T("suporta ") + m.MaxHz + L.T(" Hz") : (hw.Displays.Count > 1 ? hw.Displays.Count + L.T(" monitores") : L.T("taxa máxima")),
                m != null && m.CanGoHigher ? Theme.Warn : Theme.Text));
            TimeSpan up = Uptime.Get();
            // Keeps only the text before the first "(" of the Windows name.
            g.Controls.Add(new MetricTile("Windows", hw.WinName.Split('(')[0].Trim(), L.T("ligado há ") + FormatUptime(up), Theme.Text));
            Stack.Controls.Add(g);

            // === Boot
            AddSection(L.T("Tempo de boot"));
            // When Parse gives null, the chart gets DateTime.MinValue as its marker and the
            // green-bars note is left out.
            Measurement meas = Measurement.Parse(Settings.Get("m_before"));
            if (boots.Count > 0)
            {
                // Treats the final entry as the latest boot, e.g. 18600 ms rounds to 19 s; the
                // average uses every entry returned by BootTimes.Read.
                int last = (int)Math.Round(boots[boots.Count - 1].Ms / 1000.0);
                int avg = (int)Math.Round(boots.Average(b => b.Ms) / 1000.0);
                AddRow(L.T("Último boot: ") + last + L.T(" s · média: ") + avg + " s",
                    L.T("Medido pelo próprio Windows a cada inicialização.") + (meas != null ? L.T(" Barras verdes = depois da otimização de ") + meas.When.ToString(L.T("dd/MM"), Fmt.Br) + "." : ""), Theme.Info);
            }
            BootChart chart = new BootChart { Data = boots, Marker = meas != null ? meas.When : DateTime.MinValue };
            Stack.Controls.Add(chart);

            // === Saúde
            AddSection(L.T("Saúde"));
            AddThermalRow();
            if (hw.Ram.Count > 0)
            {
                // A module counts as slow when its configured speed is under 90% of a known rated
                // speed, e.g. 2933 against 3600, whose limit is 3240.
                RamModule slow = hw.Ram.FirstOrDefault(x => x.Speed > 0 && x.Configured < x.Speed * 0.9);
                // The title always describes the first module, even when a different module is the
                // slow one.
                string ramTitle = L.T("Memória: ") + r.TypeName + " " + r.Configured + L.T(" MT/s") + (r.Speed > 0 ? L.T(" (nominal ") + r.Speed + ")" : "");
                string ramDetail = (slow != null ? L.T("Abaixo da velocidade nominal: ative o XMP/EXPO na BIOS. ") : "")
                    + (hw.Ram.Count == 1 ? L.T("Um pente só (canal único): com 2 pentes iguais a banda de memória dobra.") : hw.Ram.Count + L.T(" pentes instalados."));
                // Warns on a slow module or on a single module; the help button appears only in
                // the slow case.
                AddRow(ramTitle, ramDetail, slow != null || hw.Ram.Count == 1 ? Theme.Warn : Theme.Accent,
                    slow != null ? new Control[] { Link(L.T("Como ativar"), () => MessageBox.Show(FindForm(), Diagnostics.XmpHelp, "solsaTec")) } : new Control[0]);
            }
            foreach (DiskInfo d in hw.Disks)
            {
                // Bad at health code 2, any error, or wear not below 90; warn is checked only when
                // not bad, e.g. health 0, wear 75 and temperature 50 give warn.
                bool bad = d.Health == 2 || d.Errors > 0 || !(d.Wear < 90);
                bool warn = !bad && (d.Health == 1 || d.Wear >= 70 || !(d.Temperature < 70));
                string det = d.HealthDetails;
                AddRow(L.T("Disco: ") + d.Name + " — " + d.HealthText,
                    (d.Bus != "" ? d.Bus + " " : "") + d.Media + ", " + Fmt.GB(d.Size) + (d.IsSystem ? L.T(", disco do Windows") : "")
                    + (det != "" ? ". " + det : L.T(". O disco não informa temperatura/desgaste.")) + (bad ? L.T(" Faça backup dos arquivos importantes.") : ""),
                    bad ? Theme.Bad : (warn ? Theme.Warn : Theme.Accent));
            }
            foreach (GpuInfo gi in hw.Gpus)
            {
                // A driver dated more than 365 days ago gets the info stripe and the update hint;
                // a missing date never counts as old.
                bool old = gi.DriverDate.HasValue && (DateTime.Now - gi.DriverDate.Value).TotalDays > 365;
                AddRow(L.T("Driver de vídeo: ") + gi.Name,
                    gi.NoDriver ? L.T("Sem driver instalado: sem aceleração 3D.") : L.T("Versão ") + gi.FriendlyVersion + (gi.DriverDate.HasValue ? L.T(" de ") + gi.DriverDate.Value.ToString(L.T("dd/MM/yyyy"), Fmt.Br) : "") + (old ? L.T(". Mais de 1 ano: vale atualizar.") : "."),
                    gi.NoDriver ? Theme.Bad : (old ? Theme.Info : Theme.Accent),
                    gi.DriverUrl != null ? new Control[] { Link(L.T("Site oficial"), () => Proc.Open(gi.DriverUrl)) } : new Control[0]);
            }
            // The chipset row appears only when the CPU name contains the vendor text; a missing
            // driver is bad on X3D parts and a warning otherwise.
            if (hw.Cpu.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                bool x3d = hw.Cpu.IndexOf("X3D", StringComparison.OrdinalIgnoreCase) >= 0;
                AddRow(L.T("Driver de chipset AMD: ") + (amdChipset ? L.T("instalado") : L.T("não encontrado")),
                    (x3d ? L.T("Essencial nos Ryzen X3D (otimizador do 3D V-Cache). ") : "") + L.T("Melhora o gerenciamento de energia e a distribuição entre os núcleos."),
                    amdChipset ? Theme.Accent : (x3d ? Theme.Bad : Theme.Warn),
                    amdChipset ? new Control[0] : new Control[] { Link(L.T("Site da AMD"), () => Proc.Open(Chipset.AmdUrl)) });
            }
            AddRow(L.T("Integridade de Memória (VBS): ") + (hvci == 1 ? L.T("ativada") : hvci == 0 ? L.T("desativada") : L.T("desconhecida")),
                L.T("Protege o núcleo do Windows contra malware. Desligar pode dar de 5% a 10% de FPS em alguns jogos, mas reduz a proteção; a decisão é sua, na Segurança do Windows."),
                Theme.Info, new Control[] { Link(L.T("Abrir Isolamento de Núcleo"), () => Proc.Open("windowsdefender://coreisolation")) });

            long pfMax;
            Pagefile.State pfState = Pagefile.Read(out pfMax);
            // Risky when paging is disabled or a custom maximum is under 4096, e.g. Custom with
            // 2048 gives the bad stripe and a link to the advanced page; Unknown hides the row.
            bool pfBad = pfState == Pagefile.State.Disabled || (pfState == Pagefile.State.Custom && pfMax < 4096);
            if (pfState != Pagefile.State.Unknown)
                AddRow(L.T("Arquivo de paginação: ") + Pagefile.Describe(pfState, pfMax).ToLowerInvariant(),
                    pfBad ? L.T("Configuração arriscada: pode causar jogos fechando sozinhos.") : L.T("Configuração segura."),
                    pfBad ? Theme.Bad : Theme.Accent,
                    pfBad ? new Control[] { Link(L.T("Corrigir no Avançado"), () => MainForm.Instance.Navigate("otimizar")) } : new Control[0]);

            // === Rede
            AddSection(L.T("Rede"));
            // Only connected adapters get rows; when none are connected, a single warning row
            // stands in.
            List<NetAdapterInfo> connected = adapters.Where(a => a.Connected).ToList();
            if (connected.Count == 0) AddRow(L.T("Nenhum adaptador físico conectado"), "", Theme.Warn);
            foreach (NetAdapterInfo a in connected)
            {
                if (a.Wifi)
                {
                    // Channel and signal are added only when known: channel above 0, signal 0 or
                    // more.
                    string title = "Wi-Fi" + (wifi != null ? ": " + wifi.Ssid + " — " + wifi.BandText + (wifi.Channel > 0 ? L.T(", canal ") + wifi.Channel : "") + (wifi.Signal >= 0 ? L.T(", sinal ") + wifi.Signal + "%" : "") : "");
                    List<string> notes = new List<string>();
                    Color c = Theme.Accent;
                    // The 2.4 GHz band warns, and the note depends on whether 5 GHz is reported as
                    // available.
                    if (wifi != null && wifi.BandGHz == 2.4)
                    {
                        c = Theme.Warn;
                        notes.Add(wifi.Router5Available
                            ? L.T("Sua rede também transmite em 5 GHz, bem mais rápido e estável.")
                            : L.T("2,4 GHz alcança mais longe, mas é mais lento e sofre mais interferência."));
                    }
                    // A signal below 50% also warns, e.g. 42% adds the weak-signal note; several
                    // notes are joined with spaces.
                    if (wifi != null && wifi.Signal >= 0 && wifi.Signal < 50) { c = Theme.Warn; notes.Add(L.T("Sinal fraco: aproxime o PC do roteador ou use cabo para jogar.")); }
                    if (notes.Count == 0) notes.Add(L.T("Conexão sem fio em boas condições."));
                    AddRow(title, a.Desc + L.T(" — link ") + a.SpeedText + ". " + string.Join(" ", notes), c);
                }
                else
                {
                    // Wired links of a known speed up to 100,000,000 bps are flagged, e.g. a 100
                    // Mbps link; a speed of 0 is not flagged.
                    bool slow = a.SpeedBps > 0 && a.SpeedBps <= 100000000UL;
                    AddRow(L.T("Cabo: ") + a.SpeedText, a.Desc + ". " + (slow ? L.T("Só ") + a.SpeedText + L.T(": provável cabo danificado ou antigo (use Cat5e ou superior).") : L.T("A melhor opção para jogos.")),
                        slow ? Theme.Warn : Theme.Accent);
                }
            }

            testBtn = Theme.Btn(L.T("Testar agora"));
            testBtn.Click += (s, e) => RunPing();
            AddRow(L.T("Teste de latência"), L.T("20 pings para o roteador e para a internet. Roteador instável indica problema no Wi-Fi da casa; internet instável indica a operadora."), Theme.Border, testBtn);
            // Three placeholder rows whose indexes match the targets array in RunPing, so these
            // names must stay in the same order.
            pingRows = new InfoRow[3];
            string[] names = { L.T("Roteador"), L.T("Internet (Cloudflare 1.1.1.1)"), L.T("Internet (Google 8.8.8.8)") };
            for (int i = 0; i < 3; i++) pingRows[i] = AddRow(names[i] + ": —", "");

            AddSection(L.T("Agora"));
            AddRow(L.T("Processos"), L.T("Veja ao vivo o que está usando CPU, memória e disco."), Theme.Border, Link(L.T("Abrir"), () => MainForm.Instance.Navigate("processos")));

            // Layout resumes once after all rows are added, then widths are fitted and busy is
            // released; the failure path releases it in the catch instead.
            Stack.ResumeLayout();
            FitWidths();
            busy = false;
        }

        private void AddThermalRow()
        {
            // With no stored result the row offers a first test through a primary button;
            // otherwise it reports the last result, red when it was throttled.
            ThermalResult prev = ThermalTest.Last();
            string title, detail;
            Color stripe = Theme.Border;
            if (prev == null)
            {
                title = L.T("Teste de temperatura e desempenho");
                detail = L.T("Coloca o processador a 100% por 20 segundos e mede a velocidade real. Mostra se o PC perde desempenho por calor ou limite de energia.");
            }
            else
            {
                title = prev.Throttled
                    ? L.F("Último teste: {0} MHz sob carga, abaixo da base de {1} MHz", prev.EffectiveMhz, prev.BaseMhz)
                    : L.F("Último teste: {0} MHz sob carga (base {1} MHz), sem perda de velocidade", prev.EffectiveMhz, prev.BaseMhz);
                detail = (prev.Throttled ? L.T("O processador está perdendo velocidade por calor ou limite de energia. Veja como resolver no Início.") : L.T("O resfriamento e a energia estão dando conta do processador."))
                    + " " + L.T("Teste feito em ") + prev.When.ToString(L.T("dd/MM/yyyy"), Fmt.Br) + (prev.OnBattery ? L.T(", na bateria.") : ".");
                stripe = prev.Throttled ? Theme.Bad : Theme.Accent;
            }
            Button b = Theme.Btn(prev == null ? L.T("Testar temperatura") : L.T("Testar de novo"), prev == null);
            b.Click += (s, e) => RunThermal();
            AddRow(title, detail, stripe, b);
        }

        private void RunThermal()
        {
            if (hw == null) return;
            // The page is rebuilt only when the thermal dialog returns true, so AddThermalRow
            // reads the newest stored result.
            if (ThermalUi.Run(FindForm(), hw.CpuMhz)) Build();
        }

        private static string ShortCpu(string cpu)
        {
            // Nome completo e legível, mas sem o sufixo de frequência e as marcas registradas.
            string s = cpu.Replace("(R)", "").Replace("(TM)", "").Replace("(tm)", "").Replace(" CPU", "");
            // Cuts everything from " @ " on and removes any " N-Core Processor" text, e.g.
            // "Brand(R) Model(TM) X CPU @ 3.00GHz" becomes "Brand Model X".
            int at = s.IndexOf(" @ ");
            if (at > 0) s = s.Substring(0, at);
            s = Regex.Replace(s, @"\s+\d+-Core Processor", "");
            return s.Trim();
        }

        private static string FormatUptime(TimeSpan t)
        {
            // Truncates to whole units: 1.8 days gives "1 dia", 2.3 days "2 dias", 3.7 hours "3
            // h", 0.5 hours "30 min".
            if (t.TotalDays >= 1) return ((int)t.TotalDays) + (t.TotalDays >= 2 ? L.T(" dias") : L.T(" dia"));
            if (t.TotalHours >= 1) return ((int)t.TotalHours) + " h";
            return ((int)t.TotalMinutes) + L.T(" min");
        }

        private async void RunPing()
        {
            if (busy) return;
            busy = true;
            testBtn.Enabled = false;
            // Each target can be pointed elsewhere in config.txt (ping_router, ping_cloudflare, ping_google).
            string gw = Settings.Get("ping_router") ?? Net.Gateway();
            // target: null = não há como medir.
            Tuple<string, string>[] targets =
            {
                Tuple.Create(L.T("Roteador"), gw),
                Tuple.Create(L.T("Internet (Cloudflare 1.1.1.1)"), Settings.Get("ping_cloudflare") ?? "1.1.1.1"),
                Tuple.Create(L.T("Internet (Google 8.8.8.8)"), Settings.Get("ping_google") ?? "8.8.8.8"),
            };
            for (int i = 0; i < targets.Length; i++)
            {
                var t = targets[i];
                InfoRow row = pingRows[i];
                // A null address marks the row as not found and skips the ping.
                if (t.Item2 == null) { row.Title = t.Item1 + L.T(": não encontrado"); continue; }
                row.Title = t.Item1 + L.T(": testando...");
                // Targets are pinged one after another, 20 times each, off the UI thread.
                PingStats r = await Task.Run(() => Net.Ping(t.Item1, t.Item2, 20));
                if (!r.Ok)
                {
                    row.Title = t.Item1 + L.T(": sem resposta");
                    row.Stripe = Theme.Bad;
                    row.Detail = L.T("Nenhum pacote voltou.");
                    continue;
                }
                bool isRouter = i == 0;
                // Router limits are tighter than internet ones. Bad means loss of 5% or more, or a
                // router average over 15 ms or jitter over 8 (internet: 120 and 25). Warn applies
                // only when not bad: any loss, or a router average over 5 ms or jitter over 3
                // (internet: 60 and 10). E.g. router 7 ms, jitter 2 and no loss give warn.
                bool bad = r.LossPct >= 5 || (isRouter ? (r.Avg > 15 || r.Jitter > 8) : (r.Avg > 120 || r.Jitter > 25));
                bool warn = !bad && (r.LossPct > 0 || (isRouter ? (r.Avg > 5 || r.Jitter > 3) : (r.Avg > 60 || r.Jitter > 10)));
                row.Title = t.Item1 + ": " + r.Avg.ToString("0", Fmt.Br) + L.T(" ms (variação ") + r.Jitter.ToString("0.0", Fmt.Br) + L.T(" ms, perda ") + r.LossPct.ToString("0", Fmt.Br) + "%)";
                row.Stripe = bad ? Theme.Bad : (warn ? Theme.Warn : Theme.Accent);
                row.Detail = isRouter
                    ? (bad || warn ? L.T("Deveria ficar abaixo de 5 ms e estável: indica interferência, sinal fraco ou roteador sobrecarregado.") : L.T("Rede da sua casa estável."))
                    : (bad ? L.T("Alta ou instável: se o roteador está bom, o problema provavelmente é na operadora.") : warn ? L.T("Aceitável, com alguma variação.") : L.T("Conexão com a internet estável."));
            }
            testBtn.Enabled = true;
            busy = false;
        }

        private void CopyReport()
        {
            if (hw == null) return;
            // Builds a plain-text report with CRLF line endings from the report lines, the boot
            // times and the uptime.
            StringBuilder sb = new StringBuilder(L.T("solsaTec ") + MainForm.Version + L.T(" — relatório do PC\r\n\r\n"));
            foreach (string[] kv in hw.ReportLines()) sb.Append(kv[0].Trim()).Append(": ").Append(kv[1]).Append("\r\n");
            // Each boot is rounded to whole seconds, e.g. 23400 ms becomes "23s".
            if (boots != null && boots.Count > 0) sb.Append(L.T("Tempos de boot: ")).Append(string.Join(", ", boots.Select(b => Math.Round(b.Ms / 1000.0) + "s"))).Append("\r\n");
            sb.Append(L.T("Ligado há: ")).Append(FormatUptime(Uptime.Get())).Append("\r\n");
            // Clipboard errors are swallowed, so a failed copy shows no message.
            try { Clipboard.SetText(sb.ToString()); MessageBox.Show(FindForm(), L.T("Relatório copiado."), "solsaTec"); } catch { }
        }
    }
}

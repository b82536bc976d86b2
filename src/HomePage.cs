/*
 * Builds the home page: a background scan produces a 0–100 score, a one-click optimization plan
 * for the selected profile, warnings, and before/after measurements. Scan gathers context, the
 * optimization list, on/off states, bottlenecks, warnings and stored measurements on a worker
 * thread, then rebuilds the stacked rows on the UI thread. Rows that depend only on the scan (game
 * mode, graphics profile reapply, last undo group) sit before dynamicStart. Rows that depend on
 * the profile sit after it and are rebuilt by ApplyProfileView whenever the profile chip changes,
 * without a new scan. OptimizeNow and Remeasure store measurements in Settings under m_before,
 * m_after and m_afterboot. The busy and scanning flags stop actions from overlapping, and almost
 * every action ends with a call to Scan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SolsaTec {
    /* ============================================================
     *  Início
     * ============================================================ */
    class HomePage : OptPageBase {
        /// <summary>
        /// The score dial: Scan sets it to -1 when it starts and to ScoreNow once the collected
        /// data is in.
        /// </summary>
        private readonly ScoreRing ring;
        private readonly Label heroTitle, heroText, profileText;
        private readonly Button goBtn, gameBtn;
        private readonly Chips profiles;
        /// <summary>
        /// Filled on the worker thread inside Scan and read on the UI thread after the await; null
        /// until the first scan finishes, which ApplyProfileView and the game mode code check for.
        /// </summary>
        private Ctx ctx;
        private Snapshot current;
        private List<BootTimes.Entry> boots = new List<BootTimes.Entry>();
        private List<Opt> all = new List<Opt>();
        /// <summary>
        /// On/off state of each optimization, cached once per scan so that scoring and plan
        /// building never query the system again; IsOn treats a missing key as off.
        /// </summary>
        private Dictionary<Opt, bool> onMap = new Dictionary<Opt, bool>();
        private List<Finding> warnings = new List<Finding>();
        private List<Bottleneck> bottlenecks = new List<Bottleneck>();
        /// <summary>
        /// The plan last shown by ApplyProfileView; OptimizeNow applies exactly this list, so what
        /// runs matches what the user read.
        /// </summary>
        private List<Opt> planned = new List<Opt>();
        /// <summary>
        /// scanning blocks re-entry into Scan, scannedOnce lets OnPageShown scan only on first
        /// display, and showList remembers whether the plan table is expanded across rebuilds.
        /// </summary>
        private bool scanning, scannedOnce, showList;

        public HomePage() : base(L.T("Início"), L.T("Sua nota e otimização em um clique. Tudo seguro e reversível.")) {
            UseStack();
            var reload = Theme.Btn(L.T("Analisar de novo"));
            reload.Click += delegate { Scan(); };
            HeaderActions.Controls.Add(reload);

            // The hero panel is always Stack.Controls[0]; the ClearFrom(1) calls in Scan rely on
            // this to keep it while removing everything after it.
            var hero = new RoundPanel { Height = Theme.S(196), Margin = new Padding(0, 0, 0, Theme.S(8)), Radius = 16 };
            ring = new ScoreRing { Bounds = new Rectangle(Theme.S(22), Theme.S(28), Theme.S(140), Theme.S(140)) };
            heroTitle = Theme.Lbl(L.T("Analisando o seu PC..."), Theme.Subtitle, Theme.Text, true);
            heroTitle.Location = new Point(Theme.S(186), Theme.S(24));
            heroText = new Label { Font = Theme.Body, ForeColor = Theme.Muted, AutoSize = false, BackColor = Color.Transparent,
                Location = new Point(Theme.S(186), Theme.S(54)), Size = new Size(Theme.S(480), Theme.S(24)) };
            profiles = new Chips(Optimizations.ProfileNames);
            profiles.Location = new Point(Theme.S(186), Theme.S(88));
            profileText = new Label { Font = Theme.Small, ForeColor = Theme.Muted, AutoSize = false, BackColor = Color.Transparent,
                Location = new Point(Theme.S(186), Theme.S(126)), Size = new Size(Theme.S(480), Theme.S(20)) };
            var btnRow = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent, WrapContents = false, Location = new Point(Theme.S(180), Theme.S(148)) };
            goBtn = Theme.Btn(L.T("Otimizar com 1 clique"), true);
            gameBtn = Theme.Btn(L.T("Modo Jogo"));
            btnRow.Controls.AddRange(new Control[] { goBtn, gameBtn });
            hero.Controls.AddRange(new Control[] { ring, heroTitle, heroText, profiles, profileText, btnRow });
            hero.Resize += delegate {
                // Labels fill the width to the right of the ring, which is the panel width minus
                // 206 scaled units, with a floor of 200; for example an unscaled 900-wide panel
                // gives 694.
                heroText.Width = profileText.Width = Math.Max(Theme.S(200), hero.Width - Theme.S(206));
            };
            Stack.Controls.Add(hero);

            // Starts from the saved profile, which the Profile property limits to 0–2.
            profiles.Selected = Profile;
            // A profile change only saves the index and redraws through ApplyProfileView, because
            // the scan data does not depend on the profile.
            profiles.Changed += delegate(int i) { Settings.Set("profile", i.ToString()); ApplyProfileView(); };
            goBtn.Click += delegate { OptimizeNow(); };
            gameBtn.Click += delegate { ToggleGameMode(); };
            UpdateGameButton();
            Action onGm = delegate {
                // Dispositivos externos (Stream Deck, Logi) alteram o estado direto na API:
                // reflete a mudança na hora, sem depender do timer
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke(new Action(delegate {
                        UpdateGameButton();
                        if (Visible && scannedOnce && !scanning && !busy) Scan();
                    }));
            };
            GameBoost.Changed += onGm;
            // The handler is attached through the type rather than an instance, so without this
            // removal it would keep the disposed page reachable and keep calling into it.
            Disposed += delegate { GameBoost.Changed -= onGm; };
        }

        /// <summary>
        /// Later visits keep the previous results; the header button or an action's closing Scan
        /// refreshes them.
        /// </summary>
        public override void OnPageShown() { if (!scannedOnce) Scan(); }

        private void UpdateGameButton() {
            gameBtn.Text = GameBoost.Active ? L.T("Sair do Modo Jogo") : L.T("Modo Jogo");
        }

        /// <summary>
        /// Removes and disposes every control at position index and after it, always taking the one
        /// at index because the list shifts down on each removal; disposing releases the row's
        /// handles and its click closures.
        /// </summary>
        private void ClearFrom(int index) {
            // Congela o repaint durante a remoção em massa
            Native.FreezeUntilIdle(ScrollHost);
            Stack.SuspendLayout();
            while (Stack.Controls.Count > index) {
                Control c = Stack.Controls[index];
                Stack.Controls.Remove(c);
                c.Dispose();
            }
            Stack.ResumeLayout();
        }

        private bool IsOn(Opt o) { bool v; return onMap.TryGetValue(o, out v) && v; }

        /// <summary>
        /// PlanFor asks Optimizations for the profile's plan, passing IsOn so items already on are
        /// judged against the cached state rather than queried again.
        /// </summary>
        private List<Opt> PlanFor(int profile) {
            List<Opt> plan = Optimizations.ForProfile(all, profile, IsOn);
            // Power Mode 1 e 2 são excludentes: se Desempenho Extremo estiver ativo, Alto
            // Desempenho não entra no plano (clicar de novo desativaria o Extremo).
            if (plan.Any(o => o.Id == "ultimate")) plan.RemoveAll(o => o.Id == "power");
            return plan;
        }

        // Penalidade discreta conforme a gravidade
        private int WarningPenalty() => warnings.Sum(w => w.Sev == Severity.Problem ? 15 : (w.Sev == Severity.Warning ? 7 : 2))
                                      + bottlenecks.Where(b => !b.Id.StartsWith("hz_")).Sum(b => b.Sev == Severity.Problem ? 15 : 7);

        private void ShowBottlenecks() {
            if (BottleneckForm.ShowFor(this.FindForm(), bottlenecks)) Scan();
        }

        /// <summary>
        /// Subtracts the penalty and the weight of every profile 0 or 1 optimization that is still
        /// off, then clamps to 0–100. For example, a penalty of 22 and two off items weighing 5 and
        /// 10 give 100 − 22 − 15 = 63. Profile 2 items never lower the score.
        /// </summary>
        private int ScoreNow() {
            int total = 100 - WarningPenalty()
                      - all.Where(o => o.Profile >= 0 && o.Profile <= 1 && !IsOn(o)).Sum(o => Optimizations.Weight(o));
            return Math.Max(0, Math.Min(100, total));
        }

        /// <summary>
        /// Same formula as ScoreNow, except that off items in the plan no longer count, so the
        /// difference between the two is exactly what the plan's weights would add back.
        /// </summary>
        private int ScoreAfter(int profile) {
            var applied = new HashSet<Opt>(PlanFor(profile));
            int total = 100 - WarningPenalty()
                      - all.Where(o => o.Profile >= 0 && o.Profile <= 1 && !IsOn(o) && !applied.Contains(o)).Sum(o => Optimizations.Weight(o));
            return Math.Max(0, Math.Min(100, total));
        }

        // ------------------------------------------------------------------
        public async void Scan() {
            if (scanning) return;
            scanning = true;
            scannedOnce = true;
            goBtn.Enabled = false;
            ring.Score = -1;
            heroTitle.Text = L.T("Analisando o seu PC...");
            heroText.Text = L.T("Lendo hardware, configurações e arquivos temporários.");
            profileText.Text = "";
            ClearFrom(1);
            try {
                await System.Threading.Tasks.Task.Run(delegate {
                    ctx = Ctx.Collect(true);
                    all = Optimizations.Build(ctx);
                    // SafeIsOn is called here, on the worker thread, once per optimization, and
                    // never again until the next scan.
                    onMap = all.ToDictionary(o => o, o => SafeIsOn(o));
                    bottlenecks = Bottlenecks.Detect(ctx.Hw);
                    // Achados gerais, já deduplicados contra os gargalos da aba Atenção
                    var bnIds = new HashSet<string>(bottlenecks.Select(b => b.Id));
                    // Keeps only warnings that are not Good, have no action that modifies the
                    // system, and do not repeat a bottleneck with the same key.
                    warnings = Diagnostics.Run(ctx.Hw)
                        .Where(f => f.Sev != Severity.Good && !f.Actions.Any(a => a.Modifies) && !bnIds.Contains(f.Key)).ToList();
                    current = Snapshot.Take(ctx);
                    boots = BootTimes.Read(12);
                    mBefore = Measurement.Parse(Settings.Get("m_before"));
                    // bootAfter is looked up only when a "before" measurement exists; otherwise it
                    // stays null, as Comparison.Build expects when there is no reboot to compare.
                    bootAfter = mBefore == null ? null : Comparison.FirstBootAfter(mBefore);
                });
            } catch (Exception ex) {
                Log.Write("Inicio: " + ex);
                heroTitle.Text = L.T("Não foi possível concluir a análise");
                heroText.Text = ex.Message;
                // On failure the error text stays in the hero, goBtn stays disabled, and the rows
                // stay cleared until the next scan.
                scanning = false;
                return;
            }

            ring.Score = ScoreNow();
            Stack.SuspendLayout();
            // Cleared a second time because a profile change during the await can call
            // ApplyProfileView and add rows from the previous context.
            ClearFrom(1);
            if (GameBoost.Active) {
                var exitBtn = Theme.Btn(L.T("Sair do Modo Jogo"), true);
                exitBtn.Click += delegate { ToggleGameMode(); };
                AddRow(L.T("Modo Jogo ativo"), L.T("Programas da sua lista foram fechados e o plano de desempenho está ligado. Ao sair, tudo volta como estava."),
                    Theme.Accent, exitBtn);
            }
            if (ctx.NvReapply) {
                var yes = Theme.Btn(L.T("Aplicar de novo"), true);
                // A rescan happens only when Guarded reports success, so a failed apply leaves
                // this prompt on screen.
                yes.Click += delegate { if (Guarded(delegate { return NvidiaProfile.Apply(ctx.Hw.IsLaptop); })) Scan(); };
                var no = Theme.Btn(L.T("Não, obrigado"));
                // Clears the stored nv_applied value and rescans.
                no.Click += delegate { Settings.Set("nv_applied", null); Scan(); };
                AddRow(L.T("O perfil da NVIDIA precisa ser aplicado de novo"),
                    L.T("Acontece depois de atualizar o driver da placa de vídeo ou quando o solsaTec ganha ajustes novos no perfil. Quer aplicar o perfil competitivo completo?"),
                    Theme.Warn, yes, no);
            }

            // "Desfazer" some sozinho: assim que tudo daquela otimização for revertido
            var group = History.LastUndoableGroup();
            if (group != null) {
                var items = History.GroupItems(group);
                Change first = items.First();
                // Only the entries that can still be undone are counted in the caption.
                int undoable = items.Count(c => c.CanUndo);
                var undo = Theme.Btn(L.T("Desfazer tudo"));
                undo.Click += delegate { UndoPackage(group, first.GroupLabel); };
                AddRow(L.T("Última otimização: ") + first.GroupLabel,
                    first.When.ToString(L.T("dd/MM 'às' HH:mm"), Fmt.Br) + " · " + undoable + (undoable == 1 ? L.T(" alteração") : L.T(" alterações")) +
                    L.T(". \"Desfazer tudo\" deixa o PC exatamente como estava antes."),
                    Theme.Border, undo);
            }
            // Tudo o que vier daqui em diante é recriado a cada varredura e cai depois desta marca
            dynamicStart = Stack.Controls.Count;
            Stack.ResumeLayout();

            ApplyProfileView();
            scanning = false;

            // Shown at most once per process because the flag is static, and only when the current
            // bottleneck signature differs from the dismissed one. BeginInvoke defers the modal
            // dialog until Scan has finished laying out the page.
            if (!popupShownThisSession && bottlenecks.Count > 0 && Settings.Get("bn_dismissed") != Bottlenecks.Signature(bottlenecks)) {
                popupShownThisSession = true;
                BeginInvoke(new Action(ShowBottlenecks));
            }

            // Medição "depois" some sozinha depois do reinício: comparar bootando é o que mostra o tempo real
            if (mBefore != null && Settings.Get("m_afterboot") == null && LastSystemBoot() > mBefore.When && !busy) Remeasure(true);
        }

        private int dynamicStart;
        // Aviso de gargalos: um por sessão
        private static bool popupShownThisSession;

        /// <summary>
        /// Any missing, non-numeric or out-of-range value falls back to 0, so it can safely index
        /// ProfileNames and ProfileDesc.
        /// </summary>
        private int Profile => int.TryParse(Settings.Get("profile"), out int p) && p >= 0 && p <= 2 ? p : 0;

        /// <summary>
        /// Rebuilds the hero text and every row after dynamicStart for the profile chip's current
        /// selection, using only data cached by the last scan.
        /// </summary>
        private void ApplyProfileView() {
            if (ctx == null) return;
            int profile = profiles.Selected;
            List<Opt> plan = PlanFor(profile);
            int now = ScoreNow(), after = ScoreAfter(profile);
            if (plan.Count == 0) {
                heroTitle.Text = L.T("Seu PC está em ") + now + (now >= 100 ? L.T(": tudo otimizado") : "");
                heroText.Text = profile < 2
                    ? L.T("Nada a aplicar no perfil ") + Optimizations.ProfileNames[profile] + L.T(". O perfil Extremo ou o Avançado têm mais opções.")
                    : L.T("Nada a aplicar: o que restar depende de você (veja Atenção).");
            } else {
                // The "can reach" wording appears only when the plan would actually raise the
                // score; if after equals now, only the current value is shown.
                heroTitle.Text = after > now ? L.T("Seu PC está em ") + now + L.T(" e pode chegar a ") + after
                    : L.T("Seu PC está em ") + now;
                heroText.Text = plan.Count + (plan.Count == 1 ? L.T(" ajuste seguro") : L.T(" ajustes seguros"))
                              + L.T(" no perfil ") + Optimizations.ProfileNames[profile] + L.T(". Tudo reversível com um clique.");
            }
            profileText.Text = Optimizations.ProfileDesc[profile];

            Stack.SuspendLayout();
            ClearFrom(dynamicStart);
            if (plan.Count > 0) {
                var toggle = Theme.Btn(showList ? L.T("Esconder") : L.T("Ver o que será feito"));
                // Captured by the toggle's closure; it stays null while the list is collapsed,
                // which the IsDisposed and null checks handle.
                PlanList table = null;
                toggle.Click += delegate {
                    if (showList && table != null && !table.IsDisposed) {
                        // Recolhe animando e só então tira a tabela do layout
                        toggle.Enabled = false;
                        table.Collapse(delegate { showList = false; ApplyProfileView(); });
                    }
                    else { showList = true; ApplyProfileView(); }
                };

                AddRow(L.T("O que o perfil ") + Optimizations.ProfileNames[profile] + L.T(" vai fazer"),
                    plan.Count + (plan.Count == 1 ? L.T(" ajuste") : L.T(" ajustes")) +
                    (plan.Any(o => o.Reboot) ? L.T(", alguns pedem reinício") : "") +
                    L.T(". Leia com calma e decida se quer aplicar."), Theme.Border, toggle);

                if (showList) {
                    table = new PlanList(plan);
                    Stack.Controls.Add(table);

                    // Futuro plano Premium, anunciado de forma estática aqui no Início
                    var premiumBtn = Theme.Btn(L.T("Conhecer o Premium"));
                    premiumBtn.Click += delegate {
                        MessageBox.Show(FindForm(),
                            L.T("O solsaTec Premium está chegando: escolha cada ajuste do seu jeito e libere otimizações exclusivas para jogos competitivos.\n\nAvisaremos aqui no app quando estiver disponível."),
                            L.T("solsaTec Premium"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    };
                    AddRow(L.T("Quer controle total? Conheça o solsaTec Premium"),
                        L.T("Escolha cada otimização do seu jeito e libere ajustes exclusivos para jogos competitivos. Em breve."), Theme.Accent, premiumBtn);
                }
            }
            // Updated on every rebuild, so switching profiles also switches what the one-click
            // button will apply.
            planned = plan;

            AddSection(L.T("Diagnóstico"));
            // A null result means no thermal test has been recorded, which selects the first-run
            // text, neutral stripe and button label.
            var th = ThermalTest.Last();
            var thBtn = Theme.Btn(th == null ? L.T("Testar temperatura") : L.T("Testar de novo"));
            // The rescan happens only when ThermalUi.Run returns true; ctx is checked because the
            // CPU clock comes from the scan.
            thBtn.Click += delegate { if (ctx != null && ThermalUi.Run(FindForm(), ctx.Hw.CpuMhz)) Scan(); };
            AddRow(L.T("Teste de temperatura e desempenho"),
                th == null ? L.T("Coloca o processador a 100% por 20 segundos e mede a velocidade real. Mostra se o PC perde desempenho por calor ou limite de energia.")
                    : (th.Throttled ? L.F("Último teste: {0} MHz sob carga, abaixo da base de {1} MHz", th.EffectiveMhz, th.BaseMhz)
                                    : L.F("Último teste: {0} MHz sob carga (base {1} MHz), sem perda de velocidade", th.EffectiveMhz, th.BaseMhz)),
                th == null ? Theme.Border : (th.Throttled ? Theme.Bad : Theme.Accent), thBtn);

            if (warnings.Count > 0 || bottlenecks.Count > 0) {
                AddSection(L.T("Atenção"));
                if (bottlenecks.Count > 0) {
                    var bnBtn = Theme.Btn(L.T("Ver e resolver"), true);
                    bnBtn.Click += delegate { ShowBottlenecks(); };
                    // The stripe turns to the Bad color if any bottleneck is at Problem severity,
                    // and to Warn otherwise.
                    AddRow(bottlenecks.Count == 1 ? L.T("1 coisa está roubando FPS do seu PC") : L.F("{0} coisas estão roubando FPS do seu PC", bottlenecks.Count),
                        string.Join(" · ", bottlenecks.Select(b => b.Title)),
                        bottlenecks.Any(b => b.Sev == Severity.Problem) ? Theme.Bad : Theme.Warn, bnBtn);
                }
                foreach (var w in warnings) {
                    var btns = new List<Control>();
                    // Each finding action gets its own button; the foreach variable is a fresh
                    // variable each iteration, so every click runs its own action.
                    foreach (FindingAction a in w.Actions) {
                        var b = Theme.Btn(a.Text);
                        b.Click += delegate { a.Run(FindForm()); };
                        btns.Add(b);
                    }
                    AddRow(w.Title, w.Detail, Theme.Sev(w.Sev), btns.ToArray());
                }
            }

            AddSection(L.T("Antes e depois"));
            BuildResults();
            Stack.ResumeLayout();
            FitWidths();
            // Re-enables the main button only when no measurement or optimization is running and
            // there is something to apply.
            goBtn.Enabled = !busy && planned.Count > 0;
            UpdateGameButton();
        }

        private void AddReadOnlyRow(Opt o) {
            var row = new InfoRow(o.Title, o.Desc, Theme.Border);
            row.AddAction(Badge.ForImpact(o.Impact));
            if (o.Reboot) row.AddAction(Badge.Reboot());
            if (!string.IsNullOrEmpty(o.Details)) row.AddAction(InfoIcon(row, o.Desc, o.Details));
            Stack.Controls.Add(row);
        }

        private void UndoPackage(string group, string label) {
            if (MessageBox.Show(FindForm(),
                    L.T("Desfazer todas as alterações de \"") + label + L.T("\"?\n\nO PC volta exatamente como estava antes."),
                    "solsaTec", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            bool needReboot;
            // History.UndoGroup reports the reboot need through an out parameter, which cannot
            // leave the lambda, so both values travel back as a tuple.
            var r = BusyForm.Run(FindForm(), "Desfazendo...", delegate { bool nr; return Tuple.Create(History.UndoGroup(group, out nr), nr); });
            var failed = r.Item1; needReboot = r.Item2;
            // Failures take priority over the reboot offer; in every case the page rescans so the
            // undo row disappears once nothing is left to undo.
            if (failed.Count > 0)
                MessageBox.Show(FindForm(), L.T("Algumas alterações não puderam ser desfeitas:\n\n") + string.Join("\n", failed),
                    "solsaTec", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else if (needReboot)
                OfferReboot(FindForm(), L.T("Tudo desfeito. Alguns itens só voltam por completo depois de reiniciar."));
            else
                MessageBox.Show(FindForm(), L.T("Tudo desfeito."), "solsaTec");
            Scan();
        }

        // --- medição antes/agora ---
        private Measurement mBefore;
        private BootTimes.Entry bootAfter;

        private static DateTime LastSystemBoot() {
            // Boot time is derived as the current time minus uptime; comparing it with a
            // measurement's When shows whether a reboot happened since then.
            return DateTime.Now - Uptime.Get();
        }

        private void BuildResults() {
            // The measurement taken after a reboot is preferred over the one taken right after
            // optimizing.
            Measurement after = Measurement.Parse(Settings.Get("m_afterboot")) ?? Measurement.Parse(Settings.Get("m_after"));
            if (mBefore == null || after == null) {
                AddRow(L.T("Ainda não há comparação"),
                    L.T("Ao otimizar, o solsaTec mede o PC parado antes e depois (processos, RAM, CPU em repouso e tempo de boot) e mostra aqui o ganho real."),
                    Theme.Info);
                var grid = new TileGrid();
                // The last entry of boots is shown as the latest boot; its milliseconds are
                // rounded to whole seconds, so 23456 ms shows "23 s".
                var b = boots.Count > 0 ? boots[boots.Count - 1] : null;
                int processCount = 0;
                // Any failure to list processes leaves the count at 0, which shows a dash instead
                // of a number.
                try { processCount = Process.GetProcesses().Length; } catch { }
                grid.Controls.Add(new MetricTile(L.T("Processos agora"), processCount > 0 ? processCount.ToString() : "—", L.T("em execução"), Theme.Text));
                grid.Controls.Add(new MetricTile(L.T("RAM em uso agora"), current.RamUsedGB.ToString("0.0", Fmt.Br) + " GB", L.T("neste momento"), Theme.Text));
                grid.Controls.Add(new MetricTile(L.T("Último boot"), b != null ? Math.Round(b.Ms / 1000.0) + " s" : "—",
                    b != null ? L.T("registrado pelo Windows") : L.T("sem registro do Windows"), Theme.Text));
                grid.Controls.Add(new MetricTile(L.T("Espaço livre"), Fmt.Size(current.FreeBytes), L.T("na unidade do Windows"), Theme.Text));
                Stack.Controls.Add(grid);
                return;
            }
            var rows = Comparison.Build(mBefore, after, bootAfter);
            var notes = new List<string>();
            // Whether the "after" side came from after a reboot; this picks the subtitle and
            // decides whether the note about startup programs is added.
            bool atBoot = Settings.Get("m_afterboot") != null;
            if (!atBoot) notes.Add(L.T("Programas desativados na inicialização só deixam de abrir depois de reiniciar. O solsaTec mede de novo sozinho no primeiro uso após o reinício."));
            if (mBefore.Noisy || after.Noisy) notes.Add(L.T("Alguma medição foi feita com o PC em uso ou logo após ligar, então pode variar um pouco."));
            Stack.Controls.Add(new ComparisonCard(
                L.T("Otimização de ") + mBefore.When.ToString(L.T("dd/MM 'às' HH:mm"), Fmt.Br) + (atBoot ? L.T(" · depois do reinício") : L.T(" · logo após otimizar")),
                L.T("Média de ") + Math.Min(mBefore.Samples, after.Samples) + L.T(" amostras com o PC parado"), rows, notes));
            var re = Theme.Btn(L.T("Medir de novo"));
            re.Click += delegate { Remeasure(false); };
            // Kept so that Remeasure can write its progress into this row's detail label instead
            // of the hero.
            measureRow = AddRow(L.T("Medir de novo"), L.T("Deixe o PC parado por uns 10 segundos para comparar com o \"antes\" de novo."), Theme.Border, re);
        }

        private bool busy;
        private InfoRow measureRow;

        /// <summary>
        /// Returns a callback the meter calls from its worker thread; each call is marshalled to
        /// the UI. The catch drops updates that arrive after the page's handle is gone. The sample
        /// shown is done + 1 capped at total, so with 5 samples done = 4 and done = 5 both read "5
        /// of 5".
        /// </summary>
        private Action<int, int, bool> Progress(Label target) {
            return delegate(int done, int total, bool waiting) {
                try { BeginInvoke(new Action(delegate {
                    target.Text = waiting ? L.T("Aguardando você parar de usar o mouse e o teclado...")
                        : L.T("Amostra ") + Math.Min(done + 1, total) + L.T(" de ") + total + L.T(". Não mexa no PC por alguns segundos.");
                })); } catch { }
            };
        }

        /// <summary>
        /// Does nothing while busy or without a "before" measurement. If the measure row no longer
        /// exists, progress goes to the hero text instead. On failure it only logs and clears busy,
        /// with no rescan.
        /// </summary>
        private async void Remeasure(bool automatic) {
            if (busy || mBefore == null) return;
            busy = true;
            if (measureRow != null && !measureRow.IsDisposed) {
                measureRow.Title = automatic ? L.T("Medindo de novo depois do reinício...") : "Medindo...";
                measureRow.Stripe = Theme.Info;
            }
            Label target = measureRow != null && !measureRow.IsDisposed ? measureRow.DetailLbl : heroText;
            Measurement m;
            try {
                m = await System.Threading.Tasks.Task.Run(delegate { return Meter.Take(Meter.DefaultSamples, Progress(target)); });
            } catch (Exception ex) { Log.Write("Medicao: " + ex); busy = false; return; }
            // This local variable hides the field of the same name; the field is reloaded by the
            // Scan at the end.
            bool bootAfter = LastSystemBoot() > mBefore.When;
            // Stored as the after-reboot result if the system booted after "before"; otherwise it
            // overwrites the immediate result.
            Settings.Set(bootAfter ? "m_afterboot" : "m_after", m.Serialize());
            var rows = Comparison.Build(mBefore, m, bootAfter ? Comparison.FirstBootAfter(mBefore) : null);
            History.AddInfo(L.T("Resultado"), (bootAfter ? L.T("Depois do reinício — ") : L.T("Nova medição — ")) + Comparison.Summary(rows));
            busy = false;
            Scan();
        }

        // ------------------------------------------------------------------
        private async void OptimizeNow() {
            // Copied because ApplyProfileView replaces planned when the profile changes, and the
            // loop below must keep the list the user confirmed.
            var chosen = planned.ToList();
            if (chosen.Count == 0 || busy) return;
            int profile = profiles.Selected;
            busy = true;
            // The profile chips and both buttons are locked for the whole run; goBtn is re-enabled
            // later by ApplyProfileView during the closing Scan.
            goBtn.Enabled = gameBtn.Enabled = profiles.Enabled = false;
            bool reboot = false;
            try {
                // Mede o PC antes (em segundo plano, mostrando o progresso)
                heroTitle.Text = L.T("1/3 · Medindo o PC antes");
                Measurement before = await System.Threading.Tasks.Task.Run(delegate { return Meter.Take(Meter.DefaultSamples, Progress(heroText)); });

                heroTitle.Text = L.T("2/3 · Aplicando ") + chosen.Count + L.T(" ajustes");
                var lines = new List<string>();
                // Agrupa o que for mexido nesta passada: "Desfazer" volta tudo de uma vez só
                History.BeginGroup(L.T("1 clique · ") + Optimizations.ProfileNames[profile]);
                try {
                    foreach (Opt o in chosen) {
                        heroText.Text = o.Title;
                        bool ok = Guarded(delegate { return o.TurnOn(FindForm()); });
                        // Lines starting with "!" mark items that were not applied; the history
                        // entry below counts applied items as the lines without that prefix.
                        if (o.Id == "cleanup" && ok) lines.Add(L.T("Liberados ") + Fmt.Size(Optimizations.LastCleanupFreed) + L.T(" de arquivos temporários"));
                        else lines.Add((ok ? "" : "!") + o.Title + (ok ? "" : L.T(" (não aplicado)")));
                        // A reboot is offered only if at least one item that needs it actually
                        // succeeded.
                        if (ok && o.Reboot) reboot = true;
                    }
                } finally { History.EndGroup(); }
                // Guarda no histórico o resultado
                History.AddInfo(L.T("Otimização"),
                    L.T("1 clique (") + Optimizations.ProfileNames[profile] + "): " + lines.Count(l => !l.StartsWith("!")) + L.T(" de ") + chosen.Count + L.T(" ajustes aplicados"));

                heroTitle.Text = L.T("3/3 · Medindo o PC depois");
                heroText.Text = L.T("Aguardando o sistema estabilizar...");
                await System.Threading.Tasks.Task.Delay(5000);   // deixa os serviços pararem
                Measurement after = await System.Threading.Tasks.Task.Run(delegate { return Meter.Take(Meter.DefaultSamples, Progress(heroText)); });
                // Both measurements are saved only after the after measurement succeeds. Clearing
                // m_afterboot makes Scan take a fresh measurement after the next reboot.
                Settings.Set("m_before", before.Serialize());
                Settings.Set("m_after", after.Serialize());
                Settings.Set("m_afterboot", null);
                var rows = Comparison.Build(before, after, null);
                History.AddInfo(L.T("Resultado"), L.T("Logo após otimizar — ") + Comparison.Summary(rows));
                lines.Add("~");
                // Uses the same prefix scheme as the apply lines: nothing for better, "!" for
                // worse and "~" for no change. The "~" added just before marks the start of the
                // results.
                foreach (var r in rows) lines.Add((r.V == Comparison.Verdict.Better ? "" : (r.V == Comparison.Verdict.Worse ? "!" : "~")) + r.Name + ": " + r.Before + " → " + r.After + " (" + r.Result + ")");
                ReportForm.Show(FindForm(), L.T("Otimização concluída"), lines, L.T("Se não gostar, \"Desfazer tudo\" no Início volta o PC como estava. Depois de reiniciar, o solsaTec mede de novo sozinho e compara o tempo de boot."));
            } catch (Exception ex) {
                Log.Write("Otimizar: " + ex);
                MessageBox.Show(FindForm(), L.T("Algo deu errado durante a otimização: ") + ex.Message, "solsaTec", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Runs whether or not an exception occurred; the reboot offer comes before the rescan,
            // which rebuilds the page with the new state.
            busy = false;
            gameBtn.Enabled = profiles.Enabled = true;
            if (reboot) OfferReboot(FindForm(), L.T("Alguns ajustes só têm efeito depois de reiniciar."));
            Scan();
        }

        // ------------------------------------------------------------------
        private void ToggleGameMode() {
            // Turning game mode off needs no confirmation: it stops, shows the stop log and
            // rescans.
            if (GameBoost.Active) {
                var logOff = GameBoost.Stop();
                ReportForm.Show(FindForm(), L.T("Modo Jogo desativado"), logOff, null);
                UpdateGameButton();
                Scan();
                return;
            }
            if (!GameBoost.Configured) {
                // The setup dialog is shown only until game mode is configured; cancelling it ends
                // the method without starting game mode.
                using (var f = new GameModeForm(ctx != null && ctx.Hw.IsLaptop)) { if (f.ShowCard(FindForm()) != DialogResult.OK) return; }
            }
            bool laptop = ctx != null && ctx.Hw.IsLaptop;
            List<string> log = null;
            // An exception becomes a one-line log with the "!" prefix, so the report and the
            // rescan below still run.
            try { log = BusyForm.Run(FindForm(), L.T("Ativando o Modo Jogo..."), delegate { return GameBoost.Start(laptop, null); }); }
            catch (Exception ex) { Log.Write("Modo Jogo: " + ex); log = new List<string> { "!" + ex.Message }; }
            ReportForm.Show(FindForm(), L.T("Modo Jogo ativado"), log, L.T("Quando terminar de jogar, clique em Sair do Modo Jogo no Início."));
            UpdateGameButton();
            Scan();
        }
    }
}

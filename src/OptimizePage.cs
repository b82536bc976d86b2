/*
 * Lists system tweaks grouped by category, with a switch per tweak, a search box and an
 * All/Recommended/Applied filter. Build reads state on a worker task, either a full collection or
 * a cheap refresh of the power plan and startup count. It records each option's on-state, and
 * Render then rebuilds the row stack on the UI thread from opts and onMap. A switch callback
 * updates onMap and the counter in place without re-rendering. The power-plan buttons and the
 * NVIDIA reset call Build(false) after they succeed. Typing in the search box restarts a 250 ms
 * timer before Render.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolsaTec
{
    internal class OptimizePage : OptPageBase
    {
        /// <summary>
        /// Stays null until the first Build finishes; Render does nothing before that.
        /// </summary>
        Ctx ctx;
        List<Opt> opts = new List<Opt>();
        /// <summary>
        /// Each option's last read on-state. Switches update it, and both the filters and the
        /// active counter read it.
        /// </summary>
        Dictionary<Opt, bool> onMap = new Dictionary<Opt, bool>();
        /// <summary>
        /// busy stops overlapping Builds; the worker sets unchanged so the redraw can be skipped.
        /// </summary>
        bool busy, unchanged;
        readonly TextBox search;
        readonly Chips filter;
        readonly Label count;
        readonly Timer searchDelay = new Timer { Interval = 250 };

        public OptimizePage() : base(L.T("Avançado"), L.T("Escolha cada ajuste. O interruptor aplica na hora; ligado = otimizado. Tudo reversível no Histórico."))
        {
            UseStack();
            var refresh = Theme.Btn(L.T("Atualizar"));
            // Forces a full recollection rather than the cheap refresh.
            refresh.Click += (s, e) => Build(true);
            HeaderActions.Controls.Add(refresh);

            var bar = new DBPanel { Dock = DockStyle.Top, Height = Theme.S(52), BackColor = Theme.Bg };
            var field = new RoundPanel { Base = Theme.Card, Radius = 8,
                Bounds = new Rectangle(0, Theme.S(4), Theme.S(300), Theme.S(36)) };
            field.SetBase(Theme.Card);
            var lupa = new Label { Text = "\uE721", Font = Theme.Icon, ForeColor = Theme.Muted,
                AutoSize = true, BackColor = Color.Transparent, Location = new Point(Theme.S(10), Theme.S(8)) };
            search = new TextBox { BorderStyle = BorderStyle.None, BackColor = Theme.Card, ForeColor = Theme.Text,
                Font = Theme.Body, Bounds = new Rectangle(Theme.S(36), Theme.S(8), Theme.S(254), Theme.S(22)) };
            field.Controls.Add(lupa);
            field.Controls.Add(search);
            filter = new Chips(new[] { L.T("Todos"), L.T("Recomendados"), L.T("Aplicados") });
            filter.Location = new Point(Theme.S(316), Theme.S(5));
            count = new Label { Font = Theme.Small, ForeColor = Theme.Muted, AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight, BackColor = Theme.Bg, Size = new Size(Theme.S(200), Theme.S(24)) };
            bar.Controls.Add(field); bar.Controls.Add(filter); bar.Controls.Add(count);
            // Keeps the counter pinned to the bar's right edge as it resizes.
            bar.Resize += (s, e) => count.Location = new Point(bar.Width - count.Width - Theme.S(4), Theme.S(10));
            Body.Controls.Add(bar);

            SetPlaceholder();
            // The placeholder is recognised only by its Muted colour; focus clears it.
            search.GotFocus += (s, e) => { if (search.ForeColor == Theme.Muted) { search.Text = ""; search.ForeColor = Theme.Text; } };
            search.LostFocus += (s, e) => { if (search.Text.Trim() == "") SetPlaceholder(); };
            search.TextChanged += (s, e) => { searchDelay.Stop(); searchDelay.Start(); };
            searchDelay.Tick += (s, e) => { searchDelay.Stop(); Render(); };
            filter.Changed += i => Render();
        }

        void SetPlaceholder() { search.ForeColor = Theme.Muted; search.Text = L.T("Buscar ajuste"); }
        /// <summary>
        /// Muted text counts as no query, so the placeholder never filters. The query is normalized
        /// the same way as option text.
        /// </summary>
        string Query { get { return search.ForeColor == Theme.Muted ? "" : Norm(search.Text.Trim()); } }
        /// <summary>
        /// Lowercases, decomposes and drops combining marks, so "Vídeo" becomes "video" and
        /// searches ignore accents.
        /// </summary>
        static string Norm(string s)
        {
            string f = (s ?? "").ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (char c in f)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// Sets the section order in Render; options whose Category is not listed are never shown.
        /// </summary>
        static readonly string[] Categories = { L.T("Desempenho"), L.T("Jogos"), L.T("Placa de vídeo"),
            L.T("Segundo plano"), L.T("Rede"), L.T("Sistema"), L.T("Espaço"), L.T("Manutenção") };

        /// <summary>
        /// The first show collects everything; later shows do the cheap refresh.
        /// </summary>
        public override void OnPageShown() { Build(ctx == null); }

        async void Build(bool recollect)
        {
            // A Build requested while one runs is dropped, not queued.
            if (busy) return;
            unchanged = false;
            busy = true;
            // The loading row appears only for a full collection; a quick refresh keeps the
            // current rows until Render.
            if (recollect || ctx == null)
            {
                ClearStack();
                AddRow("Carregando...", L.T("Lendo o estado atual de cada ajuste."), Theme.Border);
            }
            try
            {
                await Task.Run(() =>
                {
                    // Captures the previous plan and startup count before ctx may be replaced; -1
                    // means none known.
                    string plan = ctx?.PlanGuid;
                    int startup = ctx?.StartupOn ?? -1;
                    if (recollect || ctx == null) ctx = Ctx.Collect(false);
                    else
                    {
                        string pname;
                        ctx.PlanGuid = Power.ActiveGuid(out pname);
                        ctx.PlanName = pname;
                        ctx.StartupOn = StartupManager.Load().Count(i => i.Enabled);
                    }
                    var all = Optimizations.Build(ctx).Where(o => o.ShowInOptimize).ToList();
                    var newMap = all.ToDictionary(o => o, o => OptPageBase.SafeIsOn(o));
                    // Compares "id + 1/0" sequences in order. Any change in count, order, id or
                    // on-state counts as changed, and so do another power plan and another startup
                    // count (their rows are not options here). An empty Stack forces a redraw.
                    unchanged = !recollect && ctx.PlanGuid == plan && ctx.StartupOn == startup && opts.Count == all.Count && Stack.Controls.Count > 0
                        && opts.Select(o => o.Id + (onMap.ContainsKey(o) && onMap[o] ? "1" : "0"))
                            .SequenceEqual(all.Select(o => o.Id + (newMap[o] ? "1" : "0")));
                    // The lists are swapped only on change, so an unchanged result leaves the
                    // shown rows untouched.
                    if (!unchanged) { opts = all; onMap = newMap; }
                });
            }
            catch (Exception x) { Log.Write("Avançado: " + x); busy = false; return; }
            // Runs after the await, back on the UI thread.
            busy = false;
            // Skipping Render keeps scroll position and row state when nothing changed.
            if (!unchanged) Render();
        }

        void Render()
        {
            if (ctx == null) return;
            string q = Query;
            // 0 = all, 1 = recommended, 2 = applied, following the chip order.
            int fi = filter.Selected;
            Func<Opt, bool> keep = o => {
                bool on = onMap.ContainsKey(o) && onMap[o];
                // Recommended keeps only options that are off and have Profile 0 or 1.
                if (fi == 1 && (on || o.Profile < 0 || o.Profile > 1)) return false;
                if (fi == 2 && !on) return false;
                // Search is a substring match on normalized title, description and category
                // together.
                return q == "" || Norm(o.Title + " " + o.Desc + " " + o.Category).Contains(q);
            };
            var vis = opts.Where(keep).ToList();
            // Counts on-states across all options, not only the visible ones.
            count.Text = onMap.Count(kv => kv.Value) + L.T(" de ") + opts.Count + L.T(" ajustes ativos");

            // The scroll offset is saved because ClearStack resets the content.
            int pos = ScrollHost.VerticalScroll.Value;
            ClearStack();
            Stack.SuspendLayout();
            // The tools block appears only with no query and the All filter.
            if (q == "" && fi == 0)
            {
                AddSection(L.T("Ferramentas"));
                AddNav(L.T("Limpeza"), L.T("Arquivos temporários, cache de atualizações e de shaders, Lixeira e limpeza de componentes."), L.T("Abrir"), "limpeza");
                AddNav(L.T("Inicialização"), ctx.StartupOn + L.T(" programas abrem com o Windows. Desative os que você não usa sempre."), L.T("Revisar"), "inicializacao");
                AddNav(L.T("Apps pré-instalados"), L.T("Remova apps que vieram com o Windows e você não usa."), L.T("Abrir"), "apps");
                var cfg = Theme.Btn(L.T("Configurar"));
                cfg.Click += (s, e) => { using (var g = new GameModeForm(ctx.Hw.IsLaptop)) g.ShowCard(FindForm()); };
                AddRow(L.T("Modo Jogo do solsaTec"), L.T("Antes de jogar: fecha os programas que você escolher e liga o plano de desempenho. Ao sair, tudo volta. Ative pelo Início."), Theme.Border, cfg);
            }

            // The power-plan row has no Opt, so the query is matched against a fixed keyword
            // string, and only under All.
            bool powerMatch = fi == 0 && (q == "" || Norm(L.T("plano de energia desempenho maximo alto equilibrado")).Contains(q));
            foreach (string cat in Categories)
            {
                var rows = vis.Where(o => o.Category == cat).ToList();
                bool powerHere = cat == L.T("Desempenho") && powerMatch;
                bool gpuHere = cat == L.T("Placa de vídeo") && q == "" && fi == 0;
                // A category with no rows still gets a section when it hosts the power row or the
                // GPU extras.
                if (rows.Count == 0 && !powerHere && !gpuHere) continue;
                AddSection(cat);
                if (powerHere) AddPowerRow();
                foreach (var o in rows)
                {
                    // Only updates the map and counter. A row switched off under the Applied
                    // filter stays visible until the next Render.
                    AddOptRow(o, true, false, onMap[o], now => {
                        onMap[o] = now;
                        count.Text = onMap.Count(kv => kv.Value) + L.T(" de ") + opts.Count + L.T(" ajustes ativos");
                    });
                }
                // The NVIDIA reset is offered only when an option with id "nvidia" is among this
                // section's rows.
                if (gpuHere) AddGpuExtras(rows.Any(o => o.Id == "nvidia"));
            }
            // The empty message depends on the filter. "Try another word" appears only for a
            // non-empty query.
            if (vis.Count == 0 && !powerMatch)
                AddRow(fi == 1 ? L.T("Nada recomendado pendente") : fi == 2 ? L.T("Nenhum ajuste ativo ainda") : L.T("Nenhum ajuste encontrado"),
                    fi == 1 ? L.T("Os ajustes recomendados já estão aplicados.") : (q != "" ? L.T("Tente outra palavra.") : ""), Theme.Accent);

            Stack.ResumeLayout();
            FitWidths();
            // Restores the saved offset, clamped to the new maximum; any failure is ignored.
            try { ScrollHost.VerticalScroll.Value = Math.Min(pos, ScrollHost.VerticalScroll.Maximum); ScrollHost.PerformLayout(); } catch { }
        }

        void AddGpuExtras(bool nvidia)
        {
            if (nvidia)
            {
                var reset = Theme.Btn(L.T("Restaurar padrão NVIDIA"));
                reset.Click += (s, e) => {
                    if (MessageBox.Show(FindForm(), L.T("Isso volta TODAS as configurações 3D globais do Painel de Controle da NVIDIA para o padrão do driver, inclusive as que você mudou por conta própria. Os perfis de cada jogo não mudam.\n\nContinuar?"), "solsaTec", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    // The page refreshes only when Guarded returns true.
                    if (Guarded(() => { NvidiaProfile.RestoreDefaults(); return true; })) Build(false);
                };
                AddRow(L.T("Padrão de fábrica da NVIDIA"), L.T("Volta as configurações 3D globais para o padrão do driver, como o botão \"Restaurar\" do Painel de Controle."), Theme.Border, reset);
            }
            else if (ctx.Hw.Gpus.Any(g => g.Vendor == "NVIDIA"))
                AddRow(L.T("Perfil competitivo da NVIDIA"), L.T("O driver da NVIDIA não respondeu. Instale ou atualize o driver pelo site da NVIDIA e abra o solsaTec de novo."), Theme.Warn);
            AddRow(L.T("Perfil para AMD e Intel"), L.T("Ajustes do painel da AMD (Adrenalin) e da Intel (Arc Control) para menos atraso."), Theme.Border, new Badge(L.T("Em breve..."), Theme.BadgeMedBg, Theme.Info));
        }

        void AddNav(string title, string desc, string btnText, string key)
        {
            var b = Theme.Btn(btnText);
            b.Click += (s, e) => MainForm.Instance.Navigate(key);
            AddRow(title, desc, Theme.Border, b);
        }

        void AddPowerRow()
        {
            // Laptops get a link to Windows power settings instead of plan buttons.
            if (ctx.Hw.IsLaptop)
            {
                var open = Theme.Btn(L.T("Abrir"));
                open.Click += (s, e) => Proc.Open("ms-settings:powersleep", null);
                AddRow(L.T("Modo de energia (notebook)"), L.T("Na tomada, use 'Melhor desempenho' nas Configurações do Windows. Na bateria, prefira o equilibrado."), Theme.Border, open);
                return;
            }
            // Exactly one of ult, high and bal is true, and each is passed to its button. Clicking
            // the active plan does nothing.
            bool ult = Power.LooksUltimate(ctx.PlanGuid, ctx.PlanName);
            bool high = !ult && Power.IsHigh(ctx.PlanGuid);
            bool bal = !ult && !high;
            var bb = Theme.Btn(L.T("Equilibrado"), bal); var bh = Theme.Btn(L.T("Alto"), high); var bu = Theme.Btn(L.T("Máximo"), ult);
            bb.Click += (s, e) => { if (!bal && Guarded(() => Diagnostics.ApplyPlan(Power.Balanced, L.T("Equilibrado")))) Build(false); };
            bh.Click += (s, e) => { if (!high && Guarded(() => Diagnostics.ApplyHighPerformance(FindForm()))) Build(false); };
            bu.Click += (s, e) => { if (!ult && Guarded(() => Diagnostics.ApplyUltimate(FindForm()))) Build(false); };
            // Accent colour whenever the plan is High or Ultimate, otherwise the border colour.
            var row = new InfoRow(L.T("Plano de energia"), L.T("Alto: o processador responde mais rápido a picos de uso. Máximo (Desempenho máximo): também remove as pausas de economia; 1–3% a mais nos FPS mínimos e mais consumo parado."), (ult || high) ? Theme.Accent : Theme.Border);
            row.AddAction(Badge.ForImpact(Impact.Baixo));
            row.AddAction(InfoIcon(row, row.Detail, L.T("Se o plano Desempenho máximo não existir, o solsaTec cria (mesmo comando powercfg -duplicatescheme). Ao desfazer no Histórico, ele volta ao plano anterior e apaga o plano criado.")));
            row.AddAction(bb); row.AddAction(bh); row.AddAction(bu);
            Stack.Controls.Add(row);
        }
    }
}

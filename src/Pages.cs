/*
 * Three WinForms pages built on PageBase: a cleanup page that measures and deletes disposable
 * files and can run the DISM component cleanup, a history page that lists recorded changes and
 * undoes them one at a time, by group or all together, and a process page that re-samples running
 * programs every two seconds and can end a selected group. Each page builds its controls in its
 * constructor and refreshes in OnPageShown. The cleanup and process pages run slow work through
 * Task.Run and use a bool flag to block overlapping runs. Cleanup, DISM and process kills are all
 * written to History, which the history page reads back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SolsaTec
{
    /// <summary>Faxina segura: só mexe na basura. Nunca em documentos, fotos, downloads ou mídia.</summary>
    internal class CleanupPage : PageBase
    {
        private readonly Button scanBtn, cleanBtn, dismBtn;
        /// <summary>
        /// The category list fixes both the display order and the measuring order. Its Key values
        /// index the two dictionaries below, so two categories with the same Key would leave only
        /// the later one's checkbox and size label in them.
        /// </summary>
        private readonly List<CleanupCategory> cats = Cleaner.Categories();
        private readonly Dictionary<string, CheckBox> checks = new Dictionary<string, CheckBox>();
        private readonly Dictionary<string, Label> sizes = new Dictionary<string, Label>();
        private readonly InfoRow summary;
        /// <summary>
        /// busy blocks Measure, Clean and RunDism from starting while Measure or Clean is in
        /// progress. measured lets OnPageShown measure only on the first showing, until a clean or
        /// DISM run clears it.
        /// </summary>
        private bool busy, measured;

        public CleanupPage() : base(L.T("Limpeza"), L.T("Remove apenas arquivos descartáveis. Documentos, fotos e downloads nunca são tocados."))
        {
            EnableBack("otimizar", L.T("Avançado"));
            UseStack();
            scanBtn = Theme.Btn(L.T("Analisar"), false);
            cleanBtn = Theme.Btn(L.T("Limpar selecionados"), true);
            HeaderActions.Controls.Add(scanBtn);
            HeaderActions.Controls.Add(cleanBtn);
            scanBtn.Click += (s, e) => Measure();
            cleanBtn.Click += (s, e) => Clean();

            // The same summary row shows the saved total, the progress of a running clean and the
            // "calculating" state.
            summary = AddRow(L.T("Calculando espaço..."), "", Theme.Info);

            AddSection(L.T("O que será limpo"));
            foreach (CleanupCategory c in cats)
            {
                Label size = Theme.Lbl("…", Theme.BodyBold, Theme.Text, true);
                size.Margin = new Padding(0, Theme.S(4), Theme.S(14), 0);
                CheckBox ck = new CheckBox { Checked = c.DefaultOn, AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, Theme.S(5), 0, 0), Cursor = Cursors.Hand };
                checks[c.Key] = ck;
                sizes[c.Key] = size;
                // Toggling a box recomputes the total from the sizes last measured; it does not
                // re-measure.
                ck.CheckedChanged += (s, e) => UpdateSummary();
                AddRow(c.Name, c.Description, Theme.Border, size, ck);
            }

            AddSection(L.T("Limpeza profunda"));
            dismBtn = Theme.Btn(L.T("Executar"), false);
            dismBtn.Click += (s, e) => RunDism();
            AddRow(L.T("Limpeza de componentes do Windows (DISM)"), L.T("Remove versões antigas de componentes substituídas por atualizações. É a mesma limpeza que o Windows faz sozinho de tempos em tempos. Pode levar de 5 a 20 minutos."), Theme.Border, dismBtn);
        }

        public override void OnPageShown()
        {
            // Later showings keep the old figures; only the Analyze button or a finished clean or
            // DISM run measures again.
            if (!measured) Measure();
        }

        /// <summary>
        /// Categories are measured one at a time, each on the thread pool. Each await resumes on
        /// the UI thread, so the size labels can be set directly as each result arrives.
        /// </summary>
        private async void Measure()
        {
            if (busy) return;
            busy = true;
            // measured is set before the awaits finish, so showing the page again while a measure
            // is running does not queue another.
            measured = true;
            SetButtons(false);
            summary.Title = L.T("Calculando espaço...");
            summary.Detail = "";
            foreach (CleanupCategory c in cats) sizes[c.Key].Text = "…";

            foreach (CleanupCategory c in cats)
            {
                // A category whose Measure throws gets Size -1. It shows as a dash and is left out
                // of the total, because UpdateSummary sums only sizes above zero.
                long sz = await Task.Run(() => { try { return c.Measure(); } catch { return -1L; } });
                c.Size = sz;
                sizes[c.Key].Text = sz < 0 ? "—" : Fmt.Size(sz);
            }
            busy = false;
            SetButtons(true);
            UpdateSummary();
        }

        private void UpdateSummary()
        {
            // Example: checked categories measured at 200 MB, -1 and 50 MB give a total of 250 MB.
            // Unchecked categories are ignored whatever their size.
            long total = cats.Where(c => checks[c.Key].Checked && c.Size > 0).Sum(c => c.Size);
            summary.Title = L.T("Até ") + Fmt.Size(total) + L.T(" podem ser liberados");
            // Free space is read again on the UI thread each time a box is toggled.
            summary.Detail = L.T("Espaço livre atual na unidade do Windows: ") + Fmt.Size(Cleaner.FreeSpace()) + L.T(". Arquivos em uso são ignorados automaticamente.");
            summary.Stripe = Theme.Accent;
        }

        private void SetButtons(bool on)
        {
            scanBtn.Enabled = cleanBtn.Enabled = dismBtn.Enabled = on;
        }

        private async void Clean()
        {
            if (busy) return;
            List<CleanupCategory> sel = cats.Where(c => checks[c.Key].Checked).ToList();
            if (sel.Count == 0) return;
            // Only the recycle bin category asks for confirmation. Answering anything but Yes
            // cancels the whole clean, not just that category.
            bool risky = sel.Any(c => c.Key == "recycle");
            if (risky && MessageBox.Show(this.FindForm(), L.T("A Lixeira será esvaziada permanentemente. Continuar?"), "solsaTec", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            busy = true;
            SetButtons(false);
            // The drive's free space is read before cleaning so the real gain can be compared with
            // what the categories report.
            long freeBefore = Cleaner.FreeSpace();
            long freed = 0;
            List<string> parts = new List<string>();
            foreach (CleanupCategory c in sel)
            {
                summary.Title = L.T("Limpando: ") + c.Name + "...";
                summary.Detail = L.T("Não feche o solsaTec.");
                // The "wu" category is skipped while Cleaner reports Windows Update as busy. It
                // adds nothing to freed but still gets a line in the report.
                if (c.Key == "wu" && Cleaner.WindowsUpdateBusy())
                {
                    sizes[c.Key].Text = L.T("ignorado");
                    parts.Add(c.Name + L.T(": ignorado (Windows instalando atualizações)"));
                    continue;
                }
                // An exception in Execute is logged and counts as 0 bytes freed, and the loop goes
                // on to the next category.
                long f = await Task.Run(() => { try { return c.Execute(); } catch (Exception ex) { Log.Write("Limpeza " + c.Key + ": " + ex.Message); return 0L; } });
                freed += f;
                parts.Add(c.Name + ": " + Fmt.Size(f));
            }
            long gained = Cleaner.FreeSpace() - freeBefore;
            // The larger of the two figures is reported. Example: the categories report 300 MB,
            // but the drive gained 320 MB, so 320 MB is shown. If other activity shrank free
            // space, gained is negative and the reported 300 MB wins.
            long done = Math.Max(freed, gained);
            History.AddInfo(L.T("Limpeza"), L.T("Limpeza concluída: ") + Fmt.Size(done) + L.T(" liberados (") + string.Join("; ", parts) + ")");
            busy = false;
            // busy must be cleared before calling Measure, or its guard would return at once.
            // Measure is not awaited, so the sizes refresh behind the message box that follows.
            measured = false;
            Measure();
            MessageBox.Show(this.FindForm(), L.T("Limpeza concluída!\n\n") + Fmt.Size(done) + L.T(" liberados.\n\n") + string.Join("\n", parts), "solsaTec", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void RunDism()
        {
            if (busy) return;
            // RunDism never sets busy itself; the busy check only keeps it from starting during a
            // measure or clean.
            if (MessageBox.Show(this.FindForm(), L.T("A limpeza de componentes pode levar de 5 a 20 minutos e usa bastante o disco nesse tempo.\n\nDeseja executar agora?"), "solsaTec", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            long freeBefore = Cleaner.FreeSpace();
            Proc.Result r = null;
            try
            {
                // A failure to start or run the process is logged, leaving r null, which the check
                // below treats as failure.
                r = BusyForm.Run(this.FindForm(), L.T("Limpando componentes antigos do Windows...\nIsso pode levar vários minutos. Não desligue o computador."), () => Proc.Run(Paths.Sys("dism.exe"), "/Online /Cleanup-Image /StartComponentCleanup /NoRestart", 3600000));
            }
            catch (Exception ex) { Log.Write("DISM: " + ex.Message); }
            // Clamped at zero so a drive that lost space during the run never shows a negative
            // amount.
            long done = Math.Max(0, Cleaner.FreeSpace() - freeBefore);
            // Exit code 3010 is the Windows code for success with a restart required, so it counts
            // as success like 0.
            if (r != null && (r.ExitCode == 0 || r.ExitCode == 3010))
            {
                History.AddInfo(L.T("Limpeza"), L.T("Limpeza de componentes (DISM) concluída: ") + Fmt.Size(done) + L.T(" liberados"));
                MessageBox.Show(this.FindForm(), L.T("Limpeza de componentes concluída.\n\n") + Fmt.Size(done) + L.T(" liberados."), "solsaTec", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(this.FindForm(), L.T("O DISM terminou com código ") + (r == null ? "?" : r.ExitCode.ToString()) + L.T(". Nada de errado foi feito; você pode tentar de novo mais tarde."), "solsaTec", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Both outcomes re-measure, because the component cleanup can change the free space
            // the summary shows.
            measured = false;
            Measure();
        }
    }

    /// <summary>Lista tudo o que o programa alterou e permite desfazer — por pacote, por item ou tudo.</summary>
    internal class HistoryPage : PageBase
    {
        /// <summary>
        /// Each row's Tag holds its Change object, which the undo handlers read back.
        /// </summary>
        private readonly DarkListView list;
        private readonly Button undoBtn, undoGroupBtn, undoAllBtn;

        public HistoryPage() : base(L.T("Histórico"), L.T("Tudo o que o solsaTec alterou. Qualquer ajuste pode ser desfeito aqui."))
        {
            list = new DarkListView { Dock = DockStyle.Fill };
            list.Columns.Add(L.T("Data"), Theme.S(140));
            list.Columns.Add(L.T("Categoria"), Theme.S(120));
            list.Columns.Add(L.T("Status"), Theme.S(110));
            list.Columns.Add(L.T("Alteração"), Theme.S(500));
            undoBtn = Theme.Btn(L.T("Desfazer selecionado"), true);
            undoBtn.Margin = new Padding(0);
            undoGroupBtn = Theme.Btn(L.T("Desfazer pacote"), false);
            undoAllBtn = Theme.Btn(L.T("Desfazer tudo"), false);
            Button logsBtn = Theme.Btn(L.T("Abrir pasta de logs"), false);
            Body.Controls.Add(list);
            Body.Controls.Add(BottomBar(undoBtn, undoGroupBtn, undoAllBtn, logsBtn));
            undoGroupBtn.Click += (s, e) => UndoGroup();

            list.SelectedIndexChanged += (s, e) => UpdateButtons();
            undoBtn.Click += (s, e) => UndoSelected();
            undoAllBtn.Click += (s, e) => UndoAll();
            logsBtn.Click += (s, e) => Proc.Open(Paths.Dir);
        }

        public override void OnPageShown()
        {
            // The list is rebuilt each time the page is shown, so entries added on other pages
            // appear.
            Reload();
        }

        private void Reload()
        {
            list.BeginUpdate();
            list.Items.Clear();
            // Rows are added in the reverse of History.Items order.
            foreach (Change c in History.Items.AsEnumerable().Reverse())
            {
                ListViewItem li = new ListViewItem(c.When.ToString(L.T("dd/MM/yyyy HH:mm"), Fmt.Br)) { Tag = c, UseItemStyleForSubItems = false, ForeColor = Theme.Muted };
                li.SubItems.Add(c.Category, Theme.Text, Color.Empty, Theme.BodyBold);
                // INFO entries are plain records and show "Registro" whatever their Undone flag.
                // Other entries show applied or undone.
                string status = c.UndoType == "INFO" ? L.T("Registro") : (c.Undone ? L.T("Desfeito") : L.T("Aplicado"));
                li.SubItems.Add(status, c.UndoType == "INFO" ? Theme.Muted : (c.Undone ? Theme.Warn : Theme.Accent), Color.Empty, Theme.Body);
                // The group label prefix appears only when both Group and GroupLabel are
                // non-empty.
                li.SubItems.Add((c.Group != "" && c.GroupLabel != "" ? "[" + c.GroupLabel + "] " : "") + c.Description, c.Undone ? Theme.Muted : Theme.Text, Color.Empty, Theme.Body);
                list.Items.Add(li);
            }
            list.EndUpdate();
            list.FitLastColumn();
            // Clearing the items drops the selection, so the buttons are re-evaluated after every
            // reload.
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            Change sel = list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as Change : null;
            undoBtn.Enabled = sel != null && sel.CanUndo;
            // The group button needs a selected item that has a group and at least one item in
            // that group that can still be undone.
            undoGroupBtn.Enabled = sel != null && sel.Group != "" && History.GroupItems(sel.Group).Any(x => x.CanUndo);
            // Undo-all depends only on History, not on the selection.
            undoAllBtn.Enabled = History.Items.Any(c => c.CanUndo);
        }

        private void UndoSelected()
        {
            Change sel = list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as Change : null;
            if (sel == null) return;
            // History.Undo returns null on success or an error message otherwise. The reboot
            // prompt is shown only when the undo succeeded.
            string err = History.Undo(sel);
            if (err != null) MessageBox.Show(this.FindForm(), err, "solsaTec", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else if (History.NeedsReboot(sel)) MessageBox.Show(this.FindForm(), L.T("Desfeito. Reinicie o computador para ter efeito."), "solsaTec");
            // Reloads after either outcome so the status column reflects the change.
            Reload();
        }

        private void UndoGroup()
        {
            Change sel = list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as Change : null;
            if (sel == null || sel.Group == "") return;
            if (MessageBox.Show(this.FindForm(), L.T("Desfazer todas as alterações do pacote \"") + sel.GroupLabel + "\"?", "solsaTec", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            bool reboot;
            // UndoGroup returns the error messages and, through reboot, whether a restart is
            // needed. Errors take precedence over the restart offer.
            List<string> errors = History.UndoGroup(sel.Group, out reboot);
            Reload();
            if (errors.Count > 0) MessageBox.Show(this.FindForm(), L.T("Algumas alterações não puderam ser desfeitas:\n\n") + string.Join("\n", errors), "solsaTec");
            else if (reboot) OptPageBase.OfferReboot(this.FindForm(), L.T("Pacote desfeito. Alguns itens só voltam por completo depois de reiniciar."));
            else MessageBox.Show(this.FindForm(), L.T("Pacote desfeito."), "solsaTec");
        }

        private void UndoAll()
        {
            // Only items that can be undone are taken, in the reverse of History.Items order, the
            // same order the list shows them in.
            List<Change> all = History.Items.Where(c => c.CanUndo).Reverse().ToList();
            if (all.Count == 0) return;
            if (MessageBox.Show(this.FindForm(), L.T("Desfazer todas as ") + all.Count + L.T(" alterações aplicadas pelo solsaTec?"), "solsaTec", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            List<string> errors = new List<string>();
            foreach (Change c in all)
            {
                // One failure does not stop the loop. Each error is collected with the change's
                // description and reported together at the end.
                string err = History.Undo(c);
                if (err != null) errors.Add(c.Description + ": " + err);
            }
            Reload();
            MessageBox.Show(this.FindForm(), errors.Count == 0 ? L.T("Todas as alterações foram desfeitas. Se alguma envolvia a placa de vídeo, reinicie o PC.") : L.T("Algumas alterações não puderam ser desfeitas:\n\n") + string.Join("\n", errors), "solsaTec");
        }
    }

    /// <summary>Diagnóstico de processos em tempo real: CPU, memória e quem realmente pendura o PC.</summary>
    internal class ProcessesPage : PageBase
    {
        private readonly DarkListView list;
        private readonly Button killBtn, openBtn, pauseBtn;
        private readonly Label summary;
        private readonly Timer timer;
        /// <summary>
        /// One monitor instance is kept for the page's life and receives the startup set below.
        /// </summary>
        private readonly ProcessMonitor monitor = new ProcessMonitor();
        /// <summary>
        /// sampling guards against overlapping refreshes, paused is the user's toggle, and
        /// startupLoaded makes the startup list load only once.
        /// </summary>
        private bool sampling, paused, startupLoaded;

        public ProcessesPage() : base(L.T("Processos"), L.T("O que está usando CPU, memória e disco agora. Com o PC parado, quem aparece no topo é o vilão."))
        {
            EnableBack("meupc", L.T("Meu PC"));
            list = new DarkListView { Dock = DockStyle.Fill };
            list.Columns.Add(L.T("Programa"), Theme.S(210));
            list.Columns.Add("CPU", Theme.S(70));
            list.Columns.Add(L.T("Memória"), Theme.S(100));
            list.Columns.Add(L.T("Disco/E-S"), Theme.S(100));
            list.Columns.Add(L.T("Tipo"), Theme.S(130));
            list.Columns.Add(L.T("Editor"), Theme.S(200));
            killBtn = Theme.Btn(L.T("Finalizar"), true);
            killBtn.Margin = new Padding(0);
            openBtn = Theme.Btn(L.T("Abrir local do arquivo"), false);
            pauseBtn = Theme.Btn(L.T("Pausar atualização"), false);
            summary = Theme.Lbl("", Theme.Small, Theme.Muted, true);
            summary.Margin = new Padding(Theme.S(16), Theme.S(8), 0, 0);
            Body.Controls.Add(list);
            Body.Controls.Add(BottomBar(killBtn, openBtn, pauseBtn, summary));

            // Timer.Interval is in milliseconds, so the list refreshes every two seconds.
            timer = new Timer { Interval = 2000 };
            timer.Tick += (s, e) => RefreshList();
            // The timer runs only while the page is visible and not paused. Hiding the page stops
            // sampling.
            this.VisibleChanged += (s, e) => { if (this.Visible && !paused) timer.Start(); else timer.Stop(); };

            list.SelectedIndexChanged += (s, e) => UpdateButtons();
            killBtn.Click += (s, e) => Kill();
            // The explorer /select switch opens the folder with the file highlighted. Nothing
            // happens if the path no longer exists.
            openBtn.Click += (s, e) => { ProcGroup g = Selected(); if (g != null && File.Exists(g.Path)) Proc.Open("explorer.exe", "/select,\"" + g.Path + "\""); };
            pauseBtn.Click += (s, e) =>
            {
                paused = !paused;
                pauseBtn.Text = paused ? L.T("Retomar atualização") : L.T("Pausar atualização");
                // Resuming refreshes at once instead of waiting for the next tick.
                if (paused) timer.Stop(); else { timer.Start(); RefreshList(); }
            };
            UpdateButtons();
        }

        public override void OnPageShown()
        {
            if (!startupLoaded)
            {
                startupLoaded = true;
                // The startup list is read on a background thread with any failure ignored. Until
                // it completes, or if it fails, monitor keeps whatever StartupExes it already had.
                Task.Run(() =>
                {
                    try
                    {
                        // The set holds the paths of enabled entries with a non-empty path,
                        // compared without regard to case.
                        HashSet<string> set = new HashSet<string>(StartupManager.Load().Where(i => i.Enabled && i.ExePath != "").Select(i => i.ExePath), StringComparer.OrdinalIgnoreCase);
                        monitor.StartupExes = set;
                    }
                    catch { }
                });
            }
            // An immediate refresh fills the list without waiting two seconds for the first tick.
            RefreshList();
            if (!paused) timer.Start();
        }

        private ProcGroup Selected()
        {
            return list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as ProcGroup : null;
        }

        private void UpdateButtons()
        {
            ProcGroup g = Selected();
            // Groups flagged System can't be ended, and Kill checks the same flag again.
            killBtn.Enabled = g != null && !g.System;
            openBtn.Enabled = g != null && File.Exists(g.Path);
        }

        private async void RefreshList()
        {
            // A tick that arrives while a sample is still running is dropped rather than queued.
            if (sampling) return;
            sampling = true;
            List<ProcGroup> groups;
            try { groups = await Task.Run(() => monitor.Sample()); }
            catch (Exception ex) { Log.Write("Processos: " + ex.Message); sampling = false; return; }

            // The rows are rebuilt from scratch, so the selection is restored by name and the
            // scroll position by index.
            string selName = Selected() != null ? Selected().Name : null;
            int topIndex = list.TopItem != null ? list.TopItem.Index : 0;
            list.BeginUpdate();
            list.Items.Clear();
            // Only the first 80 groups from Sample are shown.
            foreach (ProcGroup g in groups.Take(80))
            {
                // Groups with more than one process show a count, e.g. a name with three PIDs
                // appears as "name (3)".
                ListViewItem li = new ListViewItem(g.Name + (g.Pids.Count > 1 ? " (" + g.Pids.Count + ")" : "")) { Tag = g, UseItemStyleForSubItems = false, ForeColor = Theme.Text, Font = Theme.BodyBold };
                // CPU of 25% or more shows as bad and 8% or more as a warning. Memory of 1500 MiB
                // or more shows as a warning.
                Color cpuColor = g.Cpu >= 25 ? Theme.Bad : (g.Cpu >= 8 ? Theme.Warn : Theme.Text);
                Color memColor = g.Mem >= 1500L * 1024 * 1024 ? Theme.Warn : Theme.Text;
                li.SubItems.Add(g.Cpu.ToString("0.0", Fmt.Br) + "%", cpuColor, Color.Empty, Theme.Body);
                li.SubItems.Add(Fmt.Size(g.Mem), memColor, Color.Empty, Theme.Body);
                // Rates under 1024 bytes per second show as "0".
                li.SubItems.Add(g.IoBps < 1024 ? "0" : Fmt.Size((long)g.IoBps) + "/s", Theme.Muted, Color.Empty, Theme.Body);
                li.SubItems.Add(g.System ? "Windows" : (g.AtStartup ? L.T("Inicia c/ Windows") : L.T("Programa")), g.System ? Theme.Muted : (g.AtStartup ? Theme.Warn : Theme.Info), Color.Empty, Theme.Body);
                li.SubItems.Add(g.Company == "" ? "—" : g.Company, Theme.Muted, Color.Empty, Theme.Small);
                list.Items.Add(li);
                if (g.Name == selName) li.Selected = true;
            }
            list.EndUpdate();
            // Scrolling is restored only if the old top index still exists, and any error setting
            // TopItem is ignored.
            if (topIndex > 0 && topIndex < list.Items.Count) try { list.TopItem = list.Items[topIndex]; } catch { }
            list.FitLastColumn();

            Native.MEMORYSTATUSEX mem = Native.Memory();
            // The summed group CPU is capped at 100 for display.
            double totalCpu = Math.Min(100, groups.Sum(g => g.Cpu));
            // A zero total from Native.Memory shows as "?" rather than a bogus reading.
            summary.Text = L.T("CPU total: ") + totalCpu.ToString("0", Fmt.Br) + L.T("%  ·  RAM em uso: ") + (mem.ullTotalPhys > 0 ? Fmt.Size((long)(mem.ullTotalPhys - mem.ullAvailPhys)) + L.T(" de ") + Fmt.Size((long)mem.ullTotalPhys) + " (" + mem.dwMemoryLoad + "%)" : "?");
            UpdateButtons();
            sampling = false;
        }

        private void Kill()
        {
            ProcGroup g = Selected();
            if (g == null || g.System) return;
            // The prompt adds a process count for multi-process groups and, for startup programs,
            // a hint that they will return after a restart unless disabled.
            if (MessageBox.Show(this.FindForm(), L.T("Finalizar \"") + g.Name + "\"" + (g.Pids.Count > 1 ? " (" + g.Pids.Count + L.T(" processos)") : "") + "?\n\n" + L.T("Trabalhos não salvos nesse programa serão perdidos. É o mesmo que \"Finalizar tarefa\" no Gerenciador de Tarefas.\n") + (g.AtStartup ? L.T("\nDica: ele inicia junto com o Windows. Para não voltar, desative-o na aba Inicialização.") : ""), "solsaTec", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Kill returns how many processes were ended. The count is written to History and the
            // list refreshed without waiting for the timer.
            int done = ProcessMonitor.Kill(g);
            History.AddInfo(L.T("Processos"), L.T("Finalizou ") + g.Name + " (" + done + L.T(" processo(s))"));
            RefreshList();
        }
    }
}

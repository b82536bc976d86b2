/*
 * Builds the shared page layout and the page that lists startup programs. PageBase docks a header,
 * holding a title, a subtitle and right-aligned action buttons, above a body. Subclasses can add a
 * scrolling row stack (UseStack), a footer (BottomBar) and a back link (EnableBack), and wrap
 * risky changes in Guarded. StartupPage fills a list view from StartupManager.Load on a background
 * task each time OnPageShown runs. Its buttons follow the selection, and toggling an entry calls
 * StartupManager.SetEnabled, then updates that row and the count in place instead of reloading.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SolsaTec
{
    // Shared scaffolding for info pages: a fixed header with right-aligned
    // actions and a body below it.
    class PageBase : UserControl
    {
        protected readonly DBPanel Header;
        protected readonly DBPanel Body;
        protected readonly Label TitleLbl, SubLbl;
        protected readonly FlowLayoutPanel HeaderActions;
        /// <summary>
        /// ScrollHost and Stack stay null until UseStack runs; AddSection, AddRow and ClearStack
        /// use them without a check, so they need UseStack first.
        /// </summary>
        protected Panel ScrollHost;
        protected DBFlow Stack;

        public PageBase(string title, string subtitle)
        {
            Dock = DockStyle.Fill; BackColor = Theme.Bg; DoubleBuffered = true;
            Padding = new Padding(Theme.S(30), Theme.S(22), Theme.S(30), Theme.S(18));

            Header = new DBPanel { Dock = DockStyle.Top, Height = Theme.S(84), BackColor = Theme.Bg };
            TitleLbl = Theme.Lbl(title, Theme.Title, Theme.Text, true); TitleLbl.Location = new Point(0, 0);
            SubLbl = Theme.Lbl(subtitle, Theme.Body, Theme.Muted, true); SubLbl.Location = new Point(Theme.S(2), Theme.S(44));
            HeaderActions = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, BackColor = Theme.Bg };
            Header.Controls.Add(TitleLbl); Header.Controls.Add(SubLbl); Header.Controls.Add(HeaderActions);
            // The action panel is repositioned both when the header resizes and when the panel
            // itself changes size, so it stays anchored to the right edge.
            Header.Resize += (s, e) => PlaceHeaderActions();
            HeaderActions.SizeChanged += (s, e) => PlaceHeaderActions();

            Body = new DBPanel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            // Body is added before Header because WinForms docks the last-added control first:
            // Header takes the top strip and Body fills the rest.
            Controls.Add(Body);
            Controls.Add(Header);
        }

        // Adds a "Voltar" link above a subpage's title without moving anything else.
        protected void EnableBack(string key, string label)
        {
            var back = new Label
            {
                Text = "←  " + label,
                Font = Theme.Small, ForeColor = Theme.Accent,
                AutoSize = true, Cursor = Cursors.Hand,
                BackColor = Theme.Bg, Location = new Point(Theme.S(2), 0)
            };
            back.Click += (s, e) => MainForm.Instance.Navigate(key);
            // The header grows by the same amount the title and subtitle move down, which frees
            // the strip at y = 0 for the back label.
            Header.Height += Theme.S(24); TitleLbl.Top += Theme.S(24); SubLbl.Top += Theme.S(24);
            Header.Controls.Add(back);
        }

        private void PlaceHeaderActions()
        {
            // The left edge is the header width minus the panel width minus a margin: with a
            // header 800 wide, actions 200 wide and a margin of 56, the panel starts at x = 544.
            HeaderActions.Location = new Point(Header.Width - HeaderActions.Width - Theme.S(56), Theme.S(8));
        }

        // A vertically scrolling stack of rows.
        protected void UseStack()
        {
            ScrollHost = new Panel { Dock = DockStyle.Fill, AutoScroll = false, BackColor = Theme.Bg };
            // Horizontal scrolling is switched off while AutoScroll is still false, and AutoScroll
            // is enabled afterwards, leaving only the vertical bar active.
            ScrollHost.HorizontalScroll.Maximum = 0; ScrollHost.HorizontalScroll.Enabled = false; ScrollHost.HorizontalScroll.Visible = false;
            ScrollHost.AutoScroll = true;
            Stack = new DBFlow
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Location = new Point(0, 0), Margin = new Padding(0), BackColor = Theme.Bg
            };
            ScrollHost.Controls.Add(Stack);
            Body.Controls.Add(ScrollHost);
            // This waits for HandleCreated because the scrollbar styling needs the native window
            // handle.
            ScrollHost.HandleCreated += (s, e) => Native.DarkScrollbars(ScrollHost.Handle);
            // Widths are refit both when the visible area changes and each time a row is added, so
            // new rows match the current width.
            ScrollHost.ClientSizeChanged += (s, e) => FitWidths();
            Stack.ControlAdded += (s, e) => FitWidths();
        }

        protected void FitWidths()
        {
            if (Stack == null) return;
            // Room is kept for a vertical scrollbar plus a small gap so rows never force
            // horizontal scrolling: a host 700 wide with a 17-pixel bar and a 6-pixel gap gives
            // rows 677 wide, never narrower than the minimum.
            int w = ScrollHost.Width - SystemInformation.VerticalScrollBarWidth - Theme.S(6);
            foreach (Control c in Stack.Controls) c.Width = Math.Max(Theme.S(300), w);
        }

        protected Label AddSection(string text)
        {
            var l = new Label
            {
                Text = text.ToUpperInvariant(), Font = Theme.BodyBold, ForeColor = Theme.Muted,
                AutoSize = false, Height = Theme.S(34), TextAlign = ContentAlignment.BottomLeft,
                Margin = new Padding(0, Theme.S(6), 0, Theme.S(8)), BackColor = Theme.Bg
            };
            Stack.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Action controls are added to the row in the order they are passed.
        /// </summary>
        protected InfoRow AddRow(string title, string detail, Color stripe, params Control[] actions)
        {
            var row = new InfoRow(title, detail, stripe);
            foreach (var act in actions) row.AddAction(act);
            Stack.Controls.Add(row);
            return row;
        }

        protected InfoRow AddRow(string title, string detail = "")
        {
            return AddRow(title, detail, Theme.Border);
        }

        // Removes every row — with the scroll host frozen so nothing can
        // repaint against half-removed children, and disposal done last.
        protected void ClearStack()
        {
            Native.FreezeUntilIdle(ScrollHost);
            Stack.SuspendLayout();
            // The children are copied to a list before Clear, because Clear empties the collection
            // that the disposal loop needs.
            var old = Stack.Controls.Cast<Control>().ToList();
            Stack.Controls.Clear();
            foreach (var c in old) c.Dispose();
            Stack.ResumeLayout();
        }

        // A footer bar at the bottom with buttons.
        protected Panel BottomBar(params Control[] items)
        {
            // The bar docks to the bottom, so a page should add it to Body after its fill-docked
            // content, which then takes the remaining space.
            var bar = new DBPanel { Dock = DockStyle.Bottom, Height = Theme.S(60), BackColor = Theme.Bg };
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, BackColor = Theme.Bg,
                Padding = new Padding(0, Theme.S(14), 0, 0), WrapContents = false
            };
            foreach (var it in items) flow.Controls.Add(it);
            bar.Controls.Add(flow);
            return bar;
        }

        // Applies an action; on failure the previous state is preserved and the
        // user is told.
        protected bool Guarded(Func<bool> change)
        {
            // Returns the action's own result. An exception is logged in full, but the user sees
            // only its message, and the method then returns false.
            try { return change(); }
            catch (Exception ex)
            {
                Log.Write("Erro ao aplicar: " + ex);
                MessageBox.Show(FindForm(), L.T("Não foi possível aplicar esta alteração:\n") + ex.Message,
                    "solsaTec", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Hook for the host to call when the page is displayed; StartupPage uses it to reload.
        /// </summary>
        public virtual void OnPageShown() { }
    }

    // ---------------------------------------------------------------
    // Inicialização
    // ---------------------------------------------------------------
    class StartupPage : PageBase
    {
        private readonly DarkListView list;
        private readonly Button disableBtn, enableBtn, openBtn;
        private readonly Label countLbl;

        public StartupPage() : base(L.T("Inicialização"), L.T("Programas que abrem junto com o Windows. Desativar não desinstala nem apaga nada."))
        {
            // The back link navigates to the "otimizar" page.
            EnableBack("otimizar", L.T("Avançado"));
            list = new DarkListView { Dock = DockStyle.Fill };
            list.Columns.Add(L.T("Programa"), Theme.S(220));
            list.Columns.Add(L.T("Editor"), Theme.S(170));
            list.Columns.Add(L.T("Status"), Theme.S(100));
            list.Columns.Add(L.T("Recomendação"), Theme.S(190));
            list.Columns.Add(L.T("Origem"), Theme.S(200));

            disableBtn = Theme.Btn(L.T("Desativar"), true); enableBtn = Theme.Btn(L.T("Ativar"), false);
            openBtn = Theme.Btn(L.T("Abrir local do arquivo"), false);
            disableBtn.Margin = new Padding(0);
            countLbl = Theme.Lbl("", Theme.Small, Theme.Muted, true); countLbl.Margin = new Padding(Theme.S(16), Theme.S(8), 0, 0);

            Body.Controls.Add(list);
            // The list is added before the bottom bar, so the bar docks first and the list fills
            // the space above it.
            Body.Controls.Add(BottomBar(disableBtn, enableBtn, openBtn, countLbl));

            var refresh = Theme.Btn(L.T("Atualizar"), false);
            refresh.Click += (s, e) => Reload();
            HeaderActions.Controls.Add(refresh);

            list.SelectedIndexChanged += (s, e) => UpdateButtons();
            // Double-click passes null, so it flips the selected entry's current state.
            list.DoubleClick += (s, e) => Toggle(null);
            disableBtn.Click += (s, e) => Toggle(false);
            enableBtn.Click += (s, e) => Toggle(true);
            openBtn.Click += (s, e) =>
            {
                var it = Selected();
                if (it != null && System.IO.File.Exists(it.ExePath))
                    Proc.Open("explorer.exe", "/select,\"" + it.ExePath + "\"");
            };
            UpdateButtons();
        }

        public override void OnPageShown() { Reload(); }

        /// <summary>
        /// Returns null when nothing is selected or when the first selected item's Tag is not a
        /// StartupItem.
        /// </summary>
        private StartupItem Selected() { return list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as StartupItem : null; }

        private void UpdateButtons()
        {
            var it = Selected();
            // Disable is offered only for enabled entries below Level 2; Toggle also refuses Level
            // 2, for the double-click path.
            disableBtn.Enabled = it != null && it.Enabled && it.Level < 2;
            enableBtn.Enabled = it != null && !it.Enabled;
            openBtn.Enabled = it != null && System.IO.File.Exists(it.ExePath);
        }

        private async void Reload()
        {
            // The list is emptied before the background load, so it stays blank until the load
            // finishes, and again after it, so overlapping loads do not add each item twice; a
            // failed load shows an empty list with a zero count.
            list.Items.Clear();
            List<StartupItem> all;
            // Loading runs on the thread pool so the UI stays responsive; the code after the await
            // touches controls, so Reload must be started from the UI thread.
            try { all = await System.Threading.Tasks.Task.Run(() => StartupManager.Load()); }
            catch (Exception ex) { Log.Write("Startup load: " + ex); all = new List<StartupItem>(); }
            list.BeginUpdate();
            list.Items.Clear();
            foreach (var it in all)
            {
                var li = new ListViewItem(it.Name) { Tag = it, UseItemStyleForSubItems = false, ForeColor = Theme.Text };
                // An empty publisher shows as a dash. The recommendation colour follows Level: 2
                // uses Info, 1 uses Warn, and any other level uses Muted.
                li.SubItems.Add(it.Publisher == "" ? "—" : it.Publisher, Theme.Muted, Color.Empty, Theme.Body);
                li.SubItems.Add(it.Enabled ? L.T("Ativado") : L.T("Desativado"), it.Enabled ? Theme.Accent : Theme.Muted, Color.Empty, Theme.BodyBold);
                li.SubItems.Add(it.Recommendation, it.Level == 2 ? Theme.Info : it.Level == 1 ? Theme.Warn : Theme.Muted, Color.Empty, Theme.Body);
                li.SubItems.Add(it.Source, Theme.Muted, Color.Empty, Theme.Small);
                list.Items.Add(li);
            }
            // FitLastColumn runs after EndUpdate, once all rows are in place.
            list.EndUpdate(); list.FitLastColumn();
            int on = all.Count(i => i.Enabled);
            countLbl.Text = on.ToString() + L.T(" de ") + all.Count.ToString() + L.T(" programas ativados na inicialização");
            UpdateButtons();
        }

        // enable=null toggles, otherwise forces the given state.
        private void Toggle(bool? enable)
        {
            var it = Selected(); if (it == null) return;
            bool target = enable ?? !it.Enabled;
            // Nothing happens if the entry is already in the target state, for example when Enable
            // is pressed on an enabled entry.
            if (target == it.Enabled) return;
            if (!target && it.Level == 2)
            {
                MessageBox.Show(FindForm(), "\"" + it.Name + L.T("\" faz parte da proteção do seu computador e não deve ser desativado."), "solsaTec", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Disabling a Level 1 entry needs confirmation; any answer other than Yes cancels it.
            if (!target && it.Level == 1 && MessageBox.Show(FindForm(),
                    "\"" + it.Name + L.T("\" costuma ser necessário para som, touchpad, atalhos de teclado ou sincronização de arquivos.\n\nDesativar mesmo assim?"),
                    "solsaTec", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The row is updated only if SetEnabled did not throw, since the lambda returns true
            // on every path that does not throw.
            if (Guarded(() => { StartupManager.SetEnabled(it, target); return true; }))
            {
                var li = list.SelectedItems[0];
                // Sub-item 2 is the Status column, so only that cell's text and colour change.
                li.SubItems[2].Text = target ? L.T("Ativado") : L.T("Desativado");
                li.SubItems[2].ForeColor = target ? Theme.Accent : Theme.Muted;
                list.Invalidate();
                // The count is taken from the Enabled flag on each row's StartupItem, not from the
                // Status cell text.
                int on = list.Items.Cast<ListViewItem>().Count(x => ((StartupItem)x.Tag).Enabled);
                countLbl.Text = on.ToString() + L.T(" de ") + list.Items.Count.ToString() + L.T(" programas ativados na inicialização");
                UpdateButtons();
            }
        }
    }
}

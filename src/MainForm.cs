/*
 * Hosts the main window, the tray icon and the automatic Modo Jogo. Pages are built on first visit
 * by key and cached; Navigate shows one page and hides the rest, and ApplyTheme discards them all
 * and rebuilds the sidebar. The GameWatcher created here calls GameStarted and GameStopped, which
 * start or stop GameBoost on a worker thread. GameBoost.Changed and system theme changes are sent
 * to the UI thread with BeginInvoke. While GameBoost.Auto or the autostart setting is on, a user
 * close hides the window in the tray, and Quit is what really exits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SolsaTec
{
    /// <summary>
    /// Janela principal: menu lateral com as páginas, ícone na bandeja e o vigia de jogos do Modo Jogo automático.
    /// </summary>
    internal class MainForm : Form
    {
        public const string Version = "0.9.3";
        /// <summary>
        /// Assigned by the constructor, so it points to the last MainForm created.
        /// </summary>
        public static MainForm Instance { get; private set; }

        // Subpáginas acendem o botão da página de onde se chega a elas.
        private static readonly Dictionary<string, string> ParentPage = new Dictionary<string, string>
            { { "limpeza", "otimizar" }, { "inicializacao", "otimizar" }, { "apps", "otimizar" }, { "processos", "meupc" } };

        /// <summary>
        /// Page cache keyed by the strings Make accepts. A page is built once and reused until
        /// ApplyTheme or ToggleDev discards it.
        /// </summary>
        private readonly Dictionary<string, PageBase> pages = new Dictionary<string, PageBase>();
        private readonly List<NavButton> nav = new List<NavButton>();
        private DBPanel side, content;
        /// <summary>
        /// Key of the visible page, used to bring back the same page after a theme or
        /// developer-mode rebuild.
        /// </summary>
        private string current;
        private readonly GameWatcher watcher;
        private readonly NotifyIcon tray;
        private readonly ToolStripMenuItem trayGame;
        /// <summary>
        /// quitting lets Quit skip the close-to-tray path. hideOnShow hides the window once, on
        /// first showing, for a tray start. balloonShown limits the close-to-tray hint to once per
        /// run.
        /// </summary>
        private bool quitting, hideOnShow, balloonShown;
        /// <summary>
        /// Kept in a field so the same delegate can be removed from the static SystemEvents event
        /// on dispose; a static event that still held it would keep the form alive.
        /// </summary>
        private readonly UserPreferenceChangedEventHandler prefChanged;

        public MainForm(bool startInTray = false)
        {
            Instance = this;
            Text = "solsaTec";
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(Theme.S(980), Theme.S(640));
            ClientSize = new Size(Theme.S(1180), Theme.S(760));
            // A window cannot be hidden before it is shown, so this flag is acted on in OnShown.
            hideOnShow = startInTray;
            BuildUi();
            // BuildUi must come first, because Navigate adds pages to content.
            Navigate("inicio");

            watcher = new GameWatcher(GameStarted, GameStopped);
            var menu = new ContextMenuStrip();
            menu.Items.Add(L.T("Abrir o solsaTec"), null, (s, e) => ShowFromTray());
            trayGame = new ToolStripMenuItem(L.T("Ativar Modo Jogo"), null, (s, e) => ToggleGameMode());
            menu.Items.Add(trayGame);
            menu.Items.Add(L.T("Sair do solsaTec"), null, (s, e) => Quit());
            // The text is set each time the menu opens, so it matches GameBoost.Active at that
            // moment.
            menu.Opening += (s, e) => trayGame.Text = GameBoost.Active ? L.T("Sair do Modo Jogo") : L.T("Ativar Modo Jogo");
            tray = new NotifyIcon { Text = "solsaTec", Icon = SystemIcons.Application, ContextMenuStrip = menu };
            tray.DoubleClick += (s, e) => ShowFromTray();
            // O balanceador roda no timer do vigia, então ele é reavaliado a cada mudança do Modo Jogo.
            Action gm = () => { if (IsHandleCreated) BeginInvoke(new Action(watcher.Refresh)); };
            GameBoost.Changed += gm;
            prefChanged = (s, e) =>
            {
                // Rebuilds only when the theme follows the system and the system's dark setting no
                // longer matches the loaded one. The event can arrive off the UI thread, hence the
                // handle check and BeginInvoke.
                if (Theme.Mode == "system" && Theme.SystemDark() != Theme.Dark && IsHandleCreated) BeginInvoke(new Action(() => ApplyTheme(current)));
            };
            SystemEvents.UserPreferenceChanged += prefChanged;
            // Unsubscribes from both static events and disposes the tray icon so it leaves the
            // notification area.
            Disposed += (s, e) => { GameBoost.Changed -= gm; SystemEvents.UserPreferenceChanged -= prefChanged; tray.Dispose(); };
            // Needs watcher and tray to exist already, so it runs after both are created.
            ApplyBackgroundSettings();
            // A lista de jogos alimenta o vigia desde o início.
            Task.Run(() => { try { GameLib.Get(false); } catch (Exception ex) { Log.Write("Jogos: " + ex.Message); } });
        }

        /// <summary>
        /// Builds the sidebar and content panels from the current Theme. ApplyTheme calls it again
        /// after disposing the old ones.
        /// </summary>
        private void BuildUi()
        {
            BackColor = Theme.Bg;
            content = new DBPanel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            side = new DBPanel { Dock = DockStyle.Left, Width = Theme.S(220), BackColor = Theme.Card, Padding = new Padding(Theme.S(12)) };
            var brand = Theme.Lbl(L.T("solsaTec v") + Version, Theme.Subtitle, Theme.Text, true);
            brand.Location = new Point(Theme.S(16), Theme.S(22));
            // brandClicks survives rebuilds, so the toggle fires on clicks 7, 14, 21 and so on.
            brand.Click += (s, e) => { if (++brandClicks % 7 == 0) ToggleDev(); };
            var by = Theme.Lbl(L.T("by solsaRen"), Theme.Small, Theme.Muted, true);
            by.Location = new Point(Theme.S(18), Theme.S(52));
            var tagline = Theme.Lbl(L.T("Velocidade real, sem truques."), Theme.Small, Theme.Muted, false);
            tagline.Dock = DockStyle.Bottom; tagline.Height = Theme.S(40);
            side.Controls.Add(brand); side.Controls.Add(by); side.Controls.Add(tagline);
            // Cleared because a rebuild disposes the old buttons along with the old sidebar.
            nav.Clear();
            // Each entry is a page key, an icon character and a label.
            string[][] items = {
                new[] { "inicio", "\uE80F", L.T("Início") }, new[] { "otimizar", "\uE9E9", L.T("Avançado") },
                new[] { "jogos", "\uE7FC", L.T("Jogos") }, new[] { "meupc", "\uE7F8", L.T("Meu PC") },
                new[] { "historico", "\uE81C", L.T("Histórico") }, new[] { "config", "\uE713", L.T("Configurações") } };
            // Buttons start 96 scaled pixels down and step by 46, leaving a gap of 4 between
            // buttons 42 high.
            int y = Theme.S(96);
            foreach (string[] it in items)
            {
                var b = new NavButton(it[0], it[1], it[2]) { Bounds = new Rectangle(Theme.S(10), y, Theme.S(200), Theme.S(42)) };
                b.Click += (s, e) => Navigate(b.Key);
                nav.Add(b); side.Controls.Add(b);
                y += Theme.S(46);
            }
            // The Fill panel is added before the left-docked sidebar, so the sidebar keeps its
            // strip and content fills what is left.
            Controls.Add(content);
            Controls.Add(side);
        }

        // Sete cliques na marca ligam ou desligam o modo desenvolvedor (seção no topo de Configurações).
        private int brandClicks;
        private void ToggleDev()
        {
            // Any value other than "1" counts as off, and turning it off stores null.
            bool on = Settings.Get("dev") != "1";
            Settings.Set("dev", on ? "1" : null);
            PageBase cfg;
            // The settings page is discarded so it is rebuilt with or without the developer
            // section. If it is on screen, it is recreated at once.
            if (pages.TryGetValue("config", out cfg)) { pages.Remove("config"); cfg.Dispose(); if (current == "config") Navigate("config"); }
            MessageBox.Show(this, on ? L.T("Modo desenvolvedor ativado. A opção \"Capturar meu perfil NVIDIA\" está no topo de Configurações.") : L.T("Modo desenvolvedor desativado."), "solsaTec");
        }

        /// <summary>
        /// Unknown keys throw, so every key passed to Navigate must appear here.
        /// </summary>
        private static PageBase Make(string key)
        {
            switch (key)
            {
                case "inicio": return new HomePage();
                case "otimizar": return new OptimizePage();
                case "jogos": return new GamesPage();
                case "meupc": return new MyPcPage();
                case "historico": return new HistoryPage();
                case "config": return new SettingsPage();
                case "limpeza": return new CleanupPage();
                case "inicializacao": return new StartupPage();
                case "apps": return new AppsPage();
                case "processos": return new ProcessesPage();
                default: throw new ArgumentException(key);
            }
        }

        public void Navigate(string key)
        {
            PageBase p;
            if (!pages.TryGetValue(key, out p))
            {
                p = Make(key);
                pages[key] = p;
                content.Controls.Add(p);
            }
            // Only one cached page stays visible; the others are hidden, not disposed.
            foreach (var other in pages.Values) if (other != p) other.Visible = false;
            p.Visible = true;
            p.BringToFront();
            current = key;
            // A subpage lights its parent's button; for example, limpeza selects otimizar. Any
            // other key lights its own button.
            string lit = ParentPage.ContainsKey(key) ? ParentPage[key] : key;
            foreach (NavButton b in nav) b.Selected = b.Key == lit;
            // Called on every navigation, not only when the page is first built.
            p.OnPageShown();
        }

        // Refaz a interface inteira nas cores do tema atual e volta para a página pedida.
        public void ApplyTheme(string pageKey)
        {
            // Every page is disposed and forgotten, so each is recreated with fresh state on its
            // next visit.
            Theme.Reload();
            SuspendLayout();
            foreach (var p in pages.Values) p.Dispose();
            pages.Clear();
            Controls.Remove(content); Controls.Remove(side);
            content.Dispose(); side.Dispose();
            BuildUi();
            ResumeLayout();
            // The title bar color is applied again with the new background.
            Native.DarkTitleBar(Handle, Theme.Bg);
            Navigate(pageKey);
        }

        /// <summary>
        /// True when the automatic Modo Jogo is on or an autostart path is stored.
        /// </summary>
        private bool InBackground { get { return GameBoost.Auto || Settings.Get("autostart_path") != null; } }

        public void ApplyBackgroundSettings()
        {
            // Setting Auto also turns the watcher's timer on or off, and turning it off forgets
            // the current game.
            watcher.Auto = GameBoost.Auto;
            try { tray.Visible = InBackground; } catch (Exception ex) { Log.Write("Bandeja: " + ex.Message); }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Coloring the title bar needs a window handle, so it happens here and again after
            // each theme rebuild.
            Native.DarkTitleBar(Handle, Theme.Bg);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (hideOnShow) { hideOnShow = false; Hide(); }
        }

        // Fechar a janela deixa o solsaTec na bandeja enquanto o Modo Jogo automático ou o início com o Windows estiver ligado.
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a close made by the user is intercepted. Application.Exit, a system shutdown or
            // a close with quitting set proceeds normally.
            if (!quitting && e.CloseReason == CloseReason.UserClosing && InBackground)
            {
                e.Cancel = true;
                Hide();
                if (!balloonShown)
                {
                    balloonShown = true;
                    Balloon(GameBoost.Auto ? L.T("O solsaTec continua aqui na bandeja e ativa o Modo Jogo quando um jogo abrir.")
                        : L.T("O solsaTec continua aqui na bandeja. Clique com o botão direito para sair."));
                }
                return;
            }
            base.OnFormClosing(e);
        }

        public void Quit()
        {
            quitting = true;
            // The icon is hidden before exit so it does not stay behind in the notification area.
            try { tray.Visible = false; } catch { }
            Application.Exit();
        }

        private void ShowFromTray()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        private void Balloon(string text)
        {
            // A balloon appears only while the tray icon is visible, and any error is swallowed.
            try { if (tray.Visible) tray.ShowBalloonTip(4000, "solsaTec", text, ToolTipIcon.Info); } catch { }
        }

        private void ToggleGameMode()
        {
            // State is read on the UI thread, and Start or Stop then runs on a worker so the
            // window stays responsive. A null game marks a manual start.
            bool on = GameBoost.Active, laptop = Hw.IsLaptopQuick();
            Task.Run(() =>
            {
                try { if (on) GameBoost.Stop(); else GameBoost.Start(laptop, null); }
                catch (Exception ex) { Log.Write("Modo Jogo (bandeja): " + ex); }
            });
        }

        private void GameStarted(GameInfo game)
        {
            // If Modo Jogo is already active, for example after a manual start, it is left alone
            // and no balloon is shown.
            if (GameBoost.Active) return;
            bool laptop = Hw.IsLaptopQuick();
            Task.Run(() =>
            {
                try { GameBoost.Start(laptop, game); }
                catch (Exception ex) { Log.Write("Modo Jogo automático: " + ex); }
            });
            // Shown right away, before Start finishes, even if Start later fails.
            Balloon(L.F("Modo Jogo ativado para {0}", game.Name));
        }

        private void GameStopped(GameInfo game)
        {
            // Só desliga o Modo Jogo que o próprio vigia ligou.
            if (!GameBoost.Active || !GameBoost.AutoStarted) return;
            Task.Run(() =>
            {
                try { GameBoost.Stop(); }
                catch (Exception ex) { Log.Write("Modo Jogo automático: " + ex); }
            });
            // Also shown right away, whatever Stop ends up doing.
            Balloon(L.F("{0} fechou: Modo Jogo desativado e tudo voltou ao normal", game.Name));
        }
    }
}

/*
 * Lists removable preinstalled apps as checkbox rows and removes the checked ones after a
 * confirmation. LoadApps fetches the list off the UI thread with Appx.List, splits it into
 * suggested and other sections, and fills the checks map that ties each app to its checkbox.
 * Remove reads that map and calls Appx.Remove for each selected app in turn. It then reports how
 * many succeeded and calls LoadApps so the list shows the result. The loading flag keeps two loads
 * from overlapping, and loaded makes the first showing of the page start a single automatic load.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolsaTec
{
    /// <summary>Apps pré-instalados, com lista curada e remoção só para o usuário atual. Apps de hardware e essenciais não aparecem.</summary>
    internal class AppsPage : PageBase
    {
        private readonly Button removeBtn;
        private readonly Button suggestBtn;
        private readonly Button reloadBtn;
        private bool loading;
        private bool loaded;
        private List<AppxApp> apps = new List<AppxApp>();
        /// <summary>
        /// Cleared at the start of every load and refilled by AddApp, so Remove only sees the
        /// checkboxes of the current list.
        /// </summary>
        private readonly Dictionary<AppxApp, CheckBox> checks = new Dictionary<AppxApp, CheckBox>();

        public AppsPage() : base(L.T("Apps"), L.T("Apps pré-instalados que você pode remover. Nada é removido sem você marcar e confirmar."))
        {
            EnableBack("otimizar", L.T("Avançado"));
            UseStack();
            suggestBtn = Theme.Btn(L.T("Marcar sugeridos"), false);
            reloadBtn = Theme.Btn(L.T("Atualizar"), false);
            removeBtn = Theme.Btn(L.T("Remover selecionados"), true);
            HeaderActions.Controls.Add(suggestBtn);
            HeaderActions.Controls.Add(reloadBtn);
            HeaderActions.Controls.Add(removeBtn);
            // Sets every box to its app's Suggested flag, so it also unchecks any non-suggested
            // app the user had ticked.
            suggestBtn.Click += (s, e) => { foreach (KeyValuePair<AppxApp, CheckBox> kv in checks) kv.Value.Checked = kv.Key.Suggested; };
            reloadBtn.Click += (s, e) => LoadApps();
            removeBtn.Click += (s, e) => Remove();
        }

        public override void OnPageShown() { if (!loaded) LoadApps(); }

        private async void LoadApps()
        {
            if (loading) return;
            loading = true;
            // Set before the fetch, so a failed load is not retried on the next showing; the
            // Atualizar button or a removal loads again.
            loaded = true;
            reloadBtn.Enabled = suggestBtn.Enabled = removeBtn.Enabled = false;
            ClearStack();
            checks.Clear();
            AddRow(L.T("Carregando a lista de apps..."), L.T("Isso leva alguns segundos."));
            // A failing list is logged and treated as empty, which ends in the "nothing found" row
            // below.
            try { apps = await Task.Run(() => Appx.List()); }
            catch (Exception ex) { Log.Write("Apps: " + ex); apps = new List<AppxApp>(); }
            ClearStack();
            // Layout is suspended while the rows are added and resumed once before FitWidths, so
            // the stack is laid out one time.
            Stack.SuspendLayout();

            AddRow(L.T("Os apps removidos podem ser reinstalados pela Microsoft Store"),
                L.T("Apps essenciais (Loja, Segurança do Windows, Calculadora, Fotos, Bloco de Notas, Paint, Ferramenta de Captura, codecs e apps de drivers) nem aparecem aqui. Remoção só para o seu usuário."), Theme.Info);

            List<AppxApp> sugeridos = apps.Where(a => a.Suggested).ToList();
            List<AppxApp> outros = apps.Where(a => !a.Suggested).ToList();
            if (sugeridos.Count > 0)
            {
                AddSection(L.T("Sugeridos para remover (") + sugeridos.Count + ")");
                foreach (AppxApp a in sugeridos) AddApp(a);
            }
            if (outros.Count > 0)
            {
                AddSection(L.T("Outros apps (") + outros.Count + ")");
                foreach (AppxApp a in outros) AddApp(a);
            }
            if (apps.Count == 0) AddRow(L.T("Nenhum app removível encontrado"), "", Theme.Accent);

            Stack.ResumeLayout();
            FitWidths();
            suggestBtn.Enabled = removeBtn.Enabled = true;
            reloadBtn.Enabled = true;
            loading = false;
        }

        private void AddApp(AppxApp a)
        {
            CheckBox cb = new CheckBox { AutoSize = true, BackColor = Color.Transparent, Cursor = Cursors.Hand, Margin = new Padding(0, Theme.S(4), 0, 0) };
            checks[a] = cb;
            // Suggested apps get the warning stripe; the subtitle is the package name, plus the
            // publisher only when it is not empty.
            AddRow(a.Friendly, a.Name + (a.Publisher != "" ? " · " + a.Publisher : ""), a.Suggested ? Theme.Warn : Theme.Border, cb);
        }

        private async void Remove()
        {
            List<AppxApp> sel = checks.Where(kv => kv.Value.Checked).Select(kv => kv.Key).ToList();
            if (sel.Count == 0) { MessageBox.Show(FindForm(), L.T("Marque os apps que deseja remover."), "solsaTec"); return; }
            DialogResult r = MessageBox.Show(FindForm(), L.T("Remover estes ") + sel.Count + L.T(" apps?\n\n") + string.Join("\n", sel.Select(a => "• " + a.Friendly)) + L.T("\n\nEles podem ser reinstalados depois pela Microsoft Store."),
                "solsaTec", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;
            // The remove and reload buttons are not re-enabled here. LoadApps re-enables them after
            // the list has been reloaded, since the removed apps must leave the list first.
            removeBtn.Enabled = reloadBtn.Enabled = false;
            int ok = 0;
            List<string> failed = new List<string>();
            foreach (AppxApp a in sel)
            {
                removeBtn.Text = L.T("Removendo ") + a.Friendly + "...";
                // Apps are removed one at a time off the UI thread, with the button text naming
                // the current app; a false result records its friendly name for the summary.
                bool done = await Task.Run(() => Appx.Remove(a));
                if (done) ok++; else failed.Add(a.Friendly);
            }
            removeBtn.Text = L.T("Remover selecionados");
            MessageBox.Show(FindForm(), ok + L.T(" app(s) removido(s).") + (failed.Count > 0 ? L.T("\n\nNão foi possível remover: ") + string.Join(", ", failed) : ""), "solsaTec");
            // Reloading rebuilds the list and checkboxes and re-enables the buttons.
            LoadApps();
        }
    }
}

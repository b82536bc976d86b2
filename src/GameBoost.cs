/*
 * Turns a game mode on and off and keeps all of its state in Settings keys, so Stop can undo what
 * an earlier Start did even across separate calls. Start closes the chosen apps and saves their
 * paths in gm_closed. It may switch to a performance power plan, keeping the old one in
 * gm_oldplan, and may start Balancer. Stop reads those keys back to restore the plan, end Balancer
 * and reopen the apps, then clears the keys. Both methods write a History entry, raise Changed and
 * return a list of messages for the user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SolsaTec
{
    static class GameBoost
    {
        public static bool Active => Settings.Get("gm_active") == "1";
        // Evento do estado.
        public static event Action Changed;
        /// <summary>
        /// The handler is copied to a local before the null check, so an unsubscribe in between
        /// cannot null it; a throwing handler is logged rather than breaking Start or Stop.
        /// </summary>
        private static void Notify()
        {
            var h = Changed;
            if (h != null) { try { h(); } catch (Exception ex) { Log.Write("Modo Jogo evento: " + ex.Message); } }
        }
        /// <summary>
        /// The names are stored joined by '|', and empty pieces are dropped: "a||b" reads back as
        /// [a, b], and a missing key reads as an empty list.
        /// </summary>
        public static List<string> Chosen
        {
            get { return (Settings.Get("gm_apps") ?? "").Split(new[] { '|' }).Where(x => x != "").ToList(); }
            set { Settings.Set("gm_apps", string.Join("|", value)); }
        }

        /// <summary>
        /// Reopen, UsePlan and Balance count as on when the key is missing, since only "0" turns
        /// them off.
        /// </summary>
        public static bool Reopen { get { return Settings.Get("gm_reopen") != "0"; } set { Settings.Set("gm_reopen", value ? "1" : "0"); } }
        public static bool UsePlan { get { return Settings.Get("gm_plan") != "0"; } set { Settings.Set("gm_plan", value ? "1" : "0"); } }
        /// <summary>
        /// This only checks that gm_apps has a value, not that the value names any app.
        /// </summary>
        public static bool Configured { get { return Settings.Get("gm_apps") != null; } }
        // Down-prioritize background apps.
        public static bool Balance { get { return Settings.Get("gm_balance") != "0"; } set { Settings.Set("gm_balance", value ? "1" : "0"); } }
        // Default is OFF (explicit opt-in only).
        public static bool Auto { get { return Settings.Get("gm_auto") == "1"; } set { Settings.Set("gm_auto", value ? "1" : "0"); } }
        // True when the *current* activation was triggered by a game rather than the user.
        public static bool AutoStarted { get { return Settings.Get("gm_autostarted") == "1"; } }
        // All user apps right now, sorted by name.
        public static List<ProcGroup> Candidates()
        {
            var pm = new ProcessMonitor();
            // Groups with an empty Path are dropped, so every app that Start closes has a path it
            // can later reopen.
            return pm.Sample().Where(g => !g.System && g.Path != "").OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        public static List<string> Start(bool isLaptop, GameInfo game = null)
        {
            var log = new List<string>();
            // Case-insensitive matching lets stored names match sampled names whatever their case.
            var chosen = new HashSet<string>(Chosen, StringComparer.OrdinalIgnoreCase);
            var closedPaths = new List<string>();
            foreach (var g in Candidates().Where(x => chosen.Contains(x.Name)))
            {
                int done = 0;
                foreach (var pid in g.Pids)
                {
                    // Each process is first asked to close its window, then killed if it is still
                    // running after 3 seconds; a process that has already exited throws and is
                    // skipped by the empty catch.
                    try { using (var p = Process.GetProcessById(pid)) { if (p.MainWindowHandle != IntPtr.Zero) p.CloseMainWindow(); if (!p.WaitForExit(3000)) p.Kill(); done++; } }
                    catch { }
                }
                // The path is recorded once per group, and only if at least one of its processes
                // was closed or killed.
                if (done > 0) { closedPaths.Add(g.Path); log.Add(L.T("Fechou ") + g.Name); }
            }
            // Remember everything that was closed, so stopping the mode can reopen them.
            Settings.Set("gm_closed", string.Join("|", closedPaths.Distinct()));

            // Performance plan.
            string cur;
            string original = Power.ActiveGuid(out cur);
            // Cleared first, so Stop does not restore a plan that an earlier activation saved when
            // this one makes no switch.
            Settings.Set("gm_oldplan", "");
            // The plan is skipped on laptops, when disabled, when the current plan is unknown, or
            // when it already looks Ultimate; High is tried only if Ultimate fails, and gm_oldplan
            // is saved only after a switch succeeds.
            if (!isLaptop && UsePlan && original != null && !Power.LooksUltimate(original, cur))
            {
                string d;
                bool asUser;
                if (Power.ActivateUltimate(out d, out asUser) || Power.ActivateHigh(out d))
                {
                    Settings.Set("gm_oldplan", original);
                    log.Add(L.T("Plano de energia de desempenho ativado"));
                }
            }

            // Down-prioritize background apps.
            if (Balance)
            {
                Balancer.Begin(game != null ? game.Exe : null);
                log.Add(L.T("Programas em segundo plano com prioridade mais baixa"));
            }

            Settings.Set("gm_active", "1");
            // The flag is "1" only for a game-triggered start; a manual start passes null.
            Settings.Set("gm_autostarted", game != null ? "1" : null);

            History.AddInfo(L.T("Modo Jogo"),
                (game != null ? L.F("Modo Jogo ativado ao abrir {0}", game.Name) : L.T("Modo Jogo ativado"))
                + (log.Count > 0 ? ": " + string.Join(", ", log) : ""));
            // This comes after the History entry, so the "nothing was open" message reaches only
            // the caller.
            if (log.Count == 0) log.Add(L.T("Nenhum programa da sua lista estava aberto"));
            Notify();
            return log;
        }

        public static List<string> Stop()
        {
            var log = new List<string>();
            // Undo the background down-prioritizing.
            if (Balancer.Running)
            {
                Balancer.End();
                log.Add(L.T("Prioridade dos programas de volta ao normal"));
            }
            string prev = Settings.Get("gm_oldplan");
            // An empty value means Start made no plan switch, so there is nothing to restore.
            if (!string.IsNullOrEmpty(prev) && Power.SetActive(prev)) log.Add(L.T("Plano de energia anterior restaurado"));
            if (Reopen)
                foreach (var p in (Settings.Get("gm_closed") ?? "").Split(new[] { '|' }).Where(x => x != ""))
                {
                    // A file that no longer exists is skipped; a failed launch is logged and the
                    // loop goes on to the next path.
                    try { if (File.Exists(p)) { Process.Start(new ProcessStartInfo(p) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(p) }); log.Add(L.T("Reabriu ") + Path.GetFileNameWithoutExtension(p)); } }
                    catch (Exception ex) { Log.Write("Reabrir " + p + ": " + ex.Message); }
                }
            Settings.Set("gm_active", "0");
            Settings.Set("gm_autostarted", null);
            // Clearing these keys means a second Stop neither reopens the apps nor restores the
            // plan again.
            Settings.Set("gm_closed", "");
            Settings.Set("gm_oldplan", "");
            History.AddInfo(L.T("Modo Jogo"), L.T("Modo Jogo desativado"));
            if (log.Count == 0) log.Add(L.T("Tudo voltou ao normal"));
            Notify();
            return log;
        }
    }
}

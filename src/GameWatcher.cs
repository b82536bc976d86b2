using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SolsaTec
{
    // Vigia o jogo e liga ou desliga o Balanceador sozinho.
    // Com o "Modo Automático" ligado, abrir o jogo ativa; fechar, desativa.
    internal class GameWatcher
    {
        // Um único timer cuida disso tudo. Os processos de cada perfil são procurados num mapa, de uma vez.
        private readonly Timer timer = new Timer { Interval = 3000 };

        private readonly Action<GameInfo> started;
        private readonly Action<GameInfo> stopped;
        private GameInfo current;
        private int missing;
        private bool busy;
        private bool auto;

        private static HashSet<string> libraryExes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, GameInfo> byName = new Dictionary<string, GameInfo>(StringComparer.OrdinalIgnoreCase);

        public static bool IsLibraryGame(string path) { return libraryExes.Contains(path); }

        public GameWatcher(Action<GameInfo> onStart, Action<GameInfo> onStop)
        {
            started = onStart; stopped = onStop;
            timer.Tick += async (s, e) =>
            {
                // Timer ticks keep firing while the awaited scan runs; this flag drops overlapping
                // ticks so two scans and two Step calls never interleave.
                if (busy) return;
                busy = true;
                try
                {
                    GameInfo found = null;
                    bool watch = auto; // Balanceador.Tick gerencia os próprios processos (senão ficaria vigiando à toa)
                    // Only the process scan and Balancer.Tick run on the pool thread; Step and
                    // Refresh stay on the UI thread after the await. The scan runs only when auto
                    // was on at the start of the tick, so FindRunning is skipped while only the
                    // balancer is running.
                    await System.Threading.Tasks.Task.Run(() => { if (watch) found = FindRunning(); Balancer.Tick(); });
                    // auto is read again after the await: if Auto was switched off during the
                    // scan, the stale result must not start a game that Auto already cleared.
                    if (watch && auto) Step(found);
                    Refresh();
                }
                catch (Exception ex) { Log.Write("Vigia de jogos: " + ex.Message); }
                finally { busy = false; }
            };
        }

        // Cada jogo entra no mapa pelo nome do seu executável.
        public static void Reload(List<GameInfo> games)
        {
            // Both collections are rebuilt and then assigned whole, never changed in place,
            // because FindRunning reads byName from a pool thread.
            libraryExes = new HashSet<string>(games.Select(g => g.Exe), StringComparer.OrdinalIgnoreCase);
            var map = new Dictionary<string, GameInfo>(StringComparer.OrdinalIgnoreCase);
            // Games sharing an exe file name collapse to one entry; the last in the list wins.
            // libraryExes keeps the full Exe value, so IsLibraryGame must be given the same form
            // of path.
            foreach (var g in games) map[Path.GetFileNameWithoutExtension(g.Exe)] = g;
            byName = map;
        }

        // Ligar o Modo Automático aqui e na aba Balanceador é a mesma coisa.
        public bool Auto { get { return auto; } set { auto = value; if (!value) { current = null; missing = 0; } Refresh(); } }

        /// <summary>
        /// The timer also has to run while the balancer is running with Auto off, since each tick
        /// drives Balancer.Tick.
        /// </summary>
        public void Refresh() { timer.Enabled = auto || Balancer.Running; }

        // Procura num mapa e não num laço.
        private static GameInfo FindRunning()
        {
            // Copied into a local because Reload swaps the whole dictionary; the scan keeps one
            // consistent map even if a reload happens mid-loop.
            var map = byName;
            if (map.Count == 0) return null;
            foreach (var p in Process.GetProcesses())
            {
                // Matches on the process name, which has no extension, against the map keyed by
                // exe file name without extension. The dispose sits in finally so the Process is
                // released even when the loop returns early.
                try { GameInfo g; if (map.TryGetValue(p.ProcessName, out g)) return g; }
                finally { p.Dispose(); }
            }
            return null;
        }

        private void Step(GameInfo found)
        {
            if (current == null)
            {
                // Only the first game found is tracked; another profile's process showing up later
                // is ignored until the current one is judged closed.
                if (found != null) { current = found; missing = 0; started(found); }
            }
            else if (found != null) missing = 0;
            else if (++missing >= 4) { var g = current; current = null; missing = 0; stopped(g); }
        }
    }
}

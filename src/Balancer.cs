using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SolsaTec
{
    // Balanceia os processos só enquanto o jogo roda: joga para prioridade
    // "abaixo do normal" tudo o que está rodando na MESMA sessão,
    // deixando os núcleos livres para o jogo. No fim do jogo, volta tudo
    // exatamente como estava. Não mexe em nada do sistema.
    static class Balancer
    {
        private static readonly Dictionary<int, Entry> lowered =
            new Dictionary<int, Entry>();
        private static readonly HashSet<int> skipped = new HashSet<int>();
        private static readonly object Lock = new object();
        private static string gameDir;
        public static bool Running { get; private set; }

        private class Entry
        {
            public DateTime Start;
            public ProcessPriorityClass Old;
            public string Name;
        }

        private static readonly string[] Keep =
        {
            // jogo, ferramentas e plataformas
            "discord", "obs", "streamlabs", "xsplit", "ts3client",
            "teamspeak", "mumble", "spotify", "vgtray", "vgc",
            "faceit", "esportal", "gamersclub",
            // launchers e anti-cheat (o jogo precisa deles vivos)
            "steam", "steamwebhelper", "epicgameslauncher",
            "epicwebhelper", "battle.net", "agent", "eadesktop",
            "eabackgroundservice", "upc", "ubisoftconnect",
            "riotclientservices", "riotclientux", "riotclientcrashhandler",
            "leagueclient", "leagueclientux", "easyanticheat",
            "beservice", "battleye",
            // overlays, telemetria e periféricos (afetam FPS/entrada)
            "nvcontainer", "nvidia share", "nvidia overlay",
            "nvidia app", "radeonsoftware", "amdrsserv",
            "msiafterburner", "rtss", "rtsshooksloader64",
            "rtsshooksloader", "lghub", "lghub_agent",
            "lghub_system_tray", "icue", "razer", "rzsynapse",
            "steelseriesgg", "steelseriesengine", "wootility",
            "voicemeeter", "nahimic", "solsatec",
            // sistema
            "explorer", "textinputhost", "ctfmon", "audiodg"
        };

        private static bool IsKept(string name)
        {
            string n = name.ToLowerInvariant();
            // Matching is by prefix, so "agent" also keeps any process whose name begins with it,
            // and "razer" covers every Razer-named executable.
            return Keep.Any(k => n == k || n.StartsWith(k));
        }

        // Liga o equilíbrio e já baixa a prioridade dos processos existentes.
        public static void Begin(string gameExe)
        {
            lock (Lock)
            {
                Running = true;
                // An empty or null path disables the game-folder exclusion instead of matching
                // every path.
                gameDir = string.IsNullOrEmpty(gameExe) ? null
                    : Path.GetDirectoryName(gameExe);
            }
            // Tick takes the lock itself, so it runs after Begin releases it; the count is then
            // read outside the lock.
            Tick();
            Log.Write("Equilíbrio de processos: ligado (" +
                      lowered.Count + " programas em prioridade abaixo do normal)");
        }

        // Processos novos aparecem (launcher de patch, navegador do Epic)
        // e eles também vão para baixo.
        public static void Tick()
        {
            lock (Lock)
            {
                if (!Running) return;
                int session = Process.GetCurrentProcess().SessionId;
                string winDir = Environment.GetFolderPath(
                    Environment.SpecialFolder.Windows);

                foreach (Process p in Process.GetProcesses())
                {
                    try
                    {
                        // Each PID is examined only once per run: anything lowered or rejected is
                        // remembered, so later ticks never reconsider it, even if its priority
                        // changes afterwards.
                        if (lowered.ContainsKey(p.Id) || skipped.Contains(p.Id))
                            continue;
                        // Only processes at exactly Normal are touched, so High, Idle or
                        // already-lowered programs keep their own choice and End never needs to
                        // restore them.
                        if (p.SessionId != session || IsKept(p.ProcessName) ||
                            p.PriorityClass != ProcessPriorityClass.Normal)
                        {
                            skipped.Add(p.Id);
                            continue;
                        }
                        // Reading MainModule can throw for protected or 64-bit processes from a
                        // 32-bit host; the catch then records the PID as skipped.
                        string path = p.MainModule.FileName;
                        // Without a Windows folder (winDir "") no path is Windows' own.
                        if ((winDir != "" && path.StartsWith(winDir,
                                StringComparison.OrdinalIgnoreCase)) ||
                            (gameDir != null && path.StartsWith(gameDir,
                                StringComparison.OrdinalIgnoreCase)) ||
                            GameWatcher.IsLibraryGame(path))
                        {
                            skipped.Add(p.Id);
                            continue;
                        }
                        // The old priority and start time are captured before the change so End
                        // can verify identity and restore exactly what was there.
                        var entry = new Entry
                        {
                            Start = p.StartTime,
                            Old = p.PriorityClass,
                            Name = p.ProcessName
                        };
                        p.PriorityClass = ProcessPriorityClass.BelowNormal;
                        // Recorded only after the priority change succeeded, so a failed set never
                        // leaves an entry End would try to undo.
                        lowered[p.Id] = entry;
                    }
                    catch
                    {
                        // processo sem acesso ou encerrado no meio: ignora
                        skipped.Add(p.Id);
                    }
                    finally { p.Dispose(); }
                }
            }
        }

        // Volta cada processo alterado ao que estava antes — só se continuar
        // sendo o mesmo processo (o Id pode ser reaproveitado pelo sistema).
        public static void End()
        {
            lock (Lock)
            {
                int restored = 0;
                foreach (var kv in lowered)
                {
                    try
                    {
                        using (Process p = Process.GetProcessById(kv.Key))
                        {
                            // PIDs can be reused, so the start time must match the recorded one; a
                            // process that was raised again by the user or itself since lowering
                            // is left at its current priority.
                            if (p.StartTime == kv.Value.Start &&
                                p.PriorityClass ==
                                    ProcessPriorityClass.BelowNormal)
                            {
                                p.PriorityClass = kv.Value.Old;
                                restored++;
                            }
                        }
                    }
                    catch { /* já encerrado: nada a fazer */ }
                }
                // Logs only when a run was active, so calling End twice or without Begin stays
                // silent.
                if (Running)
                    Log.Write("Equilíbrio de processos: desligado (" +
                              restored + " programas voltaram ao normal)");
                // Both sets are cleared so PIDs reused in the next game session are evaluated
                // afresh.
                lowered.Clear();
                skipped.Clear();
                Running = false;
                gameDir = null;
            }
        }
    }
}

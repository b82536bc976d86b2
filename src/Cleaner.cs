/*
 * Defines the disk-cleanup categories and the file-tree walker that both measures and deletes
 * them. Categories builds one entry per area, each pairing a Measure delegate with an Execute
 * delegate. Most of these call Walk on fixed folders: with delete false to add up sizes, and with
 * delete true to remove files and report the bytes that went. The Windows Update cache goes
 * through CleanWindowsUpdate, which checks TrustedInstaller and stops wuauserv around the walk.
 * The Delivery Optimization cache and the Recycle Bin are cleared by outside calls and scored as a
 * before-minus-after size difference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace SolsaTec
{
    /// <summary>
    /// Uma categoria limpável. Limpeza só de arquivos regeneráveis e pastas
    /// conhecidas — nunca documentos, imagens, vídeos, música ou pastas de
    /// programas instalados. Quando outro processo mantiver um arquivo em uso,
    /// o arquivo é pulado em vez de a limpeza inteira falhar.
    /// </summary>
    internal class CleanupCategory
    {
        public string Key;
        public string Name;
        public string Description;
        public bool DefaultOn;
        /// <summary>
        /// Bytes the category would free right now. The recycle entry returns -1 when its shell
        /// query fails.
        /// </summary>
        public Func<long> Measure;
        /// <summary>
        /// Runs the cleanup and returns the bytes freed, counting only what actually went away.
        /// </summary>
        public Func<long> Execute;
        public long Size = -1;
    }

    internal static class Cleaner
    {
        // A pasta TEMP guarda trabalho deixado por instaladores no meio de uma
        // execução. Arquivos modificados nas últimas 24 h são mantidos para
        // não apagar o que ainda pode estar em uso.
        private static readonly TimeSpan TempAge = TimeSpan.FromHours(24);

        private static string Win { get { return Environment.GetFolderPath(Environment.SpecialFolder.Windows); } }
        private static string ProgramData { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); } }

        public static List<CleanupCategory> Categories()
        {
            // Paths are resolved once per Categories call and captured by the lambdas below, so
            // measuring and later executing the same list target the same folders.
            string userTemp = Path.GetTempPath();
            string winTemp = Path.Combine(Win, "Temp");
            string wuCache = Path.Combine(Win, @"SoftwareDistribution\Download");
            string doCache = Path.Combine(Win, @"ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache");
            string[] wer = {
                Path.Combine(ProgramData, @"Microsoft\Windows\WER\ReportArchive"),
                Path.Combine(ProgramData, @"Microsoft\Windows\WER\ReportQueue"),
                Path.Combine(ProgramData, @"Microsoft\Windows\WER\Temp")
            };

            // Each temp cutoff is computed when the delegate runs, not when the list is built, so
            // the 24-hour window starts from the moment of measuring or cleaning. A
            // DateTime.MaxValue cutoff lets every file count, since no write time is later than
            // it. The Delivery Optimization Execute clamps at 0, so a cache that grew during the
            // command reports nothing freed; 500 MB before and 120 MB after reports 380 MB.
            return new List<CleanupCategory>
            {
                new CleanupCategory {
                    Key = "usertemp", Name = L.T("Arquivos temporários do usuário"), DefaultOn = true,
                    Description = L.T("Sobras de instaladores e programas na pasta TEMP. Arquivos usados nas últimas 24 h são mantidos."),
                    Measure = () => Walk(userTemp, DateTime.UtcNow - TempAge, false),
                    Execute = () => Walk(userTemp, DateTime.UtcNow - TempAge, true)
                },
                new CleanupCategory {
                    Key = "wintemp", Name = L.T("Arquivos temporários do Windows"), DefaultOn = true,
                    Description = @"Pasta Windows\Temp. Arquivos usados nas últimas 24 h são mantidos.",
                    Measure = () => Walk(winTemp, DateTime.UtcNow - TempAge, false),
                    Execute = () => Walk(winTemp, DateTime.UtcNow - TempAge, true)
                },
                new CleanupCategory {
                    Key = "wu", Name = L.T("Cache de downloads do Windows Update"), DefaultOn = true,
                    Description = L.T("Instaladores de atualizações já baixadas. Se precisar, o Windows baixa de novo. Não remove atualizações instaladas."),
                    Measure = () => Walk(wuCache, DateTime.MaxValue, false),
                    Execute = () => CleanWindowsUpdate(wuCache)
                },
                new CleanupCategory {
                    Key = "do", Name = L.T("Cache de Otimização de Entrega"), DefaultOn = true,
                    Description = L.T("Cópias de atualizações guardadas para compartilhar com outros PCs. Limpo pelo comando oficial do Windows."),
                    Measure = () => Walk(doCache, DateTime.MaxValue, false),
                    Execute = () => { long before = Walk(doCache, DateTime.MaxValue, false); Proc.PowerShell("Delete-DeliveryOptimizationCache -Force", 300000); return Math.Max(0, before - Walk(doCache, DateTime.MaxValue, false)); }
                },
                new CleanupCategory {
                    Key = "wer", Name = L.T("Relatórios de erro do Windows"), DefaultOn = true,
                    Description = L.T("Relatórios de travamentos antigos que o Windows já processou."),
                    Measure = () => wer.Sum(p => Walk(p, DateTime.MaxValue, false)),
                    Execute = () => wer.Sum(p => Walk(p, DateTime.MaxValue, true))
                },
                new CleanupCategory {
                    Key = "shaders", Name = L.T("Cache de shaders (DirectX, NVIDIA, AMD)"), DefaultOn = false,
                    Description = L.T("Resolve travadinhas em jogos depois de atualizar o driver. O primeiro jogo depois fica alguns minutos recriando o cache."),
                    Measure = () => ShaderDirs().Sum(p => Walk(p, DateTime.MaxValue, false)),
                    Execute = () => ShaderDirs().Sum(p => Walk(p, DateTime.MaxValue, true))
                },
                new CleanupCategory {
                    Key = "recycle", Name = L.T("Lixeira"), DefaultOn = false,
                    Description = L.T("Esvazia a Lixeira de todas as unidades. Desmarcado por padrão: confira antes se não há nada que você queira recuperar."),
                    Measure = RecycleSize,
                    Execute = () => { long before = RecycleSize(); Native.SHEmptyRecycleBin(IntPtr.Zero, null, 7); return Math.Max(0, before - Math.Max(0, RecycleSize())); }
                }
            };
        }

        /// <summary>
        /// Folders that do not exist on a given PC are harmless here, because Walk returns 0 for
        /// them.
        /// </summary>
        private static string[] ShaderDirs()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return new[] {
                Path.Combine(local, "D3DSCache"),
                Path.Combine(local, @"NVIDIA\DXCache"),
                Path.Combine(local, @"NVIDIA\GLCache"),
                Path.Combine(local, @"AMD\DxCache"),
                Path.Combine(local, @"AMD\DxcCache"),
                Path.Combine(local, @"AMD\VkCache")
            };
        }

        /// <summary>
        /// Returns the byte size the shell reports for the Recycle Bin, or -1 when the query
        /// returns nonzero or throws; cbSize must hold the marshalled struct size before the call.
        /// In the recycle Execute, a -1 before gives max(0, -1 - after) = 0, and a -1 after counts
        /// as 0, so 800 before with a failed query after reports 800.
        /// </summary>
        private static long RecycleSize()
        {
            try
            {
                Native.SHQUERYRBINFO info = new Native.SHQUERYRBINFO();
                info.cbSize = Marshal.SizeOf(typeof(Native.SHQUERYRBINFO));
                return Native.SHQueryRecycleBin(null, ref info) == 0 ? info.i64Size : -1;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Any exception, such as a service name the system does not know, reads as not running.
        /// </summary>
        private static bool ServiceRunning(string name)
        {
            try
            {
                using (var sc = new ServiceController(name))
                {
                    return sc.Status == ServiceControllerStatus.Running;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// True se o TrustedInstaller está em execução, ou seja, se há uma
        /// instalação de atualização em andamento; apagar o cache de download
        /// nessa hora pode corromper a instalação.
        /// </summary>
        public static bool WindowsUpdateBusy()
        {
            return ServiceRunning("TrustedInstaller");
        }

        private static long CleanWindowsUpdate(string folder)
        {
            // While TrustedInstaller runs, the folder is left untouched and 0 bytes are reported.
            if (WindowsUpdateBusy())
            {
                Log.Write("WU ocupado, cache ignorado");
                return 0;
            }
            // wasRunning is set before Stop is called, so if stopping or waiting throws, finally
            // still tries to restart the service.
            bool wasRunning = false;
            try
            {
                using (var sc = new ServiceController("wuauserv"))
                {
                    wasRunning = sc.Status == ServiceControllerStatus.Running;
                    if (wasRunning)
                    {
                        sc.Stop();
                        // WaitForStatus throws if the service has not stopped within 30 seconds;
                        // the catch then reports 0 and no file is deleted.
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                }
                // The walk sits inside the try, so finally restarts wuauserv after a successful
                // walk as well.
                return Walk(folder, DateTime.MaxValue, true);
            }
            catch (Exception ex)
            {
                Log.Write("Limpeza WU: " + ex.Message);
                return 0;
            }
            finally
            {
                // Only a service that was running on entry is restarted; one that was already
                // stopped stays stopped.
                if (wasRunning)
                {
                    try
                    {
                        // Start falha se o serviço já tiver sido reiniciado por
                        // outro caminho; engolir aqui preserva o resultado já alcançado.
                        using (var sc = new ServiceController("wuauserv")) { sc.Start(); }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Soma o tamanho de uma árvore e, se delete for true, apaga o mais
        /// rápido que der. Arquivos em uso ou protegidos são pulados em silêncio.
        /// </summary>
        public static long Walk(string root, DateTime cutoffUtc, bool delete)
        {
            try
            {
                // An empty path, a missing root or any failure at the top gives 0, so categories
                // can list folders that are absent on some PCs.
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                {
                    return 0;
                }
                var dir = new DirectoryInfo(root);
                // The root is checked as well as each entry, so a root that is itself a link is
                // neither followed nor emptied.
                if ((dir.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return 0;   // junção: nunca desce nem apaga além dela
                }
                return WalkDir(dir, cutoffUtc, delete, 0);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns the bytes of files whose write time is not after cutoffUtc. With delete false
        /// that is every such file; with delete true it is only the files actually deleted. Past 40
        /// nested levels it returns 0, which bounds the recursion.
        /// </summary>
        private static long WalkDir(DirectoryInfo dir, DateTime cutoffUtc, bool delete, int depth)
        {
            if (depth > 40)
            {
                return 0;
            }
            long total = 0;
            FileSystemInfo[] entries;
            // An unreadable directory contributes 0 instead of aborting the whole walk.
            try { entries = dir.GetFileSystemInfos(); } catch { return 0; }

            foreach (FileSystemInfo entry in entries)
            {
                try
                {
                    // Reparse entries inside the tree, files or folders alike, are skipped
                    // entirely, so nothing outside the root is measured or removed through a link.
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }
                    var sub = entry as DirectoryInfo;
                    if (sub != null)
                    {
                        // The folder's write time is read before recursing, because deleting its
                        // contents can update it and would make a just-emptied old folder look
                        // new.
                        DateTime subTime = sub.LastWriteTimeUtc;
                        total += WalkDir(sub, cutoffUtc, delete, depth + 1);
                        if (delete && subTime < cutoffUtc)
                        {
                            // Only an empty folder is removed, with non-recursive Delete, so a
                            // folder still holding recent or locked files survives. For example, a
                            // folder last written two days ago whose files all went is removed,
                            // while one with an hour-old file stays.
                            try { if (!sub.EnumerateFileSystemInfos().Any()) { sub.Delete(false); } } catch { }
                        }
                        continue;
                    }
                    var file = (FileInfo)entry;
                    // Only a write time strictly later than the cutoff is kept. With
                    // DateTime.MaxValue nothing is kept; with now minus 24 h, a file written 3
                    // hours ago is skipped and not counted.
                    if (file.LastWriteTimeUtc > cutoffUtc)
                    {
                        continue;
                    }
                    // The size is captured before the delete so it can be added once the delete
                    // succeeds.
                    long size = file.Length;
                    if (delete)
                    {
                        try
                        {
                            // The read-only flag is cleared first, since deleting a read-only file
                            // throws.
                            if (file.IsReadOnly) { file.IsReadOnly = false; }
                            file.Delete();
                            // Added only after Delete returns, so a locked file that throws adds
                            // nothing to the total.
                            total += size;
                        }
                        catch { }   // em uso: deixa passar
                    }
                    else
                    {
                        total += size;
                    }
                }
                catch { }
            }
            return total;
        }

        /// <summary>
        /// Free bytes available to the current user on the drive that holds the system directory,
        /// or 0 if that cannot be read.
        /// </summary>
        public static long FreeSpace()
        {
            try { return new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)).AvailableFreeSpace; }
            catch { return 0; }
        }
    }
}

using System;
using System.Linq;
using System.Management;

namespace SolsaTec
{
    // "Integridade de memória" (VBS/HVCI): o estado vem de Win32_DeviceGuard.SecurityServicesRunning (2 = HypervisorEnforcedCodeIntegrity).
    static class CoreIsolation
    {
        // 1 = ativo, 0 = inativo, -1 = não foi possível consultar (WMI indisponível/sem permissão)
        public static int MemoryIntegrity()
        {
            // Any WMI failure (missing namespace, access denied) falls through to -1.
            try
            {
                using (var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\DeviceGuard", "SELECT SecurityServicesRunning FROM Win32_DeviceGuard"))
                {
                    foreach (ManagementObject o in searcher.Get())
                    {
                        // Only the first instance is examined; a missing array means no services
                        // running.
                        var running = o["SecurityServicesRunning"] as uint[];
                        if (running == null) return 0;
                        return running.Contains(2u) ? 1 : 0;
                    }
                }
            }
            catch { }
            // Also reached when the query returns no instances.
            return -1;
        }
    }
}

/*
 * Plain data holder for a named group of processes: its usage figures, path, company, flags and
 * process IDs.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace SolsaTec
{
    class ProcGroup
    {
        public string Name = "", Path = "", Company = "";
        public double Cpu;
        public long Mem;
        public double IoBps;
        public bool System, AtStartup;
        public List<int> Pids = new List<int>();
    }
}

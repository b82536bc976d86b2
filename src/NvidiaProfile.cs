/*
 * Applies, checks, undoes and reports a fixed set of global driver settings through NVAPI function
 * pointers looked up by ID in nvapi64.dll. Every public operation runs inside Session. Session
 * initializes NVAPI once per process, opens and loads a settings session, takes the current global
 * profile, runs the work, optionally saves, and then destroys the session. Settings travel as raw
 * unmanaged buffers whose size and value offset live in static fields; these shrink once, for the
 * rest of the process, the first time the driver answers INCOMPATIBLE. Apply stores the prior
 * values in a history entry that Restore parses back, and the nv_applied setting lets NeedsReapply
 * notice a profile the driver later dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace SolsaTec
{
    // NVIDIA: perfil competitivo global por meio da interface NVAPI (nvapi64.dll do
    // próprio driver). É a mesma API do Painel de Controle da NVIDIA: toca só os
    // ajustes que vão na lista, guarda o antes e pode ser desfeito; a troca é pedida
    // pelo usuário, gravada no histórico e tem como voltar.
    internal static class NvidiaProfile
    {
        /// <summary>
        /// NVAPI status codes; on INCOMPATIBLE, Get, SetDword and Capture switch to the smaller
        /// setting layout.
        /// </summary>
        const int OK = 0, END_ENUM = -7, NOT_FOUND = -160, INCOMPATIBLE = -9;

        // Layout de NVDRS_SETTING_V1 (x64): id@4100; tipo@4104; local@4108;
        // predefinido@4112; valor em curOff; tamanho em size.
        // Só id, tipo e valor são gravados, nunca o predefinido.
        const int OffName = 4, OffId = 4100, OffType = 4104, OffLoc = 4108, OffPredef = 4112;
        /// <summary>
        /// Not readonly: Get, SetDword and Capture switch to the smaller layout (12320 bytes, value
        /// at 8220) when the driver returns -9, and keep it for the rest of the process.
        /// </summary>
        static int size = 12328, curOff = 8224;

        /// <summary>
        /// Set only after NvAPI_Initialize succeeds, so a failed Init is retried on the next call.
        /// </summary>
        static bool initialized;
        /// <summary>
        /// Null until Available first runs; after that it caches whether Init succeeded, and
        /// Available never probes again.
        /// </summary>
        static bool? present;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int D_Void();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int D_OutHandle(out IntPtr h);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int D_Handle(IntPtr h);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int D_HandleOut(IntPtr h, out IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int D_HandleProfile(IntPtr s, IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int D_Name(uint id, IntPtr name);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int D_SetSetting(IntPtr s, IntPtr p, IntPtr setting);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int D_GetSetting(IntPtr s, IntPtr p, uint id, IntPtr setting);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int D_Enum(IntPtr s, IntPtr p, uint start, ref uint count, IntPtr settings);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int D_ById(IntPtr s, IntPtr p, uint id);

        [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr QueryInterface(uint id);

        /// <summary>
        /// Resolves the entry point again on every call; a zero pointer from QueryInterface becomes
        /// NotSupportedException, so an unsupported function fails before anything is invoked.
        /// </summary>
        static T Fn<T>(uint id) where T : class
        {
            IntPtr p = QueryInterface(id);
            if (p == IntPtr.Zero) throw new NotSupportedException("NVAPI 0x" + id.ToString("X8"));
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        /// <summary>
        /// Struct version word: size in the low bits and version 1 at bit 16. With size 12328 this
        /// gives 12328 + 65536 = 77864; after the fallback to 12320 it gives 77856.
        /// </summary>
        static uint Version { get { return (uint)(size | (1 << 16)); } }

        static void Init()
        {
            if (initialized) return;
            int r = Fn<D_Void>(0x0150E828).Invoke();                 // NvAPI_Initialize
            if (r != OK) throw new Exception(L.T("Driver da NVIDIA não respondeu (código ") + r + ").");
            initialized = true;
        }

        class Value
        {
            public uint Id, Dword; public int Type, Location; public bool Predefined; public string Text;
        }

        /// <summary>
        /// If CreateSession fails, Check throws before the try, so no destroy is attempted.
        /// Otherwise the session is destroyed in finally, with any error from that call swallowed.
        /// SaveSettings runs only when save is true and work returned without throwing, so this
        /// method does not save changes made before a failure.
        /// </summary>
        static T Session<T>(Func<IntPtr, IntPtr, T> work, bool save)
        {
            Init();
            IntPtr s;
            Check(Fn<D_OutHandle>(0x0694D52E).Invoke(out s), "CreateSession");
            try
            {
                Check(Fn<D_Handle>(0x375DBD6B).Invoke(s), "LoadSettings");
                IntPtr p;
                Check(Fn<D_HandleOut>(0x617BFF9F).Invoke(s, out p), "GetCurrentGlobalProfile");
                var result = work(s, p);
                if (save) Check(Fn<D_Handle>(0xFCBC7E14).Invoke(s), "SaveSettings");
                return result;
            }
            finally { try { Fn<D_Handle>(0xDAD9CFF8).Invoke(s); } catch { } }
        }

        static void Check(int r, string what) { if (r != OK) throw new Exception("NVAPI " + what + ": " + r); }

        /// <summary>
        /// Returns a zeroed buffer stamped with Version at offset 0; the caller must release it
        /// with FreeHGlobal. Both sizes are multiples of 4 (12328 = 4 × 3082, 12320 = 4 × 3080), so
        /// the 4-byte loop clears every byte.
        /// </summary>
        static IntPtr NewSetting()
        {
            var p = Marshal.AllocHGlobal(size);
            for (int i = 0; i < size; i += 4) Marshal.WriteInt32(p, i, 0);
            Marshal.WriteInt32(p, 0, (int)Version);
            return p;
        }

        /// <summary>
        /// Decodes with the current curOff, so a buffer must be read under the same layout it was
        /// allocated with.
        /// </summary>
        static Value Read(IntPtr buf)
        {
            var v = new Value {
                Id = (uint)Marshal.ReadInt32(buf, OffId),
                Type = Marshal.ReadInt32(buf, OffType),
                Location = Marshal.ReadInt32(buf, OffLoc),
                Predefined = Marshal.ReadInt32(buf, OffPredef) != 0,
                Dword = (uint)Marshal.ReadInt32(buf, curOff),
            };
            // Types 2 and 3 are both stored as UTF-16 strings; other types keep only Dword.
            if (v.Type == 3 || v.Type == 2)
                v.Text = Marshal.PtrToStringUni(buf + curOff);
            return v;
        }

        /// <summary>
        /// Returns null when the profile has no such setting. On INCOMPATIBLE in the first pass,
        /// the layout switches and a new, smaller buffer is tried. Any other error, or INCOMPATIBLE
        /// a second time, throws through Check. The buffer is freed before returning, so the Value
        /// holds copies only.
        /// </summary>
        static Value Get(IntPtr s, IntPtr prof, uint id)
        {
            for (int tries = 0; tries < 2; tries++)
            {
                IntPtr b = NewSetting();
                try
                {
                    int r = Fn<D_GetSetting>(0x73BF8338).Invoke(s, prof, id, b);   // GetSetting
                    if (r == OK) return Read(b);
                    if (r == NOT_FOUND) return null;
                    if (r == INCOMPATIBLE && tries == 0) { size = 12320; curOff = 8220; continue; }
                    Check(r, "GetSetting");
                }
                finally { Marshal.FreeHGlobal(b); }
            }
            return null;
        }

        // Grava número como DWORD (v.u32).
        static void SetDword(IntPtr s, IntPtr prof, uint id, uint value)
        {
            // A continue inside try still runs finally, so the old buffer is freed before the
            // retry allocates one with the new size; return is reached only after Check passes.
            for (int tries = 0; tries < 2; tries++)
            {
                IntPtr b = NewSetting();
                try
                {
                    Marshal.WriteInt32(b, OffId, (int)id);
                    // Type 0 marks a DWORD, the only type Apply and Restore write.
                    Marshal.WriteInt32(b, OffType, 0);
                    Marshal.WriteInt32(b, curOff, (int)value);
                    int r = Fn<D_SetSetting>(0x577DD202).Invoke(s, prof, b);        // SetSetting
                    if (r == INCOMPATIBLE && tries == 0) { size = 12320; curOff = 8220; continue; }
                    Check(r, "SetSetting 0x" + id.ToString("X8"));
                }
                finally { Marshal.FreeHGlobal(b); }
                return;
            }
        }

        /// <summary>
        /// NOT_FOUND counts as already at default; other failures are logged instead of thrown, so
        /// Restore carries on with the remaining IDs.
        /// </summary>
        static void ResetOne(IntPtr s, IntPtr prof, uint id)
        {
            int r = Fn<D_ById>(0x53F0381E).Invoke(s, prof, id);                     // RestoreProfileDefaultSetting
            if (r != OK && r != NOT_FOUND) Log.Write("NVAPI RestoreProfileDefaultSetting 0x" + id.ToString("X8") + ": " + r);
        }

        public class Item
        {
            /// <summary>
            /// Active leaves out DesktopOnly items on laptops.
            /// </summary>
            public uint Id, Value;
            public string Name, Why;
            public bool DesktopOnly;
        }

        // Lista de ajustes do perfil.
        public static List<Item> Items()
        {
            // IsApplied compares against these exact Values, so changing a Value makes a profile
            // applied with the old value read as not applied.
            return new List<Item>
            {
                new Item { Id = 0x007BA09E, Value = 1,
                    Name = L.T("Modo de baixa latência: Ativado"),
                    Why = L.T("A CPU prepara no máximo 1 quadro à frente da placa de vídeo: menos atraso entre o clique e a tela. Em jogos com NVIDIA Reflex, o Reflex continua mandando.") },
                new Item { Id = 0x00A879CF, Value = 138504007,
                    Name = L.T("Sincronização vertical: Desligada"),
                    Why = L.T("Sem V-Sync forçado pelo driver: o quadro vai para a tela assim que fica pronto.") },
                new Item { Id = 0x1057EB71, Value = 1, DesktopOnly = true,
                    Name = L.T("Gerenciamento de energia: Preferir desempenho máximo"),
                    Why = L.T("A placa de vídeo não baixa o clock no meio da partida em jogos leves, evitando quedas de FPS. Gasta um pouco mais de energia com o PC parado.") },
                new Item { Id = 0x00CE2691, Value = 20,
                    Name = L.T("Filtragem de textura - Qualidade: Alto desempenho"),
                    Why = L.T("Alguns FPS a mais com diferença visual mínima nas texturas.") },
                new Item { Id = 0x0084CD70, Value = 1,
                    Name = L.T("Filtragem de textura - Otimização do filtro anisotrópico: Ativada"),
                    Why = L.T("Pequeno ganho de FPS; diferença visual quase imperceptível.") },
                new Item { Id = 0x00E73211, Value = 1,
                    Name = L.T("Filtragem de textura - Otimização de amostra anisotrópica: Ativada"),
                    Why = L.T("Pequeno ganho de FPS; diferença visual quase imperceptível.") },
                new Item { Id = 0x0064B541, Value = 1,
                    Name = L.T("Taxa de atualização preferida: Mais alta disponível"),
                    Why = L.T("Jogos em tela cheia que pedem 60 Hz passam a usar a taxa máxima do monitor.") },
            };
        }

        /// <summary>
        /// A missing DLL or a failed initialization yields false instead of throwing, and the
        /// answer is cached for the process.
        /// </summary>
        public static bool Available
        {
            get
            {
                if (present == null)
                {
                    try { Init(); present = true; }
                    catch (Exception e)
                    {
                        present = false;
                        // Faltar a nvapi64.dll é normal em PC sem NVIDIA; os outros
                        // casos vão para o log.
                        if (!(e is DllNotFoundException)) Log.Write("NVAPI: " + e.Message);
                    }
                }
                return present.Value;
            }
        }

        // Em notebook, os ajustes só para desktop ficam de fora.
        static List<Item> Active(bool laptop)
        {
            return Items().Where(i => !(i.DesktopOnly && laptop)).ToList();
        }

        /// <summary>
        /// True only when every active item reads back exactly its target DWORD. A missing setting
        /// counts as not applied, and any NVAPI error is logged and returns false.
        /// </summary>
        public static bool IsApplied(bool laptop)
        {
            if (!Available) return false;
            try
            {
                return Session(delegate(IntPtr s, IntPtr p)
                {
                    return Active(laptop).All(i => { var v = Get(s, p, i.Id); return v != null && v.Dword == i.Value; });
                }, false);
            }
            catch (Exception e) { Log.Write("NVIDIA estado: " + e.Message); return false; }
        }

        // "idhex:v:valorantes" grava a configuração original; "idhex:d:0" avisa que
        // não existia antes e deve ser restaurada para o padrão do driver.
        public static bool Apply(bool laptop)
        {
            var backup = new List<string>();
            int n = Session(delegate(IntPtr s, IntPtr p)
            {
                int changed = 0;
                foreach (var it in Active(laptop))
                {
                    var cur = Get(s, p, it.Id);
                    // Items already at their target are skipped and get no backup entry, so
                    // undoing never touches them.
                    if (cur != null && cur.Dword == it.Value) continue;
                    // Only a plain DWORD set at this profile (location 0, not predefined) keeps
                    // its old value; anything else is recorded as d, so Restore resets it to the
                    // driver default instead of writing back a predefined or non-DWORD value.
                    bool had = cur != null && cur.Location == 0 && !cur.Predefined && cur.Type == 0;
                    // For example, an existing value 0 on 0x007BA09E gives "007BA09E:v:00000000",
                    // and a missing setting gives "007BA09E:d:0". IDs are hex without 0x, which
                    // matches the HexNumber parse in Restore.
                    backup.Add(it.Id.ToString("X8") + (had ? ":v:" + cur.Dword.ToString("X8") : ":d:0"));
                    SetDword(s, p, it.Id, it.Value);
                    changed++;
                }
                return changed;
            }, true);
            // A history entry is added only when something changed, but nv_applied is set either
            // way, so an already-applied profile is still tracked by NeedsReapply.
            if (n > 0)
            {
                History.Add(L.T("Placa de vídeo"),
                    L.F("Aplicou o perfil competitivo no Painel de Controle da NVIDIA ({0} configurações)", n),
                    "NVDRS", string.Join(";", backup));
            }
            Settings.Set("nv_applied", "1");
            Log.Write("NVIDIA perfil aplicado: " + n);
            return true;
        }

        /// <summary>
        /// Runs inside one saved session: v entries get their old DWORD written back, and any other
        /// tag resets the ID to the driver default. A malformed entry makes the parse or the
        /// indexing throw, which ends the session before SaveSettings.
        /// </summary>
        public static void Restore(string data)
        {
            Session(delegate(IntPtr s, IntPtr p)
            {
                foreach (var part in data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var f = part.Split(':');
                    uint id = uint.Parse(f[0], NumberStyles.HexNumber);
                    if (f[1] == "v") SetDword(s, p, id, uint.Parse(f[2], NumberStyles.HexNumber));
                    else ResetOne(s, p, id);
                }
                return true;
            }, true);
            // Cleared only after the session has saved, so NeedsReapply stops flagging the
            // profile.
            Settings.Set("nv_applied", null);
        }

        // Desfaz esta seção inteira, da mais nova para a mais antiga.
        public static bool Undo()
        {
            // ToList copies the matching entries first, so History.Items is not being enumerated
            // while History.Undo runs. The first error throws and leaves nv_applied unchanged.
            foreach (var c in History.Items.Where(c => c.CanUndo && c.UndoType == "NVDRS").Reverse().ToList())
            {
                var err = History.Undo(c);
                if (err != null) throw new Exception(err);
            }
            Settings.Set("nv_applied", null);
            return true;
        }

        /// <summary>
        /// Resets the whole global profile, not just the listed items, and records it through
        /// AddInfo without any backup data.
        /// </summary>
        public static void RestoreDefaults()
        {
            Session(delegate(IntPtr s, IntPtr p)
            {
                Check(Fn<D_HandleProfile>(0xFA5F6134).Invoke(s, p), "RestoreProfileDefault");
                return true;
            }, true);
            History.AddInfo(L.T("Placa de vídeo"), L.T("Restaurou o padrão do Painel de Controle da NVIDIA (configurações globais)"));
            Settings.Set("nv_applied", null);
        }

        // True se o perfil estava aplicado e o driver/reinstalação o desfez.
        public static bool NeedsReapply(bool laptop)
        {
            // The stored flag is checked first, so NVAPI is touched only when the profile was
            // applied before; Available is checked before IsApplied opens a session.
            return Settings.Get("nv_applied") == "1" && Available && !IsApplied(laptop);
        }

        // Relatório de todos os ajustes que o driver guarda no perfil global, com
        // os valores. Enumera em blocos porque o driver pede o tamanho do lote.
        public static string Capture()
        {
            var sb = new StringBuilder();
            sb.AppendLine("solsaTec " + MainForm.Version + " - perfil global NVIDIA - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            sb.AppendLine("id\tnome\ttipo\tlocal\tpredefinido\tvalor");
            Session(delegate(IntPtr s, IntPtr p)
            {
                // One 4096-byte name buffer is reused for every setting and zeroed before each
                // call, so the string read stops at the new name's terminator.
                IntPtr name = Marshal.AllocHGlobal(4096);
                try
                {
                    uint start = 0;
                    var seen = new HashSet<uint>();
                    while (true)
                    {
                        // The driver may lower n through the ref parameter to the number of
                        // entries it actually filled.
                        uint n = 64;
                        // One contiguous block of n setting structs, with entry i starting at i ×
                        // size; with the 12328 layout, entry 2 starts at 24656.
                        IntPtr buf = Marshal.AllocHGlobal(size * (int)n);
                        try
                        {
                            for (int i = 0; i < n; i++)
                            {
                                for (int o = 0; o < size; o += 4) Marshal.WriteInt32(buf + i * size, o, 0);
                                Marshal.WriteInt32(buf + i * size, 0, (int)Version);
                            }
                            int r = Fn<D_Enum>(0xAE3039DA).Invoke(s, p, start, ref n, buf);
                            // Same fallback as Get and SetDword: after -9 the batch is asked again
                            // with the smaller layout.
                            if (r == INCOMPATIBLE && size == 12328) { size = 12320; curOff = 8220; continue; }
                            // END_ENUM or an empty batch ends the enumeration; any other error
                            // throws through Check.
                            if (r == END_ENUM || n == 0) break;
                            Check(r, "EnumSettings");
                            for (int i = 0; i < n; i++)
                            {
                                var v = Read(buf + i * size);
                                // An ID that shows up again in a later batch is dropped, so each
                                // setting appears once in the report.
                                if (!seen.Add(v.Id)) continue;
                                for (int o = 0; o < 4096; o += 4) Marshal.WriteInt32(name, o, 0);
                                string nm = Fn<D_Name>(0xD61CBE6E).Invoke(v.Id, name) == OK ? Marshal.PtrToStringUni(name) : "";
                                // Type 0 prints as a hex DWORD and type 1 as a placeholder; other
                                // types use Text, which Read fills only for types 2 and 3.
                                string val = v.Type == 0 ? "0x" + v.Dword.ToString("X8")
                                    : v.Type == 1 ? "(binário)" : v.Text;
                                sb.AppendLine("0x" + v.Id.ToString("X8") + "\t" + nm + "\t" + v.Type + "\t" + v.Location + "\t" + (v.Predefined ? 1 : 0) + "\t" + val);
                            }
                            // start moves forward by the count actually returned, and a batch
                            // shorter than 64 means the list is exhausted.
                            start += n;
                            if (n < 64) break;
                        }
                        finally { Marshal.FreeHGlobal(buf); }
                    }
                }
                finally { Marshal.FreeHGlobal(name); }
                return true;
            }, false);
            // Written to the desktop, replacing any earlier file of the same name; the full path
            // is returned.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "solsaTec-perfil-nvidia.txt");
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            return path;
        }
    }
}

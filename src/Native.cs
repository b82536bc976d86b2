using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SolsaTec
{
    // Chamadas ao Windows: monitores e mouse (user32), memória (kernel32), Lixeira (shell32) e janela escura (dwmapi/uxtheme).
    // Os auxiliares engolem a falha onde essas DLLs não existem.
    internal static class Native
    {
        /// <summary>
        /// This is marshalled by position as the display form of DEVMODEW, so the fields must keep
        /// this order and these types.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields;
            public int dmPositionX, dmPositionY;
            public int dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
            public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DISPLAY_DEVICE
        {
            /// <summary>
            /// The caller must set cb to the marshalled size of this struct before calling
            /// EnumDisplayDevices.
            /// </summary>
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SHQUERYRBINFO
        {
            /// <summary>
            /// This must hold the struct size before SHQueryRecycleBin is called.
            /// </summary>
            public int cbSize;
            public long i64Size;
            public long i64NumItems;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplayDevicesW")]
        public static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE dd, uint dwFlags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplaySettingsW")]
        public static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE dm);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "ChangeDisplaySettingsExW")]
        public static extern int ChangeDisplaySettingsEx(string deviceName, ref DEVMODE dm, IntPtr hwnd, uint flags, IntPtr lParam);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHQueryRecycleBin(string rootPath, ref SHQUERYRBINFO info);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHEmptyRecycleBin(IntPtr hwnd, string rootPath, uint flags);

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hwnd, string app, string idList);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int val, int size);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wp, IntPtr lp);

        public static void DarkScrollbars(IntPtr hwnd)
        {
            // Nothing is changed in the light theme.
            if (!Theme.Dark) return;
            try { SetWindowTheme(hwnd, "DarkMode_Explorer", null); } catch { }
        }

        // Barra de título escura (atributo 20) na cor do cartão (atributo 35, COLORREF).
        public static void DarkTitleBar(IntPtr hwnd, Color caption)
        {
            try
            {
                int dark = Theme.Dark ? 1 : 0;
                DwmSetWindowAttribute(hwnd, 20, ref dark, 4);
                // COLORREF is laid out as 0x00BBGGRR, so R=0x20, G=0x30, B=0x40 gives 0x00403020.
                int c = caption.R | (caption.G << 8) | (caption.B << 16);
                DwmSetWindowAttribute(hwnd, 35, ref c, 4);
            }
            catch { }
        }

        // Para de redesenhar agora (WM_SETREDRAW 0) e volta a desenhar no próximo Application.Idle.
        public static void FreezeUntilIdle(Control c)
        {
            if (c == null || !c.IsHandleCreated) return;
            // A wParam of 0 stops redrawing. If this call fails, no Idle handler is added, so
            // nothing later turns redraw back on.
            try { SendMessage(c.Handle, 0x000B, IntPtr.Zero, IntPtr.Zero); }
            catch { return; }
            EventHandler idle = null;
            idle = (s, e) =>
            {
                // The handler is removed first so it runs only once. Application.Idle is static
                // and would otherwise keep c alive.
                Application.Idle -= idle;
                if (c.IsDisposed) return;
                try { SendMessage(c.Handle, 0x000B, (IntPtr)1, IntPtr.Zero); } catch { }
                // Painting was skipped while frozen, so the control and its children are
                // invalidated to repaint.
                c.Invalidate(true);
            };
            Application.Idle += idle;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll")]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

        [DllImport("user32.dll")]
        public static extern bool SystemParametersInfo(uint action, uint param, int[] pvParam, uint winIni);

        // Zerada quando a chamada falha; quem usa testa ullTotalPhys > 0.
        public static MEMORYSTATUSEX Memory()
        {
            // GlobalMemoryStatusEx requires dwLength to be set to the struct size.
            var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
            try { if (GlobalMemoryStatusEx(ref m)) return m; } catch { }
            return new MEMORYSTATUSEX();
        }
    }
}

/*
 * Finds the active display devices, reports each one's current mode and the highest non-interlaced
 * refresh rate it offers at that same resolution and colour depth, and changes a device's mode.
 * List walks adapters by index, reads each one's current DEVMODE, scans its mode list, then asks
 * the first attached monitor for a name. Apply takes a device name such as a Mon's Device and
 * writes width, height, depth and rate back, either as a test or persistently. Both paths build
 * their DEVMODE through NewDM.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SolsaTec
{
    /// <summary>
    /// Lists the monitors and their modes through the EnumDisplayDevices /
    /// EnumDisplaySettings API, and applies a chosen mode with
    /// ChangeDisplaySettingsEx (optionally as a test only).
    /// </summary>
    static class Display
    {
        public class Mon
        {
            public int Index;
            public string Device;     // \\.\DISPLAY1
            public string Name;       // monitor friendly name
            public bool Primary;
            public int W, H, Bpp, Hz;
            public int MaxHz;         // highest refresh rate any mode offers at current res/bpp
            /// <summary>
            /// True only when the best rate is at least 10 Hz above the current one. At 60 Hz
            /// current, a 144 Hz mode gives 84 (true), 75 Hz gives 15 (true) and 65 Hz gives 5
            /// (false).
            /// </summary>
            public bool CanGoHigher { get { return MaxHz - Hz >= 10; } }
            public string Adapter = "";
            public string Label { get { return L.T("Monitor ") + Index + (string.IsNullOrEmpty(Name) ? "" : " (" + Name + ")"); } }
        }

        private const int ENUM_CURRENT_SETTINGS = -1;
        private const int DM_BITSPERPEL = 0x040000, DM_PELSWIDTH = 0x080000, DM_PELSHEIGHT = 0x100000,
            DM_DISPLAYFREQUENCY = 0x400000;
        private const uint CDS_UPDATEREGISTRY = 0x00000001, CDS_TEST = 0x00000002;

        /// <summary>
        /// dmSize must hold the struct size for the API to accept the buffer, and the string fields
        /// start empty instead of null.
        /// </summary>
        private static Native.DEVMODE NewDM()
        {
            return new Native.DEVMODE
            {
                dmDeviceName = "",
                dmFormName = "",
                dmSize = (short)Marshal.SizeOf(typeof(Native.DEVMODE))
            };
        }

        public static List<Mon> List()
        {
            var list = new List<Mon>();
            try
            {
                int n = 0;
                for (uint i = 0; i < 32; i++)
                {
                    var dd = new Native.DISPLAY_DEVICE { cb = Marshal.SizeOf(typeof(Native.DISPLAY_DEVICE)) };
                    if (!Native.EnumDisplayDevices(null, i, ref dd, 0)) break;
                    // Devices skipped here or on the next check never reach ++n, so Index runs 1,
                    // 2, 3 without gaps.
                    if ((dd.StateFlags & 1) == 0) continue; // active
                    var dm = NewDM();
                    if (!Native.EnumDisplaySettings(dd.DeviceName, ENUM_CURRENT_SETTINGS, ref dm)) continue;
                    var m = new Mon
                    {
                        Index = ++n,
                        Device = dd.DeviceName,
                        Adapter = dd.DeviceString ?? "",
                        Primary = (dd.StateFlags & 4) != 0,
                        W = dm.dmPelsWidth, H = dm.dmPelsHeight, Bpp = dm.dmBitsPerPel, Hz = dm.dmDisplayFrequency
                    };
                    m.MaxHz = m.Hz;
                    // Walks mode numbers from 0 until the API reports no more, capped at 5000.
                    // Only modes matching the current width, height and depth count, and
                    // interlaced ones are ignored.
                    for (int j = 0; j < 5000; j++)
                    {
                        var dm2 = NewDM();
                        if (!Native.EnumDisplaySettings(dd.DeviceName, j, ref dm2)) break;
                        bool interlaced = (dm2.dmDisplayFlags & 0x2) != 0;
                        if (dm2.dmPelsWidth == m.W && dm2.dmPelsHeight == m.H && dm2.dmBitsPerPel == m.Bpp
                            && !interlaced && dm2.dmDisplayFrequency > m.MaxHz)
                            m.MaxHz = dm2.dmDisplayFrequency;
                    }
                    var mon = new Native.DISPLAY_DEVICE { cb = Marshal.SizeOf(typeof(Native.DISPLAY_DEVICE)) };
                    // Passing the adapter's device name lists the monitors attached to it. Only
                    // the first is read, and Name stays null when it has no description, which
                    // Label then leaves out.
                    if (Native.EnumDisplayDevices(dd.DeviceName, 0, ref mon, 0) && !string.IsNullOrEmpty(mon.DeviceString))
                        m.Name = mon.DeviceString;
                    list.Add(m);
                }
            }
            catch (Exception ex) { Log.Write("Display.List: " + ex.Message); }
            return list;
        }

        /// <summary>Applies the mode. Returns the DISP_CHANGE_* code.</summary>
        public static int Apply(string device, int w, int h, int bpp, int hz, bool testOnly)
        {
            var dm = NewDM();
            // Starting from the current settings keeps every other DEVMODE field unchanged.
            // dmFields then marks only the four fields set below as the ones to change.
            Native.EnumDisplaySettings(device, ENUM_CURRENT_SETTINGS, ref dm);
            dm.dmPelsWidth = w;
            dm.dmPelsHeight = h;
            dm.dmBitsPerPel = bpp;
            dm.dmDisplayFrequency = hz;
            dm.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_BITSPERPEL | DM_DISPLAYFREQUENCY;
            int r = Native.ChangeDisplaySettingsEx(device, ref dm, IntPtr.Zero,
                testOnly ? CDS_TEST : CDS_UPDATEREGISTRY, IntPtr.Zero);
            Log.Write("Display.Apply " + device + " " + w + "x" + h + "@" + hz + (testOnly ? " (teste)" : "") + " -> " + r);
            return r;
        }
    }
}

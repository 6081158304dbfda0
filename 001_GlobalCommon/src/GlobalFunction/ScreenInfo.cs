/*
 * Lists the display monitors through Win32 and exposes each one's device name, primary flag, full
 * bounds and working area as read-only values. AllScreensListup takes a lock, clears the shared
 * static DisplayList and calls EnumDisplayMonitors, whose MonitorEnumProc callback appends one
 * ScreenInfo per monitor; the list is then copied out as an array. Both static properties run this
 * enumeration anew on every read. PrimaryScreen picks the flagged monitor and otherwise copies
 * WinForms' Screen.PrimaryScreen.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Drawing;

using GlobalCommon;
using GlobalCommon.GlobalFunction;
using GlobalCommon.Win32Rap;

namespace GlobalCommon.GlobalFunction
{
    public sealed class ScreenInfo
    {
        public string DeviceName { get; private set; }
        public bool Primary { get; private set; }
        public Rectangle Bounds { get; private set; }
        public Rectangle WorkingArea { get; private set; }

        /// <summary>
        /// Each read enumerates the monitors again, so the result follows the current layout, and
        /// every read costs one Win32 enumeration.
        /// </summary>
        public static ScreenInfo[] AllScreens
        {
            get
            {
                return AllScreensListup();
            }
        }

        public static ScreenInfo PrimaryScreen
        {
            get
            {
                ScreenInfo[] all = AllScreensListup();
                // The first monitor whose flag marked it primary is returned.
                foreach(ScreenInfo one in all)
                {
                    if (one.Primary)
                        return one;
                }

                // Reached when no enumerated monitor is flagged primary, which includes a failed
                // enumeration that left the list empty.
                System.Windows.Forms.Screen fallback = System.Windows.Forms.Screen.PrimaryScreen;
                return new ScreenInfo(fallback.DeviceName, fallback.Primary,
                    fallback.Bounds.X, fallback.Bounds.Y, fallback.Bounds.Width, fallback.Bounds.Height,
                        fallback.WorkingArea.X, fallback.WorkingArea.Y, fallback.WorkingArea.Width, fallback.WorkingArea.Height);
            }
        }

        private ScreenInfo(string name, bool primary,
            int dx, int dy, int dw, int dh,
            int wx, int wy, int ww, int wh)
        {
            DeviceName = name;
            Primary = primary;
            Bounds = new Rectangle(dx, dy, dw, dh);
            WorkingArea = new Rectangle(wx, wy, ww, wh);
        }

        private static object syncRoot = new object();
        private static List<ScreenInfo> DisplayList = new List<ScreenInfo>();

        /// <summary>
        /// Callback run once per monitor during EnumDisplayMonitors. It returns true on every path
        /// so enumeration goes on. A monitor whose info cannot be read is logged by its 1-based
        /// position and then skipped.
        /// </summary>
        private static bool MonitorEnumProc(
                                IntPtr hMonitor,
                                IntPtr hdcMonitor,
                                ref W32Struct.RECT lprcMonitor,
                                IntPtr dwData)
        {
            W32Struct.MONITORINFOEX mi = new W32Struct.MONITORINFOEX();
            mi.Init();
            if (!W32Function.GetMonitorInfo(hMonitor, ref mi))
            {
                Utility.ErrLogL("GetMonitorInfo Err({0})", DisplayList.Count + 1);
                return true;
            }

            // Only a dwFlags value of exactly MONITORINFOF_PRIMARY marks the primary monitor.
            ScreenInfo s = new ScreenInfo(mi.szDevice, ((mi.dwFlags == W32FixedValue.MONITORINFOF_PRIMARY) ? true : false),
                mi.rcMonitor.left, mi.rcMonitor.top, mi.rcMonitor.right - mi.rcMonitor.left, (mi.rcMonitor.bottom - mi.rcMonitor.top),
                mi.rcWork.left, mi.rcWork.top, mi.rcWork.right - mi.rcWork.left, (mi.rcWork.bottom - mi.rcWork.top));
            // The rectangles were converted from edges to sizes above. For example, a monitor with
            // left 1920 and right 3840 gets X 1920 and width 1920.
            DisplayList.Add(s);
            return true;
        }

        private static ScreenInfo[] AllScreensListup()
        {
            try
            {
                // DisplayList is static and filled by the callback, so this lock keeps concurrent
                // calls from clearing or mixing each other's entries.
                System.Threading.Monitor.Enter(syncRoot);

                DisplayList.Clear();
                // A failure is only logged, and whatever the callback already added is still
                // returned.
                if (!W32Function.EnumDisplayMonitors(System.IntPtr.Zero, System.IntPtr.Zero, MonitorEnumProc, System.IntPtr.Zero))
                {
                    Utility.ErrLogL("EnumDisplayMonitors Err(code:0x{0:X})", Marshal.GetLastWin32Error());
                }
                // ToArray makes a new array, so a later enumeration that clears the list does not
                // change what this caller holds.
                return DisplayList.ToArray();
            }
            catch (System.Exception e)
            {
                Utility.ErrLogL("Exception:{0}", e.Message.Replace('\n', ' ').Replace('\r', ' '));
                // An exception yields an empty array rather than null.
                return new ScreenInfo[]{
                    };
            }
            finally
            {
                try
                {
                    // Exit is wrapped because it throws if Enter never took the lock.
                    System.Threading.Monitor.Exit(syncRoot);
                }
                catch (System.Exception)
                {
                }
            }
        }
    }
}

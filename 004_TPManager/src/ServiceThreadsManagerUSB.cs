/*
 * Singleton manager for USB panels: it lists the driver's present device interfaces through
 * SetupAPI and gives each path a free thread slot, so slot order follows enumeration and not
 * registry number. When the root registry value sets CompulsionUSB, a device whose path appears in
 * USB_ID_Path is opened early and its id is replaced by that position. ChgDeviceList reports
 * whether the present paths differ from those of running threads, and lookups by unique code find
 * a thread by its path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using GlobalCommon.GlobalFunction;
using GlobalCommon.RegistryRap;
using GlobalCommon.Win32Rap;

namespace TPManager
{
    /// <summary>
    /// USB touch panels: one device thread per driver interface found, in the first free slot.
    /// </summary>
    public sealed class ServiceThreadsManagerUSB : ServiceThreadsManager
    {
        private static ServiceThreadsManagerUSB _instance = null;
        private static object syncRoot = new object();

        public static ServiceThreadsManagerUSB GetInstance()
        {
            if (_instance == null)
            {
                lock (syncRoot)
                {
                    if (_instance == null)
                    {
                        _instance = new ServiceThreadsManagerUSB();
                    }
                }
            }
            return _instance;
        }

        private ServiceThreadsManagerUSB()
        {
            for (int i = 0; i < mythread.Length; i++)
            {
                mythread[i] = new MyThreadUSB(i, TouchEventEnable[i], TouchEventTargetHandle[i]);
            }
        }

        /// <summary>
        /// Device paths of the touch panel driver's interfaces present now.
        /// </summary>
        private static List<string> GetDevicePaths()
        {
            List<string> paths = new List<string>();
            Guid guid = W32FixedValue.TPD_INTERFACE_GUID;
            // DIGCF_PRESENT limits the set to attached devices, and DIGCF_DEVICEINTERFACE makes
            // the GUID an interface class.
            IntPtr infoset = W32Function.SetupDiGetClassDevs(ref guid, null, IntPtr.Zero, W32FixedValue.DIGCF_PRESENT | W32FixedValue.DIGCF_DEVICEINTERFACE);
            if (infoset == new IntPtr(W32FixedValue.INVALID_HANDLE_VALUE))
            {
                Utility.ErrLogL("SetupDiGetClassDevs err[win32({0})]", Marshal.GetLastWin32Error());
                return paths;
            }
            W32Struct.SP_DEVICE_INTERFACE_DATA data = new W32Struct.SP_DEVICE_INTERFACE_DATA();
            // SetupAPI checks cbSize, so it must be set before the first enumeration call.
            data.cbSize = Marshal.SizeOf(data);
            for (int i = 0; W32Function.SetupDiEnumDeviceInterfaces(infoset, IntPtr.Zero, ref guid, i, ref data); i++)
            {
                int length;
                // This sizing call fails by design and only fills length with the bytes the detail
                // buffer needs.
                W32Function.SetupDiGetDeviceInterfaceDetail(infoset, ref data, IntPtr.Zero, 0, out length, IntPtr.Zero);
                IntPtr detail = Marshal.AllocHGlobal(length);
                // cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA: the DWORD and one character, aligned.
                Marshal.WriteInt32(detail, IntPtr.Size == 4 ? 4 + Marshal.SystemDefaultCharSize : 8);
                if (W32Function.SetupDiGetDeviceInterfaceDetail(infoset, ref data, detail, length, out length, IntPtr.Zero))
                {
                    // The path follows the four-byte cbSize field, so reading starts at offset 4
                    // in the platform's default character set.
                    paths.Add(Marshal.PtrToStringAuto(IntPtr.Add(detail, 4)));
                }
                Marshal.FreeHGlobal(detail);
            }
            W32Function.SetupDiDestroyDeviceInfoList(infoset);
            return paths;
        }

        /// <summary>
        /// True when the driver's device paths differ from those of the running threads.
        /// </summary>
        public bool ChgDeviceList()
        {
            List<string> paths = GetDevicePaths();
            // Only threads whose running flag is set count, so the old path of a stopped slot is
            // ignored.
            List<string> running = mythread.Where(mt => mt._fThreadRunning).Select(mt => mt.GetUniqueCode()).ToList();
            // The count check catches removals that Except alone would miss; for example, present
            // {A,B} against running {A,C} has equal counts, but B is not running, so the result is
            // true.
            return paths.Count != running.Count || paths.Except(running).Any();
        }

        /// <summary>
        /// Restarts a thread per device. With CompulsionUSB, a device whose path is USB_ID_n_Path
        /// takes ID n.
        /// </summary>
        public override bool Reboot()
        {
            Stop();
            RegistryRootValue root = new USBRegistryRapper(0).GetRootValue();
            bool ret = true;
            foreach (string path in GetDevicePaths())
            {
                TouchPanelDeviceUSB tp = new TouchPanelDeviceUSB(path);
                // forced is -1 when compulsion is off, when the root value is null, or when the
                // path is not listed; a path at position 2 gives ID "2".
                int forced = (root != null && root.CompulsionUSB) ? Array.IndexOf(root.USB_ID_Path, path) : -1;
                // Only a forced device is opened here, and its id changes only when Open succeeds;
                // other devices reach the thread unopened with _id unset.
                if (0 <= forced && tp.Open())
                {
                    tp._id = forced.ToString();
                }
                MyThread thread = GetFreeDeviceThread();
                // A missing free slot makes the result false, but the loop still starts the
                // remaining devices.
                ret &= thread != null && thread.Start(tp);
            }
            return ret;
        }

        public override bool Start(string unique, int regno)
        {
            // regno is unused for USB; the device goes to the first free slot.
            MyThread thread = GetFreeDeviceThread();
            return thread != null && thread.Start(new TouchPanelDeviceUSB(unique));
        }

        public override bool GetDeviceKey(string unique, int regno, ref DeviceKeys keys)
        {
            MyThread thread = GetDeviceThread(unique);
            return thread != null && thread.GetDeviceKeys(ref keys);
        }

        public override bool ReloadRegistry(string unique, int regno)
        {
            MyThread thread = GetDeviceThread(unique);
            return thread != null && thread.ReloadRegistry();
        }
    }
}

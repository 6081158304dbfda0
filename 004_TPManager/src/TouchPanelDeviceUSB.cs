/*
 * Adapts the shared TouchPanelDevice for USB panels that are driven through ExecDeviceIoControl.
 * Input and output data travel through unmanaged buffers allocated with Marshal. State requests
 * are decoded into _pending, and Read returns those entries ahead of the base class read, using
 * the same queuing scheme as the serial device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Runtime.InteropServices;
using GlobalCommon;
using GlobalCommon.GlobalData;
using GlobalCommon.GlobalFunction;
using GlobalCommon.Win32Rap;
using GlobalCommon.Win32Rap.W32Types;
using static GlobalCommon.Win32Rap.W32Struct;
using GlobalCommon.IniData;

namespace TPManager
{
    public class TouchPanelDeviceUSB : TouchPanelDevice
    {
        /// <summary>
        /// Holds decoded state entries until Read hands them out in first-in first-out order.
        /// </summary>
        Queue<TPData> _pending = new Queue<TPData>();

        public TouchPanelDeviceUSB(string path)
            : base(path)
        {
        }

        /// <summary>
        /// Parses id as a 16-bit signed number and sends it as a two-byte input buffer with the
        /// SETID code. The cached _id becomes the parsed number's text, so "007" is sent as 7 and
        /// stored as "7". A non-numeric or out-of-range id makes short.Parse throw, which is logged
        /// and returns false.
        /// </summary>
        public override bool SetDeviceID(string id)
        {
            short Id;
            IntPtr iptr = IntPtr.Zero;
            int size;
            int dwSize = 0;
            bool ret;

            Utility.DbgLog("start[newid={0}][path={1},id={2}]", id, _path, _id);

            if (!IsOpen())
            {
                Utility.ErrLogL("not opened[path={0},id={1}]", _path, _id);
                return false;
            }

            try
            {
                Id = short.Parse(id);
                size = Marshal.SizeOf(Id);
                // The buffer is freed right after the call whatever the outcome. The catch block
                // frees it only when an exception left iptr non-zero.
                iptr = Marshal.AllocHGlobal(size);
                Marshal.WriteInt16(iptr, Id);
                ret = ExecDeviceIoControl(_ioctlCodeTbl[(int)IOCTL.SETID], iptr, size, IntPtr.Zero, 0, ref dwSize);
                Marshal.FreeHGlobal(iptr);

                if (!ret)
                {
                    Utility.ErrLogL("ExecDeviceIoControl err[{0}][path={1},id={2}]", ret, _path, _id);
                    return ret;
                }

                _id = Id.ToString();
                return true;
            }
            catch (Exception ex)
            {
                Utility.ErrLogH("Exception[{0}][{1}]", ex.Message, ex.StackTrace);
                if (iptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(iptr);
                }
            }
            return false;
        }

        public override bool ReqDeviceStateAsync()
        {
            TPD_DEVSTATE dev = new TPD_DEVSTATE();
            IntPtr iptr = IntPtr.Zero;
            int size;
            int dwSize = 0;
            bool ret;

            Utility.DbgLog("start[path={0},id={1}]", _path, _id);

            if (!IsOpen())
            {
                Utility.ErrLogL("not opened[path={0},id={1}]", _path, _id);
                return false;
            }
            try
            {
                size = Marshal.SizeOf(dev);
                iptr = Marshal.AllocHGlobal(size);
                // Copies a default TPD_DEVSTATE into the output buffer so that any bytes the call
                // does not write hold defined values.
                Marshal.StructureToPtr(dev, iptr, false);
                ret = ExecDeviceIoControl(_ioctlCodeTbl[(int)IOCTL.REQSTATE], IntPtr.Zero, 0, iptr, size, ref dwSize);
                dev = (TPD_DEVSTATE)Marshal.PtrToStructure(iptr, typeof(TPD_DEVSTATE));
                Marshal.FreeHGlobal(iptr);
                // iptr is cleared so the catch block does not free the same buffer twice if a
                // later step throws.
                iptr = IntPtr.Zero;

                // The call must fill the whole structure. A shorter reply, for example dwSize 0,
                // is rejected even when the call itself reports success.
                if (!ret || dwSize != size)
                {
                    Utility.ErrLogL("ExecDeviceIoControl err[{0},{1}!={2}][path={3},id={4}]", ret, dwSize, size, _path, _id);
                    return false;
                }

                TPData dat = new TPData();
                if (ExtractDevState(ref dat, dev.data))
                {
                    dat.type = TPDataType.State;
                    _pending.Enqueue(dat);
                    Utility.DbgLog("pending...wait for next read()[{0}][path={1},id={2}]", _pending.Count, _path, _id);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Utility.ErrLogH("Exception[{0}][{1}]", ex.Message, ex.StackTrace);
                if (iptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(iptr);
                }
            }
            return false;
        }

        /// <summary>
        /// Queued state entries are returned without an IsOpen check. When the queue is empty, the
        /// call falls back to the base class read.
        /// </summary>
        public override bool Read(ref TPData dat)
        {
            if (_pending.Count > 0)
            {
                dat = _pending.Dequeue();
                Utility.DbgLog("dequeue pending[count={0}][path={1},id={2}]", _pending.Count, _path, _id);
                return true;
            }
            return base.Read(ref dat);
        }

    };
}

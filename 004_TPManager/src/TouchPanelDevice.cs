/*
 * The base class keeps one device handle and the last run mode. Open creates the handle from the
 * path and fills the id and flags from a GETINFO query. Commands pass through ExecDeviceIoControl,
 * which retries general failures and closes the handle on disconnect. Each calibration setup or
 * load records the wanted run mode and ends with Restart, which closes, reopens and runs again in
 * that mode. Read turns each raw record into mouse, state, reset or stand-alone-up data for the
 * worker loop.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using GlobalCommon.DefaultValue;
using GlobalCommon.GlobalData;
using GlobalCommon.GlobalFunction;
using GlobalCommon.IniData;
using GlobalCommon.ProcessConnection;
using GlobalCommon.Win32Rap;
using GlobalCommon.Win32Rap.W32Types;
using static GlobalCommon.Win32Rap.W32Struct;

namespace TPManager
{
    /// <summary>
    /// Touch panel reached through the kernel driver: the device is opened by its interface path,
    /// commands go out as device I/O control and touches are read as TP_RAW_DATA. The serial
    /// variant overrides the device calls with the serial protocol.
    /// </summary>
    public abstract class TouchPanelDevice
    {
        public string _path;
        public string _id;
        public bool _available;
        public bool _isOnEEPROM;
        public bool _firmwareCalibration;
        public DeviceActivation _deviceStatus = DeviceActivation.Other;

        protected IntPtr _handle = new IntPtr(W32FixedValue.INVALID_HANDLE_VALUE);
        /// <summary>
        /// Starts as RUN_RAW, so a Restart before any Run or ChangeLastmode runs raw.
        /// </summary>
        protected IOCTL _lastmode = IOCTL.RUN_RAW;

        /// <summary>
        /// IOCTL codes indexed by IOCTL: CTL_CODE(FILE_DEVICE_UNKNOWN, function, METHOD_BUFFERED, FILE_ANY_ACCESS).
        /// </summary>
        protected uint[] _ioctlCodeTbl = new uint[] {
            CtlCode(W32FixedValue.TPD_IOCTL_MODE_STARTCAL),
            CtlCode(W32FixedValue.TPD_IOCTL_MODE_STARTRAW),
            CtlCode(W32FixedValue.TPD_IOCTL_MODE_RESET),
            CtlCode(W32FixedValue.TPD_IOCTL_REGISTRY_RELOAD),
            CtlCode(W32FixedValue.TPD_IOCTL_CALIBRATION_SETUP),
            CtlCode(W32FixedValue.TPD_IOCTL_CALIBRATION_MANUAL),
            CtlCode(W32FixedValue.TPD_IOCTL_CALIBRATION_LOAD),
            CtlCode(W32FixedValue.TPD_IOCTL_DEVICE_GETINFO),
            CtlCode(W32FixedValue.TPD_IOCTL_DEVICE_GETSTATE),
            CtlCode(W32FixedValue.TPD_IOCTL_DEVICE_SETID),
            CtlCode(W32FixedValue.TPD_IOCTL_SEND_COMMAND),
        };

        /// <summary>
        /// Standard CTL_CODE layout: the device type in bits 16 and up, the access in bits 14-15,
        /// the function in bits 2-13 and the transfer method in the low two bits. Table entries
        /// follow the IOCTL enum order, which ExecIoctl uses as the index.
        /// </summary>
        private static uint CtlCode(uint function)
        {
            return (W32FixedValue.FILE_DEVICE_UNKNOWN << 16) | (W32FixedValue.FILE_ANY_ACCESS << 14)
                | (function << 2) | W32FixedValue.METHOD_BUFFERED;
        }

        protected TouchPanelDevice(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Retries only while the driver reports a general failure, IoCtrlRetryCount times in all.
        /// A disconnected device is closed.
        /// </summary>
        protected bool ExecDeviceIoControl(uint code, IntPtr inBuf, int inSize, IntPtr outBuf, int outSize, ref int bytesReturned)
        {
            IniManager ini = IniManager.GetInstance();
            // With IoCtrlRetryCount 3 and a general failure every time, attempts 1 and 2 each
            // sleep IoCtrlRetryInterval and attempt 3 returns false: three calls and two waits. A
            // count of 0 or 1 means one call, and any other error ends the loop at once.
            for (int i = 1; ; i++)
            {
                if (W32Function.DeviceIoControl(_handle, code, inBuf, inSize, outBuf, outSize, ref bytesReturned, IntPtr.Zero))
                    return true;

                int err = Marshal.GetLastWin32Error();
                Utility.ErrLogL("DeviceIoControl err[code={0,0:X},win32({1}),try={2}][path={3},id={4}]", code, err, i, _path, _id);
                if (err == W32FixedValue.ERROR_DEVICE_NOT_CONNECTED)
                {
                    // Closing and marking the device OFFLINE makes later calls fail fast through
                    // IsOpen until Open succeeds again.
                    Close();
                    _deviceStatus = DeviceActivation.OFFLINE;
                    return false;
                }
                if (err != W32FixedValue.ERROR_GEN_FAILURE || ini.IoCtrlRetryCount <= i)
                    return false;
                Thread.Sleep(ini.IoCtrlRetryInterval);
            }
        }

        private bool ExecIoctl(IOCTL ioctl)
        {
            int dwSize = 0;
            // Used only for codes with no input or output buffer; a closed device fails without
            // calling the driver.
            return IsOpen() && ExecDeviceIoControl(_ioctlCodeTbl[(int)ioctl], IntPtr.Zero, 0, IntPtr.Zero, 0, ref dwSize);
        }

        /// <summary>
        /// The state word carries the device mode (W32FixedValue.DEVICE_MODE_*) in its high byte.
        /// </summary>
        protected bool ExtractDevState(ref TPData d, ushort word)
        {
            // Only the high byte is read: 0x0F12 shifts to 0x0F and maps to OFF, whatever the low
            // byte. Unknown modes are logged and return false, leaving d.mode unchanged.
            switch ((byte)(word >> 8))
            {
                case W32FixedValue.DEVICE_MODE_CAL1:
                case W32FixedValue.DEVICE_MODE_CAL2:
                case W32FixedValue.DEVICE_MODE_CAL3:
                    d.mode = DevMode.OPERATION;
                    break;
                case W32FixedValue.DEVICE_MODE_RAW1:
                case W32FixedValue.DEVICE_MODE_RAW2:
                case W32FixedValue.DEVICE_MODE_RAW3:
                    d.mode = DevMode.SETUP_RAW;
                    break;
                case W32FixedValue.DEVICE_MODE_IDLER:
                    d.mode = DevMode.CONTINUE_RAW;
                    break;
                case W32FixedValue.DEVICE_MODE_IDLEC:
                    d.mode = DevMode.CONTINUE_CAL;
                    break;
                case W32FixedValue.DEVICE_MODE_INIT:
                case W32FixedValue.DEVICE_MODE_IDLE:
                case 0x0F:  // stopped
                    d.mode = DevMode.OFF;
                    break;
                default:
                    Utility.ErrLogL("unknown state[{0,0:X}][path={1},id={2}]", word, _path, _id);
                    return false;
            }
            return true;
        }

        protected virtual bool GetDeviceInfo(ref TP_INFO info)
        {
            TPD_DEVINFO dev = new TPD_DEVINFO();
            int size = Marshal.SizeOf(dev);
            int dwSize = 0;
            IntPtr iptr = Marshal.AllocHGlobal(size);
            try
            {
                // The driver must return exactly the structure size; a shorter reply counts as
                // failure and leaves info untouched.
                if (!IsOpen() || !ExecDeviceIoControl(_ioctlCodeTbl[(int)IOCTL.GETINFO], IntPtr.Zero, 0, iptr, size, ref dwSize) || dwSize != size)
                {
                    Utility.ErrLogL("GetDeviceInfo err[{0}][path={1},id={2}]", dwSize, _path, _id);
                    return false;
                }
                dev = (TPD_DEVINFO)Marshal.PtrToStructure(iptr, typeof(TPD_DEVINFO));
                info.id = Utility.StringFromCString(dev.id);
                info.available = dev.available != 0;
                info.iseeprom = dev.IsEEPROM;
                info.firmCalib = dev.FirmwareCalibration;
                // Besides filling info, this keeps _firmwareCalibration current, so every Run and
                // ReloadRegistry refreshes it too.
                _firmwareCalibration = dev.FirmwareCalibration;
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(iptr);
            }
        }

        public virtual bool IsOpen()
        {
            // Both zero and INVALID_HANDLE_VALUE count as closed, so either sentinel marks an
            // unopened device.
            return _handle != IntPtr.Zero && _handle != new IntPtr(W32FixedValue.INVALID_HANDLE_VALUE);
        }

        public virtual bool Open()
        {
            if (IsOpen())
            {
                Utility.ErrLogL("already opened[path={0},id={1}]", _path, _id);
                return false;
            }

            SECURITY_ATTRIBUTES sec = new SECURITY_ATTRIBUTES();
            sec.nLength = Marshal.SizeOf(sec);
            // Share mode 0 asks for exclusive access, so a second open of the same path fails
            // while this handle is held.
            _handle = W32Function.CreateFile(_path, W32FixedValue.GENERIC_READ, 0, ref sec, (uint)W32FixedValue.OPEN_EXISTING, 0, 0);
            TP_INFO info = new TP_INFO();
            if (!IsOpen() || !GetDeviceInfo(ref info))
            {
                Utility.ErrLogL("open err[win32({0})][path={1}]", Marshal.GetLastWin32Error(), _path);
                // When CreateFile succeeded but GETINFO failed, Close releases the handle and
                // resets it to INVALID_HANDLE_VALUE.
                Close();
                _deviceStatus = DeviceActivation.OFFLINE;
                return false;
            }
            // _id, _available and _isOnEEPROM change only on success; GetDeviceInfo has already
            // set _firmwareCalibration.
            _id = info.id;
            _available = info.available;
            _isOnEEPROM = info.iseeprom;
            _deviceStatus = DeviceActivation.ENABLED;
            return true;
        }

        public virtual bool Close()
        {
            // Returns false for a device that is already closed; callers set _deviceStatus
            // themselves.
            if (!IsOpen())
                return false;
            W32Function.CloseHandle(_handle);
            _handle = new IntPtr(W32FixedValue.INVALID_HANDLE_VALUE);
            _available = false;
            return true;
        }

        /// <summary>
        /// Reopens the device and runs it again in the last mode.
        /// </summary>
        public bool Restart()
        {
            Close();
            // Close comes first because Open refuses a handle that is still open; _lastmode
            // RUN_RAW leads to Run(true) and RUN leads to Run(false).
            return Open() && Run(_lastmode == IOCTL.RUN_RAW);
        }

        public void ChangeLastmode(bool fwCal)
        {
            _lastmode = fwCal ? IOCTL.RUN : IOCTL.RUN_RAW;
        }

        public virtual bool Run(bool raw)
        {
            IOCTL mode = raw ? IOCTL.RUN_RAW : IOCTL.RUN;
            TP_INFO info = new TP_INFO();
            if (!ExecIoctl(mode))
                return false;
            // _lastmode changes only after the mode command succeeds, so a failed Run leaves
            // Restart's mode as it was; a failing GetDeviceInfo becomes the return value but does
            // not undo the change.
            _lastmode = mode;
            return GetDeviceInfo(ref info);
        }

        public virtual bool ReloadRegistry()
        {
            TP_INFO info = new TP_INFO();
            // The flags are refreshed only when both the reload command and the query succeed.
            if (!ExecIoctl(IOCTL.RELOAD) || !GetDeviceInfo(ref info))
                return false;
            _available = info.available;
            _isOnEEPROM = info.iseeprom;
            return true;
        }

        public virtual bool SetupCalibration(bool FirmwareCalibrationEnable)
        {
            if (!ExecIoctl(IOCTL.SETUP))
                return false;
            // The mode must be recorded before Restart, which reads it to choose RUN or RUN_RAW;
            // if SETUP fails, neither happens.
            ChangeLastmode(FirmwareCalibrationEnable);
            return Restart();
        }

        public virtual bool SetupCalibrationManual(bool FirmwareCalibrationEnable, ref TPD_EEPROM_LOAD_DATA calibData)
        {
            int size = Marshal.SizeOf(calibData);
            int dwSize = 0;
            IntPtr iptr = Marshal.AllocHGlobal(size);
            try
            {
                // calibData is copied into unmanaged memory and sent as input; nothing is read
                // back into it.
                Marshal.StructureToPtr(calibData, iptr, false);
                if (!IsOpen() || !ExecDeviceIoControl(_ioctlCodeTbl[(int)IOCTL.MANUAL], iptr, size, IntPtr.Zero, 0, ref dwSize))
                    return false;
            }
            finally
            {
                Marshal.FreeHGlobal(iptr);
            }
            ChangeLastmode(FirmwareCalibrationEnable);
            return Restart();
        }

        public virtual bool LoadCalibration(bool FirmwareCalibrationEnable, ref TPD_EEPROM_LOAD_DATA calibData)
        {
            int size = Marshal.SizeOf(typeof(TPD_EEPROM_LOAD_DATA));
            int dwSize = 0;
            IntPtr iptr = Marshal.AllocHGlobal(size);
            try
            {
                // calibData is overwritten only when the driver returns a full structure; on
                // failure it keeps the caller's value and no Restart is attempted.
                if (!IsOpen() || !ExecDeviceIoControl(_ioctlCodeTbl[(int)IOCTL.LOAD], IntPtr.Zero, 0, iptr, size, ref dwSize) || dwSize != size)
                    return false;
                calibData = (TPD_EEPROM_LOAD_DATA)Marshal.PtrToStructure(iptr, typeof(TPD_EEPROM_LOAD_DATA));
            }
            finally
            {
                Marshal.FreeHGlobal(iptr);
            }
            ChangeLastmode(FirmwareCalibrationEnable);
            return Restart();
        }

        public virtual bool SetDeviceID(string id)
        {
            Utility.WrnLog("SetDeviceID is not supported[path={0},id={1}]", _path, _id);
            return false;
        }

        /// <summary>
        /// Sends raw bytes to the panel; Result gets the bytes the driver returns (64 at most).
        /// </summary>
        public virtual bool SendCommand(byte[] Request, ref byte[] Result)
        {
            // Results longer than 64 bytes cannot be returned; Result is replaced by an array of
            // exactly the bytes returned, which may have length zero.
            const int ResultMax = 64;
            int dwSize = 0;
            IntPtr inPtr = Marshal.AllocHGlobal(Request.Length);
            IntPtr outPtr = Marshal.AllocHGlobal(ResultMax);
            try
            {
                Marshal.Copy(Request, 0, inPtr, Request.Length);
                if (!IsOpen() || !ExecDeviceIoControl(_ioctlCodeTbl[(int)IOCTL.SEND], inPtr, Request.Length, outPtr, ResultMax, ref dwSize))
                    return false;
                Result = new byte[dwSize];
                Marshal.Copy(outPtr, Result, 0, dwSize);
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(inPtr);
                Marshal.FreeHGlobal(outPtr);
            }
        }

        public virtual bool ReqDeviceStateAsync()
        {
            // The base device has no asynchronous state request, so it returns false.
            return false;
        }

        /// <summary>
        /// Reads one TP_RAW_DATA; the driver completes the read empty when no touch arrived within
        /// its wait, so this returns false promptly and the worker loop can serve commands.
        /// </summary>
        public virtual bool Read(ref TPData dat)
        {
            int size = Marshal.SizeOf(typeof(TP_RAW_DATA));
            int dwRead = 0;
            IntPtr iptr = Marshal.AllocHGlobal(size);
            try
            {
                // A short or empty read, including the driver's timed-out read, yields false and
                // leaves dat unchanged.
                if (!IsOpen() || !W32Function.ReadFile(_handle, iptr, size, ref dwRead, IntPtr.Zero) || dwRead != size)
                    return false;
                TP_RAW_DATA raw = (TP_RAW_DATA)Marshal.PtrToStructure(iptr, typeof(TP_RAW_DATA));
                switch (raw.stat)
                {
                    case W32FixedValue.TP_STAT_DOWN:
                    case W32FixedValue.TP_STAT_UP:
                        dat.type = TPDataType.Mouse;
                        // DOWN maps to Press and UP to Release; the coordinates are copied as
                        // given.
                        dat.stat = raw.stat == W32FixedValue.TP_STAT_DOWN ? MouseButtonState.Press : MouseButtonState.Release;
                        dat.x = raw.x;
                        dat.y = raw.y;
                        return true;
                    case W32FixedValue.TP_STAT_DATA:
                        dat.type = TPDataType.State;
                        // For state records the mode word travels in x; the result depends on
                        // ExtractDevState recognising it.
                        return ExtractDevState(ref dat, raw.x);
                    case W32FixedValue.TP_STAT_AHWR:
                        // A reset record carries no coordinates, so dat.x and dat.y keep their
                        // earlier values.
                        dat.type = TPDataType.Reset;
                        return true;
                    case W32FixedValue.TP_STAT_SAUP:
                        dat.type = TPDataType.StandAloneUP;
                        dat.x = raw.x;
                        dat.y = raw.y;
                        return true;
                    default:
                        // Unknown statuses are logged at high level and return false, with
                        // dat.type left as before.
                        Utility.ErrLogH("unsupported err[{0,0:X}][path={1},id={2}]", raw.stat, _path, _id);
                        return false;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(iptr);
            }
        }
    }
}

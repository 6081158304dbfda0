/*
 * Connects a touch panel on a serial port to the shared TouchPanelDevice interface. Every device
 * operation goes through one SerialTouchPanel instance as an ExecCommand call, which takes a
 * command code, an in/out argument object and a result object. Open has to succeed first, since
 * each other operation checks IsOpen, logs and returns false when the port is closed. Open,
 * ReloadRegistry and GetDeviceInfo refresh the inherited id, availability, EEPROM and
 * firmware-calibration fields from the device-information command. State entries produced by
 * ReqDeviceStateAsync wait in _pending, and Read hands them out before it takes a new packet from
 * the port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using GlobalCommon;
using GlobalCommon.GlobalData;
using GlobalCommon.GlobalFunction;
using GlobalCommon.Win32Rap;
using GlobalCommon.Win32Rap.W32Types;
using static GlobalCommon.Win32Rap.W32Struct;
using GlobalCommon.IniData;
using SELBELIO;

namespace TPManager
{
    public class TouchPanelDeviceSerial : TouchPanelDevice
    {
        /// <summary>
        /// The single connection that all commands and reads use. IsOpen reports its state, and
        /// Open opens it again after a Close.
        /// </summary>
        SerialTouchPanel stp = new SerialTouchPanel();
        /// <summary>
        /// State entries built by ReqDeviceStateAsync wait here in first-in first-out order. Read
        /// returns them before reading the port, so a requested state reaches the caller through
        /// the normal read path.
        /// </summary>
        Queue<TPData> _pending = new Queue<TPData>();

        public TouchPanelDeviceSerial(string path)
            : base(path)
        {
        }

        /// <summary>
        /// Releases the port if the object is collected while still open. Close would return false
        /// on a closed port anyway, so the check only skips a useless call.
        /// </summary>
        ~TouchPanelDeviceSerial()
        {
            if (IsOpen())
                Close();
        }

        /// <summary>
        /// Copies the device-information reply into info and also writes _firmwareCalibration
        /// directly, so even a caller that discards info, as Run does, refreshes that field. It
        /// returns false when the port is closed, when the command fails, when the reply is null or
        /// not a TPD_DEVINFO, or when an exception is thrown.
        /// </summary>
        protected override bool GetDeviceInfo(ref TP_INFO info)
        {
            bool ret;

            Utility.DbgLog("start[path={0},id={1}]", _path, _id);
            if (!IsOpen())
            {
                Utility.ErrLogL("not opened[path={0},id={1}]", _path, _id);
                return false;
            }

            try
            {
                object arg = null;
                object Result;
                // The reply is checked for null and for its exact type before the cast below, so
                // an empty or unexpected reply is logged as a command error rather than reaching
                // the cast.
                if ((stp.ExecCommand(TPDIOCMD.DEVICE_GETINFO, ref arg, out Result) == false) || 
                    Result == null || Result.GetType() != typeof(SELBELIO.TPD_DEVINFO))
                {
                    Utility.ErrLogL("GetDeviceInfo err[{0}][path={1},id={2}]", false, _path, _id);
                    return false;
                }

                SELBELIO.TPD_DEVINFO devinfo = (SELBELIO.TPD_DEVINFO)Result;
                info.id = devinfo.ID;
                info.available = devinfo.Available;
                info.iseeprom = devinfo.IsEEPROM;
                info.firmCalib = devinfo.IsFirmCalib;
                _firmwareCalibration = devinfo.IsFirmCalib;
                // IsDigitalMode is only logged, because TP_INFO receives no field for it here.
                Utility.DbgLog("GetDeviceInformation[Id:{0} Available:{1} EEPROM:{2} FirmCalib:{3} Digital:{4}]", info.id, info.available,
                            info.iseeprom, info.firmCalib, devinfo.IsDigitalMode);
                ret = true;
            }
            catch (Exception ex)
            {
                Utility.ErrLogH("Exception[{0}][{1}]", ex.Message, ex.StackTrace);
                ret = false;
            }
            return ret;
        }

        public override bool IsOpen()
        {
            return stp.IsOpen;
        }

        /// <summary>
        /// Returns true only when the port opens and both the device-information read and
        /// ReloadRegistry succeed. Any other outcome, including an exception, closes the port
        /// again, so a failed Open leaves the device closed.
        /// </summary>
        public override bool Open()
        {
            bool ret = false;
            TP_INFO info = new TP_INFO();

            if (IsOpen())
            {
                Utility.ErrLogL("already opened[path={0},id={1}]", _path, _id);
                return false;
            }

            Utility.DbgLog("start[{0}]", _path);
            try
            {
                // The port name must be among the names the system currently reports. For example,
                // a _path of "COM3" when only COM1 exists returns false without touching stp.
                if (Array.IndexOf(SerialPort.GetPortNames(), _path) < 0)
                {
                    Utility.WrnLog("Not Parh ComPort [path={0},id={1}]", _path, _id);
                    return false;
                }

                IniManager ini = IniManager.GetInstance();
                if (stp.Open(_path, ini.SerialPortLoopStop))
                {
                    // ReloadRegistry reads the device information again after its reload command,
                    // so when it succeeds the fields assigned here are overwritten with the values
                    // read after the reload.
                    if (GetDeviceInfo(ref info))
                    {
                        _id = info.id;
                        _available = info.available;
                        _isOnEEPROM = info.iseeprom;
                        _firmwareCalibration = info.firmCalib;
                        ret = ReloadRegistry();
                        Utility.DbgLog("ret={0},path={1},id={2},available={3}", ret, _path, _id, _available);
                    }
                    // _deviceStatus reflects only whether the port itself opened. The outcome of
                    // the information and reload steps is carried by ret, which decides whether
                    // the port is closed again below.
                    _deviceStatus = GlobalCommon.ProcessConnection.DeviceActivation.ENABLED;
                }
                else
                {
                    _deviceStatus = GlobalCommon.ProcessConnection.DeviceActivation.OFFLINE;
                }
                if (!ret)
                {
                    Close();
                }
            }
            catch
            {
                ret = false;
                Close();
            }
            return ret;
        }

        /// <summary>
        /// Returns false with no side effects when the port is not open. Otherwise it closes the
        /// connection, sets the inherited _handle to the invalid-handle value and clears
        /// _available. _id and the other cached fields keep their last values.
        /// </summary>
        public override bool Close()
        {
            if (!IsOpen())
                return false;

            Utility.DbgLog("start[{0}]", _path);
            stp.Close();
            _handle = new IntPtr(W32FixedValue.INVALID_HANDLE_VALUE);
            _available = false;
            return true;
        }

        /// <summary>
        /// Sends the command that starts raw or calibrated reporting and records the matching mode.
        /// raw true maps to MODE_STARTRAW and RUN_RAW, and false maps to MODE_STARTCAL and RUN.
        /// </summary>
        public override bool Run(bool raw)
        {
            bool ret;
            IOCTL mode = raw ? IOCTL.RUN_RAW : IOCTL.RUN;
            Utility.DbgLog("start[raw={0}][path={1},id={2}]", raw, _path, _id);

            if (!IsOpen())
            {
                Utility.ErrLogL("not opened[path={0},id={1}]", _path, _id);
                return false;
            }

            object arg = null;
            object Result;

            ret = stp.ExecCommand(raw ? TPDIOCMD.MODE_STARTRAW : TPDIOCMD.MODE_STARTCAL, ref arg, out Result);
            if (!ret)
            {
                Utility.ErrLogL("Serial device run err[{0}][path={1},id={2}]", ret, _path, _id);
                return false;
            }

            // _lastmode is set as soon as the start command succeeds, before the information
            // check, so it already holds the new mode even if Run then returns false.
            _lastmode = mode;

            TP_INFO inf = new TP_INFO();
            // The information read confirms that the device answers after the mode change. Its
            // contents are discarded, except for the _firmwareCalibration field that GetDeviceInfo
            // sets itself.
            if (!GetDeviceInfo(ref inf))
            {
                Utility.ErrLogL("GetDeviceInfo err[{0}][path={1},id={2}]", false, _path, _id);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends the reload command, then reads the device information again and copies it into the
        /// cached fields. If either step fails, the cached fields keep their previous values.
        /// </summary>
        public override bool ReloadRegistry()
        {
            bool ret;
            TP_INFO info = new TP_INFO();

            Utility.DbgLog("start[path={0},id={1}]", _path, _id);
            if (!IsOpen())
            {
                Utility.ErrLogL("not opened[path={0},id={1}]", _path, _id);
                return false;
            }

            object arg = null;
            object Result;

            ret = stp.ExecCommand(TPDIOCMD.REGISTRY_RELOAD, ref arg, out Result);
            if (!ret)
            {
                Utility.ErrLogL("ReloadRegistry err[{0}][path={1},id={2}]", ret, _path, _id);
                return false;
            }

            ret = GetDeviceInfo(ref info);
            if (ret)
            {
                _id = info.id;
                _available = info.available;
                _isOnEEPROM = info.iseeprom;
                _firmwareCalibration = info.firmCalib;
                Utility.DbgLog("path={0},id={1},available={2}", _path, _id, _available);
                return true;
            }
            else
            {
                Utility.ErrLogL("GetDeviceInfo err[{0}][path={1},id={2}]", ret, _path, _id);
                return false;
            }
        }

        /// <summary>
        /// After the setup command succeeds, stores the mode to resume in, RUN when
        /// FirmwareCalibrationEnable is true and RUN_RAW otherwise. It sets _lastmode before
        /// calling Restart and returns Restart's result.
        /// </summary>
        public override bool SetupCalibration(bool FirmwareCalibrationEnable)
        {
            Utility.DbgLog("start[path={0},id={1}]", _path, _id);

            bool ret;
            if (!IsOpen())
            {
                Utility.ErrLogL("not opened[path={0},id={1}]", _path, _id);
                return false;
            }

            object arg = null;
            object Result;
            ret = stp.ExecCommand(TPDIOCMD.CALIBRATION_SETUP, ref arg, out Result);
            if (!ret)
            {
                Utility.ErrLogL("ExecDeviceIoControl err[{0}][path={1},id={2}]", ret, _path, _id);
                return false;
            }

            _lastmode = FirmwareCalibrationEnable ? IOCTL.RUN : IOCTL.RUN_RAW;

            return Restart();
        }

        /// <summary>
        /// Follows the same sequence as SetupCalibration, but passes calibData as the command
        /// argument instead of null.
        /// </summary>
        public override bool SetupCalibrationManual(bool FirmwareCalibrationEnable, ref TPD_EEPROM_LOAD_DATA calibData)
        {
            Utility.DbgLog("start[path={0},id={1}]", _path, _id);

            bool ret;
            if (!IsOpen())
            {
                Utility.ErrLogL("not opened[path={0},id={1}]", _path, _id);
                return false;
            }

            object arg = calibData;
            object Result;
            ret = stp.ExecCommand(TPDIOCMD.CALIBRATION_SETUP_MANUAL, ref arg, out Result);
            if (!ret)
            {
                Utility.ErrLogL("ExecDeviceIoControl err[{0}][path={1},id={2}]", ret, _path, _id);
                return false;
            }

            _lastmode = FirmwareCalibrationEnable ? IOCTL.RUN : IOCTL.RUN_RAW;

            return Restart();
        }

        /// <summary>
        /// Reads calibration data from the device into calibData, then sets _lastmode and restarts
        /// as SetupCalibration does. The incoming calibData is not sent, because the command
        /// argument is null.
        /// </summary>
        public override bool LoadCalibration(bool FirmwareCalibrationEnable, ref TPD_EEPROM_LOAD_DATA calibData)
        {
            Utility.DbgLog("start[path={0},id={1}]", _path, _id);

            bool ret;
            if (!IsOpen())
            {
                Utility.ErrLogL("not opened[path={0},id={1}]", _path, _id);
                return false;
            }

            object arg = null;
            object Result;
            ret = stp.ExecCommand(TPDIOCMD.CALIBRATION_LOAD, ref arg, out Result);
            if (!ret)
            {
                Utility.ErrLogL("ExecDeviceIoControl err[{0}][path={1},id={2}]", ret, _path, _id);
                return false;
            }

            // An empty reply or a reply of any other type fails here and leaves calibData as the
            // caller passed it.
            if (Result == null || Result.GetType() != typeof(TPD_EEPROM_LOAD_DATA))
            {
                Utility.ErrLogL("ExecDeviceIoControl err[{0}][path={1},id={2}]", ret, _path, _id);
                return false;
            }
            calibData = (TPD_EEPROM_LOAD_DATA)Result;

            _lastmode = FirmwareCalibrationEnable ? IOCTL.RUN : IOCTL.RUN_RAW;

            return Restart();
        }

        /// <summary>
        /// Returns a queued state entry if there is one. Otherwise it reads one packet and
        /// translates its STAT into a TPData. Fields that a given status does not set keep whatever
        /// dat held on entry; for example, a Reset packet changes only dat.type.
        /// </summary>
        public override bool Read(ref TPData dat)
        {
            if (!IsOpen())
            {
                Utility.ErrLogL("not opened[path={0},id={1}]", _path, _id);
                return false;
            }

            TPDPACKET packet;

            try
            {
                if (_pending.Count > 0)
                {
                    dat = _pending.Dequeue();
                    Utility.DbgLog("dequeue pending[count={0}][path={1},id={2}]", _pending.Count, _path, _id);
                    return true;
                }

                packet = stp.Read();

                // A null packet means nothing was read, and false is returned without a log entry.
                if (packet == null)
                {
                    return false;
                }

                switch (packet.STAT)
                {
                    case W32FixedValue.TP_STAT_DOWN:  // Mouse Event Press
                        dat.type = TPDataType.Mouse;
                        dat.stat = MouseButtonState.Press;
                        dat.x = packet.X;
                        dat.y = packet.Y;
                        break;
                    case W32FixedValue.TP_STAT_UP:  // Mouse Event Release
                        dat.type = TPDataType.Mouse;
                        dat.stat = MouseButtonState.Release;
                        dat.x = packet.X;
                        dat.y = packet.Y;
                        break;
                    case W32FixedValue.TP_STAT_DATA:  // User Control Data
                        {
                            // For user control data, X carries the value handed to ExtractDevState
                            // and Y is not used. If the extraction fails, false is returned with
                            // dat.type unchanged.
                            if (ExtractDevState(ref dat, packet.X) == false)
                                return false;
                            dat.type = TPDataType.State;
                            break;
                        }
                    case W32FixedValue.TP_STAT_AHWR:  // MCU Reset Info
                        dat.type = TPDataType.Reset;
                        break;
                    case W32FixedValue.TP_STAT_SAUP:
                        dat.type = TPDataType.StandAloneUP;
                        dat.x = packet.X;
                        dat.y = packet.Y;
                        break;
                    default:
                        // The format {0,0:X} logs the unknown status in hexadecimal.
                        Utility.ErrLogH("unsupported err[{0,0:X}][path={1},id={2}]", packet.STAT, _path, _id);
                        return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Utility.ErrLogH("Exception[{0}][{1}]", ex.Message, ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// The state command runs synchronously here. The decoded state is queued in _pending and
        /// delivered by the next Read rather than returned directly. The method returns true only
        /// when an entry was queued.
        /// </summary>
        public override bool ReqDeviceStateAsync()
        {
            if (!IsOpen())
            {
                Utility.ErrLogL("not opened[path={0},id={1}]", _path, _id);
                return false;
            }
            try
            {
                object arg = null;
                object Result;
                if ((stp.ExecCommand(TPDIOCMD.DEVICE_GETSTATE, ref arg, out Result) == false) || 
                    Result == null || Result.GetType() != typeof(TPDPACKET))
                {
                    Utility.ErrLogL("ReqDeviceStateAsync err[{0}][path={1},id={2}]", false, _path, _id);
                    return false;
                }

                TPDPACKET packet = (TPDPACKET)Result;
                TPData dat = new TPData();
                
                // If ExtractDevState fails, nothing is queued and the method falls through to
                // return false without a log entry.
                if (ExtractDevState(ref dat, packet.X))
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
            }
            return false;
        }

        /// <summary>
        /// Passes the Request bytes as the command argument and replaces Result with the reply.
        /// Result is left unchanged when the command fails or the reply is null.
        /// </summary>
        public override bool SendCommand(byte[] Request, ref byte[] Result)
        {
            Utility.DbgLog("SendCommand start[path={0},id={1}]", _path, _id);

            bool ret = false;
            if (!IsOpen())
            {
                Utility.ErrLogL("not opened[path={0},id={1}]", _path, _id);
                return ret;
            }

            try
            {
                object arg = Request;
                object res;
                ret = stp.ExecCommand(TPDIOCMD.SEND_COMMAND, ref arg, out res);
                if (!ret)
                {
                    Utility.ErrLogL("ExecDeviceIoControl err[{0}][path={1},id={2}]", ret, _path, _id);
                    return ret;
                }

                if (res == null)
                {
                    Utility.ErrLogL("Response is null[{0}][path={1},id={2}]", ret, _path, _id);
                    return ret;
                }
                Result = (byte[])res;
            }
            catch (Exception ex)
            {
                Utility.ErrLogH("Exception[{0}][{1}]", ex.Message, ex.StackTrace);
            }
            return ret;
        }
    };
}

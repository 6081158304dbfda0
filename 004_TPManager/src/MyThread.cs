/*
 * Runs one touch-panel device on a background worker and lets other threads drive it through a
 * polled command handshake. Public methods check the device state, store any parameters in shared
 * fields and call ReqCore. ReqCore sets _cmd, then sets _cmdStat to Request, and checks every 10
 * ms for up to 10 seconds until the worker in run() marks the command Complete or Error. On each
 * pass the worker reopens a closed port, carries out the pending command on the TouchPanelDevice,
 * then reads one packet and sends it to mouse output, the state-response queue, a port close or a
 * pen-up sequence. Registry data in _regData picks the target display and the Mouse bounds through
 * AfterReloadRegistry, and Stop raises _fAbort and waits while the worker closes the panel itself
 * on the way out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using System.Runtime.InteropServices;
using GlobalCommon;
using GlobalCommon.GlobalFunction;
using DefaultValue = GlobalCommon.DefaultValue;
using IniData = GlobalCommon.IniData;
using ProcessConnection = GlobalCommon.ProcessConnection;
using RegistryRap = GlobalCommon.RegistryRap;
using Win32Rap = GlobalCommon.Win32Rap;

namespace TPManager
{
    /// <summary>
    /// Base for per-device workers: subclasses implement Start, PrepareStart, GetDeviceKeys and
    /// ChangeDeviceID, while this class owns the command handshake, the worker loop in run() and
    /// the display and mouse setup. Most public methods return false or an empty value when
    /// _touchPanel is null or the worker thread is not alive.
    /// </summary>
    public abstract class MyThread
    {
        /// <summary>
        /// Upper bound in milliseconds that ReqCore waits for the worker's answer. It applies to
        /// every command, and a command still unanswered after it makes the request return false.
        /// </summary>
        private const int TIMEOUT_GETSTATE = 10000; //ms
        private const int TIMEOUT_NEXT_RESTART = 500; //ms

        protected const int TIMEOUT_THREAD_RUNNING = 3000; //ms

        /// <summary>
        /// Calibration count restored after most mode changes, resets and setups. ChangeRunningMode
        /// lowers _fTotalCalibration to 0 for RawMode.Off and to 1 for CalibrationBeforeEnd, and
        /// MouseEventProcedure passes the current value to Mouse.SendEvent.
        /// </summary>
        protected const int _fDefaultTotalCalibration = 2;

        protected enum APIExec
        {
            NoOperation = 0,
            GetEEPROMData,
            SetEEPROMData
        }
        /// <summary>
        /// While apiExec holds any value other than NoOperation, run() neither serves commands nor
        /// reads packets on any pass; it only keeps checking the abort flag and the port. A command
        /// posted meanwhile stays in Request, and ReqCore times out after 10 s unless apiExec
        /// returns to NoOperation first.
        /// </summary>
        protected APIExec apiExec;
        /// <summary>
        /// Operations a caller can hand to the worker. run() switches on _cmd in its Request
        /// branch, and only GetDeviceState and ResetDevice pass through WaitForResponse before they
        /// finish.
        /// </summary>
        protected enum Command
        {
            GetDeviceState = 0,
            ReloadRegistry,
            ChangeCalMode,
            ChangeRawMode,
            SetupCalibration,
            SetupCalibrationManual,
            LoadCalibration,
            ResetDevice,
            ChangeDeviceID,
            SendCommand,
            TPSetRightClickMode,
        }
        /// <summary>
        /// Command currently posted by ReqCore, written by the caller's thread and read by the
        /// worker with no lock. ReqCore writes it before setting _cmdStat to Request; in the
        /// reverse order the worker could act on the previous command.
        /// </summary>
        private Command _cmd;
        /// <summary>
        /// Handshake between ReqCore and run(): the caller moves Standby to Request; the worker
        /// moves Request to Complete or Error, or to WaitForResponse when the answer comes later;
        /// ReqCore's finally block always puts it back to Standby.
        /// </summary>
        private enum CommandStatus
        {
            Standby = 0,
            Request,
            WaitForResponse,
            Complete,
            Error,
        }
        private CommandStatus _cmdStat;

        /// <summary>
        /// Stop request read at the top of each worker pass. Stop sets it, and run() also sets it
        /// after a failed first Run when the SerialPortLoopStop setting is on. AfterStop clears it
        /// so the next start begins without an abort pending.
        /// </summary>
        private bool _fAbort { get; set; }
        /// <summary>
        /// Count handed to Mouse.SendEvent for every touch packet; the values set in this class are
        /// 0, 1 and the default 2.
        /// </summary>
        protected int _fTotalCalibration { get; set; }

        /// <summary>
        /// _newid, _cmdreq and _cmdstatus carry a command's input and output across threads: the
        /// caller stores them before ReqCore, and the worker reads or fills them while handling
        /// ChangeDeviceID or SendCommand.
        /// </summary>
        protected string _newid = null;
        protected byte[] _cmdreq = null;
        protected byte[] _cmdstatus = null;

        protected Thread _thread = null;
        protected TouchPanelDevice _touchPanel = null;
        protected DisplayInfo _dispInfo = null;
        
        /// <summary>
        /// Results the worker leaves for ReqCore to copy into args. In this class only the
        /// GetDeviceState response fills it, clearing it first so it then holds exactly one TPData.
        /// </summary>
        protected List<object> _cmdResult = new List<object>();
        /// <summary>
        /// Calibration record passed both ways: SetupCalibrationManual stores the caller's data
        /// here for the worker to send, and the worker's LoadCalibration handling stores the data
        /// read from the device here for LoadCalibration to return.
        /// </summary>
        protected Win32Rap.W32Struct.TPD_EEPROM_LOAD_DATA _cmdE2PData = new Win32Rap.W32Struct.TPD_EEPROM_LOAD_DATA();

        protected DefaultValue.DeviceTypes _type;
        protected int _index;
        protected RegistryRap.RegistryRapper _regData = null;

        /// <summary>
        /// Turns touch packets into pointer events. The TouchEvent properties below pass straight
        /// through to it, and AfterReloadRegistry sets its bounds and registry data.
        /// </summary>
        protected Mouse _mouse = new Mouse(true, new HandleRef());
        public bool TouchEventEnable
        {
            get { return _mouse.TouchEventEnable; }
            set { _mouse.TouchEventEnable = value; }
        }
        public HandleRef TouchEventTargetHandle
        {
            get { return _mouse.TouchEventTargetHandle; }
            set { _mouse.TouchEventTargetHandle = value; }
        }
        public HandleRef ApiErrorEventTargetHandle { get; set; }
        public MouseButtonState TouchLastStat
        {
            get { return _mouse._lastStat; }
        }

        /// <summary>
        /// State packets read by the worker wait here. The GetDeviceState request clears the queue
        /// first, so only a packet read after that request can complete the command.
        /// </summary>
        protected Queue<TPData> _resQueue = new Queue<TPData>();

        /// <summary>
        /// Starts with _fAbort false and the default calibration count; the worker thread, panel
        /// and registry data are not set here.
        /// </summary>
        public MyThread(int index, DefaultValue.DeviceTypes type, bool touchEventEnable, HandleRef touchEventTargetHandle)
        {
            this._index = index;
            this._type = type;
            this._fAbort = false;
            this._fTotalCalibration = _fDefaultTotalCalibration;
            this.TouchEventEnable = touchEventEnable;
            this.TouchEventTargetHandle = touchEventTargetHandle;
        }
        public abstract bool Start(TouchPanelDevice tp);
        protected abstract bool PrepareStart(TouchPanelDevice tp);
        public abstract bool GetDeviceKeys(ref DeviceKeys keys);
        public abstract bool ChangeDeviceID(string newid);
        /// <summary>
        /// Asks the worker to end and blocks until it has, returning true at once when no thread or
        /// panel is set. The panel is not closed here: the worker sees _fAbort at the top of its
        /// next pass and runs AfterStop, which closes it and clears _touchPanel and _fAbort. The
        /// wait has no time limit and lasts until the worker gets back to the top of its loop.
        /// </summary>
        public bool Stop()
        {
            int tickcount;

            if (_thread == null || _touchPanel == null)
            {
                Utility.DbgLog("thread is already stopped.[{0},{1}]", _type, _index);
                return true;
            }

            Utility.DbgLog("wait for thread aborting...[{0},{1}]", _type, _touchPanel._id);
            tickcount = Utility.GetTickCount_UnsignedHalfCycle();
            _fAbort = true;
            // Checks every 10 ms; _fThreadRunning turns false only when the worker thread has left
            // run().
            while (_fThreadRunning)
            {
                Thread.Sleep(10);
            }
            _thread = null;
            Utility.DbgLog("...abort[{0}][wait={1}]", _type, Utility.ElapseGetTickCountUHC(tickcount));
            
            return true;
        }
        /// <summary>
        /// Cleanup the worker runs on abort, after port retries run out and on an exception: it
        /// closes the panel if it is still open, drops it and clears _fAbort. Afterwards Stop sees
        /// _touchPanel null and returns at once, and GetDeviceState and the commands report not
        /// running.
        /// </summary>
        protected void AfterStop()
        {
            if (_touchPanel != null && _touchPanel.IsOpen())
            {
                _touchPanel.Close();
            }
            _touchPanel = null;
            _fAbort = false;
        }
        /// <summary>
        /// True while the worker thread exists and has not finished run().
        /// </summary>
        public bool _fThreadRunning
        {
            get
            {
                if (_thread != null && _thread.IsAlive)
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// True only when the panel object exists, its port is open and it reports itself
        /// available.
        /// </summary>
        public bool _fDeviceRunning
        {
            get
            {
                if (_touchPanel != null && _touchPanel.IsOpen()
                    && _touchPanel._available
                    )
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Driver switch taken from the registry data; it is also false when no registry data is
        /// loaded. Virtual, so a subclass can decide it another way.
        /// </summary>
        protected virtual bool _fDriverEnable
        {
            get
            {
                if (_regData == null || !_regData.DriverEnable)
                {
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Gate for commands that need the driver enabled, the worker alive and the device open and
        /// available. ResetDevice, SendCommand and TPSetRightClickMode use a looser check that only
        /// needs a panel and a live worker.
        /// </summary>
        public bool _fCanCommandExecute
        {
            get
            {
                if (!_fDriverEnable ||
                    !_fThreadRunning ||
                    !_fDeviceRunning
                    )
                {
                    return false;
                }
                return true;
            }
        }
        protected bool _fVHIDMode
        {
            get
            {
                return VHID.GetInstance().ApplicationVHIDMode;
            }
        }
        protected bool _fFirmwareCalibration
        {
            get
            {
                if (_touchPanel == null || !_touchPanel._firmwareCalibration)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// ReloadRegistry already calls AfterReloadRegistry on success. The second call here also
        /// runs when ReloadRegistry returned false early, so display and mouse settings are
        /// refreshed either way.
        /// </summary>
        public void SetVHIDMode(bool VHIDMode)
        {
            ReloadRegistry();
            AfterReloadRegistry();
        }
        /// <summary>
        /// Identifies the device by the panel's path; empty when no panel is set.
        /// </summary>
        public string GetUniqueCode()
        {
            if (_touchPanel == null)
            {
                Utility.DbgLog("invalid call[{0},{1}]", _type, _index);
                return String.Empty;
            }
            return _touchPanel._path;
        }

        /// <summary>
        /// Has the worker request the device state and wait for the state packet, then maps
        /// TPData.mode to ONLINE or OFFLINE. A panel in REVISION status is reported as REVISION,
        /// with true, when the request fails or times out. A mode missing from the switch leaves
        /// state at the caller's value.
        /// </summary>
        public bool GetDeviceState(ref ProcessConnection.DeviceActivation state)
        {
            object[] args = new Object[0];
            bool r;

            if (_touchPanel == null)
            {
                Utility.DbgLog("not running[{0},{1}]", _type, _index);
                return false;
            }
            Utility.DbgLog("start[{0},{1}]", _type, _touchPanel._id);
            r = ReqCore(Command.GetDeviceState, ref args);
            if (!r || args.Length != 1)
            {
                if (_touchPanel._deviceStatus == ProcessConnection.DeviceActivation.REVISION)
                {
                    state = ProcessConnection.DeviceActivation.REVISION;
                    return true;
                }
                Utility.ErrLogL("ReqCore err[{0},{1}]", r, args.Length);
                return false;
            }
            // ReqCore copies _cmdResult as it stands, so the element type is checked before the
            // cast.
            if (args[0].GetType() != typeof(TPData))
            {
                Utility.ErrLogL("unsupported err[{0},{1}]", args[0].GetType(), typeof(TPData));
                return false;
            }

            TPData td = (TPData)args[0];
            switch (td.mode)
            {
                case DefaultValue.DevMode.OPERATION:
                case DefaultValue.DevMode.SETUP_RAW:
                case DefaultValue.DevMode.SETUP_CAL:
                case DefaultValue.DevMode.SETUP_NORMALIZATION:
                case DefaultValue.DevMode.CALIBRATION_RESULT:
                    state = ProcessConnection.DeviceActivation.ONLINE;
                    break;
                case DefaultValue.DevMode.OFF:
                case DefaultValue.DevMode.CONTINUE_RAW:
                case DefaultValue.DevMode.CONTINUE_CAL:
                    state = ProcessConnection.DeviceActivation.OFFLINE;
                    break;
            }
            // Example: mode OFF maps to OFFLINE, and with _deviceStatus REVISION the result
            // becomes REVISION; mode OPERATION stays ONLINE whatever the status is.
            if (state == ProcessConnection.DeviceActivation.OFFLINE &&
                _touchPanel._deviceStatus == ProcessConnection.DeviceActivation.REVISION)
            {
                state = ProcessConnection.DeviceActivation.REVISION;
            }
            return true;
        }

        /// <summary>
        /// Reloads _regData from the registry and applies it locally through AfterReloadRegistry.
        /// The worker is asked to push the settings to the driver only when the driver is enabled
        /// and both worker and device are running; when commands cannot run, the local update alone
        /// counts as success.
        /// </summary>
        public bool ReloadRegistry()
        {
            object[] args = new Object[0];
            bool r;

            if (_regData == null)
            {
                Utility.ErrLogL("invalid call[{0},{1}]", _type, _index);
                return false;
            }
            r = _regData.LoadRegistry();
            if (!r)
            {
                Utility.ErrLogL("LoadRegistry err[{0}][{1}]", r, _index);
                return false;
            }
            AfterReloadRegistry();

            if (_fCanCommandExecute)
            {
                //settings have been read out, so apply to drivers
                Utility.DbgLog("start[{0},{1}]", _type, _index);
                // The worker repeats LoadRegistry and AfterReloadRegistry on its own thread before
                // calling the panel's ReloadRegistry.
                r = ReqCore(Command.ReloadRegistry, ref args);
                if (!r)
                {
                    Utility.ErrLogL("ReqCore err[{0}][{1},{2}]", r, _type, _index);
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Applies _regData to the panel and the mouse. It repairs coordinates and restarts a
        /// stopped panel when the driver is enabled and the panel is not in REVISION status. It
        /// closes the panel and stops when the driver is disabled; otherwise it picks the display
        /// named by OperationArea. It is called from callers' threads and from the worker.
        /// </summary>
        protected void AfterReloadRegistry()
        {
            // The display list is rebuilt on every call, so monitor changes since the last call
            // are picked up; diPrim stays null if no screen reports Primary.
            DisplayInfo[] di = GetDisplayInfo();
            DisplayInfo diPrim = null;
            foreach (DisplayInfo d in di)
            {
                if (d.screen.Primary)
                {
                    diPrim = d;
                    break;
                }
            }

            if (_regData != null)
            {
                if (_regData.CoordinatesCheckAndRecovery())
                {
                    Utility.InfoLog("Find invalid coordinates. Recoverd it.[{0},{1}]", _type, _index);
                }
                if (_touchPanel != null && !_fDeviceRunning &&
                    _touchPanel._deviceStatus != ProcessConnection.DeviceActivation.REVISION)
                {
                    if (_fDriverEnable)
                    {
                        if (!_touchPanel.Restart())
                        {
                            Utility.ErrLogH("TouchPanel start failed.[type:{0} ID:{1}]",
                                _type, _regData.DeviceNo);
                        }
                    }
                }
                // With the driver disabled the panel is closed, and _dispInfo, the mouse bounds
                // and _mouse.reg keep their previous values.
                if (_touchPanel != null && !_fDriverEnable)
                {
                    _touchPanel.Close();
                    return;
                }
                Utility.DbgLog("OperationArea is [{0}]", _regData.OperationArea);
                int index = GetDisplayAreaIndexOf(_regData.OperationArea);
                // An OperationArea outside Disp1 to Disp10, or one naming a screen beyond the
                // current count, falls back to the primary display for _dispInfo only;
                // _mouse.TargetBounds and PrimaryBounds are left as they were.
                if (index == -1)
                {
                    Utility.ErrLogL("OperationArea is invalid[{0}]", _regData.OperationArea);
                    _dispInfo = diPrim;
                    if (_dispInfo == null)
                    {
                        Utility.DbgLog("Can not set primary displayinfo[{0}:{1}]",
                            _regData.DeviceType, _regData.DeviceNo);
                    }
                    else
                    {
                        Utility.DbgLog("To make up set primary displayinfo[{0}:{1}]",
                            _regData.DeviceType, _regData.DeviceNo);
                    }
                }
                else
                {
                    // Example: an OperationArea with numeric value 2 and two screens gives index
                    // 1, so the second screen in ScreenInfo.AllScreens order becomes the touch
                    // target, and the primary screen's bounds go to PrimaryBounds.
                    _dispInfo = di[index];
                    _mouse.TargetBounds = di[index].screen.Bounds;
                    _mouse.PrimaryBounds = diPrim.screen.Bounds;
                    Utility.DbgLog("Target display setting.[{0}:{1},disp{2}]",
                        _regData.DeviceType, _regData.DeviceNo, index);
                }
                // _mouse.reg is replaced on both the valid path and the fallback path.
                _mouse.reg = _regData;
            }
            return;
        }
        /// <summary>
        /// Maps the requested mode to a worker command and a calibration count. HardwareOn gives
        /// ChangeCalMode and SoftwareOn gives ChangeRawMode; RegDefaultOn gives either one. Off and
        /// CalibrationBeforeEnd give ChangeRawMode with counts 0 and 1. _fTotalCalibration changes
        /// before the _fCanCommandExecute check, so it keeps the new count even when the command is
        /// refused.
        /// </summary>
        public bool ChangeRunningMode(RawMode raw)
        {
            Command cmd;
            switch (raw)
            {
                case RawMode.HardwareOn:
                    cmd = Command.ChangeCalMode;
                    _fTotalCalibration = _fDefaultTotalCalibration;
                    break;
                case RawMode.SoftwareOn:
                    cmd = Command.ChangeRawMode;
                    _fTotalCalibration = _fDefaultTotalCalibration;
                    break;
                case RawMode.RegDefaultOn:
                    /* RAW･CAL切り替え時：
                     * TAS未管理デバイス   ：レジストリ設定優先
                     * それ以外：EEPROM設定優先
                     */
                    if (_touchPanel != null && _touchPanel._isOnEEPROM && _regData.EEPROMEnable)
                    {
                        // ChangeCalMode only when the panel has EEPROM and the registry enables
                        // it; a missing panel or disabled EEPROM gives ChangeRawMode.
                        cmd = Command.ChangeCalMode;
                    }
                    else
                    {
                        cmd = Command.ChangeRawMode;
                    }
                    _fTotalCalibration = _fDefaultTotalCalibration;
                    break;
                case RawMode.Off:
                    cmd = Command.ChangeRawMode;
                    _fTotalCalibration = 0;
                    break;
                case RawMode.CalibrationBeforeEnd:
                    cmd = Command.ChangeRawMode;
                    _fTotalCalibration = 1;
                    break;
                default:
                    Utility.ErrLogL("Unknown type:{0}", raw.ToString());
                    return false;
            }

            object[] args = new Object[0];
            bool r;

            if (!_fCanCommandExecute)
            {
                Utility.DbgLog("not running[{0},{1}]", _type, _index);
                return false;
            }
            Utility.DbgLog("start[{0},{1}]", _type, _touchPanel._id);
            r = ReqCore(cmd, ref args);
            if (!r)
            {
                Utility.ErrLogL("ReqCore err[{0}][{1},{2}]", r, _type, _index);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Starts calibration by switching the device to raw mode with the calibration count set to
        /// 0. A refused or failed switch is logged and returned as false.
        /// </summary>
        public bool StartCalibration()
        {
            bool r;

            r = ChangeRunningMode(RawMode.Off);
            if (!r)
            {
                Utility.ErrLogL("ChangeRunningMode Error[{0},{1}]", _type, _index);
            }
            return r;
        }
        /// <summary>
        /// Has the worker run the device's calibration setup only when the panel has EEPROM and the
        /// registry enables it, then reloads the registry in every case. A failed reload is only
        /// logged: the result is still true, and the calibration count goes back to the default.
        /// </summary>
        public bool SetupCalibration()
        {
            object[] args = new Object[0];
            bool r;
            if (!_fCanCommandExecute)
            {
                Utility.DbgLog("not running[{0},{1}]", _type, _index);
                return false;
            }
            Utility.DbgLog("start[{0},{1}]", _type, _touchPanel._id);
            if (_touchPanel._isOnEEPROM && _regData.EEPROMEnable)
            {
                r = ReqCore(Command.SetupCalibration, ref args);
                if (!r)
                {
                    Utility.ErrLogL("ReqCore err[{0}][{1},{2}]", r, _type, _index);
                    return false;
                }
            }
            r = ReloadRegistry();
            if (!r)
            {
                Utility.ErrLogL("ReloadRegistry err[{0}]", r);
            }
            _fTotalCalibration = _fDefaultTotalCalibration;
            return true;
        }
        /// <summary>
        /// On success the worker has sent the data together with the panel's firmware-calibration
        /// flag; calibData is taken by ref but is not written back here.
        /// </summary>
        public bool SetupCalibrationManual(ref Win32Rap.W32Struct.TPD_EEPROM_LOAD_DATA calibData)
        {
            object[] args = new Object[0];
            bool r;
            if (!_fCanCommandExecute)
            {
                Utility.DbgLog("not running[{0},{1}]", _type, _index);
                return false;
            }
            Utility.DbgLog("start[{0},{1}]", _type, _touchPanel._id);
            // Without EEPROM nothing is sent and false is returned. _cmdE2PData is set before
            // the request because the worker reads it from that shared field.
            if (_touchPanel._isOnEEPROM)
            {
                _cmdE2PData = calibData;
                r = ReqCore(Command.SetupCalibrationManual, ref args);
                if (!r)
                {
                    Utility.ErrLogL("ReqCore err[{0}][{1},{2}]", r, _type, _index);
                    return false;
                }
            }
            return _touchPanel._isOnEEPROM;
        }
        /// <summary>
        /// The worker reads into a fresh record and stores it in _cmdE2PData even when the read
        /// fails; calibData is copied from it only after ReqCore reports success.
        /// </summary>
        public bool LoadCalibration(ref Win32Rap.W32Struct.TPD_EEPROM_LOAD_DATA calibData)
        {
            object[] args = new Object[0];
            bool r;
            if (!_fCanCommandExecute)
            {
                Utility.DbgLog("not running[{0},{1}]", _type, _index);
                return false;
            }
            Utility.DbgLog("start[{0},{1}]", _type, _touchPanel._id);
            // Without EEPROM calibData is left unchanged and false is returned.
            if (_touchPanel._isOnEEPROM)
            {
                r = ReqCore(Command.LoadCalibration, ref args);
                if (!r)
                {
                    Utility.ErrLogL("ReqCore err[{0}][{1},{2}]", r, _type, _index);
                    return false;
                }
                calibData = _cmdE2PData;
                Utility.DbgLog("pNum:{0}, XNum:{1}, YNum:{2}, XMax:{3}, YMax:{4}",
                    calibData.PointNum, calibData.PointNum_X, calibData.PointNum_Y,
                    calibData.XMax, calibData.YMax);
            }
            return _touchPanel._isOnEEPROM;
        }
        /// <summary>
        /// Resets by closing the port and waiting for the worker to reopen it. The worker's Close
        /// moves the command to WaitForResponse. Its next pass finds the port closed and calls
        /// Restart, which completes the command on success and fails it on failure. With the driver
        /// disabled no Restart happens, and ReqCore times out after 10 s.
        /// </summary>
        public virtual bool ResetDevice()
        {
            object[] args = new Object[0];
            bool r;
            if (_touchPanel == null || !_fThreadRunning)
            {
                Utility.DbgLog("not running[{0},{1}]", _type, _index);
                return false;
            }
            Utility.DbgLog("start[{0},{1}]", _type, _touchPanel._id);
            r = ReqCore(Command.ResetDevice, ref args);
            if (!r)
            {
                Utility.ErrLogL("ReqCore err[{0}][{1},{2}]", r, _type, _index);
                return false;
            }
            _fTotalCalibration = _fDefaultTotalCalibration;
            return true;
        }
        /// <summary>
        /// Hands a raw request to the worker through _cmdreq and returns the worker's _cmdstatus;
        /// status is written only on success.
        /// </summary>
        public bool SendCommand(byte[] Request, ref byte[] status)
        {
            object[] args = new Object[0];
            bool r;
            if (_touchPanel == null || !_fThreadRunning)
            {
                Utility.DbgLog("not running[{0},{1}]", _type, _index);
                return false;
            }
            Utility.DbgLog("start[{0},{1}]", _type, _touchPanel._id);
            _cmdreq = Request;
            r = ReqCore(Command.SendCommand, ref args);
            if (!r)
            {
                Utility.ErrLogL("ReqCore err[{0}][{1},{2}]", r, _type, _index);
                return false;
            }
            status = _cmdstatus;
            return true;
        }
        /// <summary>
        /// Finishes without any device I/O: the worker only sets the mouse's TPSetRightClickMode
        /// flag, and the calibration count then goes back to the default.
        /// </summary>
        public virtual bool TPSetRightClickMode()
        {
            object[] args = new Object[0];
            bool r;
            if (_touchPanel == null || !_fThreadRunning)
            {
                Utility.DbgLog("not running[{0},{1}]", _type, _index);
                return false;
            }
            Utility.DbgLog("start[{0},{1}]", _type, _touchPanel._id);
            r = ReqCore(Command.TPSetRightClickMode, ref args);
            if (!r)
            {
                Utility.ErrLogL("ReqCore err[{0}][{1},{2}]", r, _type, _index);
                return false;
            }
            _fTotalCalibration = _fDefaultTotalCalibration;
            return true;
        }
        /// <summary>
        /// Pairs a screen with an area value; GetDisplayInfo gives every entry the same area
        /// marker, which GetDisplayAreaIndexOf tests for.
        /// </summary>
        protected class DisplayInfo
        {
            public DefaultValue.OperationAreaCollection area;
            public ScreenInfo screen;
        }
        /// <summary>
        /// Builds one DisplayInfo per screen in ScreenInfo.AllScreens order, each logged with its
        /// bounds and primary flag; this order is what OperationArea indexes into.
        /// </summary>
        private DisplayInfo[] GetDisplayInfo()
        {
            ScreenInfo[] sinfo = ScreenInfo.AllScreens;
            ScreenInfo priScreen = null;
            List<DisplayInfo> di = new List<DisplayInfo>();
            for (int i = 0; i < sinfo.Length; i++)
            {
                DisplayInfo d = new DisplayInfo();
                d.area = (DefaultValue.OperationAreaCollection)999;
                d.screen = sinfo[i];
                di.Add(d);

                if (sinfo[i].Primary)
                {
                    priScreen = sinfo[i];
                }
                Utility.DbgLog("[{0}/{1}]{2}(X:{3} Y:{4} W:{5} H:{6} P:{7})", 
                    i + 1, sinfo.Length,
                    sinfo[i].DeviceName, sinfo[i].Bounds.X, sinfo[i].Bounds.Y,
                    sinfo[i].Bounds.Width, sinfo[i].Bounds.Height, 
                    sinfo[i].Primary);
            }
            return di.ToArray();
        }
        /// <summary>
        /// Treats the numeric value of Disp1 to Disp10 as a 1-based screen number and returns its
        /// 0-based index. Any other value, or a number above the current screen count, gives -1.
        /// </summary>
        private int GetDisplayAreaIndexOf(DefaultValue.OperationAreaCollection oac)
        {
            DisplayInfo[] di = GetDisplayInfo();
            int ret = -1;
            switch (oac)
            {
                case DefaultValue.OperationAreaCollection.Disp1:
                case DefaultValue.OperationAreaCollection.Disp2:
                case DefaultValue.OperationAreaCollection.Disp3:
                case DefaultValue.OperationAreaCollection.Disp4:
                case DefaultValue.OperationAreaCollection.Disp5:
                case DefaultValue.OperationAreaCollection.Disp6:
                case DefaultValue.OperationAreaCollection.Disp7:
                case DefaultValue.OperationAreaCollection.Disp8:
                case DefaultValue.OperationAreaCollection.Disp9:
                case DefaultValue.OperationAreaCollection.Disp10:
                    // oac is compared with the screen count before indexing, so with three screens
                    // a value of 4 gives -1. The area test passes for every entry built by
                    // GetDisplayInfo.
                    if(oac <= (DefaultValue.OperationAreaCollection)di.Length
                        && di[(int)oac - 1].area == (DefaultValue.OperationAreaCollection)999)
                    {
                        ret = (int)oac - 1;
                    }
                    break;
            }
            return ret;
        }
        /// <summary>
        /// Posts cmd to the worker and waits, checking every 10 ms. Complete copies _cmdResult into
        /// args and returns true; Error returns false; so does passing TIMEOUT_GETSTATE, with args
        /// unchanged. The finally block puts the status back to Standby in every case, so the
        /// worker stops waiting on a timed-out command. It needs _touchPanel set, because its log
        /// lines read the panel's id.
        /// </summary>
        protected bool ReqCore(Command cmd, ref object[] args)
        {
            int tickcount = Utility.GetTickCount_UnsignedHalfCycle();
            bool ret = false;

            Utility.KeyLog("wait for response...[{0},{1},{2}]", _type, _touchPanel._id, cmd);
            try
            {
                _cmd = cmd;
                _cmdStat = CommandStatus.Request;
                while (Utility.ElapseGetTickCountUHC(tickcount) < TIMEOUT_GETSTATE)
                {
                    if (_cmdStat == CommandStatus.Complete)
                    {
                        Utility.KeyLog("response![{0},{1},{2}][wait={3}]",
                            _type, _touchPanel._id, cmd, Utility.ElapseGetTickCountUHC(tickcount));
                        args = _cmdResult.ToArray();
                        ret = true;
                        break;
                    }
                    else if (_cmdStat == CommandStatus.Error)
                    {
                        Utility.ErrLogL("response err[{0},{1},{2}]", _type, _touchPanel._id, cmd);
                        ret = false;
                        break;
                    }
                    Thread.Sleep(10);
                }
            }
            finally 
            {
                Utility.KeyLog("end[{0}][{1},{2},{3},{4}]", ret, _type, _touchPanel._id, cmd.ToString(),
                    Utility.ElapseGetTickCountUHC(tickcount));
                _cmdStat = CommandStatus.Standby;
            }
            return ret;
        }
        /// <summary>
        /// Answers a standalone pen-up packet with two Move events through _mouse. The first goes
        /// to (511 + CenterDef, 511 + CenterDef) from the INI settings, then, 1 ms later, the
        /// second goes to (511, 511). Both are sent even if the first fails, because |= evaluates
        /// each call. It does nothing while no target display is set.
        /// </summary>
        protected void StandAlonePenUpProcedure(ref TPData td)
        {
            Rectangle prim = ScreenInfo.PrimaryScreen.Bounds;
            Utility.DbgLog("Call StandAlonePenUpProcedure[DX:{0} DY:{1} PW:{2} PH:{3} CX:{4} CY:{5}]", td.x, td.y, prim.Width, prim.Height, Cursor.Position.X, Cursor.Position.Y);
            if (_dispInfo == null)
            {
                Utility.ErrLogL("DisplayInformation setting is null.");
                return;
            }
            int Center = GlobalCommon.IniData.IniManager.GetInstance().CenterDef;
            bool failed = false;
            failed |= !_mouse.SendEvent(true, false, 2, MouseButtonState.Move, 511 + Center, 511 + Center);
            Thread.Sleep(1);
            failed |= !_mouse.SendEvent(true, false, 2, MouseButtonState.Move, 511, 511);
            if (failed)
            {
                Utility.ErrLogL("Standalone penup event send is failed.");
                return;
            }
            Utility.InfoLog("Standalone penup event send is succeed.");
        }
        /// <summary>
        /// Forwards one touch packet to _mouse with the current firmware-calibration flag and
        /// calibration count. The first SendEvent argument is true when the target display is the
        /// primary screen or VHID mode is on, and false for a secondary display outside VHID mode.
        /// Packets are dropped while no target display is set.
        /// </summary>
        protected void MouseEventProcedure(ref TPData td)
        {
            if (_dispInfo == null)
            {
                return;
            }

            Utility.KeyLog("***** key mode ***** [{0}{1},pri:{2},vhid:{3}]", _regData.DeviceType, _regData.DeviceNo, _dispInfo.screen.Primary, _fVHIDMode);
            if (_dispInfo.screen.Primary || _fVHIDMode)
            {
                if (_mouse.SendEvent(true, _fFirmwareCalibration, _fTotalCalibration, td.stat, td.x, td.y))
                {
                    Utility.KeyLog("****VHID send success");
                }
                else
                {
                  Utility.KeyLog("****VHID send failed");
                }
            }
            else
            {
                if (_mouse.SendEvent(false, _fFirmwareCalibration, _fTotalCalibration, td.stat, td.x, td.y))
                {
                    Utility.KeyLog("****Mouse event sended.");
                }
                else
                {
                    Utility.KeyLog("****Mouse event not send.");
                }
            }
            return;
        }
        /// <summary>
        /// Worker body: puts the device into its first mode, then loops until aborted or until port
        /// retries run out. Each pass reopens a closed port, serves the posted command and reads
        /// one packet. Any exception ends the thread after AfterStop closes the panel.
        /// </summary>
        protected void run()
        {
            TPData td = new TPData();
            IniData.IniManager ini = IniData.IniManager.GetInstance();
            int retryCount = 0;
            try
            {
                bool bRet;
                Utility.KeyLog("start[_type={0},id={1}]", _type, _touchPanel._id);

                // Run(true) is the call ChangeRawMode makes, so the first mode is raw when the
                // registry disables EEPROM, and Run(false) otherwise. On failure the loop still
                // starts unless SerialPortLoopStop is set, in which case its first pass aborts.
                bRet = _touchPanel.Run(!(_regData.EEPROMEnable));
                if (!bRet)
                {
                    Utility.ErrLogL("Run err-->restart[{0}][_type={1},id={2}]", bRet, _type, _touchPanel._id);
                    if (ini.SerialPortLoopStop)
                    {
                        _fAbort = true;
                        Utility.DbgLog("Run Stop SerialPortLoopStop [{0}][_type={1},id={2}]", bRet, _type, _touchPanel._id);
                    }
                    _touchPanel.ChangeLastmode(_regData.EEPROMEnable);
                }

                while (true)
                {
                    if (_fAbort)
                    {
                        Utility.KeyLog("abort thread[_type={0},id={1}]", _type, _touchPanel._id);
                        AfterStop();
                        return;
                    }
                    // if port not open, then thread will wait 
                    if (!_touchPanel.IsOpen())
                    {
                        // A closed port, whether from start-up, a Reset packet or the ResetDevice
                        // command, is reopened here when the driver is enabled; with the driver
                        // disabled the worker only sleeps and checks again.
                        if (_fDriverEnable)
                        {
                            bRet = _touchPanel.Restart();
                            if (!bRet)
                            {
                                // A ResetDevice waiting on this reopen fails with it; the success
                                // branch below completes it instead.
                                if (_cmd == Command.ResetDevice &&
                                    _cmdStat == CommandStatus.WaitForResponse)
                                {
                                    _cmdStat = CommandStatus.Error;
                                }
                                Utility.DbgLog("Restart err[{0}][_type={1},id={2}]", bRet, _type, _touchPanel._id);
                                // A ComOpenRetryCount above 0 limits consecutive failed reopens.
                                // With a count of 3, failures one to three log retries 1 to 3, and
                                // the fourth stops the worker through AfterStop. At 0 or below it
                                // retries forever, and each failure is followed by a
                                // ComOpenRetryInterval sleep.
                                if (0 < ini.ComOpenRetryCount)
                                {
                                    if (retryCount < ini.ComOpenRetryCount)
                                    {
                                        retryCount++;
                                        Utility.WrnLog("Com Open Retry [RetryCount={0}, ComOpenRetryCount={1}, ComOpenRetryInterval={2}] ",
                                            retryCount, ini.ComOpenRetryCount, ini.ComOpenRetryInterval);
                                    }
                                    else
                                    {
                                        AfterStop();
                                        Utility.WrnLog("Com Open Retry Stop [ComOpenRetryCount={0}, ComOpenRetryInterval={1}] ",
                                            retryCount, ini.ComOpenRetryCount, ini.ComOpenRetryInterval);
                                        break;
                                    }
                                }
                                else
                                {
                                    Utility.WrnLog("Com Open Retry(loop) [RetryCount={0}, ComOpenRetryCount={1}, ComOpenRetryInterval={2}] ",
                                        retryCount, ini.ComOpenRetryCount, ini.ComOpenRetryInterval);
                                }
                            }
                            else
                            {
                                if (_cmd == Command.ResetDevice &&
                                    _cmdStat == CommandStatus.WaitForResponse)
                                {
                                    _cmdStat = CommandStatus.Complete;
                                }
                                // After a successful reopen the pass starts again at once, without
                                // the sleep.
                                continue;
                            }
                        }
                        else
                        {
                            // The retry count only tracks consecutive failures, so it is cleared
                            // whenever the driver is disabled or the port is found open.
                            retryCount = 0;
                        }
                        Thread.Sleep(ini.ComOpenRetryInterval);
                        continue;
                    }
                    retryCount = 0;
                    if (apiExec != APIExec.NoOperation)
                    {
                        continue;
                    }

                    // ioctl to device driver
                    switch (_cmdStat)
                    {
                        case CommandStatus.Request:
                            switch (this._cmd)
                            {
                                case Command.GetDeviceState:
                                    Utility.KeyLog("calling ioctl()[{0},{1},{2}]", _type, _touchPanel._id, _cmd);
                                    _resQueue.Clear();
                                    bRet = _touchPanel.ReqDeviceStateAsync();
                                    _cmdStat = bRet ? CommandStatus.WaitForResponse : CommandStatus.Error;
                                    break;
                                case Command.ReloadRegistry:
                                    Utility.KeyLog("calling ioctl()[{0},{1},{2}]", _type, _touchPanel._id, _cmd);
                                    if (_regData != null)
                                    {
                                        _regData.LoadRegistry();
                                        AfterReloadRegistry();
                                    }
                                    bRet = _touchPanel.ReloadRegistry();
                                    _cmdStat = bRet ? CommandStatus.Complete : CommandStatus.Error;
                                    break;
                                case Command.ChangeCalMode:
                                    Utility.KeyLog("calling ioctl()[{0},{1},{2}]", _type, _touchPanel._id, _cmd);
                                    bRet = _touchPanel.Run(false);
                                    _cmdStat = bRet ? CommandStatus.Complete : CommandStatus.Error;
                                    break; 
                                case Command.ChangeRawMode:
                                    Utility.KeyLog("calling ioctl()[{0},{1},{2}]", _type, _touchPanel._id, _cmd);
                                    bRet = _touchPanel.Run(true);
                                    _cmdStat = bRet ? CommandStatus.Complete : CommandStatus.Error;
                                    break;
                                case Command.SetupCalibration:
                                    Utility.KeyLog("calling ioctl()[{0},{1},{2}]", _type, _touchPanel._id, _cmd);
                                    bRet = _touchPanel.SetupCalibration(_regData.EEPROMEnable);
                                    _cmdStat = bRet ? CommandStatus.Complete : CommandStatus.Error;
                                    break;
                                case Command.SetupCalibrationManual:
                                    Utility.KeyLog("calling ioctl()[{0},{1},{2}]", _type, _touchPanel._id, _cmd);
                                    bRet = _touchPanel.SetupCalibrationManual(_fFirmwareCalibration, ref _cmdE2PData);
                                    _cmdStat = bRet ? CommandStatus.Complete : CommandStatus.Error;
                                    break;
                                case Command.LoadCalibration:
                                    Utility.KeyLog("calling ioctl()[{0},{1},{2}]", _type, _touchPanel._id, _cmd);
                                    Win32Rap.W32Struct.TPD_EEPROM_LOAD_DATA lcd
                                        = new Win32Rap.W32Struct.TPD_EEPROM_LOAD_DATA();
                                    bRet = _touchPanel.LoadCalibration(_fFirmwareCalibration, ref lcd);
                                    Utility.DbgLog("pNum:{0}, XNum:{1}, YNum:{2}, XMax:{3}, YMax:{4}",
                                        lcd.PointNum, lcd.PointNum_X, lcd.PointNum_Y,
                                        lcd.XMax, lcd.YMax);
                                    _cmdE2PData = lcd;
                                    _cmdStat = bRet ? CommandStatus.Complete : CommandStatus.Error;
                                    break;
                                case Command.ResetDevice:
                                    Utility.KeyLog("calling ioctl()[{0},{1},{2}]", _type, _touchPanel._id, _cmd);
                                    // Closing the port is the first half of a reset; the command
                                    // stays in WaitForResponse until the not-open branch above
                                    // reopens the port.
                                    bRet = _touchPanel.Close();
                                    _cmdStat = bRet ? CommandStatus.WaitForResponse : CommandStatus.Error;
                                    break;
                                case Command.ChangeDeviceID:
                                    Utility.KeyLog("calling ioctl()[{0},{1},{2}]", _type, _touchPanel._id, _cmd);
                                    try
                                    {
                                        // The same ID completes at once; break leaves the command
                                        // switch and skips the status assignment below.
                                        if (_touchPanel._id.Equals(_newid))
                                        {
                                            _cmdStat = CommandStatus.Complete;
                                            break;
                                        }
                                        // After a successful ID change the subclass's PrepareStart
                                        // prepares the panel again, display settings are reapplied
                                        // and the driver reloads; the command's result is that of
                                        // the driver reload.
                                        bRet = _touchPanel.SetDeviceID(_newid);
                                        if (bRet)
                                        {
                                            PrepareStart(_touchPanel);
                                            AfterReloadRegistry();
                                            bRet = _touchPanel.ReloadRegistry();
                                        }
                                        else
                                        {
                                            Utility.ErrLogL("SetDeviceID err[{0}][{1},{2},{3},{4}]",
                                                bRet, _type, _touchPanel._id, _cmd, _newid);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Utility.ErrLogH("Exception[{0}][{1}]", ex.Message, ex.StackTrace);
                                        bRet = false;
                                    }
                                    _cmdStat = bRet ? CommandStatus.Complete : CommandStatus.Error;
                                    break;
                                case Command.SendCommand:
                                    Utility.KeyLog("calling ioctl()[{0},{1},{2}]", _type, _touchPanel._id, _cmd);
                                    try
                                    {
                                        bRet = _touchPanel.SendCommand(_cmdreq, ref _cmdstatus);
                                        Utility.ErrLogL("SetDeviceID err[{0}][{1},{2},{3},{4}]",
                                            bRet, _type, _touchPanel._id, _cmd);
                                    }
                                    catch (Exception ex)
                                    {
                                        Utility.ErrLogH("Exception[{0}][{1}]", ex.Message, ex.StackTrace);
                                        bRet = false;
                                    }
                                    _cmdStat = bRet ? CommandStatus.Complete : CommandStatus.Error;
                                    break;
                                case Command.TPSetRightClickMode:
                                    Utility.KeyLog("calling ioctl()[{0},{1},{2}]", _type, _touchPanel._id, _cmd);

                                    _mouse.TPSetRightClickMode = true;

                                    _cmdStat = CommandStatus.Complete;
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case CommandStatus.WaitForResponse:
                            switch (this._cmd)
                            {
                                case Command.GetDeviceState:
                                    // GetDeviceState completes once a State packet read in an
                                    // earlier pass is queued, and only the oldest queued packet
                                    // becomes the result.
                                    if (_resQueue.Count > 0)
                                    {
                                        Utility.KeyLog("complete[{0},{1},{2}]", _type, _touchPanel._id, _cmd);
                                        _cmdStat = CommandStatus.Complete;
                                        _cmdResult.Clear();
                                        _cmdResult.Add(_resQueue.Dequeue());
                                    }
                                    break;
                                default:
                                    break;
                            }
                            break;
                    }

                    // A command above may have just closed the port, so Read is tried only while
                    // it is open; a false result starts the next pass.
                    bRet = (_touchPanel.IsOpen() ? _touchPanel.Read(ref td) : false);
                    
                    if (!bRet)
                    {
                        continue;
                    }

                    // Mouse, State and Reset packets start the next pass at once; StandAloneUP and
                    // unknown types leave the switch, and the loop carries on the same way.
                    switch (td.type)
                    {
                        case TPDataType.Mouse:
                            MouseEventProcedure(ref td);
                            continue;
                        case TPDataType.State:
                            Utility.KeyLog("detected status response[_type={0},id={1},data={2}]", _type, _touchPanel._id, td.x);
                            _resQueue.Enqueue(td);
                            continue;
                        case TPDataType.Reset:
                            Utility.KeyLog("detected reset response[_type={0},id={1}]", _type, _touchPanel._id);
                            // A Reset packet closes the port; the next pass reopens it through
                            // Restart, and a ResetDevice command in WaitForResponse completes at
                            // that point.
                            bRet = _touchPanel.Close();
                            continue;
                        case TPDataType.StandAloneUP:
                            StandAlonePenUpProcedure(ref td);
                            break;
                        default:
                            break;
                    }
                }

            }
            catch (Exception ex)
            {
                // An exception anywhere in the loop ends the worker, and AfterStop closes and
                // drops the panel.
                Utility.ErrLogH("Exception[{0}][{1}]", ex.Message, ex.StackTrace);
                AfterStop();
            }
        }
    }
}

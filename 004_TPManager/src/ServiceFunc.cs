/*
 * Runs the resident side of the touch panel service: the constructor wires an IPC manager to
 * CallbackProcessRequest, hooks display and device change notices through WndProcTrap, and
 * prepares a logon timer that is not yet running. Start may first replay two mouse moves as a
 * hibernation repair, then reboots the USB and SERIAL ServiceThreadsManager instances and, outside
 * VHID mode, starts the logon watch. Each IPC request is dispatched by RequestMode to a handler
 * that fetches the manager for the request's device type and turns its bool outcome into a
 * DriverResponse. The static syncRoot lock serialises the reboots done by the two change callbacks
 * with the device list read in ReqListGet. Stop only stops the two managers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Net.Sockets;
using System.Threading;
using System.Management;
using System.Xml.Serialization;

using GlobalCommon;
using GlobalCommon.Win32Rap;
using GlobalCommon.GlobalFunction;
using GlobalCommon.RegistryRap;
using GlobalCommon.ProcessConnection;
using GlobalCommon.DefaultValue;
using GlobalCommon.IniData;



namespace TPManager
{
    /// <summary>
    ///  サービス常駐処理
    /// </summary>
    public class ServiceFunc
    {
        /// <summary>
        /// Holds the IPC manager built in the constructor, whose only request handler is
        /// CallbackProcessRequest, so every DriverRequest arriving over IPC ends up in that
        /// dispatcher.
        /// </summary>
        private IPCManager connection = null;
        /// <summary>
        /// Keeps the WndProcTrap referenced for the life of this object; it calls
        /// CallbackDispChange on display changes and CallbackDeviceChange on device changes.
        /// </summary>
        private WndProcTrap wpt;

        public ServiceFunc()
        {
            // The handler array holds a single delegate, so one method answers every request mode.
            this.connection = new IPCManager(true, new IPCConnection.CallEventHandler[] { CallbackProcessRequest });

            //Form.Handleを宣言せずともデバイス変更/ディスプレイ変更を検出する(常駐でしか意味をなさない)
            this.wpt = new WndProcTrap(CallbackDispChange, CallbackDeviceChange);
            IntPtr wpt_int = this.wpt.Handle;

            //VHID起動でない場合のデフォルトログオンデスクトップ監視
            LogonWatcher = new System.Timers.Timer();
            // One tick per 1000 ms; with LogonWatchCountMax at 120 the watch lasts about 120
            // seconds at most.
            LogonWatcher.Interval = LogonWatcherInterval;
            // The timer is only configured here; Start starts it, and only when VHIDMode is false.
            LogonWatcher.Elapsed += LogonWatcher_Elapsed;
        }

        /// <summary>
        /// 常駐開始
        /// </summary>
        /// <param name="VHIDMode">VHID起動フラグ</param>
        /// <param name="HibernationRepairWork">レジストリにHibernationRepairWorkリクエストがあるとき強制的に修復動作を行う</param>
        public void Start(bool VHIDMode, bool HibernationRepairWork)
        {
            // Logs the session currently attached to the physical console together with both start
            // flags.
            Utility.InfoLog("<<start>> SessionID:{0} VHIDMode:{1} HibRepair:{2}", W32Function.WTSGetActiveConsoleSessionId(), VHIDMode, HibernationRepairWork);

            ServiceThreadsManager stm;

            // Repair runs only when the caller asks for it and at least one of the USB or serial
            // root registry values also carries the HibernationRepairWork request; a null root
            // value counts as no request.
            if (HibernationRepairWork)
            {
                RegistryRootValue usb = new USBRegistryRapper(0).GetRootValue();
                RegistryRootValue serial = new SerialRegistryRapper(0).GetRootValue();

                if ((usb != null && usb.HibernationRepairWork) || (serial != null && serial.HibernationRepairWork))
                {
                    Utility.DbgLog("Doing HibernationRepairWork.");

                    // The mouse is built with a HandleRef around IntPtr.Zero, so no window is tied
                    // to the events it sends.
                    Mouse mouse = new Mouse(true, new HandleRef(null, IntPtr.Zero));
                    USBRegistryRapper reg = new USBRegistryRapper(0);
                    // Lock control is set before LoadRegistry, so the loaded registry object
                    // already carries these settings when it is handed to the mouse.
                    reg.LockControlUser = LockControlAuthorityCollection.OnlyMine;
                    reg.LockControlTime = 0; //ここは停止させる  

                    if (reg.LoadRegistry())
                    {

                        // Registry keys are cleared with false and only then is the wrapper
                        // attached to the mouse, so the moves below use the cleared state.
                        reg.RegistryKeyClear(false);
                        mouse.reg = reg;
                        // The two moves go first to 511 plus the configured CenterDef offset, then
                        // back to 511, 1 ms apart; with an offset of 10 the pointer moves to
                        // (521,521) and then to (511,511).
                        int ofs = IniManager.GetInstance().CenterDef;
                        bool failed = false;
                        failed |= !(mouse.SendEvent(true, false, 2, MouseButtonState.Move, 511 + ofs, 511 + ofs));
                        Thread.Sleep(1);
                        failed |= !(mouse.SendEvent(true, false, 2, MouseButtonState.Move, 511, 511));
                        // failed turns true if either SendEvent returns false, so the logged value
                        // is true only when both moves succeeded.
                        Utility.DbgLog("HibernationRepairWork!({0})", !(failed));
                    }
                    else
                    {
                        Utility.DbgLog("HibernationRepairWork is failed, that registry load be unsuccess.");
                    }
                }
            }

            // Both managers are rebooted in every case, whether or not the repair ran or
            // succeeded, USB first and then SERIAL.
            stm = ServiceThreadsManager.GetInstance(DeviceTypes.USB);
            stm.Reboot();

            stm = ServiceThreadsManager.GetInstance(DeviceTypes.SERIAL);
            stm.Reboot();

            // In VHID mode the timer stays stopped, so VHID mode is never switched off by the
            // logon watch.
            if (!VHIDMode)
            {
                Utility.InfoLog("Logon watch start");
                LogonWatcher.Start();
            }
        }

        /// <summary>
        /// 常駐停止
        /// </summary>
        public void Stop()
        {
            // Stops the managers in the same USB then SERIAL order that Start reboots them; the
            // logon timer is left as it is.
            Utility.KeyLog("<<stop>>");

            ServiceThreadsManager stm;

            stm = ServiceThreadsManager.GetInstance(DeviceTypes.USB);
            stm.Stop();

            stm = ServiceThreadsManager.GetInstance(DeviceTypes.SERIAL);
            stm.Stop();
        }

        /// <summary>
        /// Compared with Process.ProcessName, which carries no file extension, so the name is
        /// matched without ".exe".
        /// </summary>
        private const string LogonCheckPoint = "explorer";
        private const int LogonWatcherInterval = 1000;
        /// <summary>
        /// Upper bound on ticks; LogonWatcher_Elapsed stops watching once the counter reaches it.
        /// </summary>
        private const int LogonWatchCountMax = 120;//120秒間もログオンしないわけ無かろう計算

        System.Timers.Timer LogonWatcher;
        /// <summary>
        /// Only ever incremented, so one instance watches for logon at most once, for up to
        /// LogonWatchCountMax ticks.
        /// </summary>
        int LogonWatchCount;

        /// <summary>
        /// Static, so it is shared by every ServiceFunc instance; it keeps a reboot from a change
        /// callback from overlapping a device list read.
        /// </summary>
        private static object syncRoot = new object();

        /// <summary>
        /// プロセスリストから指定したプロセスを返す
        /// </summary>
        /// <param name="ProcessName"></param>
        /// <returns></returns>
        private List<Process> GetProcess(string ProcessName)
        {
            // Returns null rather than an empty list when nothing matches, so callers must test
            // for null.
            List<Process> ret = new List<Process>();
            foreach (Process p in Process.GetProcesses())
            {
                if (p.ProcessName == ProcessName)
                    ret.Add(p);
            }
            if (ret.Count == 0)
                return null;
            return ret;
        }

        /// <summary>
        /// プロセスリストからセッションに属する指定したプロセスを返す
        /// </summary>
        /// <param name="ProcessName"></param>
        /// <returns></returns>
        private List<Process> GetProcessOnSession(uint SessionID, string ProcessName)
        {
            // Same rule as GetProcess: null when no process has both the name and the session id.
            List<Process> ret = new List<Process>();
            foreach (Process p in Process.GetProcesses())
            {
                if (p.ProcessName == ProcessName && p.SessionId == SessionID)
                    ret.Add(p);
            }
            if (ret.Count == 0)
                return null;
            return ret;
        }

        /// <summary>
        /// プロセスリストからセッションに属する指定したプロセスを検索
        /// </summary>
        /// <param name="ProcessName"></param>
        /// <returns></returns>
        private bool FindProcessOnSession(uint SessionID, string ProcessName)
        {
            // True when at least one process with that name runs in the given session.
            return GetProcessOnSession(SessionID, ProcessName) != null;
        }

        /// <summary>
        /// ログオン監視(VHID以外)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LogonWatcher_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The timer is stopped at the start of each tick and restarted only on the paths that
            // keep watching, so ticks never overlap and the watch ends on success or at the limit.
            LogonWatcher.Stop();
            // The check uses the value before the increment: the first tick sees 0 and leaves 1,
            // the 120th sees 119 and leaves 120, and the 121st sees 120 and takes the else branch,
            // so at most 120 checks run.
            if (LogonWatchCount++ < LogonWatchCountMax)
            {
                // Logs on ticks 10, 20, 30 and so on, because the counter has already been
                // incremented here.
                if (LogonWatchCount % 10 == 0)
                    Utility.DbgLog("Logon watching now.({0})", LogonWatchCount);

                uint SessionID = W32Function.WTSGetActiveConsoleSessionId();
                // WTSGetActiveConsoleSessionId returns 0xFFFFFFFF when no session is attached to
                // the console, so this tick only re-arms the timer, although it still uses up one
                // count.
                if (SessionID == 0xFFFFFFFF)
                {
                    LogonWatcher.Start();
                    return;
                }

                // An explorer process in the console session is taken as a finished logon; VHID
                // mode is then switched off on the VHID singleton and on both managers, and the
                // timer is left stopped.
                if (FindProcessOnSession(SessionID, LogonCheckPoint))
                {
                    //ログオンオーケー！
                    Utility.InfoLog("VHIDMode override");

                    VHID vhid = VHID.GetInstance();
                    vhid.ApplicationVHIDMode = false;

                    ServiceThreadsManager stm;

                    stm = ServiceThreadsManager.GetInstance(DeviceTypes.USB);
                    stm.SetVHIDMode(false);

                    stm = ServiceThreadsManager.GetInstance(DeviceTypes.SERIAL);
                    stm.SetVHIDMode(false);


                    return;
                }

                LogonWatcher.Start();

            }
            else
            {
                // The timer stays stopped from here on, so the logon watch does not resume.
                Utility.InfoLog("Logon watch count is max.");
                //何も起こらずはさすがにありえねーわな
            }
        }

        /// <summary>
        /// デバイス構成変更通知
        /// </summary>
        public void CallbackDeviceChange()
        {
            Utility.DbgLog("DeviceList update start.(DeviceChange)");
            // Shares the lock with CallbackDispChange and ReqListGet, so a reboot cannot run while
            // another reboot or a list read is in progress.
            lock (syncRoot)
            {
                ServiceThreadsManager stm;

                stm = ServiceThreadsManager.GetInstance(DeviceTypes.USB);
                // The USB manager is cast to ServiceThreadsManagerUSB, which throws
                // InvalidCastException if the instance has a different type; both managers reboot
                // only when ChgDeviceList reports true, and serial changes alone do not trigger
                // this.
                if (((ServiceThreadsManagerUSB)stm).ChgDeviceList())//USB
                {
                    stm.Reboot();

                    stm = ServiceThreadsManager.GetInstance(DeviceTypes.SERIAL);
                    stm.Reboot();
                    Utility.DbgLog("DeviceList Reboot end.(DeviceChange)");
                }
            }
            // Runs outside the lock: once the managed heap passes 10 * 1024 * 1024 = 10,485,760
            // bytes, generations 0, 1 and 2 are collected in turn.
            if (GC.GetTotalMemory(false) > (10 * 1024 * 1024))
            {
                GC.Collect(0);
                GC.Collect(1);
                GC.Collect(2);
            }
            Utility.DbgLog("DeviceList update end.(DeviceChange)");
        }
        /// <summary>
        /// ディスプレイ構成変更通知
        /// </summary>
        public void CallbackDispChange()
        {
            Utility.DbgLog("DeviceList update start.(DisplayChange)");
            // Unlike the device callback, a display change reboots both managers with no list
            // check first.
            lock (syncRoot)
            {
                ServiceThreadsManager stm;

                stm = ServiceThreadsManager.GetInstance(DeviceTypes.USB);
                stm.Reboot();

                stm = ServiceThreadsManager.GetInstance(DeviceTypes.SERIAL);
                stm.Reboot();
            }
            Utility.DbgLog("DeviceList update end.(DisplayChange)");
        }

        /// <summary>
        /// IPCコールバック
        /// </summary>
        /// <param name="request">要求</param>
        /// <returns>応答</returns>
        public DriverResponse CallbackProcessRequest(DriverRequest request)
        {
            // Every case below assigns result, and the default builds a failing response, so the
            // return value is never null for a handled or an unknown mode.
            DriverResponse result = null;

            Utility.DbgLog("start[mode={0},type={1},regno={2},uniquecode={3}]",
                request.RequestMode, request.DeviceType, request.DeviceNo, request.UniqueCode);

            switch (request.RequestMode)
            {
                case DriverRequestMode.CalibrationOnHW: result = this.ReqCalibrationOnHW(request); break;//capture終えた。registryはサービスじゃないとReloadしないから、一回止める
                case DriverRequestMode.CalibrationOnSW: result = this.ReqCalibrationOnSW(request); break;//capture終えた。registryはサービスじゃないとReloadしないから、一回止める
                case DriverRequestMode.CalibrationOnDefault: result = this.ReqCalibrationOnDefault(request); break;//capture終えた。registryはサービスじゃないとReloadしないから、一回止める
                case DriverRequestMode.CalibrationOff: result = this.ReqCalibrationOff(request); break;//capture終えた。registryはサービスじゃないとReloadしないから、一回止める
                case DriverRequestMode.RegistryReload: result = this.ReqRegistryReload(request); break;
                case DriverRequestMode.StatusGet: result = this.ReqStatusGet(request); break;
                case DriverRequestMode.ListGet: result = this.ReqListGet(request); break;
                case DriverRequestMode.DeviceReset: result = this.ReqDeviceReset(request); break;
                case DriverRequestMode.IDChange: result = this.ReqIDChange(request); break;
                case DriverRequestMode.CalibrationStart: result = this.ReqCalibrationStart(request); break;
                case DriverRequestMode.CalibrationSetup: result = this.ReqCalibrationSetup(request); break;
                case DriverRequestMode.CalibrationManual: result = this.ReqCalibrationManual(request); break;
                case DriverRequestMode.CalibrationLoad: result = this.ReqCalibrationLoad(request); break;
                case DriverRequestMode.CalibrationBeforeEnd: result = this.ReqCalibrationBeforeEnd(request); break;
                case DriverRequestMode.TPEventEnableGet: result = this.ReqTouchPanelEventStatusGet(request); break;
                case DriverRequestMode.TPEventEnableSet: result = this.ReqTouchPanelEventStatusSet(request); break;
                case DriverRequestMode.TPEventNotifyOn: result = this.ReqTouchPanelEventNotifyOn(request); break;
                case DriverRequestMode.TPEventNotifyOff: result = this.ReqTouchPanelEventNotifyOff(request); break;
                case DriverRequestMode.TPSendCommand: result = this.ReqSendCommand(request); break;
                case DriverRequestMode.TPRegisterApiError: result = this.RegisterApiError(request); break;
                case DriverRequestMode.TPUnregisterApiError: result = this.UnregisterApiError(request); break;
                case DriverRequestMode.TPSetRightClickMode: result = this.ReqTPSetRightClickMode(request); break;

                default:
                    // Unknown modes are logged and answered with Result false rather than an
                    // exception.
                    Utility.ErrLogL("unsupported requestmode[{0}]", request.RequestMode);
                    result = new DriverResponse();
                    result.Result = false;
                    break;
            }
            Utility.DbgLog("Send Response");
            return result;
        }

        /// <summary>
        /// 未初期化判定を返す
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private DriverResponse ReqStatusGet(DriverRequest request)
        {
            DriverResponse response = new DriverResponse();
            bool ok = false;

            DeviceActivation value = DeviceActivation.Other;
            // The manager is chosen by the request's device type, so the same UniqueCode refers to
            // a different device set for USB than for SERIAL.
            ServiceThreadsManager stm = ServiceThreadsManager.GetInstance(request.DeviceType);
            // DeviceAct is filled only on success, and on failure it keeps its default.
            ok = stm.GetDeviceState(request.UniqueCode, ref value);

            if (!ok)
            {
                Utility.ErrLogL("GetDeviceState[{0},{1}]",
                    request.DeviceType, request.UniqueCode);

            }
            else
            {
                response.DeviceAct = value;
            }

            response.Result = ok;

            return response;
        }

        /// <summary>
        /// Builds the status entry from a device's keys: for USB the number is DeviceID parsed as
        /// an int, so "3" gives 3 and a non-numeric id gives -1; for SERIAL it is DeviceNo; any
        /// other type throws ArgumentOutOfRangeException named after the type.
        /// </summary>
        DeviceStatusItem MakeDeviceStatusItem(DriverRequest req, DeviceKeys keys)
        {
            DeviceStatusItem dsi = null;
            switch (req.DeviceType)
            {
                case DeviceTypes.USB:
                    int nDeviceID;
                    dsi = new DeviceStatusItem(req.DeviceType, int.TryParse(keys.DeviceID, out nDeviceID) ? nDeviceID : -1,
                        keys.UniqueCode, keys.DeviceID, keys.IsEEPROM, keys.FirmwareCalibration, true);
                    break;
                case DeviceTypes.SERIAL: dsi = new DeviceStatusItem(req.DeviceType, keys.DeviceNo, keys.UniqueCode, keys.DeviceID, keys.IsEEPROM, keys.FirmwareCalibration, true); break;
                default: throw new ArgumentOutOfRangeException(req.DeviceType.ToString());
            }
            return dsi;
        }

        /// <summary>
        /// サーバで把握している認識デバイス一覧を生成して返す
        /// </summary>
        /// <param name="request">ユーザから要求</param>
        /// <returns>デバイス一覧</returns>
        private DriverResponse ReqListGet(DriverRequest request)
        {

            Utility.DbgLog("ReqGetDeviceList start.[type:{0}]", request.DeviceType);

            List<DeviceStatusItem> items = new List<DeviceStatusItem>();
            DriverResponse response = new DriverResponse();
            bool ok = true;
            // A device refresh is forced first only when the first extra value is a boxed bool set
            // to true.
            if (request.ExValue != null &&
                request.ExValue[0].GetType() == typeof(bool) &&
                (bool)request.ExValue[0])
            {
                // CallbackDeviceChange takes and releases syncRoot itself before the lock below is
                // entered, so the refresh and the read are two separate critical sections.
                this.CallbackDeviceChange();
            }


            ServiceThreadsManager stm = ServiceThreadsManager.GetInstance(request.DeviceType);
            lock (syncRoot)
            {
                // Entries whose DeviceNo is -1 are left out of the reply, so the array can hold
                // fewer items than the key list.
                DeviceKeys[] keylist = stm.GetDeviceKeyList(false);
                for (int i = 0; i < keylist.Length; i++)
                {
                    if (keylist[i].DeviceNo != -1)
                    {
                        items.Add(MakeDeviceStatusItem(request, keylist[i]));
                    }
                }
                response.Value = items.ToArray();
                // ok is never changed from true, so the reply succeeds even when the list is
                // empty.
                response.Result = ok;
            }
            Utility.DbgLog("ReqGetDeviceList end.[type:{0}]", request.DeviceType);
            return response;
        }

        /// <summary>
        /// ハードウェア補正モード動作
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private DriverResponse ReqCalibrationOnHW(DriverRequest request)
        {
            return StartOperationBehavior(request, RawMode.HardwareOn);
        }

        /// <summary>
        /// ソフトウェア補正モード動作
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private DriverResponse ReqCalibrationOnSW(DriverRequest request)
        {
            return StartOperationBehavior(request, RawMode.SoftwareOn);
        }

        /// <summary>
        /// Regデフォルト補正モード動作
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private DriverResponse ReqCalibrationOnDefault(DriverRequest request)
        {
            return StartOperationBehavior(request, RawMode.RegDefaultOn);
        }

        /// <summary>
        /// 補正モードOff指定
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private DriverResponse ReqCalibrationOff(DriverRequest request)
        {
            return StartOperationBehavior(request, RawMode.Off);
        }

        /// <summary>
        /// Shared by the four calibration on and off requests and by CalibrationBeforeEnd: the
        /// registry is reloaded for the device first so that the mode change uses fresh values, but
        /// only ChangeRunningMode decides Result, because the reload's outcome is not checked.
        /// </summary>
        private DriverResponse StartOperationBehavior(DriverRequest request, RawMode rawmode)
        {
            DriverResponse response = new DriverResponse();
            bool ok = false;

            ServiceThreadsManager stm = ServiceThreadsManager.GetInstance(request.DeviceType);
            stm.ReloadRegistry(request.UniqueCode, request.DeviceNo);
            ok = stm.ChangeRunningMode(request.UniqueCode, rawmode);

            if (!ok)
            {
                Utility.ErrLogL("ChangeRunningMode[{0},{1}]",
                    request.DeviceType, request.UniqueCode);
            }

            response.Result = ok;

            return response;
        }

        /// <summary>
        /// Reg再読込
        /// </summary>
        /// <param name="request">要求メッセージ</param>
        /// <returns>応答メッセージ</returns>
        private DriverResponse ReqRegistryReload(DriverRequest request)
        {
            // After a successful reload the device key is read up to 10 times with a 100 ms pause
            // after each failure, including the last one, so a device that never answers costs
            // about 1000 ms of sleep before Result stays false.
            const int RetryMax = 10;
            DriverResponse response = new DriverResponse();
            bool ok;

            ServiceThreadsManager stm = ServiceThreadsManager.GetInstance(request.DeviceType);
            response.Result = false;

            ok = stm.ReloadRegistry(request.UniqueCode, request.DeviceNo);

            if (!ok)
            {
                Utility.ErrLogL("ReloadRegistry err[{0}][{1},{2},{3}]",
                    ok, request.DeviceType, request.UniqueCode, request.DeviceNo);
            }
            else
            {
                DeviceKeys keys = new DeviceKeys();
                for (int i = 0; i < RetryMax; i++)
                {
                    // The manager is fetched again on each attempt rather than reusing the one
                    // from the reload.
                    stm = ServiceThreadsManager.GetInstance(request.DeviceType);
                    ok = stm.GetDeviceKey(request.UniqueCode, request.DeviceNo, ref keys);
                    if (!ok)
                    {
                        Utility.ErrLogL("GetDeviceKey err RetryCount[{4}/10][{0}][{1},{2},{3}]",
                            ok, request.DeviceType, request.UniqueCode, request.DeviceNo, i + 1);
                        Thread.Sleep(100);
                    }
                    else
                    {
                        // The first successful read returns a one-item array built from the keys
                        // and ends the loop.
                        response.Value = new DeviceStatusItem[] { MakeDeviceStatusItem(request, keys) };
                        response.Result = true;
                        break;
                    }
                }
            }
            return response;
        }


        /// <summary>
        /// 補正開始要求
        /// </summary>
        /// <param name="request">要求メッセージ</param>
        /// <returns>応答メッセージ</returns>
        private DriverResponse ReqCalibrationStart(DriverRequest request)
        {
            DriverResponse response = new DriverResponse();
            bool ok = false;

            ServiceThreadsManager stm = ServiceThreadsManager.GetInstance(request.DeviceType);
            ok = stm.StartCalibration(request.UniqueCode);
            if (!ok)
            {
                Utility.ErrLogL("StartCalibration[{0},{1}]",
                    request.DeviceType, request.UniqueCode);
            }

            response.Result = ok;

            return response;
        }

        /// <summary>
        /// 自動補正データ取得開始要求
        /// </summary>
        /// <param name="request">要求メッセージ</param>
        /// <returns>応答メッセージ</returns>
        private DriverResponse ReqCalibrationSetup(DriverRequest request)
        {
            DriverResponse response = new DriverResponse();
            bool ok = false;

            ServiceThreadsManager stm = ServiceThreadsManager.GetInstance(request.DeviceType);
            ok = stm.SetupCalibration(request.UniqueCode);
            if (!ok)
            {
                Utility.ErrLogL("SetupCalibration Err.[{0},{1}]",
                    request.DeviceType, request.UniqueCode);
            }

            response.Result = ok;

            return response;
        }

        /// <summary>
        /// 手動補正データ設定要求
        /// </summary>
        /// <param name="request">要求メッセージ</param>
        /// <returns>応答メッセージ</returns>
        private DriverResponse ReqCalibrationManual(DriverRequest request)
        {
            DriverResponse response = new DriverResponse();
            bool ok = false;
            // The manual data must arrive as the first extra value, typed exactly as
            // TPD_EEPROM_LOAD_DATA; otherwise the request fails without reaching the manager.
            if (request.ExValue == null || request.ExValue.Length == 0 || request.ExValue[0].GetType() != typeof(W32Struct.TPD_EEPROM_LOAD_DATA))
            {
                Utility.ErrLogL("invalid args[{0}][{1},{2}]", request.ExValue == null ? 0 : request.ExValue.Length, request.DeviceType, request.UniqueCode);
                response.Result = ok;
                return response;
            }

            W32Struct.TPD_EEPROM_LOAD_DATA val = ((W32Struct.TPD_EEPROM_LOAD_DATA)request.ExValue[0]);
            Utility.DbgLog("pNum:{0}, XNum:{1}, YNum:{2}", val.PointNum, val.PointNum_X, val.PointNum_Y);

            ServiceThreadsManager stm = ServiceThreadsManager.GetInstance(request.DeviceType);
            // The struct is passed by ref, so the manager may change the local copy, but that copy
            // is not sent back in the response.
            ok = stm.SetupCalibrationManual(request.UniqueCode, ref val);

            if (!ok)
            {
                Utility.ErrLogL("SetupCalibrationManual Err.[{0},{1}]", request.DeviceType, request.UniqueCode);
            }

            response.Result = ok;

            return response;
        }

        /// <summary>
        /// 自動補正データ取得完了要求
        /// </summary>
        /// <param name="request">要求メッセージ</param>
        /// <returns>応答メッセージ</returns>
        private DriverResponse ReqCalibrationLoad(DriverRequest request)
        {
            DriverResponse response = new DriverResponse();
            bool ok = false;
            // The struct is default-constructed and is returned in ExValue even when
            // LoadCalibration fails, so callers must check Result before trusting it.
            W32Struct.TPD_EEPROM_LOAD_DATA val = new W32Struct.TPD_EEPROM_LOAD_DATA();

            ServiceThreadsManager stm = ServiceThreadsManager.GetInstance(request.DeviceType);
            ok = stm.LoadCalibration(request.UniqueCode, ref val);
            if (!ok)
            {
                Utility.ErrLogL("LoadCalibration[{0},{1}]",
                    request.DeviceType, request.UniqueCode);
            }

            response.Result = ok;
            response.ExValue = new object[] { val };

            return response;
        }

        /// <summary>
        /// 外部補正値書込開始要求
        /// </summary>
        /// <param name="request">要求メッセージ</param>
        /// <returns>応答メッセージ</returns>
        private DriverResponse ReqCalibrationBeforeEnd(DriverRequest request)
        {
            return StartOperationBehavior(request, RawMode.CalibrationBeforeEnd);
        }

        /// <summary>
        /// デバイスの更新要求
        /// </summary>
        /// <param name="request">要求メッセージ</param>
        /// <returns>応答メッセージ</returns>
        private DriverResponse ReqDeviceReset(DriverRequest request)
        {
            DriverResponse response = new DriverResponse();
            bool ok = false;

            ServiceThreadsManager stm = ServiceThreadsManager.GetInstance(request.DeviceType);
            ok = stm.ResetDevice(request.UniqueCode);
            if (!ok)
            {
                Utility.ErrLogL("ResetDevice[{0},{1}]",
                    request.DeviceType, request.UniqueCode);
            }

            response.Result = ok;

            return response;
        }

        /// <summary>
        /// デバイスIDの変更要求
        /// </summary>
        /// <param name="request">要求メッセージ</param>
        /// <returns>応答メッセージ</returns>
        private DriverResponse ReqIDChange(DriverRequest request)
        {
            DriverResponse response = new DriverResponse();
            bool ok = false;

            
            // Exactly one extra value is required, and its ToString() becomes the new device id.
            if (request.ExValue.Length != 1)
            {
                Utility.ErrLogL("invalid args[{0}][{1},{2}]",
                    request.ExValue.Length,
                    request.DeviceType, request.UniqueCode);
            }
            else
            {
                ServiceThreadsManager stm = ServiceThreadsManager.GetInstance(request.DeviceType);
                string newid = request.ExValue[0].ToString();
                ok = stm.ChangeDeviceID(request.UniqueCode, newid);
                if (!ok)
                {
                    Utility.ErrLogL("ChangeDeviceID[{0},{1}]",
                        request.DeviceType, request.UniqueCode);
                }
                else
                {
                    DeviceKeys keys = new DeviceKeys();
                    // After the id change the keys are read again so the reply carries the updated
                    // entry; Value is set only when both steps succeed.
                    ok = stm.GetDeviceKey(request.UniqueCode, request.DeviceNo, ref keys);
                    if (!ok)
                    {
                        Utility.ErrLogL("GetDeviceKey err[{0}][{1},{2},{3}]",
                            ok, request.DeviceType, request.UniqueCode, request.DeviceNo);
                    }
                    else
                    {
                        response.Value = new DeviceStatusItem[] { MakeDeviceStatusItem(request, keys) };
                        response.Result = true;
                    }
                }
            }
            // The final Result is ok, which is true only when both the id change and the key read
            // succeeded.
            response.Result = ok;

            return response;
        }

        /// <summary>
        /// ﾀｯﾁﾊﾟﾈﾙｲﾍﾞﾝﾄの現在の許可状態を取得する
        /// </summary>
        /// <param name="request">要求メッセージ</param>
        /// <returns>応答メッセージ</returns>
        private DriverResponse ReqTouchPanelEventStatusGet(DriverRequest request)
        {
            DriverResponse response = new DriverResponse();
            DeviceStatusItem[] value = new DeviceStatusItem[] { new DeviceStatusItem() };
            bool ok = false, status;

            ServiceThreadsManager stm = ServiceThreadsManager.GetInstance(request.DeviceType);
            // As an out parameter, status is always assigned by the call, so it is sent back even
            // when ok is false.
            ok = stm.GetTouchEventStatus(request.UniqueCode, out status);

            if (!ok)
            {
                Utility.ErrLogL("ResetDevice[{0},{1}]",
                    request.DeviceType, request.UniqueCode);
            }

            value[0].TPEventEnable = status;

            response.Value = value;
            response.Result = ok;
            return response;
        }

        /// <summary>
        /// ﾀｯﾁﾊﾟﾈﾙｲﾍﾞﾝﾄの許可状態を設定する
        /// </summary>
        /// <param name="request">要求メッセージ</param>
        /// <returns>応答メッセージ</returns>
        private DriverResponse ReqTouchPanelEventStatusSet(DriverRequest request)
        {
            DriverResponse response = new DriverResponse();
            DeviceStatusItem[] value = new DeviceStatusItem[] { new DeviceStatusItem() };
            bool ok = false;

            // The value must be exactly one boxed bool; the comparison is against the type of ok.
            if (request.ExValue == null || request.ExValue.Length != 1 ||
                    request.ExValue[0].GetType() != ok.GetType())
            {
                Utility.ErrLogL("invalid args[{0}][{1},{2}]",
                    request.ExValue == null ? 0 : request.ExValue.Length,
                    request.DeviceType, request.UniqueCode);
            }
            else
            {

                ServiceThreadsManager stm = ServiceThreadsManager.GetInstance(request.DeviceType);
                ok = stm.SetTouchEventStatus(request.UniqueCode, (bool)request.ExValue[0]);

                if (!ok)
                {
                    Utility.ErrLogL("ResetDevice[{0},{1}]",
                        request.DeviceType, request.UniqueCode);
                }

                // On success the reply carries one blank DeviceStatusItem, not the new state; on
                // invalid arguments Value is not set.
                response.Value = value;
            }
            response.Result = ok;
            return response;
        }

        /// <summary>
        /// ﾀｯﾁﾊﾟﾈﾙｲﾍﾞﾝﾄの通知登録開始を行う
        /// </summary>
        /// <param name="request">要求メッセージ</param>
        /// <returns>応答メッセージ</returns>
        private DriverResponse ReqTouchPanelEventNotifyOn(DriverRequest request)
        {
            Utility.DbgLog("ReqTouchPanelEventNotifyOn start.[type:{0} id:{1}]", request.DeviceType, request.DeviceNo);
            DriverResponse response = new DriverResponse();
            bool ok = false;
            // The zero IntPtr serves only as the expected type for the check below; it is replaced
            // by the caller's window handle once the check passes.
            IntPtr hWnd = new IntPtr();
            if (request.ExValue == null || request.ExValue.Length != 1 ||
                (request.ExValue[0].GetType() != hWnd.GetType()))
            {
                Utility.ErrLogL("invalid args[{0}][{1},{2}]",
                    request.ExValue == null ? 0 : request.ExValue.Length,
                    request.DeviceType, request.UniqueCode);
            }
            else
            {
                hWnd = (IntPtr)request.ExValue[0];
                ServiceThreadsManager stm = ServiceThreadsManager.GetInstance(request.DeviceType);
                // The handle is wrapped with no owner object, so nothing keeps the caller's window
                // alive from this side.
                ok = stm.RegisterTouchEventNotify(request.UniqueCode, new HandleRef(null, hWnd));

                if (!ok)
                {
                    Utility.ErrLogL("ResetDevice[{0},{1}]",
                        request.DeviceType, request.UniqueCode);
                }
            }
            response.Result = ok;
            return response;
        }

        /// <summary>
        /// ﾀｯﾁﾊﾟﾈﾙｲﾍﾞﾝﾄの通知登録停止を行う
        /// </summary>
        /// <param name="request">要求メッセージ</param>
        /// <returns>応答メッセージ</returns>
        private DriverResponse ReqTouchPanelEventNotifyOff(DriverRequest request)
        {
            DriverResponse response = new DriverResponse();
            bool ok = false;

            ServiceThreadsManager stm = ServiceThreadsManager.GetInstance(request.DeviceType);
            ok = stm.DeregisterTouchEventNotify(request.UniqueCode);

            if (!ok)
            {
                Utility.ErrLogL("ResetDevice[{0},{1}]",
                    request.DeviceType, request.UniqueCode);
            }

            response.Result = ok;

            return response;
        }


        /// <summary>
        /// コマンド送信を行う
        /// </summary>
        /// <param name="request">要求メッセージ</param>
        /// <returns>応答メッセージ</returns>
        private DriverResponse ReqSendCommand(DriverRequest request)
        {
            DriverResponse response = new DriverResponse();
            bool ok = false;
            // Passed by ref, so the array returned in ExValue is whichever one the manager leaves
            // there, not necessarily this 8-byte buffer.
            byte[] rsp = new byte[8];

            // ICでは8バイト、USBでは64バイトまでを格納する

            ServiceThreadsManager stm = ServiceThreadsManager.GetInstance(request.DeviceType);
            // The first extra value is cast straight to byte[] with no type or length check,
            // unlike the other handlers.
            ok = stm.SendCommand(request.UniqueCode, (byte[])(request.ExValue[0]), ref rsp);

            if (!ok)
            {
                Utility.ErrLogL("ResetDevice[{0},{1}]",
                    request.DeviceType, request.UniqueCode);
            }

            response.Result = ok;
            response.ExValue = new object[] { rsp };

            return response;
        }

        /// <summary>
        /// Registers the api error.
        /// For エラー画面表示対応用追加
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        private DriverResponse RegisterApiError(DriverRequest request)
        {
            DriverResponse response = new DriverResponse();

            // Result starts false and is set true only after the argument check and the
            // registration both pass; each failure returns early.
            response.Result = false;

            if (request.ExValue == null || request.ExValue.Length != 1 ||
                 request.ExValue[0].GetType() != typeof(IntPtr))
            {
                Utility.ErrLogL("invalid args[{0}][{1},{2}]",
                     request.ExValue == null ? 0 : request.ExValue.Length, request.DeviceType, request.UniqueCode);
                return response;
            }

            ServiceThreadsManager stm = ServiceThreadsManager.GetInstance(request.DeviceType);
            // The first extra value must be exactly an IntPtr and is wrapped in a HandleRef with
            // no owner before it is passed to the manager.
            if (!stm.RegisterApiError(request.UniqueCode, new HandleRef(null, (IntPtr)request.ExValue[0])))
            {
                Utility.ErrLogL("ResetDevice[{0},{1}]",request.DeviceType, request.UniqueCode);
                return response;
            }
            response.Result = true;
            return response;
        }

        /// <summary>
        /// Unregisters the api error.
        /// For エラー画面表示対応用追加
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        private DriverResponse UnregisterApiError(DriverRequest request)
        {
            DriverResponse response = new DriverResponse();
            
            response.Result = false;

            ServiceThreadsManager stm = ServiceThreadsManager.GetInstance(request.DeviceType);
            // Needs no extra values; only the manager's result decides the reply.
            if (!stm.UnregisterApiError(request.UniqueCode))
            {
                Utility.ErrLogL("ResetDevice[{0},{1}]", request.DeviceType, request.UniqueCode);
                return response;
            }
            response.Result = true;
            return response;
        }

        /// <summary>
        ///  タッチパネルイベントの連続押し抑止を行う
        /// </summary>
        /// <param name="request">要求メッセージ</param>
        /// <returns>応答メッセージ</returns>
        private DriverResponse ReqTPSetRightClickMode(DriverRequest request)
        {
            DriverResponse response = new DriverResponse();
            bool ok = false;

            ServiceThreadsManager stm = ServiceThreadsManager.GetInstance(request.DeviceType);
            // Only UniqueCode is passed, so no extra values from the request reach the manager.
            ok = stm.TPSetRightClickMode(request.UniqueCode);

            if (!ok)
            {
                Utility.ErrLogL("TPSetRightClickMode[{0},{1}]",
                    request.DeviceType, request.UniqueCode);
            }

            response.Result = ok;

            return response;
        }
    }
}

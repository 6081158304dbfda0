/*
 * Drives a USB touch device through the shared MyThread machinery, where the panel's own _id
 * string doubles as the device number that selects its USBRegistryRapper. Start opens the panel if
 * needed and closes it again if opening or preparation fails. It then loads or reuses the registry
 * data in PrepareStart, launches run on a background thread and waits for _fThreadRunning. Device
 * keys are read from the bound panel, and ChangeDeviceID passes a new number from 0 to 3 to the
 * running thread through _newid and ReqCore.
 */
using System;
using SELBELIO;
using System.Runtime.InteropServices;
using GlobalCommon;
using GlobalCommon.DefaultValue;
using GlobalCommon.RegistryRap;
using GlobalCommon.GlobalFunction;
using System.Threading;

namespace TPManager
{
    public class MyThreadUSB : MyThread
    {
        public MyThreadUSB(int index, bool touchEventEnable, HandleRef touchEventTargetHandle)
            : base(index, DeviceTypes.USB, touchEventEnable, touchEventTargetHandle)
        {
        }

        public override bool GetDeviceKeys(ref DeviceKeys keys)
        {
            if (_touchPanel == null)
            {
                Utility.ErrLogL("invalid call[{0}]", _index);
                return false;
            }
            keys.DeviceType = DeviceTypes.USB;
            keys.DeviceID = _touchPanel._id;
            // _id must be a decimal integer string, since int.Parse throws on anything else;
            // SerialEnabled is set true for every USB device.
            keys.DeviceNo = int.Parse(_touchPanel._id);
            keys.UniqueCode = _touchPanel._path;
            keys.SerialEnabled = true;
            keys.IsEEPROM = _touchPanel._isOnEEPROM;
            keys.FirmwareCalibration = _touchPanel._firmwareCalibration;
            return true;
        }

        public override bool ChangeDeviceID(string newid)
        {
            // Checked before the running state; without a bound panel the change is refused.
            if (_touchPanel == null || !_touchPanel._isOnEEPROM)
            {
                Utility.WrnLog("It is only the EEPROM deployment device, that can change DeviceID.");
                return false;
            }

            object[] dmy = new object[] { };

            if (!_fCanCommandExecute)
            {
                Utility.DbgLog("not running[{0},{1}]", _type, _index);
                return false;
            }
            else
            {
                int iNumeric;
                // Only 0 to 3 are accepted: "3" passes, while "4", "-1" or "A" are refused and
                // logged.
                if (!int.TryParse(newid, out iNumeric) || iNumeric < 0 || 4 <= iNumeric)
                {
                    Utility.ErrLogL("NewID is out of range.[Type:{0}, NowID:{1}, NewID:{2}]"
                        , _type, _touchPanel._id, newid);
                    return false;
                }
                else
                {
                    Utility.DbgLog("start[{0},{1}]", _type, _touchPanel._id);
                    // ReqCore receives only the command and an empty argument array, so the new ID
                    // travels in _newid, which has to be set before the request.
                    _newid = newid;
                    bool result = ReqCore(Command.ChangeDeviceID, ref dmy);
                    if (!result)
                    {
                        Utility.ErrLogL("ReqCore err[{0}][{1},{2}]", result, _type, _index);
                        return false;
                    }
                    return true;
                }
            }
        }

        public override bool Start(TouchPanelDevice tp)
        {
            Utility.DbgLog("start[{0},{1}]", _type, tp != null ? tp._path : "null");

            //既に実行中のはずなら、エラー
            if (_touchPanel != null && _fThreadRunning)
            {
                Utility.ErrLogL("already in use[{0},{1},{2},{3}]"
                    , _type, _thread, _touchPanel, _fThreadRunning);
                return false;
            }

            // An already open panel is reused as it is; after the open attempt, the panel must be
            // both open and _available.
            if (!tp.IsOpen())
            {
                tp.Open();
            }
            if (!tp.IsOpen() || !tp._available)
            {
                Utility.ErrLogL("device open err[{0}]", tp._path);
                // Both failure paths before binding close the panel, including one that was
                // already open on entry, so a failed open or preparation does not leave it open.
                tp.Close();
                return false;
            }
            

            if (!PrepareStart(tp) || _regData == null)
            {
                Utility.ErrLogL("PrepareStart err[{0}]", tp._path);
                tp.Close();
                return false;
            }

            // Binding and AfterReloadRegistry happen only after the open and the registry load
            // both succeed; the thread is started after that.
            _touchPanel = tp;
            AfterReloadRegistry();

            _thread = new Thread(new ThreadStart(run));
            _thread.IsBackground = true;
            _thread.Start();

            //threadの立ち上がりをチェックする
            bool started = false;
            int timeoutst = Utility.GetTickCount_UnsignedHalfCycle();
            // Uses the same startup wait as the serial thread: 10 ms polls until _fThreadRunning
            // is set or TIMEOUT_THREAD_RUNNING passes. On timeout, the thread and the open panel
            // are left as they are and only false is returned.
            while (Utility.ElapseGetTickCountUHC(timeoutst) < TIMEOUT_THREAD_RUNNING)
            {
                if (_fThreadRunning)
                {
                    //シリアルチェックribootは既に_fThreadRunning=true
                    Utility.KeyLog("The successful operation start[wait={0}]", Utility.ElapseGetTickCountUHC(timeoutst));
                    started = true;
                    break;
                }
                Thread.Sleep(10);
            }

            return started;
        }

        /// <summary>
        /// startの前処理
        /// USB,serial抽象化のため分岐。Registryが引数次第で必要ない場合は_regDataに代入、戻り値と共に伝える
        /// </summary>
        /// <param name="tp"></param>
        /// <returns></returns>
        protected override bool PrepareStart(TouchPanelDevice tp)
        {
            bool ok = true;
            try
            {
                int deviceNo = int.Parse(tp._id);
                // Registry data is reused without reloading when the number matches. With
                // _regData.DeviceNo 2 and tp._id "2", nothing is loaded, while "3" builds and
                // loads a new USBRegistryRapper.
                if (_regData != null && _regData.DeviceNo == deviceNo)
                {
                    Utility.DbgLog("same regno[{0}=={1}]", _regData.DeviceNo, deviceNo);
                }
                else
                {
                    Utility.DbgLog("create registry[{0}]", deviceNo);
                    //使用する分、DeviceNo指定でRegistgryのクラスを作る。
                    RegistryRapper rr = new USBRegistryRapper(deviceNo);
                    if (rr.LoadRegistry())
                    {
                        _regData = rr;
                    }
                    else
                    {
                        Utility.ErrLogH("LoadRegistry err[{0}]", deviceNo);
                        // On a failed load the previous _regData is kept, but the false result
                        // still makes Start close the panel and stop.
                        ok = false;
                    }
                }
                return ok;
            }
            catch (Exception)
            {
                // Catches int.Parse failing on a null or non-numeric _id, and any exception from
                // the registry load, and turns them into a plain false.
                return false;
            }
        }
    }
}

/*
 * Drives a serial touch device through the shared MyThread machinery, with its settings held in a
 * SerialRegistryRapper keyed by the thread's index. The constructor loads that registry data once,
 * and PrepareStart loads it again on every Start; whenever loading fails, _regData is left null
 * and the key getters refuse to answer. Start binds the panel, calls AfterReloadRegistry, launches
 * run on a background thread and waits for _fThreadRunning. The driver counts as enabled only when
 * the base check and the registry's UsefulFlag agree, and DeviceID changes are always refused.
 */
using SELBELIO;
using System.Runtime.InteropServices;
using GlobalCommon;
using GlobalCommon.DefaultValue;
using GlobalCommon.RegistryRap;
using GlobalCommon.GlobalFunction;
using System.Threading;
using System.ComponentModel;

namespace TPManager
{
    /// <summary>
    /// Serialタッチデバイスのスレッドクラス
    /// 一部、引数少ないときは自身が保持するregistry情報で返却するように二つのクラスで微妙に関数の引数違う
    /// 主にDriverEnableチェック処理の問題
    /// </summary>
    public class MyThreadSerial : MyThread
    {
        /// <summary>
        /// The result is true only when base._fDriverEnable and UsefulFlag are both true; any other
        /// combination yields false.
        /// </summary>
        protected override bool _fDriverEnable
        {
            get
            {
                if (base._fDriverEnable)
                {
                    if (!((SerialRegistryRapper)_regData).UsefulFlag) //Enableの状態も使用しない設定なら、論理的に接続されていない
                    {
                        return false;
                    }
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="index"></param>
        /// <param name="touchEventEnable"></param>
        /// <param name="touchEventTargetHandle"></param>
        public MyThreadSerial(int index, bool touchEventEnable, HandleRef touchEventTargetHandle)
            : base(index, DeviceTypes.SERIAL, touchEventEnable, touchEventTargetHandle)
        {
            //Serial
            SerialRegistryRapper srr = new SerialRegistryRapper(index);
            // A failed load leaves _regData null rather than a partly loaded object, so both key
            // getters return false until a later PrepareStart succeeds.
            if (srr.LoadRegistry())
            {
                _regData = srr;
            }
            else
            {
                Utility.ErrLogH("LoadRegistry err[{0}]", index);
                _regData = null;
            }
        }

        /// <summary>
        /// デバイスキー情報取得
        /// </summary>
        /// <param name="keys"></param>
        /// <returns></returns>
        public override bool GetDeviceKeys(ref DeviceKeys keys)
        {
            if (_regData == null)
            {
                Utility.ErrLogL("invalid call[{0}]", _index);
                return false;
            }

            // This is an exact type comparison, so a subclass of SerialRegistryRapper would also
            // be rejected here.
            if (_regData.GetType() != typeof(SerialRegistryRapper))
            {
                Utility.ErrLogL("invalid registry _type[{0},{1}][{2}]", _regData.GetType(), typeof(SerialRegistryRapper), _index);
                return false;
            }

            // The registry checks come first, so a thread with valid registry data but no bound
            // panel still fails below, with the same message as a missing registry.
            SerialRegistryRapper sr = (SerialRegistryRapper)_regData;

            //SerialThreadはタッチパネルが見つかろうが見つかるまいが作成されており、実際にタッチイベントを出すかの判断を他で行うのを良しとしている。
            if (_touchPanel == null)
            {
                Utility.ErrLogL("invalid call[{0}]", _index);
                return false;
            }
            // DeviceID and UniqueCode both carry the port name. DeviceNo comes from the registry,
            // whereas GetDeviceKeysWithoutTP uses _index. FirmwareCalibration comes from this
            // thread's field rather than from the panel.
            keys.DeviceID = sr.SerialPortName;
            keys.DeviceNo = sr.DeviceNo;
            keys.DeviceType = DeviceTypes.SERIAL;
            keys.FirmwareCalibration = _fFirmwareCalibration;
            keys.IsEEPROM = _touchPanel._isOnEEPROM;
            keys.SerialEnabled = sr.UsefulFlag;
            keys.UniqueCode = sr.SerialPortName;
            return true;
        }

        /// <summary>
        /// タッチパネル本体を参照しないデバイスキー情報取得
        /// </summary>
        /// <param name="keys"></param>
        /// <returns></returns>
        public bool GetDeviceKeysWithoutTP(ref DeviceKeys keys)
        {
            if (_regData == null)
            {
                Utility.ErrLogL("invalid call[{0}]", _index);
                return false;
            }

            if (_regData.GetType() != typeof(SerialRegistryRapper))
            {
                Utility.ErrLogL("invalid registry _type[{0},{1}][{2}]", _regData.GetType(), typeof(SerialRegistryRapper), _index);
                return false;
            }

            SerialRegistryRapper sr = (SerialRegistryRapper)_regData;

            // Only five fields are written. FirmwareCalibration and IsEEPROM keep whatever the
            // caller's struct already held, which lets this run before any panel is bound.
            keys.DeviceType = DeviceTypes.SERIAL;
            keys.DeviceID = sr.SerialPortName;
            keys.DeviceNo = _index;
            keys.UniqueCode = sr.SerialPortName;
            keys.SerialEnabled = sr.UsefulFlag;
            return true;
        }

        /// <summary>
        /// DeviceIDの変更。Serialデバイスは非対応のため常にfalseを返す
        /// </summary>
        /// <param name="newid"></param>
        /// <returns></returns>
        public override bool ChangeDeviceID(string newid)
        {
            // Whatever the bound panel reports, and without one, a serial device always returns
            // false.
            if (_touchPanel == null || !_touchPanel._isOnEEPROM)
            {
                Utility.WrnLog("It is only the EEPROM deployment device, that can change DeviceID. And I am serial...");
                return false;
            }

            // This is reached only when a panel is bound and reports EEPROM; the message differs
            // from the first branch, but the result is the same.
            Utility.WrnLog("Serial devices was not support is ChangeDeviceID.");

            return false;
        }

        /// <summary>
        /// 開始処理
        /// </summary>
        /// <param name="tp"></param>
        /// <returns></returns>
        public override bool Start(TouchPanelDevice tp)
        {
            // tp may be null in the logs; the serial path neither opens nor checks the device.
            Utility.DbgLog("start[{0},{1}]", _type, tp != null ? tp._path : "null");

            //既に実行中のはずなら、エラー
            if (_touchPanel != null && _fThreadRunning)
            {
                // Rejection needs both a bound panel and a running thread, so a panel left bound
                // by a thread that has stopped does not block a restart.
                Utility.ErrLogL("already in use[{0},{1},{2},{3}]"
                    , _type, _thread, _touchPanel, _fThreadRunning);
                return false;
            }

            // PrepareStart reloads the registry every time, so a Start after the registry was
            // edited picks up the new values; on failure nothing is bound and no thread is
            // created.
            if (!PrepareStart(tp) || _regData == null)
            {
                Utility.ErrLogL("PrepareStart err[{0}]", tp != null ? tp._path : "null");
                return false;
            }

            // The panel is bound and AfterReloadRegistry is called before the thread is created,
            // so both the panel and the fresh registry data are in place when run is started.
            _touchPanel = tp;
            AfterReloadRegistry();

            _thread = new Thread(new ThreadStart(run));
            _thread.IsBackground = true;
            _thread.Start();

            //threadの立ち上がりをチェックする
            bool started = false;
            // Polls every 10 ms until _fThreadRunning turns true or TIMEOUT_THREAD_RUNNING passes,
            // measured with the half-cycle tick helpers. For example, a flag set after about 30 ms
            // ends the loop after roughly three sleeps and logs a wait near 30.
            int timeoutst = Utility.GetTickCount_UnsignedHalfCycle();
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

            // On timeout the thread is left running and the panel stays bound; only the return
            // value reports false.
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
            //レジストリでSerial用の処理。Deviceはさして重要でなく、_indexに対応したレジストリを持っておけば宜しく、
            //只レジストリが見つからなかったときは、デフォルトのレジストリを故意につくって、Threadに放り込む意味はある
            //DeviceNOがRegistryになければ、作られる
            //Description:"
            //If DeviceNo does not exist in the registry, a made registry instance is set for a thread instance."

            _regData = new SerialRegistryRapper(_index);
            // A fresh instance replaces any earlier _regData before loading, so a failed load
            // drops the previous data instead of keeping it.
            if (!_regData.LoadRegistry())
            {
                Utility.ErrLogH("LoadRegistry err[{0}]", _index);
                _regData = null;
                return false;
            }
            return true;
        }
    }
}

/*
 * Manages a fixed pool of four touch-panel device threads for the USB and serial transports, with
 * a static factory that returns the transport's own instance for a device type. Callers name a
 * device by the unique code given at attach. Each public I/O method maps that code to its slot's
 * thread, passes the request on, and turns a missing thread or a failed call into a logged false.
 * The touch-event settings live in arrays that use the same slot index as mythread. Derived
 * classes supply start, reboot, registry reload and single-key lookup, while Stop and the key list
 * walk the slots in index order.
 */
#define _THREAD_ENABLE_
#define _USE_STOCK_COMMEND_

using System;
using System.Diagnostics;
using System.Text;            //DEBUG
using System.Windows.Forms;
using GlobalCommon;
using GlobalCommon.GlobalFunction;
using SELBELIO;
using GlobalCommon.Win32Rap;
using System.Drawing;         //Image
using System.Drawing.Imaging; //ImageFormat
using System.Runtime.InteropServices;

using GlobalCommon.ProcessConnection;

namespace TPManager
{
    public abstract class ServiceThreadsManager
    {
        /// <summary>
        /// One thread object per device slot; the array starts with four null elements, and the
        /// constructor below fills only the two settings arrays, not these entries.
        /// </summary>
        protected MyThread[] mythread = new MyThread[4];
        /// <summary>
        /// Per-slot copy of the touch-event enable flag, kept at the same index as mythread so a
        /// slot's setting can be read without going through its thread.
        /// </summary>
        protected bool[] TouchEventEnable = new bool[4];
        /// <summary>
        /// Per-slot window handle for touch-event notification; a HandleRef with IntPtr.Zero means
        /// no target is registered.
        /// </summary>
        protected HandleRef[] TouchEventTargetHandle = new HandleRef[4];

        public ServiceThreadsManager()
        {
            // Every slot starts with touch events enabled and no notification target, which is the
            // same zero handle that DeregisterTouchEventNotify later restores.
            for (int i = 0; i < 4; ++i)
            {
                TouchEventEnable[i] = true;
                TouchEventTargetHandle[i] = new HandleRef(null, System.IntPtr.Zero);
            }
        }

        /// <summary>
        /// 仮想HID(マウスデリバリ)モード切り替え設定
        /// </summary>
        /// <param name="VHIDMode">マウスデリバリ:true/通常:false</param>
        public void SetVHIDMode(bool VHIDMode)
        {
            // Only threads flagged as running get the new mode; a stopped slot keeps whatever mode
            // it had and does not pick this call up when it starts again.
            foreach (MyThread mt in mythread)
            {
                if (mt._fThreadRunning)
                {
                    mt.SetVHIDMode(VHIDMode);
                }
            }
        }

        #region 「インスタンス取得」
        /// <summary>
        /// 「インスタンス取得」
        /// <para>{概要} other class can access this class</para>
        /// </summary>
        public static ServiceThreadsManager GetInstance(GlobalCommon.DefaultValue.DeviceTypes type)
        {
            ServiceThreadsManager instance = null;
            // Only USB and SERIAL map to an instance, and each goes through its own class's
            // GetInstance. Any other enum value throws ArgumentOutOfRangeException instead of
            // returning null.
            switch (type)
            {
                case GlobalCommon.DefaultValue.DeviceTypes.USB:
                    instance = ServiceThreadsManagerUSB.GetInstance();
                    break;

                case GlobalCommon.DefaultValue.DeviceTypes.SERIAL:
                    instance = ServiceThreadsManagerSerial.GetInstance();
                    break;

                default:
                    throw new System.ArgumentOutOfRangeException();
            }

            return instance;
        }
        
        #endregion

        #region "スレッド取得"
        /// <summary>Get thread instance[GUID base]
        /// <para>スレッド(GUIDベース)を取得</para>
        /// </summary>
        /// <param name="UniqueCode">ユニークコード</param>
        /// <returns></returns>
        protected MyThread GetDeviceThread(string UniqueCode)
        {
            MyThread thread = null;

            // Matching is an exact, case-sensitive string compare on the first slot that matches.
            // Slots without a code (empty while no panel is bound) are skipped. A stopped thread
            // that still holds its code is still returned, so callers that need a live device must
            // also check _fThreadRunning.
            foreach (MyThread mt in mythread)
            {
                string s = mt.GetUniqueCode();
                if (!String.IsNullOrEmpty(s) && s.Equals(UniqueCode))
                {
                    thread = mt;
                    break;
                }
            }

            return thread;
        }

        /// <summary>Get thread instance[index base]
        /// <para>スレッド(インデックスベース)を取得</para>
        /// </summary>
        /// <param name="index">index</param>
        /// <returns></returns>
        protected MyThread GetDeviceThread(int index)
        {
            // Valid indexes are 0 to Length-1, so with four slots an index of 4 or -1 is logged
            // and gives null rather than throwing IndexOutOfRangeException.
            if (index < 0 || mythread.Length <= index)
            {
                Utility.ErrLogL("out of bounds err[{0},{1}]", index, mythread.Length);
                return null;
            }

            return mythread[index];
        }

        //find thread which is not work[1st found instance]
        /// <summary>Get 1st unusing thread instance
        /// <para>未使用スレッドを取得(最初に得られたもの)</para>
        /// </summary>
        /// <returns></returns>
        protected MyThread GetFreeDeviceThread()
        {
            MyThread thread = null;

            foreach (MyThread mt in mythread)
            {
                string s = mt.GetUniqueCode();
                // A slot counts as free when it has no unique code or when its thread is not
                // running. A stopped thread that still holds an old code can therefore be handed
                // out again. Null comes back only when all four slots have a code and are running.
                if ( (s == null || s.Length <= 0) || mt._fThreadRunning == false)
                {
                    thread = mt;
                    break;
                }
            }

            return thread;
        }

        /// <summary>Check is alive thread
        /// <para>スレッドが生きているかを確認</para>
        /// </summary>
        /// <param name="unique">Unique Code</param>
        /// <returns></returns>
        protected bool IsRunningThread(string unique)
        {
            // Unlike the public I/O methods, this also requires the running flag, so a stopped
            // slot that keeps its code reports false here.
            MyThread thread = GetDeviceThread(unique);
            
            if (thread != null && thread._fThreadRunning == true)
            {
                return true;
            }
            return false;
        }
        #endregion
        
        #region "スレッド制御"
        /// <summary>Stop threads
        /// <para>スレッド停止</para>
        /// </summary>
        /// <returns></returns>
        public bool Stop()
        {
            bool rc = true;
            bool ret;

            Utility.DbgLog("start");

            try
            {
                //実行中のスレッドをすべて停止
                for (int i = 0; i < 4; i++ )
                {
                    MyThread thread = GetDeviceThread(i);

                    if (thread != null && thread._fThreadRunning == true)
                    {
                        ret = thread.Stop();
                        if (ret == false)
                        {
                            Utility.ErrLogL("Stop err[{0}]", ret);
                            rc = false;
                            break;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Utility.ErrLogH("Exception[{0}][{1}]",
                                ex.Message, ex.StackTrace);
                return false;
            }

            return rc;
        }
        #endregion

        #region "[I/O] TouchPanel I/F"
        /// <summary>Get device status
        /// <para>デバイス状態を取得</para>
        /// </summary>
        /// <param name="unique">アタッチ時に割り当てたユニークコード</param>
        /// <param name="state">タッチパネル状態構造体</param>
        /// <returns></returns>
        public bool GetDeviceState(string unique, ref DeviceActivation state)
        {
            Utility.DbgLog("start[{0}]", unique);

            // Each I/O method below follows the same pattern: look up by unique code, return false
            // if the lookup finds nothing, and otherwise return false if the thread call fails.
            // The thread's running flag is not checked here, so it is up to the thread call to
            // handle a stopped device.
            MyThread thread = GetDeviceThread(unique);
            if (thread == null)
            {
                Utility.ErrLogL("GetDeviceThread err[{0},{1}]", thread, unique);
                return false;
            }

            // state is passed by ref so the thread fills the caller's struct in place; on failure
            // the caller should not rely on its contents.
            bool ret = thread.GetDeviceState(ref state);
            if (ret == false)
            {
                Utility.ErrLogL("GetDeviceState err[{0},{1}]", ret, unique);
                return false;
            }
            return true;
        }

        /// <summary>The current touch mode is changed
        /// <para>現在のRAWモードを更新する</para>
        /// </summary>
        /// <param name="unique">アタッチ時に割り当てたユニークコード</param>
        /// <param name="raw">タッチパネルの動作モード</param>
        /// <returns></returns>
        public bool ChangeRunningMode(string unique, RawMode raw)
        {
            Utility.DbgLog("start[{0}]", unique);

            MyThread thread = GetDeviceThread(unique);
            if (thread == null)
            {
                Utility.ErrLogL("GetDeviceThread err[{0},{1}]", thread, unique);
                return false;
            }

            // The mode is applied only to the thread bound to this code; other slots keep their
            // current mode.
            bool ret = thread.ChangeRunningMode(raw);
            if (ret == false)
            {
                Utility.ErrLogL("ChangeRunningMode err[{0},{1}]", ret, unique);
                return false;
            }
            return true;
        }

        /// <summary>Start calibration
        /// <para>キャリブレーションを開始する</para>
        /// </summary>
        /// <param name="unique">アタッチ時に割り当てたユニークコード</param>
        /// <returns></returns>
        public bool StartCalibration(string unique)
        {
            Utility.DbgLog("start[{0}]", unique);

            MyThread thread = GetDeviceThread(unique);
            if (thread == null)
            {
                Utility.ErrLogL("GetDeviceThread err[{0},{1}]", thread, unique);
                return false;
            }

            bool ret = thread.StartCalibration();
            if (ret == false)
            {
                Utility.ErrLogL("StartCalibration err[{0},{1}]", ret, unique);
                return false;
            }
            return true;
        }

        /// <summary>Change Setup Calibration mode
        /// <para>セットアップキャリブレーションモードに切り替える</para>
        /// </summary>
        /// <param name="unique">アタッチ時に割り当てたユニークコード</param>
        /// <returns></returns>
        public bool SetupCalibration(string unique)
        {
            Utility.DbgLog("start[{0}]", unique);

            MyThread thread = GetDeviceThread(unique);
            if (thread == null)
            {
                Utility.ErrLogL("GetDeviceThread err[{0},{1}]", thread, unique);
                return false;
            }

            bool ret = thread.SetupCalibration();
            if (ret == false)
            {
                Utility.ErrLogL("SetupCalibration err[{0},{1}]", ret, unique);
                return false;
            }
            return true;
        }

        /// <summary>Setup Calibration dataset[Manual]
        /// <para>セットアップキャリブレーションデータを書き込む[手動]</para>
        /// </summary>
        /// <param name="unique">アタッチ時に割り当てたユニークコード</param>
        /// <param name="calibData">キャリブレーションデータ</param>
        /// <returns></returns>
        public bool SetupCalibrationManual(string unique, ref W32Struct.TPD_EEPROM_LOAD_DATA calibData)
        {
            Utility.DbgLog("start[{0}]", unique);

            MyThread thread = GetDeviceThread(unique);
            if (thread == null)
            {
                Utility.ErrLogL("GetDeviceThread err[{0},{1}]", thread, unique);
                return false;
            }

            // calibData goes to the thread by ref, so any values the thread writes back into the
            // struct reach the caller.
            bool ret = thread.SetupCalibrationManual(ref calibData);
            if (ret == false)
            {
                Utility.ErrLogL("SetupCalibrationManual err[{0},{1}]", ret, unique);
                return false;
            }
            return true;
        }

        /// <summary>Load or Write calibration
        /// <para>キャリブレーションデータを読み書きする</para>
        /// </summary>
        /// <param name="unique">アタッチ時に割り当てたユニークコード</param>
        /// <param name="calibData">キャリブレーションデータ</param>
        /// <returns></returns>
        public bool LoadCalibration(string unique, ref W32Struct.TPD_EEPROM_LOAD_DATA calibData)
        {
            Utility.DbgLog("start[{0}]", unique);

            MyThread thread = GetDeviceThread(unique);
            if (thread == null)
            {
                Utility.ErrLogL("GetDeviceThread err[{0},{1}]", thread, unique);
                return false;
            }

            // The same ref struct serves for reading and writing, so whether the call loads or
            // stores is left to the thread; the wrapper only reports success.
            bool ret = thread.LoadCalibration(ref calibData);
            if (ret == false)
            {
                Utility.ErrLogL("LoadCalibration err[{0},{1}]", ret, unique);
                return false;
            }
            return true;
        }

        /// <summary>Reset the device
        /// <para>デバイスのリセット</para>
        /// </summary>
        /// <param name="unique">アタッチ時に割り当てたユニークコード</param>
        /// <returns></returns>
        public bool ResetDevice(string unique)
        {
            Utility.DbgLog("start[{0}]", unique);

            MyThread thread = GetDeviceThread(unique);
            if (thread == null)
            {
                Utility.ErrLogL("GetDeviceThread err[{0},{1}]", thread, unique);
                return false;
            }

            bool ret = thread.ResetDevice();
            if (ret == false)
            {
                Utility.ErrLogL("ResetDevice err[{0},{1}]", ret, unique);
                return false;
            }
            return true;
        }

        public bool ChangeDeviceID(string unique, string newid)
        {
            Utility.DbgLog("start[{0}]", unique);

            MyThread thread = GetDeviceThread(unique);
            if (thread == null)
            {
                Utility.ErrLogL("GetDeviceThread err[{0},{1}]", thread, unique);
                return false;
            }

            // newid is passed as given, with no check here. The lookup uses the old code, so later
            // calls must use whatever code the thread reports after the change.
            bool ret = thread.ChangeDeviceID(newid);
            if (ret == false)
            {
                Utility.ErrLogL("ChangeDeviceID err[{0},{1}]", ret, unique);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Send command to driver
        /// </summary>
        /// <param name="unique">アタッチ時に割り当てたユニークコード</param>
        /// <param name="Request">command request</param>
        /// <param name="CmdResult">command result</param>
        /// <returns></returns>
        public bool SendCommand(string unique, byte[] Request, ref byte[] CmdResult)
        {
            Utility.DbgLog("start[{0}]", unique);

            MyThread thread = GetDeviceThread(unique);
            if (thread == null)
            {
                Utility.ErrLogL("GetDeviceThread err[{0},{1}]", thread, unique);
                return false;
            }

            // CmdResult is passed by ref so the thread can supply or replace the result buffer;
            // the caller should read it only when the method returns true.
            bool ret = thread.SendCommand(Request, ref CmdResult);
            if (ret == false)
            {
                Utility.ErrLogL("SendCommand err[{0},{1}]", ret, unique);
                return false;
            }
            return true;
        }
        #endregion

        #region "[I/O] Notify to exceptional event"
        /// <summary>Register error handle
        /// <para>エラーイベント通知ハンドラの登録</para>
        /// </summary>
        /// <param name="unique">アタッチ時に割り当てたユニークコード</param>
        /// <param name="handle">win32 handle</param>
        /// <returns></returns>
        public virtual bool RegisterApiError(string unique, HandleRef handle)
        {
            // The base version does nothing and reports success, so a transport that does not
            // override it accepts error-handler registration without storing the handle.
            return true;
        }

        /// <summary>Remove error handle
        /// <para>エラーイベント通知ハンドラの解除</para>
        /// </summary>
        /// <param name="unique">アタッチ時に割り当てたユニークコード</param>
        /// <returns></returns>
        public virtual bool UnregisterApiError(string unique)
        {
            // Like registration, the base removal is a no-op that always returns true.
            return true;
        }
        #endregion

        #region "[I/O] TouchPanel control"
        /// <summary>
        /// タッチパネルの右クリックモードへの切り戻し
        /// </summary>
        /// <param name="unique">アタッチ時に割り当てたユニークコード</param>
        /// <returns></returns>
        public bool TPSetRightClickMode(string unique)
        {
            Utility.DbgLog("start[{0}]", unique);

            MyThread thread = GetDeviceThread(unique);
            if (thread == null)
            {
                Utility.ErrLogL("GetDeviceThread err[{0},{1}]", thread, unique);
                return false;
            }

            // A failure is logged under the ResetDevice label even though the call is
            // TPSetRightClickMode.
            bool ret = thread.TPSetRightClickMode();
            if (ret == false)
            {
                Utility.ErrLogL("ResetDevice err[{0},{1}]", ret, unique);
                return false;
            }
            return true;
        }
        #endregion

        #region "[Control] TouchEvent "
        /// <summary>
        /// Touch-event control goes to the thread that runs the device. The per-slot
        /// TouchEventEnable and TouchEventTargetHandle arrays above keep the setting of each slot.
        /// </summary>
        public bool GetTouchEventStatus(string unique, out bool enable)
        {
            MyThread thread = GetDeviceThread(unique);
            // If no thread has the code, enable is set to false and the method returns false, so
            // the out value means something only when the return is true.
            enable = thread != null && thread.TouchEventEnable;
            return thread != null;
        }
        public bool SetTouchEventStatus(string unique, bool enable)
        {
            // The slot index is found from the thread object itself, so the write below reaches
            // the same index in both the thread and the TouchEventEnable array.
            int i = Array.IndexOf(mythread, GetDeviceThread(unique));
            if (i < 0)
                return false;
            // The flag is written to the thread and to the manager's copy in one assignment so the
            // two stay the same for this slot.
            TouchEventEnable[i] = mythread[i].TouchEventEnable = enable;
            return true;
        }
        public bool RegisterTouchEventNotify(string unique, HandleRef handle)
        {
            int i = Array.IndexOf(mythread, GetDeviceThread(unique));
            if (i < 0)
                return false;
            // The handle is stored in the thread and in the manager's array; registering again
            // simply replaces the previous target.
            TouchEventTargetHandle[i] = mythread[i].TouchEventTargetHandle = handle;
            return true;
        }
        public bool DeregisterTouchEventNotify(string unique)
        {
            // Removal is registration of a zero handle, which puts the slot back to the state the
            // constructor set.
            return RegisterTouchEventNotify(unique, new HandleRef(null, System.IntPtr.Zero));
        }
        #endregion

        #region "[Control] System control"
        /// <summary>
        /// System-level operations are transport specific and have no shared default; the key
        /// list is that of the running threads (DeviceNo -1 for a slot without one).
        /// </summary>
        public abstract bool Reboot();
        public DeviceKeys[] GetDeviceKeyList(bool available)
        {
            // The result always has one entry per slot, and its index is the slot index, not a
            // packed list of devices.
            DeviceKeys[] list = new DeviceKeys[mythread.Length];
            for (int i = 0; i < mythread.Length; i++)
            {
                // A slot gets DeviceNo -1 if its thread is not running, if available is true and
                // the device is not running, or if GetDeviceKeys fails. The short-circuit order
                // means GetDeviceKeys is called only for slots that pass the first two checks. For
                // example, with available true, a slot whose thread runs but whose device is
                // stopped is marked -1 without being queried.
                if (!mythread[i]._fThreadRunning || (available && !mythread[i]._fDeviceRunning) || !mythread[i].GetDeviceKeys(ref list[i]))
                {
                    list[i].DeviceNo = -1;
                }
            }
            return list;
        }
        /// <summary>
        /// regno is taken alongside the unique code by these transport-specific operations; how it
        /// is used is left to each derived class.
        /// </summary>
        public abstract bool GetDeviceKey(string unique, int regno, ref DeviceKeys keys);
        public abstract bool Start(string unique, int regno);
        public abstract bool ReloadRegistry(string unique, int regno);
        #endregion

    }
}

/*
 * Turns touch-panel samples given in 0..1023 panel units into mouse input for the OS and, when a
 * window handle is set, into a posted touch message. SendEvent is the entry point. Moves go
 * straight out, while presses and releases pass through PreSendEvent (lock, rotation, calibration,
 * edge acceleration, screen mapping, stabilization, click throttling, long-press right click,
 * deferred lift-off) before SendEvent_Core emits them through VHID or SendInput. The reg setter
 * must run first, since the main paths return early while reg is null. _lastStat and
 * _rightChangeFlag are shared across calls and with timer callbacks that run on thread-pool
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;   // Point
using System.Runtime.InteropServices;   // HandleRef
using System.Threading;
using System.Windows.Forms;
using System.Timers;

using GlobalCommon;
using DefaultValue = GlobalCommon.DefaultValue;
using GlobalCommon.GlobalFunction;
using GlobalCommon.IniData;
using GlobalCommon.RegistryRap;
using GlobalCommon.Win32Rap;
using static GlobalCommon.Win32Rap.W32Struct;

namespace TPManager
{
    /// <summary> マウスイベント送信クラス</summary>
    public class Mouse
    {
        #region 定数
        /// <summary>OS指定用参照値の既定値</summary>
        private const int ABSOLUTENUM = 65535;
        /// <summary>座標オフセット</summary>
        private const int POINT_OFFSET = 0;
        /// <summary>移動発生</summary>
        private const int MOUSE_MOVE = W32FixedValue.MOUSEEVENTF_MOVED;
        /// <summary>マウスの左ボタンが押下された</summary>
        private const int MOUSE_CLICK_DOWN = W32FixedValue.MOUSEEVENTF_LEFTDOWN;
        /// <summary>マウスの左ボタンが離された</summary>
        private const int MOUSE_CLICK_UP = W32FixedValue.MOUSEEVENTF_LEFTUP;
        /// <summary>マウスの右ボタンが押下された</summary>
        private const int MOUSE_CLICK_RIGHT_DOWN = W32FixedValue.MOUSEEVENTF_RIGHTDOWN;
        /// <summary>マウスの右ボタンが離された</summary>
        private const int MOUSE_CLICK_RIGHT_UP = W32FixedValue.MOUSEEVENTF_RIGHTUP;
        /// <summary>絶対座標</summary>
        private const int MOUSE_ABSOLUTE = W32FixedValue.MOUSEEVENTF_ABSOLUTE;
        /// <summary>タッチイベント通知メッセージ</summary>
        private const uint MSG_TOUCHEVENT = W32FixedValue.TPTouchEvent;
        #endregion

        /// <summary>
        /// Long-press right-click states driven by PreSendEvent STEP.8. NoFlag becomes PreWaiting
        /// on the first held event, and PreWaiting becomes Waiting once RightClickThreshold ms pass
        /// inside the allowed box. RightClickChanging_Elapsed sets Concluded after eight cursor
        /// steps. Leaving the box gives Disconcluded, and a release or a concluded right release
        /// returns the state to NoFlag.
        /// </summary>
        private enum RightClickChangeFlag
        {
            /// <summary>フラグ無し</summary>
            NoFlag,		
            /// <summary>待機実施前</summary>
            PreWaiting,
            /// <summary>待機中</summary>
            Waiting,
            /// <summary>待機完了</summary>
            Concluded,
            /// <summary>待機不成立</summary>
            Disconcluded
        }
        /// <summary>
        /// Written both by PreSendEvent and by the RightClickChanging timer callback, so its value
        /// can change between two calls of SendEvent.
        /// </summary>
        private RightClickChangeFlag _rightChangeFlag;

        /// <summary>
        /// Outcome of PreSendEvent that SendEvent switches on. GoSend emits normally and NotSend
        /// emits nothing. RightWaiting still sends the cursor position but holds back any button
        /// change. RightDisconclude injects the left press that was held back while a long press
        /// was pending.
        /// </summary>
        private enum PreSendResult { GoSend, NotSend, RightWaiting, RightDisconclude };
        /// <summary>キャリブレーションデータ</summary>
        public RegistryRapper reg
        {
            // Replaces _reg with a fresh serial or USB wrapper for slot 0, copies the given value
            // into it, then derives regRoot, the cursor manager for that device type and the timer
            // intervals. The switch has no default, so any other DeviceType keeps the previous
            // _reg as the copy target.
            set
            {
                switch (value.DeviceType)
                {
                    case DefaultValue.DeviceTypes.SERIAL: 
                        _reg = new SerialRegistryRapper(0); 
                        break;
                    case DefaultValue.DeviceTypes.USB: 
                        _reg = new USBRegistryRapper(0); 
                        break;
                }
                value.FullCopy(ref _reg, false);
                regRoot = _reg.GetRootValue();
                _cursorManager = CursorManager.GetInstance(value.DeviceType);

                // reg here reads back through the getter, so these values come from the copied
                // _reg. LiftTime is used directly as milliseconds for both lift-off timers. A zero
                // or negative LiftTime leaves the 10 ms set in the constructor.
                if (reg.LiftEnable && 0 < reg.LiftTime)
                {
                    LiftOffTimer.Interval = reg.LiftTime;
                    LiftOffTimer_Right.Interval = reg.LiftTime;
                }
                // The step is one eighth of RightClickTime because RightClickChanging_Elapsed
                // concludes at step 8. For example, RightClickTime 1000 gives a 125 ms step, so a
                // long press concludes about one second after Waiting starts.
                if (0 < regRoot.RightClickTime)
                {
                    // 右クリック状態表示カーソル切替間隔
                    RightClickChanging.Interval = (regRoot.RightClickTime / 8);
                }

                // When the 4-point override applies without EEPROM data, MouseCalibration reads
                // only corner points 0, 2, 6 and 8, so the 5-point expansion below is not needed
                // and is skipped.
                if (DefaultValue.GlobalFixValue.Calibration4ptOverride && !reg.EEPROMEnable)
                {
                    return;
                }

                // Only a 5-point set is changed here. VirtualCalPoint_for5 fills the missing
                // entries so the 9-point cell logic in MouseCalibration can read all nine. 4-point
                // and 9-point sets are used as stored.
                switch (_reg.PointCount)
                {
                    case 5:
                        // 疑似5点校正圧縮
                        VirtualCalPoint_for5();
                        break;
                    case 4:
                        break;
                    case 9:
                        break;
                }
            }
            get
            {
                return _reg;
            }
        }
        /// <summary>
        /// Wrapper built by the setter; every other member reads it through reg, and
        /// VirtualCalPoint_for5 writes into its calibration arrays.
        /// </summary>
        private RegistryRapper _reg;
        /// <summary>右クリック相当処理要求セット メソッド</summary>
        public bool TPSetRightClickMode
        {
            // Set from outside this class. SendEvent uses it to turn a pending long press, or the
            // next permitted left press, into a right press, then clears it.
            get;
            set;
        }

        /// <summary>
        /// Root-level settings (double touch, right-click enable, time, threshold and box) taken
        /// from _reg by the setter. PreSendEvent reads it only after its null check on reg.
        /// </summary>
        private RegistryRootValue regRoot;

        /// <summary>
        /// Times the pre-wait before a long press can start (PreWaiting). It is then restarted to
        /// time the cursor animation that RightClickChanging_Elapsed divides into steps.
        /// </summary>
        private Stopwatch _rightButtonWaitLimit = new Stopwatch();
        /// <summary>
        /// Tick of the last button change that SendEvent added to a batch. STEP.7 measures from it
        /// with Utility.ElapseGetTickCountUHC to drop presses that arrive within ClickThroughTime.
        /// </summary>
        private int _lastButtonTime = Utility.GetTickCount_UnsignedHalfCycle();
        private int _lastReleaseTime = Utility.GetTickCount_UnsignedHalfCycle();
        /// <summary>最後に送信したイベント</summary>
        public MouseButtonState _lastStat = MouseButtonState.Release;
        /// <summary>最後に送信したマウス座標</summary>
        private int _lastX = -1;
        /// <summary>最後に送信したマウス座標</summary>
        private int _lastY = -1;
        /// <summary>最後に送信したマウス座標</summary>
        private int _lastX_tmp = -1;
        /// <summary>最後に送信したマウス座標</summary>
        private int _lastY_tmp = -1;
        /// <summary>最後に右クリック要求を受けた時保存するマウス座標</summary>
        private int _rightStartX = -1;
        /// <summary>最後に右クリック要求を受けた時保存するマウス座標</summary>
        private int _rightStartY = -1;

        /// <summary>IniManagerクラスのインスタンス</summary>
        private IniManager inidata = IniManager.GetInstance();
        /// <summary>最後に押した時のポインタ位置が操作範囲外か</summary>
        private bool _lastPressPoint = true;

        /// <summary>LockController クラスのインスタンス作成</summary>
        private LockController _lockController = LockController.GetInstance();
        /// <summary>パネル検出タイマー</summary>
        private System.Timers.Timer LiftOffTimer = new System.Timers.Timer();
        /// <summary>右クリックパネル検出タイマー</summary>
        private System.Timers.Timer LiftOffTimer_Right = new System.Timers.Timer();
        /// <summary>右クリック状態表示カーソル切替タイマー</summary>
        private System.Timers.Timer RightClickChanging = new System.Timers.Timer();
        /// <summary>CursorManager クラスのインスタンス作成</summary>
        CursorManager _cursorManager = CursorManager.GetInstance(DefaultValue.DeviceTypes.USB);
        /// <summary>
        /// Output mode of the release that started a lift-off timer, kept so the timer callback
        /// sends its button-up through the same path.
        /// </summary>
        private bool VHMode;
        /// <summary>
        /// True after a press won the panel lock in PreSendEvent. The next non-press event consumes
        /// and clears it, and a non-press that arrives while it is false is not sent.
        /// </summary>
        private bool _sendPermit = false;

        /// <summary>プライマリスクリーンのサイズ</summary>
        public Rectangle PrimaryBounds = ScreenInfo.PrimaryScreen.Bounds;

        #region 追加
        /// <summary>対象画面のサイズ</summary>
        public Rectangle TargetBounds = ScreenInfo.PrimaryScreen.Bounds;
        #endregion
        #region マルチタッチ
        /// <summary>タッチイベント送信有効フラグ</summary>
        public bool TouchEventEnable = true;
        /// <summary>タッチイベント送信先ハンドラ</summary>
        public HandleRef TouchEventTargetHandle = new HandleRef(null, IntPtr.Zero);
        #endregion


        #region コンストラクタ
        /// <summary>
        /// TPManager_Mouse クラスのコンストラクタ
        /// </summary>
        public Mouse(bool touchEventEnable, HandleRef touchEventTargetHandle)
        {
            #region マルチタッチ
            // These two fields only affect SendEvent_Core. The first gates output to the OS; the
            // second, when non-zero, receives every batch as posted messages.
            TouchEventEnable = touchEventEnable;
            TouchEventTargetHandle = touchEventTargetHandle;
            #endregion

            // Both lift-off timers fire once per Start because AutoReset is false, so each
            // deferred release is sent at most once. The reg setter replaces the 10 ms interval
            // when LiftEnable is set and LiftTime is positive.
            LiftOffTimer.Stop();
            LiftOffTimer.AutoReset = false;
            LiftOffTimer.Interval = 10;
            LiftOffTimer.Elapsed += new ElapsedEventHandler(LiftOffTimer_Elapsed);

            LiftOffTimer_Right.Stop();
            LiftOffTimer_Right.AutoReset = false;
            LiftOffTimer_Right.Interval = 10;
            LiftOffTimer_Right.Elapsed += new ElapsedEventHandler(LiftOffTimer_Right_Elapsed);

            // This timer repeats until RightClickChanging_Elapsed reaches step 8 or PreSendEvent
            // stops it. The reg setter replaces its 125 ms interval with RightClickTime / 8.
            RightClickChanging.Stop();
            RightClickChanging.AutoReset = true;    // タイマ イベントを 1 回発生させるかどうかを示します
            RightClickChanging.Interval = 125;      // 125ms
            RightClickChanging.Elapsed += new ElapsedEventHandler(RightClickChanging_Elapsed);

            TPSetRightClickMode = false;
        }
        #endregion
        #region リフトオフ通知
        /// <summary>
        /// リフトオフ通知処理
        /// </summary>
        private void LiftOffTimer_Core(bool IsRight)
        {
            //VHIDデバイスに左クリック(リフトオフ)を送信
            INPUT[] EventList = new INPUT[1];
            // Sends the button-up that PreSendEvent STEP.9 held back, once the matching timer
            // expires with no new press in between. The event carries zero coordinates and
            // calibrating 2, so in Win32 mode the range check in SendEvent_Core sees 0,0. A
            // button-up still passes that check, because ups are never dropped.
            EventList[0].mi.dwFlags = IsRight ?
                                        MOUSE_CLICK_RIGHT_UP :      // マウスの右ボタンが離された
                                        MOUSE_CLICK_UP;             // マウスの左ボタンが離された

            try
            {
                Utility.KeyLog("LiftOffTimer be realized.");
                // A result of 0 means the send failed; it is logged and _lastStat is left
                // unchanged. On success _lastStat records the release, so the next press in
                // SendEvent counts as a state change and sends a new button-down.
                uint result = SendEvent_Core(VHMode, EventList, 0, 0, 0, 0, 2);
                if (0 == result)
                {
                    Utility.ErrLogL("SendInput(LiftOff)[{0}Button, {1}Mode,{2},win32({3,0:X})]",
                                            IsRight ? "Right" : "Left", VHMode ? "VHID" : "Win32", result, Marshal.GetLastWin32Error());
                }
                else
                {
                    Utility.KeyLog("****Mouse event delayed send from LiftOffTimer.");
                    _lastStat = IsRight ?                   // 最後に送信したステータスに「左クリック(リフトオフ)」をセット
                                    MouseButtonState.RightRelease:
                                    MouseButtonState.Release;
                }
            }
            catch (Exception ee)
            {
                Utility.ErrLogH("Exception[{0}][{1}]", ee.Message, ee.StackTrace);
            }
        }

        /// <summary>
        /// Elapsed runs on a thread-pool thread, so this deferred release can run while SendEvent
        /// is working on another thread.
        /// </summary>
        private void LiftOffTimer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            LiftOffTimer_Core(false);
        }

        private void LiftOffTimer_Right_Elapsed(object sender, ElapsedEventArgs e)
        {
            LiftOffTimer_Core(true);
        }
        #endregion
        #region 右クリックタイマー処理
        /// <summary>
        /// 右クリック処理タイマー
        /// </summary>
        private void RightClickChanging_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Step index comes from animation time rather than from tick count. For example, 400
            // ms elapsed at a 125 ms interval gives step 3, which is passed to ChangeNormalCursor.
            // A late tick can overshoot, so the value is capped at 8. At 8 the long press is
            // Concluded, the timer stops and the stopwatch resets.
            int i = (int)(_rightButtonWaitLimit.ElapsedMilliseconds / RightClickChanging.Interval);
            Utility.KeyLog("RightClickChanging_Elapsed[{0}]",i);
            if (8 < i)
            {
                i = 8;
            }
            _cursorManager.ChangeNormalCursor(i);
            if (8 == i)
            {
                _rightChangeFlag = RightClickChangeFlag.Concluded;
                RightClickChanging.Stop();
                _rightButtonWaitLimit.Reset();
            }
        }
        #endregion
        #region 座標変換
        /// <summary>
        /// 座標をパネル座標に変換
        /// </summary>
        /// <param name="vhidmode"></param>
        /// <param name="x">変換元、変換先X座標</param>
        /// <param name="y">変換元、変換先Y座標</param>
        private void CoordinatesConvertToDisplay(bool vhidmode, ref int x, ref int y)
        {
            // Scales panel units (1024 per axis) to the target screen size. For example, x = 512
            // on a 1920-wide target gives 960. Multiplying before dividing keeps integer
            // precision.
            x = x * this.TargetBounds.Width / 1024;
            y = y * this.TargetBounds.Height / 1024;

            // Win32 mode works in virtual-desktop pixels, so the target origin is added; a target
            // at X = 1920 moves 960 to 2880. VHID mode stays relative to the target.
            if (!vhidmode)
            {
                x = x + this.TargetBounds.X;

                y = y + this.TargetBounds.Y;
            }

            #region 座標内外判定
            // Clamps to the target: VHID to 0..Width and 0..Height, Win32 to Left..Right and
            // Top..Bottom. Right and Bottom are one past the last pixel, so a value can equal
            // them.
            if (vhidmode)
            {
                if (x < 0) { x = 0; }
                else if (this.TargetBounds.Width < x) { x = this.TargetBounds.Width; }
                if (y < 0) { y = 0; }
                else if (this.TargetBounds.Height < y) { y = this.TargetBounds.Height; }
            }
            else
            {
                if (x < this.TargetBounds.Left) { x = this.TargetBounds.Left; }
                else if (this.TargetBounds.Right < x) { x = this.TargetBounds.Right; }
                if (y < this.TargetBounds.Top) { y = this.TargetBounds.Top; }
                else if (this.TargetBounds.Bottom < y) { y = this.TargetBounds.Bottom; }
            }
            #endregion
        }
        /// <summary>
        /// パネル座標から座標に变换
        /// </summary>
        /// <param name="vhidmode"></param>
        /// <param name="x">变换元，变换先X座标</param>
        /// <param name="y">变换元，变换先Y座标</param>
        private void CoordinatesInvertToPanel(bool vhidmode, ref int x, ref int y)
        {
            // Inverse of CoordinatesConvertToDisplay. It removes the target origin in Win32 mode,
            // then scales back; for example, 960 on a 1920-wide target gives 512. The result is
            // clamped to 0..1023, so a point on the display's Right or Bottom edge comes back as
            // 1023.
            if (!vhidmode)
            {
                x = x - this.TargetBounds.X;
                y = y - this.TargetBounds.Y;
            }

            x = x * 1024 / this.TargetBounds.Width;
            y = y * 1024 / this.TargetBounds.Height;

            #region 座標内外判定
            if (x < 0) { x = 0; }
            else if (1023 < x) { x = 1023; }
            if (y < 0) { y = 0; }
            else if (1023 < y) { y = 1023; }
            #endregion
        }
        /// <summary>
        /// 座標を絶対座標に変換
        /// </summary>
        /// <param name="vhidmode"></param>
        /// <param name="x">変換元、変換先X座標</param>
        /// <param name="y">変換元、変換先Y座標</param>
        private void CoordinatesConvertToAbsolute(bool vhidmode, ref int x, ref int y)
        {
            // Normalizes screen coordinates for the chosen output, using PrimaryBounds rather than
            // TargetBounds. In VHID mode 960 on a 1920-wide primary gives 512, and SendEvent_Core
            // later clamps 1024 down to 1023.
            if (vhidmode)
            {
                //VHIDモード
                x = x * 1024 / this.PrimaryBounds.Width;
                y = y * 1024 / this.PrimaryBounds.Height;
            }
            else
            {
                //win32モード

                //win32モードの場合、画像の左上座標は(0,0)
                //画像のサイズは(65535,65535)となる
                x = x * ABSOLUTENUM / this.PrimaryBounds.Width;
                // SendInput with MOUSEEVENTF_ABSOLUTE maps 0..65535 across the primary screen, so
                // 960 on a 1920-wide screen gives 960 * 65535 / 1920 = 32767.
                y = y * ABSOLUTENUM / this.PrimaryBounds.Height;
            }
        }
        #endregion
        #region マウスイベントセット処理
        /// <summary>
        /// SEND前補正処理
        /// </summary>
        private PreSendResult PreSendEvent(bool vhidMode, bool rawout, int calibrating, ref MouseButtonState stat, ref int x, ref int y, ref int calXforAPI, ref int calYforAPI)
        {
            // Runs the correction pipeline for a press or release and tells SendEvent what to do.
            // x and y come in as panel units and leave as OS coordinates (STEP.11). calXforAPI and
            // calYforAPI receive the same point as corrected panel units (STEP.10). stat may be
            // rewritten to a right-button state. An early NotSend leaves x and y partly processed,
            // and an exception is logged and reported as NotSend.
            PreSendResult sendPermit = PreSendResult.GoSend;

            if (null == reg)
            {
                return PreSendResult.NotSend;
            }

            try
            {
                #region STEP.1 タッチパネル操作権処理
                // Each press asks LockController for the panel. With DoubleTouchEnable it passes
                // the device's own lock user and time, otherwise Normal authority with 1000. A
                // refused press is dropped, and so is the non-press that follows it, because
                // _sendPermit then stays false.
                if (stat == MouseButtonState.Press)
                {
                    if (regRoot.DoubleTouchEnable)
                    {
                        _sendPermit = LockController.GetInstance().GetPermit(reg.DeviceType, reg.DeviceNo, reg.LockControlUser, reg.LockControlTime);
                    }
                    else
                    {
                        _sendPermit = LockController.GetInstance().GetPermit(reg.DeviceType, reg.DeviceNo, DefaultValue.LockControlAuthorityCollection.Normal, 1000);
                    }
                    if (false == _sendPermit)
                    {
                        Utility.KeyLog("Event send permit is false.[{0}{1}]", reg.DeviceType, reg.DeviceNo);
                        return PreSendResult.NotSend;
                    }
                    Utility.KeyLog("Event send permit is true.[{0}{1}]", reg.DeviceType, reg.DeviceNo);
                }
                else
                {
                    // A non-press event passes only if the event before it held the permit.
                    // Without double touch, a release calls GetPermit with time 0 and a right
                    // press or right release with 1000. The flag is then cleared, so the next
                    // non-press needs a new permitted press first.
                    if (_sendPermit)
                    {
                        Utility.KeyLog("Event send permit is true.[{0}{1}]", reg.DeviceType, reg.DeviceNo);

                        if (stat == MouseButtonState.Release)
                        {
                            if (regRoot.DoubleTouchEnable)
                            {
                                LockController.GetInstance().GetPermit(reg.DeviceType, reg.DeviceNo, reg.LockControlUser, reg.LockControlTime);
                            }
                            else
                            {
                                LockController.GetInstance().GetPermit(reg.DeviceType, reg.DeviceNo, DefaultValue.LockControlAuthorityCollection.Normal, 0);
                            }
                        }
                        else if (regRoot.DoubleTouchEnable)
                        {
                            LockController.GetInstance().GetPermit(reg.DeviceType, reg.DeviceNo, reg.LockControlUser, reg.LockControlTime);
                        }
                        else
                        {
                            LockController.GetInstance().GetPermit(reg.DeviceType, reg.DeviceNo, DefaultValue.LockControlAuthorityCollection.Normal, 1000);
                        }
                        _sendPermit = false;
                    }
                    else
                    {
                        Utility.KeyLog("Event send permit is false.[{0}{1}]", reg.DeviceType, reg.DeviceNo);
                        return PreSendResult.NotSend;
                    }
                }
                #endregion
                #region STEP.2 回転
                // Rotates in panel units inside the 1024 box before calibration, so
                // MouseCalibration receives rotated coordinates. For (100, 200): Rotate90 gives
                // (824, 100), Rotate270 gives (200, 924) and Rotate180 gives (924, 824). Any other
                // value leaves the point unchanged.
                if (reg.RotateEnable)
                {
                    int ox, oy;
                    switch (reg.Rotate)
                    {
                        case DefaultValue.RotateCollection.Rotate180:
                            x = 1024 - x;
                            y = 1024 - y;
                            break;
                        case DefaultValue.RotateCollection.Rotate90:
                            ox = x;
                            x = 1024 - y;
                            y = ox;
                            break;
                        case DefaultValue.RotateCollection.Rotate270:
                            oy = y;
                            y = 1024 - x;
                            x = oy;
                            break;
                        default:
                            break;
                    }
                    Utility.DbgLog("PreSendEvent done rotate.[degree:{0}, x:{1}, y:{2}]", reg.Rotate, x, y);
                }
                else
                {
                    Utility.DbgLog("PreSendEvent through rotate.");
                }
                #endregion
                #region STEP.3 キャリブレーション
                // Calibration runs only when rawout is false and calibrating is non-zero. Without
                // the 4-point override, MouseCalibration leaves the point unchanged for point
                // counts other than 4, 5 and 9.
                if ((false == rawout) && (0 != calibrating))
                {
                    MouseCalibration(ref x, ref y);
                    Utility.DbgLog("PreSendEvent done calibration.[x:{0}, y:{1}]", x, y);
                }
                else
                {
                    Utility.DbgLog("PreSendEvent through calibration.");
                }
                #endregion
                #region STEP.4 バランサー加速
                // Edge acceleration pushes a point near an edge further toward that edge, up to
                // the clamp. Vertical and horizontal are handled independently, and within each
                // axis only one edge applies. A Range of 0 disables that edge, and a Power of 0
                // makes its offset 0.
                if (0 != calibrating)
                {
                    #region バランサー加速処理
                    int bottomLimit;
                    int bottomBasicDistance;
                    int bottomMaxPower;
                    int bottomOutputValue;
                    // Bottom band is active when y lies in the lowest AccelerationBottomRange
                    // percent. For example, Range 10 gives bottomLimit 102, so any y above 922
                    // qualifies.
                    if ((0 < reg.AccelerationBottomRange) && ((1024 - ((1024 * reg.AccelerationBottomRange) / 100)) < y))
                    {
                        bottomLimit = (1024 * reg.AccelerationBottomRange / 100);       //加速下限
                        bottomMaxPower = bottomLimit * reg.AccelerationBottomPower / 100;   // 加速下限から加算される最大値
                        bottomBasicDistance = y - (1024 - bottomLimit);             // 加速下限から入力された座標までの長さ
                        bottomBasicDistance = (y + bottomLimit - 1024);             // 加速下限から入力された座標までの長さ
                        bottomOutputValue = bottomMaxPower * bottomBasicDistance / bottomLimit;
                        bottomOutputValue = (y + bottomLimit - 1024) * (bottomLimit * reg.AccelerationBottomPower / 100) / (1024 * reg.AccelerationBottomRange / 100);   // 加算値の算出
                        bottomOutputValue = (y + bottomLimit - 1024) * bottomLimit * reg.AccelerationBottomPower / 100 / 1024 / reg.AccelerationBottomRange * 100;      // 加算値の算出
                        bottomOutputValue = (y + bottomLimit - 1024) * (y + bottomLimit - 1024) * reg.AccelerationBottomPower / (reg.AccelerationBottomRange * 1024);    // 加算値の算出
                        // The offset applied is quadratic in the depth d = y + bottomLimit - 1024
                        // into the band: d * d * Power / (Range * 1024). With Range 10, Power 50
                        // and y = 1000: d = 78, and 78 * 78 * 50 / 10240 = 29.7, truncated to 29.
                        // That gives y = 1029, which is clamped to 1024 below.
                        bottomOutputValue = (int)((double)((y + bottomLimit - 1024) * (y + bottomLimit - 1024) * reg.AccelerationBottomPower) / (double)(reg.AccelerationBottomRange * 1024));    // 加算値の算出
                        Utility.KeyLog("BottomAcceleration[y={0} range={1} submax={2} accdis={3} subval={4}]", y, bottomLimit, bottomMaxPower, bottomBasicDistance, bottomOutputValue);
                        y = y + bottomOutputValue;  // 加算値を入力値に足す
                        if (1024 < y) { y = 1024; }
                    }
                    else if ((0 < reg.AccelerationTopRange) && (y < (1024 * reg.AccelerationTopRange / 100)))
                    {
                        // Top band is active when y is below AccelerationTopRange percent of 1024,
                        // compared with the integer edge (102 for Range 10).
                        int topLimit = (1024 * reg.AccelerationTopRange / 100);     //  加速上限
                        int topMaxPower = topLimit * reg.AccelerationTopPower / 100;    // 加速上限から加算される最大値
                        int topBasicDistance = topLimit - y;                    // 加速上限から入力された座標までの長さ
                        int topOutputValue = topMaxPower * topBasicDistance / topLimit;   // 加算値の算出
                        topOutputValue = topLimit * reg.AccelerationTopPower / 100 * (topLimit - y) / (1024 * reg.AccelerationTopRange / 100);   // 加算値の算出
                        topOutputValue = 1024 * reg.AccelerationTopRange / 100 * reg.AccelerationTopPower / 100 * (1024 * reg.AccelerationTopRange / 100 - y) * 100 / (1024 * reg.AccelerationTopRange);      // 加算値の算出
                        // The offset applied is linear in the distance into the band, computed in
                        // double with the unrounded edge e = 1024 * Range / 100: offset = (1024 *
                        // Range * Power / 10000) * (e - y) / e. With Range 10, Power 50 and y =
                        // 60: 51.2 * 42.4 / 102.4 = 21.2, so y becomes 60 - 21 = 39.
                        topOutputValue = (int)(1024 * reg.AccelerationTopRange * reg.AccelerationTopPower / 10000d * (1024 * reg.AccelerationTopRange / 100d - y) * 100 / (1024 * reg.AccelerationTopRange));      // 加算値の算出

                        Utility.KeyLog("TopAcceleration[y={0} range={1} submax={2} accdis={3} subval={4}]", y, topLimit, topMaxPower, topBasicDistance, topOutputValue);
                        y = y - topOutputValue; // 加算値を入力値に引く
                        if (y < 0) { y = 0; }
                    }

                    // Left band mirrors the top band on x, and the right band mirrors the bottom
                    // band. The left test runs first, so at most one horizontal edge is applied.
                    if ((0 < reg.AccelerationLeftRange) && (x < (1024 * reg.AccelerationLeftRange / 100)))
                    {
                        int leftLimitX = (1024 * reg.AccelerationLeftRange / 100);  // 加速上限
                        int leftMaxPowerLimitX = leftLimitX * reg.AccelerationLeftPower / 100; // 加速上限から加算される最大値
                        int leftBasicDistance = leftLimitX - x;     // 加速上限から入力された座標までの長さ
                        int leftOutputValue = leftMaxPowerLimitX * leftBasicDistance / leftLimitX;    // 加算値の算出
                        leftOutputValue = leftLimitX * reg.AccelerationLeftPower / 100 * (leftLimitX - x) / (1024 * reg.AccelerationLeftRange / 100);    // 加算値の算出
                        leftOutputValue = 1024 * reg.AccelerationLeftRange / 100 * reg.AccelerationLeftPower / 100 * (1024 * reg.AccelerationLeftRange / 100 - x) * 100 / (1024 * reg.AccelerationLeftRange);   // 加算値の算出
                        // Same linear form as the top band. With Range 10, Power 50 and x = 60, x
                        // becomes 39, and any result below 0 is clamped to 0.
                        leftOutputValue = (int)(1024 * reg.AccelerationLeftRange * reg.AccelerationLeftPower / 10000d * (1024 * reg.AccelerationLeftRange / 100d - x) * 100 / (1024 * reg.AccelerationLeftRange));   // 加算値の算出

                        Utility.KeyLog("LeftAcceleration[x={0} range={1} submax={2} accdis={3} subval={4}]", x, leftLimitX, leftMaxPowerLimitX, leftBasicDistance, leftOutputValue);
                        x = x - leftOutputValue;    // 加算値を入力値に引く
                        if (x < 0) { x = 0; }
                    }
                    else if ((0 < reg.AccelerationRightRange) && ((1024 - ((1024 * reg.AccelerationRightRange) / 100)) < x))
                    {
                        int rightLimitX = (1024 * reg.AccelerationRightRange / 100);    // 加速下限
                        int rightMaxPower = rightLimitX * reg.AccelerationRightPower / 100; // 加速下限から加算される最大値
                        int rightBasicDistance = x - (1024 - rightLimitX);          // 加速基準値
                        rightBasicDistance = x + rightLimitX - 1024;                // 加速下限から入力された座標までの長さ
                        int rightOutputValue = rightMaxPower * rightBasicDistance / rightLimitX;
                        rightOutputValue = (x + rightLimitX - 1024) * (rightLimitX * reg.AccelerationRightPower / 100) / (1024 * reg.AccelerationRightRange / 100);   // 加算値の算出
                        rightOutputValue = (x + rightLimitX - 1024) * rightLimitX * reg.AccelerationRightPower / 100 / 1024 / reg.AccelerationRightRange * 100;      // 加算値の算出
                        // Same quadratic form as the bottom band. With Range 10, Power 50 and x =
                        // 1000, the offset is 29, and x is clamped from 1029 to 1024.
                        rightOutputValue = (int)((double)((x + rightLimitX - 1024) * (x + rightLimitX - 1024) * reg.AccelerationRightPower) / (double)(reg.AccelerationRightRange * 1024));    // 加算値の算出
                        Utility.KeyLog("RightAcceleration[x={0} range={1} submax={2} accdis={3} subval={4}]", x, rightLimitX, rightMaxPower, rightBasicDistance, rightOutputValue);
                        x = x + rightOutputValue;   // 加算値を入力値に足す
                        if (1024 < x) { x = 1024; }
                    }
                    Utility.DbgLog("PreSendEvent done acceleration.[x:{0}, y:{1}]", x, y);
                    #endregion
                }
                else
                {
                    Utility.DbgLog("PreSendEvent through acceleration.");
                }
                #endregion
                #region STEP.5 画面解像度に合わせて座標値制限
                // From here on x and y are screen coordinates, so the Stabilization threshold and
                // the right-click box are in pixels.
                CoordinatesConvertToDisplay(vhidMode, ref x, ref y);
                Utility.DbgLog("PreSendEvent done coordinates convert to display.[x:{0}, y:{1}]", x, y);
                #endregion
                #region STEP.6 位置安定
                // Stabilization snaps a small movement back to the last kept position when both
                // the previous and current events are presses. With Stabilization 5 and _lastX
                // 500, x = 503 becomes 500, while x = 505 is kept because the bounds are strict.
                if (0 >= reg.Stabilization)
                {
                    Utility.DbgLog("PreSendEvent through stabilization.[x:{0}, y:{1}]", x, y);
                }
                else
                {
                    if ((_lastX != x) || (_lastY != y))
                    {
                        if (((MouseButtonState.Press == _lastStat) || (MouseButtonState.RightPress == _lastStat)) &&
                            ((MouseButtonState.Press == stat) || (MouseButtonState.RightPress == stat)))
                        {
                            if ((_lastX - reg.Stabilization < x) && (x < _lastX + reg.Stabilization))
                            {
                                Utility.KeyLog("X position stabilizing.");
                                x = _lastX;
                            }
                            if ((_lastY - reg.Stabilization < y) && (y < _lastY + reg.Stabilization))
                            {
                                Utility.KeyLog("Y position stabilizing.");
                                y = _lastY;
                            }

                            // Only positions that went through stabilization are stored here.
                            // SendEvent copies them into _lastX/_lastY when it sends, so the
                            // reference point moves only while a press is held.
                            _lastX_tmp = x;
                            _lastY_tmp = y;
                            Utility.DbgLog("PreSendEvent done stabilization.[x:{0}, y:{1}]", x, y);
                        }
                        else
                        {
                            Utility.DbgLog("PreSendEvent through stabilization.[x:{0}, y:{1}]", x, y);
                        }
                    }
                    else
                    {
                        Utility.DbgLog("PreSendEvent through stabilization.[x:{0}, y:{1}]", x, y);
                    }
                }
                #endregion
                #region STEP.7 即時操作に対して指定時間内は連続プレスリリースの抑止
                // With ImmediateMode and a positive ClickThroughTime, any event other than a
                // release or right release that arrives less than ClickThroughTime ms after the
                // last button change is dropped, so a held touch cannot fire repeated instant
                // clicks.
                if ((true == reg.ImmediateMode)
                && (0 < reg.ClickThroughTime)
                && (MouseButtonState.Release != stat)
                && (MouseButtonState.RightRelease != stat)
                && (Utility.ElapseGetTickCountUHC(_lastButtonTime) < reg.ClickThroughTime))
                {
                    Utility.KeyLog("Continuation click through.");
                    return PreSendResult.NotSend;
                }
                #endregion
                #region STEP.8 右クリック状態要求アイコン変更
                // Long-press right click applies only with RightClickEnable, outside immediate
                // mode and with calibrating non-zero. While the long press is pending, SendEvent
                // moves the cursor but holds back the left press. An early release or leaving the
                // box yields RightDisconclude, which makes SendEvent send that held-back press.
                if ((true == regRoot.RightClickEnable)
                && (false == reg.ImmediateMode)
                && (0 != calibrating))
                {
                    // Release before the long press concluded: stop the animation and restore the
                    // cursor. Unless the box was already left (Disconcluded, whose press was
                    // injected then), report RightDisconclude so SendEvent sends the held-back
                    // left press with this release.
                    if ((stat == MouseButtonState.Release) && (_rightChangeFlag != RightClickChangeFlag.Concluded))
                    {
                        // 右クリック完了前のリリースイベント
                        RightClickChanging.Stop();
                        _cursorManager.ChangeNormalCursor(0);
                        if (_rightChangeFlag == RightClickChangeFlag.Disconcluded)
                        {
                            Utility.KeyLog("Right click disconcluded release.");
                        }
                        else
                        {
                            Utility.KeyLog("Right click waiting release.");
                            sendPermit = PreSendResult.RightDisconclude;
                        }
                        _rightChangeFlag = RightClickChangeFlag.NoFlag;
                    }
                    else
                    {
                        switch (_rightChangeFlag)
                        {
                            // After the box was left, the touch behaves as a plain left touch
                            // until release, so events pass with GoSend.
                            case RightClickChangeFlag.Disconcluded:
                                break;

                            case RightClickChangeFlag.PreWaiting:
                                // The box extends RightClickWidth and RightClickHeight either side
                                // of the start point, inclusive. For example, start (500, 400)
                                // with width 20 allows x from 480 to 520.
                                if ((x < (_rightStartX - regRoot.RightClickWidth)) || ((_rightStartX + regRoot.RightClickWidth) < x)
                                || (y < (_rightStartY - regRoot.RightClickHeight)) || ((_rightStartY + regRoot.RightClickHeight) < y))
                                {
                                    // 規定領域外に出たので、右クリック成立取止め
                                    _rightChangeFlag = RightClickChangeFlag.Disconcluded;
                                    sendPermit = PreSendResult.RightDisconclude;
                                    Utility.DbgLog("RightClick range over.");
                                }
                                else
                                {
                                    // The threshold is compared against time since the press.
                                    // Until it has passed, the state stays PreWaiting and the
                                    // animation does not start.
                                    if (_rightButtonWaitLimit.ElapsedMilliseconds < regRoot.RightClickThreshold)
                                    {
                                        Utility.DbgLog("RightClick prewaiting.");
                                    }
                                    else
                                    {
                                        // 待機中へ遷移
                                        _rightButtonWaitLimit.Reset();
                                        // From here the stopwatch times the cursor animation
                                        // instead of the pre-wait; RightClickChanging_Elapsed
                                        // turns its elapsed time into steps.
                                        _rightButtonWaitLimit.Start();
                                        RightClickChanging.Start();
                                        _rightChangeFlag = RightClickChangeFlag.Waiting;
                                    }
                                    sendPermit = PreSendResult.RightWaiting;
                                }
                                break;
                            case RightClickChangeFlag.Waiting:
                                if ((x < (_rightStartX - regRoot.RightClickWidth)) || ((_rightStartX + regRoot.RightClickWidth) < x)
                            || (y < (_rightStartY - regRoot.RightClickHeight)) || ((_rightStartY + regRoot.RightClickHeight) < y))
                                {
                                    // 規定領域外に出たので、右クリック成立取止め
                                    RightClickChanging.Stop();
                                    _cursorManager.ChangeNormalCursor(0);
                                    _rightChangeFlag = RightClickChangeFlag.Disconcluded;
                                    sendPermit = PreSendResult.RightDisconclude;
                                    Utility.DbgLog("RightClick range over.");
                                }
                                else
                                {
                                    sendPermit = PreSendResult.RightWaiting;
                                }
                                break;
                            case RightClickChangeFlag.Concluded:
                                // After conclusion a press becomes RightPress. Any other event
                                // becomes RightRelease, which also restores the cursor and ends
                                // the cycle.
                                if (stat == MouseButtonState.Press)
                                {
                                    // 右クリック完了後のプレスの場合
                                    Utility.DbgLog("RightClick press concluded.");
                                    stat = MouseButtonState.RightPress;
                                }
                                else
                                {// UP
                                    Utility.DbgLog("RightClick release concluded.");
                                    stat = MouseButtonState.RightRelease;
                                    _cursorManager.ChangeNormalCursor(0);
                                    _rightChangeFlag = RightClickChangeFlag.NoFlag;
                                }
                                break;

                            // First held event of a touch: record the start point and start
                            // timing, then fall into the PreWaiting checks. Those pass the box
                            // test trivially and return RightWaiting. With a RightClickThreshold
                            // of 0 or less, Waiting starts at once.
                            case RightClickChangeFlag.NoFlag:
                                //右クリック待機前へ移行
                                _rightButtonWaitLimit.Reset();
                                _rightButtonWaitLimit.Start();
                                _rightChangeFlag = RightClickChangeFlag.PreWaiting;
                                _rightStartX = x;
                                _rightStartY = y;
                                sendPermit = PreSendResult.RightWaiting;
                                Utility.DbgLog("RightClick prewait set.");
                                goto case RightClickChangeFlag.PreWaiting;
                        }
                    }
                    Utility.DbgLog("PreSendEvent done right click override.");
                }
                else
                {
                    Utility.DbgLog("PreSendEvent through right click override.");
                }
                #endregion
                #region STEP.9 リフトオフ通知遅延
                // Lift-off delay: a release is held back, and its button-up is sent by a timer
                // LiftTime ms later. A press that arrives earlier stops the timer, so a brief lift
                // during a touch does not end the press. Immediate mode skips this.
                if ((true == reg.LiftEnable)
                && (0 < reg.LiftTime)
                && (0 != calibrating))
                {
                    if (false == reg.ImmediateMode)
                    {
                        switch (stat)
                        {
                            case MouseButtonState.Press:
                                if (LiftOffTimer.Enabled)
                                {
                                    LiftOffTimer.Stop();
                                    Utility.KeyLog("LiftOffTimer be stopped.");
                                }
                                break;
                            // Restarting makes LiftTime count from the latest release. VHMode
                            // records the output path that the timer callback must use.
                            case MouseButtonState.Release:
                                LiftOffTimer.Stop();

                                VHMode = vhidMode;
                                Utility.KeyLog("LiftOffTimer be started.");
                                LiftOffTimer.Start();

                                // A release that ends a pending long press still returns
                                // RightDisconclude, so SendEvent sends the held-back left press
                                // now. Because LiftOffTimer is running, SendEvent leaves the
                                // button-up to the timer.
                                if (sendPermit == PreSendResult.RightDisconclude)
                                {
                                    break;
                                }
                                return PreSendResult.NotSend;
                            case MouseButtonState.RightPress:
                                if (LiftOffTimer_Right.Enabled)
                                {
                                    LiftOffTimer_Right.Stop();
                                    Utility.KeyLog("LiftOffTimer_Right be stopped.");
                                }
                                break;
                            // A right release is always deferred to LiftOffTimer_Right; unlike the
                            // left release, it has no RightDisconclude exception.
                            case MouseButtonState.RightRelease:
                                LiftOffTimer_Right.Stop();

                                VHMode = vhidMode;
                                Utility.KeyLog("LiftOffTimer_Right be started.");
                                LiftOffTimer_Right.Start();
                                return PreSendResult.NotSend;
                        }
                    }
                    Utility.DbgLog("PreSendEvent done lift off.");
                }
                else
                {
                    Utility.DbgLog("PreSendEvent throuth lift off.");
                }
                #endregion
                #region STEP.10 SendInputへ渡す前にパネル飽和状態に戻して座標を固定する
                // Keeps the corrected point in panel units (0..1023) for the range check and the
                // posted message in SendEvent_Core, before x and y are converted for the OS.
                calXforAPI = x;
                calYforAPI = y;
                CoordinatesInvertToPanel(vhidMode, ref calXforAPI, ref calYforAPI);
                Utility.DbgLog("PreSendEvent done calcurate raw coordinates for api.[calXforAPI:{0}, calYforAPI:{1}]", calXforAPI, calYforAPI);
                #endregion
                #region STEP.11 ODに合わせて7～20bitで座標値制限
                CoordinatesConvertToAbsolute(vhidMode, ref x, ref y);
                Utility.DbgLog("PreSendEvent done coordinates convert to absolute.[x:{0}, y:{1}]", x, y);
                #endregion
            }
            catch (Exception ee)
            {
                Utility.ErrLogH("Exception[{0}][{1}]", ee.Message, ee.StackTrace);
                return PreSendResult.NotSend;
            }
            return sendPermit;
        }
        #endregion
        #region イベント送信実行
        /// <summary>
        /// マウスイベントをOSへ送信する
        /// </summary>
        /// <param name="VHIDMode"></param>
        /// <param name="EventList"></param>
        /// <param name="rawX">補正無しの生座標</param>
        /// <param name="rawY">補正無しの生座標</param>
        /// <returns></returns>
        private uint SendEvent_Core(bool VHIDMode, INPUT[] EventList, int rawX, int rawY, int calXforAPI, int calYforAPI, int calibrating)
        {
            // Emits one batch. result starts at 1, so a batch that is only posted as a window
            // message, or dropped as out of range, still counts as success. Callers treat 0 as
            // failure.
            uint result = 1;
            INPUT[] tmpEventList = new INPUT[1];
            // POINTレジストリから値取得
            bool pointInRange = true;  // 領域外はじき出し処理実施
            bool pointInX = false;
            bool pointInY = false;
            #region レジストリからの取得
            // Valid-range rectangle for this device from the INI data, indexed by DeviceNo. Width
            // and height are end minus start, while the Win32 checks below compare against the end
            // values inclusively.
            int rangeStartX = IniManager.GetInstance().GetRangeStartX()[reg.DeviceNo];    // 有効座標範囲左上X軸値
            int rangeWidth = IniManager.GetInstance().GetRangeEndX()[reg.DeviceNo] - IniManager.GetInstance().GetRangeStartX()[reg.DeviceNo];             // 左上座標から操作範囲の長さ
            int rangeStartY = IniManager.GetInstance().GetRangeStartY()[reg.DeviceNo];    // 有効座標範囲左上Y軸値
            int rangeHeight = IniManager.GetInstance().GetRangeEndY()[reg.DeviceNo] - IniManager.GetInstance().GetRangeStartY()[reg.DeviceNo];             // 左上座標から操作範囲の長さ
            bool rangeFlag = IniManager.GetInstance().GetIsRange()[reg.DeviceNo];         // 有効座標範囲フラグ
            Rectangle rangeRect = new Rectangle(rangeStartX, rangeStartY, rangeWidth, rangeHeight);
            #endregion
            Utility.KeyLog("---------- SendEvent_Core call from {0} ----------", (new StackTrace(1, true)).GetFrame(0).GetMethod().Name);
            for (int i = 0; i < EventList.Length; i++)
            {
                Utility.KeyLog("----- flag:{0}, X:{1}, Y:{2} -----", "0x" + Convert.ToString(EventList[i].mi.dwFlags, 16).PadLeft(8, '0'), EventList[i].mi.dx, EventList[i].mi.dy);
                // VHID coordinates are clamped to 1023 per event, because the 0..1024 scale and
                // the edge clamps upstream can produce 1024.
                if (true == VHIDMode)
                {
                    if (1024 <= EventList[i].mi.dx) { EventList[i].mi.dx = 1023; }
                    if (1024 <= EventList[i].mi.dy) { EventList[i].mi.dy = 1023; }
                }
            }
            // TouchEventEnable gates only the OS input; the posted message below is sent whenever
            // a target handle is set.
            if (TouchEventEnable)
            {
                #region STEP.1 マウスドライバデバイスへイベント送信
                if (true == VHIDMode)
                {
                    // VHID receives the whole batch together with the range data and the corrected
                    // point, and any range handling happens inside EventRegister.
                    result = (VHID.GetInstance().EventRegister(EventList, rangeRect, rangeFlag, calXforAPI, calYforAPI, calibrating)) ? (uint)1 : (uint)0;
                }
                else
                {
                    // 基本設定値で有効座標範囲判定
                    if (rangeFlag && calibrating == 2)
                    {
                        // Range test on the corrected panel coordinates, inclusive at both ends.
                        // It applies only when the range flag is set and calibrating is 2.
                        pointInX = ((rangeStartX <= calXforAPI && calXforAPI <= IniManager.GetInstance().GetRangeEndX()[reg.DeviceNo]) ? true : false);
                        pointInY = ((rangeStartY <= calYforAPI && calYforAPI <= IniManager.GetInstance().GetRangeEndY()[reg.DeviceNo]) ? true : false);
                        pointInRange = ((pointInX && pointInY) ? true : false);
                    }
                    else
                    {
                        pointInRange = true;
                    }
                    #region パネル値を各デバイスの値に戻す
                    // Events go to SendInput one at a time. Out-of-range events are dropped,
                    // except button-ups, so a button pressed inside is still released. result
                    // keeps the outcome of the last event.
                    for (int i = 0; i < EventList.Length; i++)
                    {
                        tmpEventList[0] = EventList[i];
                        if (true == pointInRange
                        || tmpEventList[0].mi.dwFlags == MOUSE_CLICK_UP
                        || tmpEventList[0].mi.dwFlags == MOUSE_CLICK_RIGHT_UP)
                        {
                            // A press outside the range set _lastPressPoint to false in SendEvent.
                            // The first event sent in range afterwards resets _lastStat to
                            // Release, so the next press sample in SendEvent sends a fresh
                            // button-down.
                            if (!_lastPressPoint)
                            {
                                // 範囲外から移動してきた場合の制御処理
                                _lastStat = MouseButtonState.Release;
                                _lastPressPoint = true;
                            }
                            result = W32Function.SendInput(tmpEventList.Length, tmpEventList, Marshal.SizeOf(tmpEventList[0]));
                        }
                        else
                        {
                            result = 1;
                        }
                    }
                    #endregion
                }
                #endregion
            }
            #region STEP.2 指定ハンドラにメッセージ送信
            // Forwards every event in the batch to the target window as MSG_TOUCHEVENT, whether or
            // not it reached the OS.
            if (TouchEventTargetHandle.Handle != IntPtr.Zero)
            {
                foreach (INPUT input in EventList)
                {
                    int flags;
                    // In Win32 mode a move has no button bits, so the button flag is taken from
                    // _lastStat. VHID events already carry a button flag.
                    if ((false == VHIDMode) && (MOUSE_MOVE == (input.mi.dwFlags & MOUSE_MOVE)))
                    {
                        switch (_lastStat)
                        {
                            case MouseButtonState.Press:
                                flags = MOUSE_CLICK_DOWN;
                                break;
                            case MouseButtonState.RightPress:
                                flags = MOUSE_CLICK_RIGHT_DOWN;
                                break;
                            case MouseButtonState.Release:
                                flags = MOUSE_CLICK_UP;
                                break;
                            case MouseButtonState.RightRelease:
                                flags = MOUSE_CLICK_RIGHT_UP;
                                break;
                            default:
                                flags = input.mi.dwFlags;
                                break;
                        }
                    }
                    else
                    {
                        flags = input.mi.dwFlags;
                    }

                    int wParam = 0;
                    int lParam = 0;

                    // lParam packs raw panel X in bits 22-31 and raw Y in bits 12-21 (10 bits each
                    // for 0..1023), contact in bit 8, DeviceType in bits 4-7 and DeviceNo in bits
                    // 0-3. For example, raw (512, 256) with contact, type 1 and device 2 gives
                    // 0x80100112; an X of 512 or more sets the int's sign bit.
                    lParam = (rawX << 22) | (rawY << 12);

                    // マルチタッチ対応 (移動・押下時は押下ビットをセット)
                    switch (flags & ~MOUSE_ABSOLUTE)  // Absoluteは確認ケース無し
                    {
                        // The absolute bit is masked off first. A move or either down sets the
                        // contact bit, and an up or any other value leaves it clear.
                        case MOUSE_MOVE:
                        case MOUSE_CLICK_DOWN:
                        case MOUSE_CLICK_RIGHT_DOWN:
                            lParam |= (1 << 8);
                            break;
                        case MOUSE_CLICK_UP:
                        case MOUSE_CLICK_RIGHT_UP:
                            break;
                    }

                    // デバイスタイプ, デバイス番号
                    lParam |= ((int)reg.DeviceType << 4) | reg.DeviceNo;

                    // 画面補正なし座標(0～1023)
                    wParam = (calXforAPI << 16) | calYforAPI;

                    // POST実行
                    try
                    {
                        // wParam holds the corrected panel X in the high word and Y in the low
                        // word; (512, 256) gives 0x02000100. A failed post is only logged and does
                        // not change the returned result.
                        if (!W32Function.PostMessage(
                            TouchEventTargetHandle, MSG_TOUCHEVENT, (IntPtr)wParam, (IntPtr)lParam))
                        {
                            Utility.ErrLogL("Touch event on PostMessage failed.[{0}]"
                                , Marshal.GetLastWin32Error());
                        }
                    }
                    catch (Exception ee)
                    {
                        Utility.ErrLogL("Touch event on PostMessage exception.[{0}, {1}]"
                            , Marshal.GetLastWin32Error()
                            , ee.Message);
                    }
                }
            }
            #endregion
            return result;
        }

        /// <summary>
        /// Entry point for one panel sample. It returns false when reg is unset, PreSendEvent
        /// returns NotSend, sending fails or an exception occurs. A pending long press, which only
        /// moves the cursor, returns true. Move samples skip PreSendEvent and are sent with their
        /// incoming coordinates and the current button state.
        /// </summary>
        public bool SendEvent(bool vhidmode, bool rawout, int calibrating, MouseButtonState stat, int x, int y)
        {
            List<INPUT> EventList = new List<INPUT>();
            INPUT tmpInput;
            bool ret;
            bool pointInX = false;
            bool pointInY = false;
            bool pointInRange = true;  // 領域外はじき出し処理実施
            uint sendResult;
            int rawX = x;
            int rawY = y;
            int calX = x;
            int calY = y;

            if (null == reg)
            {
                return false;
            }

            try
            {
                // A plain move is not rotated, calibrated or range-checked. In VHID mode its flag
                // repeats the last button state, so a move while pressed is a drag; in Win32 mode
                // it is an absolute move.
                if (MouseButtonState.Move == stat)
                {
                    tmpInput = new INPUT();

                    if (vhidmode)
                    {
                        switch (_lastStat)
                        {
                            case MouseButtonState.Press:
                                tmpInput.mi.dwFlags =
                                    MOUSE_CLICK_DOWN;   // マウスの左ボタンが押下された
                                break;
                            case MouseButtonState.Release:
                                tmpInput.mi.dwFlags =
                                    MOUSE_CLICK_UP;     // マウスの左ボタンが離された
                                break;
                            case MouseButtonState.RightPress:
                                tmpInput.mi.dwFlags =
                                    MOUSE_CLICK_RIGHT_DOWN;  // マウスの右ボタンが押下された
                                break;
                            case MouseButtonState.RightRelease:
                                tmpInput.mi.dwFlags =
                                    MOUSE_CLICK_RIGHT_UP; // マウスの右ボタンが離された
                                break;
                        }
                    }
                    else
                    {
                        tmpInput.mi.dwFlags =
                                MOUSE_MOVE |    // 移動発生
                                MOUSE_ABSOLUTE; // 絶対座標
                    }
                    tmpInput.mi.dx = x; //X座標
                    tmpInput.mi.dy = y; //Y座標
                    EventList.Add(tmpInput);

                    sendResult = SendEvent_Core(vhidmode, EventList.ToArray(), rawX, rawY, calX, calY, calibrating);
                    if (0 == sendResult)
                    {
                        Utility.ErrLogL("SendInput(MoveOnly)[{0},win32({1,0:X})]", sendResult, Marshal.GetLastWin32Error());
                        return false;
                    }

                    return true;
                }

                ret = true;
                Utility.KeyLog("status dump at before presend.[vhid:{0}, rawout:{1}, calib:{2}, stat:{3}, x:{4}, y:{5}]",
                    vhidmode, rawout, calibrating, stat, x, y);

                // PreSendEvent may rewrite stat to a right-button state, x and y to OS
                // coordinates, and calX and calY to corrected panel units. rawX and rawY keep the
                // input for the posted message.
                PreSendResult result = PreSendEvent(vhidmode, rawout, calibrating, ref stat, ref x, ref y, ref calX, ref calY);

                Utility.KeyLog("status dump at after presend.[result:{0}, vhid:{1}, stat:{2}, rawX:{3}, rawY:{4}, calXforOS:{5}, calYforOS:{6}, calX:{7}, calY:{8}]",
                    result, vhidmode, stat, rawX, rawY, x, y, calX, calY);

                tmpInput = new INPUT();
                // VHID events encode the button state in their flag, starting from the state
                // before this sample. In immediate mode a press state is sent as an up, because
                // immediate clicks send their down and up together.
                if (vhidmode)
                {
                    switch (_lastStat)
                    {
                        case MouseButtonState.Press:
                            if (reg.ImmediateMode)
                                tmpInput.mi.dwFlags =
                                    MOUSE_CLICK_UP;     // マウスの左ボタンが離された
                            else
                                tmpInput.mi.dwFlags =
                                    MOUSE_CLICK_DOWN;   // マウスの左ボタンが押下された
                            break;
                        case MouseButtonState.Release:
                            tmpInput.mi.dwFlags =
                                MOUSE_CLICK_UP;         // マウスの左ボタンが離された
                            break;
                        case MouseButtonState.RightPress:
                            if (reg.ImmediateMode)
                                tmpInput.mi.dwFlags =
                                    MOUSE_CLICK_RIGHT_UP;     // マウスの右ボタンが離された
                            else
                                tmpInput.mi.dwFlags =
                                    MOUSE_CLICK_RIGHT_DOWN;   // マウスの右ボタンが押下された
                            break;
                        case MouseButtonState.RightRelease:
                            tmpInput.mi.dwFlags =
                                MOUSE_CLICK_RIGHT_UP;         // マウスの右ボタンが離された
                            break;
                    }
                }
                else
                {
                    tmpInput.mi.dwFlags =
                            MOUSE_MOVE |    // 移動発生
                            MOUSE_ABSOLUTE; // 絶対座標
                }

                tmpInput.mi.dx = x; //X座標
                tmpInput.mi.dy = y; //Y座標

                // 領域外はじき出し対応
                if ((IniManager.GetInstance().GetIsRange()[reg.DeviceNo])
                && calibrating == 2)
                {
                    // Same inclusive range test as SendEvent_Core on the corrected panel
                    // coordinates. Out of range suppresses the beep and marks _lastPressPoint; in
                    // Win32 mode SendEvent_Core then drops everything but button-ups.
                    pointInX = ((IniManager.GetInstance().GetRangeStartX()[reg.DeviceNo] <= calX && calX <= IniManager.GetInstance().GetRangeEndX()[reg.DeviceNo]) ? true : false);
                    pointInY = ((IniManager.GetInstance().GetRangeStartY()[reg.DeviceNo] <= calY && calY <= IniManager.GetInstance().GetRangeEndY()[reg.DeviceNo]) ? true : false);
                    pointInRange = ((pointInX && pointInY) ? true : false);
                }
                else
                {
                    pointInRange = true;
                }

                switch (result)
                {
                    // While a long press is pending, the cursor position is still sent, but ret
                    // false keeps the default branch from adding a button change.
                    case PreSendResult.RightWaiting:
                        ret = false;
                        goto default;
                    // Sends the left press held back during the long-press wait: a move to the
                    // current point, then a left down (and an up in immediate mode). It then falls
                    // into the default branch, which adds the point again and handles this
                    // sample's own state. For example, a release adds the left up unless
                    // LiftOffTimer is running.
                    case PreSendResult.RightDisconclude:
                        // TP押下表示用カーソル移動
                        EventList.Add(tmpInput);
                        INPUT tmpMoveChange = new INPUT();
                        tmpMoveChange.mi.dwFlags =
                            MOUSE_CLICK_DOWN;   // マウスの左ボタンが押下された
                        EventList.Add(tmpMoveChange);
                        // In VHID mode the point added again by the default branch carries the new
                        // button state.
                        if (vhidmode)
                        {
                            tmpInput.mi.dwFlags = MOUSE_CLICK_DOWN;
                        }
                        _lastStat = MouseButtonState.Press;
                        if (reg.ImmediateMode)
                        {
                            INPUT tmpMoveChange2 = new INPUT();
                            tmpMoveChange2.mi.dwFlags =
                                MOUSE_CLICK_UP;   // マウスの左ボタンが離された
                            EventList.Add(tmpMoveChange2);
                            if (vhidmode)
                            {
                                tmpInput.mi.dwFlags = MOUSE_CLICK_UP;
                            }
                        }
                        if (reg.BeepEnable && TouchEventEnable)
                        {
                            if (pointInRange)
                            {
                                new MyBeep(reg.BeepTone, reg.BeepLength);
                            }
                        }
                        //自動復帰処理中
                        if (LiftOffTimer.Enabled)
                        {
                            ret = false;
                        }

                        goto default;
                    case PreSendResult.NotSend:
                        return false;
                    default:
                        // A sample outside the range while released gets a bare left-down flag
                        // instead of its move or state flag.
                        if ((_lastStat == MouseButtonState.Release)
                        && (pointInRange == false))
                        {
                            tmpInput.mi.dwFlags = MOUSE_CLICK_DOWN;
                        }

                        // 移動通知
                        EventList.Add(tmpInput);

                        // 最後の送信値更新(Stabilization反映用)
                        _lastX = _lastX_tmp;
                        _lastY = _lastY_tmp;

                        // 右クリック押下扱い要求
                        if (TPSetRightClickMode)
                        {
                            // An outside right-click request overrides a pending long press and
                            // sends it as a right press at once, or turns the next permitted left
                            // press into a right press. The flag is cleared once it has been used.
                            if (result == PreSendResult.RightWaiting)
                            {
                                result = PreSendResult.GoSend;
                                ret = true;
                                stat = MouseButtonState.RightPress;
                                TPSetRightClickMode = false;
                            }
                            else if (stat == MouseButtonState.Press)
                            {
                                if (ret)
                                {
                                    stat = MouseButtonState.RightPress;
                                    TPSetRightClickMode = false;
                                }
                            }
                        }
                        // Button events are added only when the state changes and ret is true, so
                        // repeated press samples while held add only the position. Every change
                        // updates _lastButtonTime for the STEP.7 check.
                        if (_lastStat != stat)
                        {
                            if (ret)
                            {
                                switch (stat)
                                {
                                    // In immediate mode down and up go out together while
                                    // _lastStat stays Press. The later release sample therefore
                                    // only records the state, and STEP.7 limits how soon the next
                                    // click may follow.
                                    case MouseButtonState.Press:
                                        INPUT tmpPress = new INPUT();
                                        tmpPress.mi.dwFlags = MOUSE_CLICK_DOWN;
                                        EventList.Add(tmpPress);
                                        _lastStat = MouseButtonState.Press;
                                        if (!pointInRange)
                                            _lastPressPoint = false;
                                        if (reg.ImmediateMode)
                                        {
                                            INPUT tmpRelease = new INPUT();
                                            tmpRelease.mi.dwFlags = MOUSE_CLICK_UP;
                                            EventList.Add(tmpRelease);
                                        }
                                        if (reg.BeepEnable && TouchEventEnable)
                                        {
                                            if (pointInRange)
                                            {
                                                new MyBeep(reg.BeepTone, reg.BeepLength);
                                            }
                                        }
                                        break;

                                    case MouseButtonState.Release:
                                        #region 左クリックのUP
                                        if (!reg.ImmediateMode)
                                        {
                                            INPUT tmpUp = new INPUT();
                                            tmpUp.mi.dwFlags = MOUSE_CLICK_UP;
                                            EventList.Add(tmpUp);
                                        }
                                        _lastStat = MouseButtonState.Release;
                                        _lastReleaseTime = Utility.GetTickCount_UnsignedHalfCycle();
                                        #endregion
                                        break;

                                    // Mirrors the left press with right-button flags; in immediate
                                    // mode the cursor is also restored, since no separate right
                                    // release will do it.
                                    case MouseButtonState.RightPress:
                                        #region 右クリックのDOWN
                                        INPUT tmpRightPress = new INPUT();
                                        tmpRightPress.mi.dwFlags = MOUSE_CLICK_RIGHT_DOWN;
                                        EventList.Add(tmpRightPress);
                                        _lastStat = MouseButtonState.RightPress;
                                        if (!pointInRange)
                                            _lastPressPoint = false;
                                        if (reg.ImmediateMode)
                                        {
                                            INPUT tmpRightRelease = new INPUT();
                                            tmpRightRelease.mi.dwFlags = MOUSE_CLICK_RIGHT_UP;
                                            EventList.Add(tmpRightRelease);

                                            _cursorManager.ChangeNormalCursor(0);
                                        }
                                        if (reg.BeepEnable && TouchEventEnable)
                                        {
                                            if (pointInRange)
                                            {
                                                new MyBeep(reg.BeepTone, reg.BeepLength);
                                            }
                                        }
                                        #endregion
                                        break;

                                    case MouseButtonState.RightRelease:
                                        #region 右クリックのUP
                                        if (!reg.ImmediateMode)
                                        {
                                            INPUT tmpUp = new INPUT();
                                            tmpUp.mi.dwFlags = MOUSE_CLICK_RIGHT_UP;
                                            EventList.Add(tmpUp);
                                        }
                                        _lastStat = MouseButtonState.RightRelease;
                                        _lastReleaseTime = Utility.GetTickCount_UnsignedHalfCycle();
                                        #endregion
                                        break;
                                }
                                _lastButtonTime = Utility.GetTickCount_UnsignedHalfCycle();
                            }
                        }
                        if (0 < EventList.Count)
                        {
                            sendResult = SendEvent_Core(vhidmode, EventList.ToArray(), rawX, rawY, calX, calY, calibrating);
                            if (0 == sendResult)
                            {
                                Utility.ErrLogL("SendInput[{0},win32({1,0:X})]", sendResult, Marshal.GetLastWin32Error());
                                return false;
                            }
                        }

                        ret = true;
                        break;
                }
            }
            catch (Exception ee)
            {
                Utility.ErrLogH("Exception[{0}][{1}]", ee.Message, ee.StackTrace);
                ret = false;
            }
            return ret;
        }
        #endregion
        #region キャリブレーション
        /// <summary>
        /// マウスポインタのキャリブレーションを行います。4ポイント座標を用いた following キャリブレーションと飽和キャリブレーションを使い分けます
        /// </summary>
        /// <param name="X">X座標</param>
        /// <param name="Y">Y座標</param>
        public void MouseCalibration(ref int X, ref int Y)
        {
            // Maps a raw panel point through stored capture/expect pairs to corrected panel units,
            // clamped to 0..1023. Four capture points form a cell, and two expect points give its
            // target corners. Calc4Point does the interpolation.
            if (null == reg)
            {
                return;
            }

            Point p11 = new Point();
            Point p14 = new Point();
            Point p21 = new Point();
            Point p22 = new Point();
            Point p23 = new Point();
            Point p24 = new Point();

            Point pInPoint = new Point(X, Y);
            Point pOutPoint = new Point();

            // Override without EEPROM data: use the corner cell 0, 2, 6, 8 whatever PointCount
            // says.
            if (DefaultValue.GlobalFixValue.Calibration4ptOverride && !reg.EEPROMEnable)
            {
                // 疑似4ポイントキャリブレーション処理
                p11.X = reg.CalibPt_ExpectX[0];
                p11.Y = reg.CalibPt_ExpectY[0];

                p14.X = reg.CalibPt_ExpectX[8];
                p14.Y = reg.CalibPt_ExpectY[8];

                p21.X = (reg.CalibPt_CaptureX[0]);
                p21.Y = (reg.CalibPt_CaptureY[0]);

                p22.X = (reg.CalibPt_CaptureX[2]);
                p22.Y = (reg.CalibPt_CaptureY[2]);

                p23.X = (reg.CalibPt_CaptureX[6]);
                p23.Y = (reg.CalibPt_CaptureY[6]);

                p24.X = (reg.CalibPt_CaptureX[8]);
                p24.Y = (reg.CalibPt_CaptureY[8]);
            }
            else
            {
                // Point counts other than 4, 5 and 9 return without changing X or Y.
                switch (reg.PointCount)
                {
                    default:
                        return;
                    case 4:
                        {
                            #region 4点補正
                            p11.X = reg.CalibPt_ExpectX[0];
                            p11.Y = reg.CalibPt_ExpectY[0];

                            p14.X = reg.CalibPt_ExpectX[8];
                            p14.Y = reg.CalibPt_ExpectY[8];

                            p21.X = (reg.CalibPt_CaptureX[0]);
                            p21.Y = (reg.CalibPt_CaptureY[0]);

                            p22.X = (reg.CalibPt_CaptureX[2]);
                            p22.Y = (reg.CalibPt_CaptureY[2]);

                            p23.X = (reg.CalibPt_CaptureX[6]);
                            p23.Y = (reg.CalibPt_CaptureY[6]);

                            p24.X = (reg.CalibPt_CaptureX[8]);
                            p24.Y = (reg.CalibPt_CaptureY[8]);
                            #endregion
                        }
                        break;
                    case 5:
                    case 9:
                        {
                            #region following用9点
                            // 5-point and 9-point data pick one of four cells by comparing the
                            // point with capture point 4. From how Calc4Point uses its arguments,
                            // the second capture index in each case is the corner reached along Y
                            // and the third the corner along X. For example, code 0x10 (X beyond
                            // point 4) uses 3, 4, 6 and 7.
                            switch (GetPointConnPointLine2(ref pInPoint))
                            {
                                case 0x00:
                                    #region その1
                                    p11.X = reg.CalibPt_ExpectX[0];
                                    p11.Y = reg.CalibPt_ExpectY[0];

                                    p14.X = reg.CalibPt_ExpectX[4];
                                    p14.Y = reg.CalibPt_ExpectY[4];

                                    p21.X = reg.CalibPt_CaptureX[0];
                                    p21.Y = reg.CalibPt_CaptureY[0];

                                    p22.X = reg.CalibPt_CaptureX[1];
                                    p22.Y = reg.CalibPt_CaptureY[1];

                                    p23.X = reg.CalibPt_CaptureX[3];
                                    p23.Y = reg.CalibPt_CaptureY[3];

                                    p24.X = reg.CalibPt_CaptureX[4];
                                    p24.Y = reg.CalibPt_CaptureY[4];
                                    #endregion
                                    break;
                                case 0x01:
                                    #region その2
                                    p11.X = reg.CalibPt_ExpectX[1];
                                    p11.Y = reg.CalibPt_ExpectY[1];

                                    p14.X = reg.CalibPt_ExpectX[5];
                                    p14.Y = reg.CalibPt_ExpectY[5];

                                    p21.X = reg.CalibPt_CaptureX[1];
                                    p21.Y = reg.CalibPt_CaptureY[1];

                                    p22.X = reg.CalibPt_CaptureX[2];
                                    p22.Y = reg.CalibPt_CaptureY[2];

                                    p23.X = reg.CalibPt_CaptureX[4];
                                    p23.Y = reg.CalibPt_CaptureY[4];

                                    p24.X = reg.CalibPt_CaptureX[5];
                                    p24.Y = reg.CalibPt_CaptureY[5];
                                    #endregion
                                    break;
                                case 0x10:
                                    #region その3
                                    p11.X = reg.CalibPt_ExpectX[3];
                                    p11.Y = reg.CalibPt_ExpectY[3];

                                    p14.X = reg.CalibPt_ExpectX[7];
                                    p14.Y = reg.CalibPt_ExpectY[7];

                                    p21.X = reg.CalibPt_CaptureX[3];
                                    p21.Y = reg.CalibPt_CaptureY[3];

                                    p22.X = reg.CalibPt_CaptureX[4];
                                    p22.Y = reg.CalibPt_CaptureY[4];

                                    p23.X = reg.CalibPt_CaptureX[6];
                                    p23.Y = reg.CalibPt_CaptureY[6];

                                    p24.X = reg.CalibPt_CaptureX[7];
                                    p24.Y = reg.CalibPt_CaptureY[7];
                                    #endregion
                                    break;
                                case 0x11:
                                    #region その4
                                    p11.X = reg.CalibPt_ExpectX[4];
                                    p11.Y = reg.CalibPt_ExpectY[4];

                                    p14.X = reg.CalibPt_ExpectX[8];
                                    p14.Y = reg.CalibPt_ExpectY[8];

                                    p21.X = reg.CalibPt_CaptureX[4];
                                    p21.Y = reg.CalibPt_CaptureY[4];

                                    p22.X = reg.CalibPt_CaptureX[5];
                                    p22.Y = reg.CalibPt_CaptureY[5];

                                    p23.X = reg.CalibPt_CaptureX[7];
                                    p23.Y = reg.CalibPt_CaptureY[7];

                                    p24.X = reg.CalibPt_CaptureX[8];
                                    p24.Y = reg.CalibPt_CaptureY[8];
                                    #endregion
                                    break;
                            }
                            #endregion
                        }
                        break;
                }
            }

            Calc4Point(p11, p14, p21, p22, p23, p24, pInPoint, ref pOutPoint);

            Utility.KeyLog("MouseCalibration Result:[DX:{0} DY:{1} CX:{2} CY:{3} SX:{4} SY:{5}]"
                , X, Y, pOutPoint.X, pOutPoint.Y
                , pOutPoint.X - X, pOutPoint.Y - Y);

            #region 座標内外判定
            if (pOutPoint.X < 0) { X = 0; }
            else if (1023 < pOutPoint.X) { X = 1023; }
            else { X = pOutPoint.X; }
            if (pOutPoint.Y < 0) { Y = 0; }
            else if (1023 < pOutPoint.Y) { Y = 1023; }
            else { Y = pOutPoint.Y; }
            #endregion
        }
        /// <summary>
        /// 入力座標値が9点の格子点のどの領域に含まれるか判定する
        /// </summary>
        /// <param name="pPoint">[in] 入力座標値</param>
        /// <returns>領域の番号(下位nibble：Y軸, 上位nibble：X軸)</returns>
        private int GetPointConnPointLine2(ref Point pPoint)
        {
            // Bit 0x10 is set when X is strictly greater than capture point 4's X, and bit 0x01
            // when Y is strictly greater. A point exactly on a centre line counts as the lower
            // side. For example, centre (500, 480) and point (600, 300) give 0x10.
            int region = 0;

            if (reg.CalibPt_CaptureX[4] < pPoint.X)
            {
                region += 0x10;
            }
            if (reg.CalibPt_CaptureY[4] < pPoint.Y)
            {
                region += 0x01;
            }

            return region;
        }
        /// <summary>
        /// 指定座標(pIn)をal～a2で作られた一点透視四角形の台形に内包し、
        /// 同士の座標(pOut)を算出する。
        /// </summary>
        /// <param name="p11">校正前の4点の1番目座標値</param>
        /// <param name="p14">校正前の4点の4番目座標値</param>
        /// <param name="p21">校正後の4点の1番目座標値</param>
        /// <param name="p22">校正後の4点の2番目座標値</param>
        /// <param name="p23">校正後の4点の3番目座標値</param>
        /// <param name="p24">校正後の4点の4番目座標値</param>
        /// <param name="pIn">Mouseクラスから受け取った座標</param>
        /// <param name="pout"></param>
        /// <returns></returns>
        private bool Calc4Point(Point p11, Point p14, Point p21, Point p22, Point p23, Point p24, Point pIn, ref Point pout)
        {
            // Maps a point in a captured quadrilateral onto the expected rectangle. p21 is the
            // captured origin corner, p22 the corner along Y, p23 the corner along X and p24 the
            // opposite corner; p11 and p14 are the expected corners. Values are scaled by a = 1000
            // so the integer divisions keep three decimals. A cell with zero captured span throws
            // DivideByZeroException.
            const int a = 1000;

            long x1;
            long x2;
            long xx;
            long xy;
            long xz;
            long x3;
            long y1;
            long y2;
            long yy;
            long yz;
            long yx;
            long y3;
            //**** 演算***************************************************
            x1 = (p14.X - p11.X);
            x2 = ((p23.X * a) - (p21.X * a));
            xx = (((p24.X * a) - (p22.X * a)) - ((p23.X * a) - (p21.X * a)));
            xy = ((p22.X * a) - (p21.X * a));
            xz = (((p23.X * a) - (p21.X * a)) + ((p24.X * a) - (p22.X * a))) / 2;

            // Worked example: captured corners p21 (0,0), p22 (0,500), p23 (500,0) and p24
            // (500,500), with expected corners p11 (0,0) and p14 (1000,1000). All skew terms are 0
            // and xz = yz = 500000, so pIn (250, 100) gives X = 1000 * 250000 / 500000 = 500 and Y
            // = 200.
            y1 = (p14.Y - p11.Y);
            y2 = ((p22.Y * a) - (p21.Y * a));
            yy = (((p24.Y * a) - (p23.Y * a)) - ((p22.Y * a) - (p21.Y * a)));
            yx = ((p23.Y * a) - (p21.Y * a));
            yz = (((p22.Y * a) - (p21.Y * a)) + ((p24.Y * a) - (p23.Y * a))) / 2;
            //***************************************************
            x3 = (x2 + ((xx * (((pIn.Y - p21.Y) * a))) / yz));
            // 指定座標を[dot]に変換しX軸算出
            pout.X = (int)((x1 * (((pIn.X - p21.X) * a) - ((xy * (((pIn.Y - p21.Y) * a))) / yz))) / x3) + p11.X;

            //***************************************************
            y3 = (y2 + ((yy * (((pIn.X - p21.X) * a))) / xz));
            // 指定座標を[dot]に変換しY軸算出
            pout.Y = (int)((y1 * (((pIn.Y - p21.Y) * a) - ((yx * (((pIn.X - p21.X) * a))) / xz))) / y3) + p11.Y;

            return true;
        }


        #endregion

        /// <summary>
        /// キャリブレーション情報が5点校正の場合に9点相当への算出処理を行う。
        /// </summary>
        private void VirtualCalPoint_for5()
        {
            // 校正座標(見た目)
            // CalibPt0, 1, 2 -> CalibPt3, 4, 5 -> CalibPt6, 7, 8 

            // 5点校正を9点に割り当てる。
            _reg.CalibPt_CaptureX[(int)CalibPoints._1] = (_reg.CalibPt_CaptureX[(int)CalibPoints._0] + _reg.CalibPt_CaptureX[(int)CalibPoints._2]) / 2;
            // Fills edge points 1, 3, 5 and 7 as integer averages of neighbouring corners; for
            // example, capture X 100 and 121 at points 0 and 2 give 110 at point 1. Point 4 keeps
            // its stored value. The writes go into _reg, so they hold for later calls until reg is
            // set again.
            _reg.CalibPt_CaptureY[(int)CalibPoints._1] = (_reg.CalibPt_CaptureY[(int)CalibPoints._0] + _reg.CalibPt_CaptureY[(int)CalibPoints._2]) / 2;
            _reg.CalibPt_CaptureX[(int)CalibPoints._3] = (_reg.CalibPt_CaptureX[(int)CalibPoints._0] + _reg.CalibPt_CaptureX[(int)CalibPoints._6]) / 2;
            _reg.CalibPt_CaptureY[(int)CalibPoints._3] = (_reg.CalibPt_CaptureY[(int)CalibPoints._0] + _reg.CalibPt_CaptureY[(int)CalibPoints._6]) / 2;
            _reg.CalibPt_CaptureX[(int)CalibPoints._5] = (_reg.CalibPt_CaptureX[(int)CalibPoints._2] + _reg.CalibPt_CaptureX[(int)CalibPoints._8]) / 2;
            _reg.CalibPt_CaptureY[(int)CalibPoints._5] = (_reg.CalibPt_CaptureY[(int)CalibPoints._2] + _reg.CalibPt_CaptureY[(int)CalibPoints._8]) / 2;
            _reg.CalibPt_CaptureX[(int)CalibPoints._7] = (_reg.CalibPt_CaptureX[(int)CalibPoints._6] + _reg.CalibPt_CaptureX[(int)CalibPoints._8]) / 2;
            _reg.CalibPt_CaptureY[(int)CalibPoints._7] = (_reg.CalibPt_CaptureY[(int)CalibPoints._6] + _reg.CalibPt_CaptureY[(int)CalibPoints._8]) / 2;

            // Expect points are filled the same way, so each cell's capture and expect corners
            // stay paired.
            _reg.CalibPt_ExpectX[(int)CalibPoints._1] = (_reg.CalibPt_ExpectX[(int)CalibPoints._0] + _reg.CalibPt_ExpectX[(int)CalibPoints._2]) / 2;
            _reg.CalibPt_ExpectY[(int)CalibPoints._1] = (_reg.CalibPt_ExpectY[(int)CalibPoints._0] + _reg.CalibPt_ExpectY[(int)CalibPoints._2]) / 2;
            _reg.CalibPt_ExpectX[(int)CalibPoints._3] = (_reg.CalibPt_ExpectX[(int)CalibPoints._0] + _reg.CalibPt_ExpectX[(int)CalibPoints._6]) / 2;
            _reg.CalibPt_ExpectY[(int)CalibPoints._3] = (_reg.CalibPt_ExpectY[(int)CalibPoints._0] + _reg.CalibPt_ExpectY[(int)CalibPoints._6]) / 2;
            _reg.CalibPt_ExpectX[(int)CalibPoints._5] = (_reg.CalibPt_ExpectX[(int)CalibPoints._2] + _reg.CalibPt_ExpectX[(int)CalibPoints._8]) / 2;
            _reg.CalibPt_ExpectY[(int)CalibPoints._5] = (_reg.CalibPt_ExpectY[(int)CalibPoints._2] + _reg.CalibPt_ExpectY[(int)CalibPoints._8]) / 2;
            _reg.CalibPt_ExpectX[(int)CalibPoints._7] = (_reg.CalibPt_ExpectX[(int)CalibPoints._6] + _reg.CalibPt_ExpectX[(int)CalibPoints._8]) / 2;
            _reg.CalibPt_ExpectY[(int)CalibPoints._7] = (_reg.CalibPt_ExpectY[(int)CalibPoints._6] + _reg.CalibPt_ExpectY[(int)CalibPoints._8]) / 2;
        }
    }
}

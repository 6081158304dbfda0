/*
 * Holds one touch-panel device's settings as range-checked properties and loads them from the
 * device's registry key and the current user's mouse settings. It detects later edits by comparing
 * MD5 digests of a text form of every value. The constructor resets the defaults and builds
 * TargetRegistryPath from the device type and number. LoadRegistry opens RegKey, reads the values,
 * closes the key and stores the Hash baseline, and IsChanged re-hashes and compares against it.
 * FullCopy moves values between instances and either rebases the target's baseline or keeps it.
 * SerialRegistryRapper adds three serial values by wrapping the base serialize, load, copy and
 * clear steps.
 */
using System;
using System.Text;
using Microsoft.Win32;
using System.Security.Cryptography;


namespace SELBELIO.RegistryRap
{
    /// *****************************************************************
    /// <summary>
    /// レジストリ読み取りクラス
    /// </summary>
    /// *****************************************************************
    public abstract class RegistryRapper
    {
        #region パブリックプロパティ

        /// <summary>
        /// DeviceType and DeviceNo are set only when the constructor's device check passes;
        /// otherwise they keep their defaults.
        /// </summary>
        public GlobalCommon.DefaultValue.DeviceTypes DeviceType { get; protected set; }

        public Int32 DeviceNo { get; protected set; }

        /// <summary>
        /// The three Enable flags record whether the matching optional value existed in the
        /// registry at the last load. RegistryKeyClear resets an optional value only when its flag
        /// is set.
        /// </summary>
        public Boolean EnableStabilization { get; internal set; }

        public Boolean EnableImmediateMode { get; internal set; }

        public Boolean EnableClickThrough { get; internal set; }
        /// <summary>
        /// Unlike the clamping properties below, this setter throws for a number that is not a
        /// defined member. An undefined number parsed from the registry therefore ends a load with
        /// failure.
        /// </summary>
        public GlobalCommon.DefaultValue.OperationAreaCollection OperationArea
        {
            get
            {
                return _operationArea;
            }

            set
            {
                if (Enum.IsDefined(typeof(GlobalCommon.DefaultValue.OperationAreaCollection), value))
                {
                    // 使用可能な値ならキャスト
                    _operationArea = value;
                }
                else
                {
                    // 範囲外の値の場合例外
                    throw new ArgumentOutOfRangeException("OperationArea");
                }
            }
        }
        private GlobalCommon.DefaultValue.OperationAreaCollection _operationArea;

        public Boolean DriverEnable { get; set; }

        public Boolean EEPROMEnable { get; set; }

        public Boolean BeepEnable { get; set; }

        /// <summary>
        /// Out-of-range input is replaced rather than rejected: anything outside 20..20000 becomes
        /// 1000. For example, 25000 is stored as 1000, while 20 is kept.
        /// </summary>
        public Int32 BeepTone
        {
            get
            {
                return _beepTone;
            }
            set
            {
                if (value < 20 || 20000 < value)
                {
                    _beepTone = 1000;
                }
                else
                {
                    _beepTone = value;
                }
            }
        }
        private Int32 _beepTone;

        /// <summary>
        /// Outside 10..1000 the stored length falls back to 55; for example, 5 becomes 55.
        /// </summary>
        public Int32 BeepLength
        {
            get
            {
                return _beepLength;
            }
            set
            {
                if (value < 10 || 1000 < value)
                {
                    _beepLength = 55;
                }
                else
                {
                    _beepLength = value;
                }
            }
        }
        private Int32 _beepLength;

        public Boolean LiftEnable { get; set; }

        /// <summary>
        /// Outside 10..1000 the time falls back to 10, which is also the lower bound.
        /// </summary>
        public Int32 LiftTime
        {
            get
            {
                return _liftTime;
            }
            set
            {
                if (value < 10 || 1000 < value)
                {
                    _liftTime = 10;
                }
                else
                {
                    _liftTime = value;
                }
            }
        }
        private Int32 _liftTime;

        /// <summary>
        /// Both double-click ranges accept 0..100 and store 30 otherwise, so a system mouse setting
        /// of 150 loads as 30.
        /// </summary>
        public Int32 DoubleClickRangeVertical
        {
            get
            {
                return (_dcRangeVert);
            }
            set
            {
                if (value < 0 || 100 < value)
                {
                    _dcRangeVert = 30;
                }
                else
                {
                    _dcRangeVert = value;
                }
            }
        }
        private Int32 _dcRangeVert;


        public Int32 DoubleClickRangeHorizontal
        {
            get
            {
                return (_dcRangeHorz);
            }
            set
            {
                if (value < 0 || 100 < value)
                {
                    _dcRangeHorz = 30;
                }
                else
                {
                    _dcRangeHorz = value;
                }
            }
        }
        private Int32 _dcRangeHorz;

        /// <summary>
        /// Accepts 0..100 and stores 0 otherwise. The value is loaded and reset only when
        /// EnableStabilization is set.
        /// </summary>
        public Int32 Stabilization
        {
            get
            {
                return _stabilization; 
            }
            set 
            {
                if (value < 0 || 100 < value)
                {
                    _stabilization = 0;
                }
                else
                {
                    _stabilization = value;
                }
            }
        }
        private Int32 _stabilization;

        public Boolean ImmediateMode { get; set; }

        /// <summary>
        /// Accepts 0..1000 and stores 0 otherwise; the value is tied to EnableClickThrough in the
        /// same way.
        /// </summary>
        public Int32 ClickThroughTime
        {
            get
            {
                return _clickThroughTime;
            }
            set
            {
                if (value < 0 || 1000 < value)
                {
                    _clickThroughTime = 0;
                }
                else
                {
                    _clickThroughTime = value;
                }
            }
        }
        private Int32 _clickThroughTime;

        /// <summary>
        /// A count is kept only when it appears in CalibrationPointEnum. Any other count, including
        /// one parsed from the registry, becomes 4.
        /// </summary>
        public Int32 PointCount
        {
            get
            {
                return _pointCount;
            }
            set
            {
                Boolean found = false;
                foreach (Int32 val in GlobalCommon.DefaultValue.RegDefault.CalibrationPointEnum)
                {
                    if (val == value)
                    {
                        _pointCount = value;
                        found = true;
                        break;
                    }
                }

                if (found == false)
                {
                    _pointCount = 4;
                }
            }
        }
        private Int32 _pointCount;

        /// <summary>
        /// Same membership rule, checked against CalibrationTimeOutEnum, with 15 as the fallback.
        /// </summary>
        public Int32 CalibrationTimeOut
        {
            get 
            {
                return _calibrationTimeOut; 
            }
            set
            {
                Boolean found = false;
                foreach (Int32 val in GlobalCommon.DefaultValue.RegDefault.CalibrationTimeOutEnum)
                {
                    if (val == value)
                    {
                        _calibrationTimeOut = value;
                        found = true;
                        break;
                    }
                }

                if (found == false)
                {
                    _calibrationTimeOut = 15;
                }
            }
        }
        private Int32 _calibrationTimeOut;

        /// <summary>
        /// The array setters store the caller's array as given, with no length check. Serialize,
        /// FullCopy and RegistryKeyClear index nine entries in these arrays and eight in the Cross
        /// arrays, so a shorter array makes them throw.
        /// </summary>
        public Int32[] CalibPt_CaptureX
        {
            get
            {
                return _calibPt_CaptureX;
            }
            set
            {
                _calibPt_CaptureX = value;
            }
        }
        /// <summary>
        /// Nine slots for each capture and expect axis, matching the nine names in
        /// SELBELIORegKeyName.
        /// </summary>
        private Int32[] _calibPt_CaptureX = new Int32[9];

        public Int32[] CalibPt_CaptureY
        {
            get
            {
                return _calibPt_CaptureY;
            }
            set
            {
                _calibPt_CaptureY = value;
            }
        }
        private Int32[] _calibPt_CaptureY = new Int32[9];

        public Int32[] CalibPt_ExpectX
        {
            get
            {
                return _calibPt_ExpectX;
            }
            set
            {
                _calibPt_ExpectX = value;
            }
        }
        private Int32[] _calibPt_ExpectX = new Int32[9];

        public Int32[] CalibPt_ExpectY
        {
            get
            {
                return _calibPt_ExpectY;
            }
            set
            {
                _calibPt_ExpectY = value;
            }
        }
        private Int32[] _calibPt_ExpectY = new Int32[9];

        public Int32[] CalibPt_CrossX
        {
            get 
            { 
                return _calibPt_CrossX;
            }
            set
            {
                _calibPt_CrossX = value;
            }
        }
        /// <summary>
        /// Eight slots for the cross points, loaded from the RegKeyName arrays.
        /// </summary>
        private Int32[] _calibPt_CrossX = new Int32[8];

        public Int32[] CalibPt_CrossY
        {
            get
            {
                return _calibPt_CrossY;
            }
            set
            {
                _calibPt_CrossY = value;
            }
        }
        private Int32[] _calibPt_CrossY = new Int32[8];

        #endregion

        /// <summary>
        /// Holds a key only between RegistryKeyOpen or RegistryKeyCreate and RegistryKeyClose; it
        /// is null otherwise.
        /// </summary>
        internal RegistryKey RegKey;
        /// <summary>
        /// Stays empty when the device check in the constructor fails, and both key-open methods
        /// refuse to run on it.
        /// </summary>
        internal String TargetRegistryPath = "";
        /// <summary>
        /// Baseline digest for IsChanged. It stays null until a successful load or a FullCopy with
        /// changeFlag false.
        /// </summary>
        internal byte[] Hash;
        
        #region メソッド
        /// *****************************************************************
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="type">デバイスの種類</param>
        /// <param name="no">デバイス番号(0～31)</param>
        /// *****************************************************************
        protected RegistryRapper(GlobalCommon.DefaultValue.DeviceTypes type, Int32 no)
        {
            //パラメータがどのデバイスでも使う初期化はここで
            RegistryKeyClear(true);

            // RegistryKeyClear above ran while every Enable flag was still false, so the optional
            // values stayed at their field defaults. Because RegistryKeyClear is virtual, a
            // subclass override such as SerialRegistryRapper's runs here, before that subclass's
            // own constructor body.
            EnableStabilization = false;
            EnableImmediateMode = false;
            EnableClickThrough = false;

            // On failure the object is still created, but TargetRegistryPath stays empty, so later
            // key operations return false.
            if (GlobalCommon.GlobalFunction.Utility.ValidateDevice(type, no) == false)
            {
                Console.WriteLine("DeviceNo \"" + no + "\" is out of range.");
                return;
            }

            DeviceType = type;
            DeviceNo = no;

            // CreatePath reads DeviceType, so it must run after the assignment above. For example,
            // a USB base path plus device number 3 gives that path with a trailing backslash,
            // followed by 3.
            TargetRegistryPath = this.CreatePath();
            TargetRegistryPath += no.ToString();

        }
        /// *****************************************************************
        /// <summary>
        /// デストラクタ
        /// </summary>
        /// *****************************************************************
        ~RegistryRapper()
        {
            // Releases a key that was still open when the object was collected.
            RegistryKeyClose();
        }
        /// *****************************************************************
        /// <summary>
        /// パスを生成する
        /// </summary>
        /// <returns>成功ならパス、失敗ならヌル</returns>
        /// *****************************************************************
        protected string CreatePath()
        {
            // デバイスのレジストリパスを取得
            string path;
            // Only SERIAL and USB have a base path. Any other type throws, and because this runs
            // from the constructor, construction fails.
            switch (DeviceType)
            {
                case GlobalCommon.DefaultValue.DeviceTypes.SERIAL:
                    path = GlobalCommon.IniData.IniManager.GetInstance().PathRegistrySERIAL;
                    break;
                case GlobalCommon.DefaultValue.DeviceTypes.USB:
                    path = GlobalCommon.IniData.IniManager.GetInstance().PathRegistryUSB;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("DeviceType");
            }

            // pathの最後が'\'で終わってなかったら、'\'をつける
            if (path.LastIndexOf('\\') != path.Length - 1)
            {
                // Appends a separator only when the last character is not already one, so a path
                // ending in Devices becomes Devices\ and a path ending in \ is kept. An empty path
                // gives LastIndexOf -1, which equals Length - 1, so it stays empty.
                path = path + '\\';
            }
            return path;
        }

        /// <summary>
        /// Builds the hash input by appending each value's text form in a fixed order with no
        /// separator. Subclasses extend it by calling this first and then appending their own
        /// values. The loops read all nine or eight entries regardless of PointCount.
        /// </summary>
        internal virtual void Serialize(out string sData)
        {
            sData = "";

            sData += this.TargetRegistryPath;

            sData += this.OperationArea.ToString();
            sData += this.DriverEnable.ToString();
            sData += this.EEPROMEnable.ToString();
            sData += this.BeepEnable.ToString();
            sData += this.BeepTone.ToString();
            sData += this.BeepLength.ToString();
            sData += this.LiftEnable.ToString();
            sData += this.LiftTime.ToString();
            sData += this.DoubleClickRangeVertical.ToString();
            sData += this.DoubleClickRangeHorizontal.ToString();
            sData += this.Stabilization.ToString();
            sData += this.ImmediateMode.ToString();
            sData += this.ClickThroughTime.ToString();
            sData += this.PointCount.ToString();
            sData += this.CalibrationTimeOut.ToString();
            for (int i = 0; i < 9; i++)
            {
                sData += this.CalibPt_CaptureX[i].ToString();
                sData += this.CalibPt_CaptureY[i].ToString();
                sData += this.CalibPt_ExpectX[i].ToString();
                sData += this.CalibPt_ExpectY[i].ToString();
            }
            for (int i = 0; i < 8; i++)
            {
                sData += this.CalibPt_CrossX[i].ToString();
                sData += this.CalibPt_CrossY[i].ToString();
            }
        }

        internal virtual byte[] HashCalc()
        {
            // Hashでentropyを低くする
            string s;
            this.Serialize(out s);
            // The MD5 digest is always 16 bytes, which IsChanged compares byte by byte.
            return new MD5CryptoServiceProvider().ComputeHash(Encoding.ASCII.GetBytes(s));
        }

        /// *****************************************************************
        /// <summary>
        /// Registryキーをオープンします
        /// </summary>
        /// <returns></returns>
        /// *****************************************************************
        protected Boolean RegistryKeyOpen()
        {
            // An empty path comes from a failed device check in the constructor.
            if (TargetRegistryPath == "")
            {
                return false;
            }

            try
            {
                // When a key is already open, read-only or writable, it is reused and the method
                // reports success without reopening it.
                if (RegKey == null)
                {
                    // Opened read-only; a missing key gives null and the method returns false.
                    RegKey = Registry.LocalMachine.OpenSubKey(TargetRegistryPath, false);
                    if (RegKey == null)
                    {
                        // キー読み出し失敗
                        return false;
                    }
                }
                else
                {
                    // 既にキーを開いていたら処理無し
                    return true;
                }
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine("Could not open the RegistryKey:" + TargetRegistryPath);
                return false;
            }

            return true;
        }
        /// *****************************************************************
        /// <summary>
        /// Registryキーを作成します
        ///     Registryキーが存在しない場合に作成します
        ///     一度作れたら一回だけで良い
        /// </summary>
        /// <returns></returns>
        /// *****************************************************************
        protected Boolean RegistryKeyCreate()
        {
            if (this.TargetRegistryPath == "")
            {
                return false;
            }

            try
            {
                if (RegKey == null)
                {
                    // CreateSubKey creates the key if it is missing and opens it writable. If
                    // RegKey is already open, even read-only from RegistryKeyOpen, that key is
                    // kept as is, so a caller that needs write access must close it first.
                    RegKey = Registry.LocalMachine.CreateSubKey(TargetRegistryPath);
                    if (RegKey == null)
                    {
                        // キー作成失敗
                        return false;
                    }
                }
                else
                {
                    // 既にキーが開いていたら処理無し
                    return true;
                }
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine("Could not open the RegistryKey:" + TargetRegistryPath);
                return false;
            }

            return true;
        }
        /// *****************************************************************
        /// <summary>
        /// Registryキーを閉じます
        /// </summary>
        /// *****************************************************************
        protected void RegistryKeyClose()
        {
            if (RegKey != null)
            {
                // Repeated calls do nothing once RegKey is null; LoadRegistry, IsUseful and the
                // finalizer all rely on this.
                RegKey.Close();
                RegKey = null;
            }
        }
        /// *****************************************************************
        /// <summary>
        /// キーが存在しているか
        /// </summary>
        /// <returns>存在しているならtrue、存在していないならfalse</returns>
        /// *****************************************************************
        public Boolean IsUseful()
        {
            // Only tests whether the key can be opened read-only. If RegKey was already open,
            // RegistryKeyOpen returns true and this call still closes it, ending any session that
            // was using it.
            if (RegistryKeyOpen())
            {
                RegistryKeyClose();
                return true;
            }

            return false;
        }

        /// *****************************************************************
        /// <summary>
        /// インスタンス生成時からレジストリが変更されたかどうか
        /// </summary>
        /// <returns>
        /// 変更されている：true
        /// 変更なし：false
        /// </returns>
        /// *****************************************************************
        public virtual bool IsChanged()
        {
            // Without a baseline from a load or a rebasing FullCopy, nothing counts as changed.
            if (Hash == null)
            {
                return false;
            }

            // Re-serializes the current property values rather than rereading the registry. Any
            // edit made through a setter since the baseline makes the digests differ, and HashCalc
            // being virtual brings in subclass values.
            byte[] currentHash = HashCalc();

            if (currentHash.Length != Hash.Length)
            {
                return true;
            }
            for (int i = 0; i < currentHash.Length; i++)
            {
                if (currentHash[i] != Hash[i])
                {
                    return true;
                }
            }
            return false;
        }

        /// *****************************************************************
        /// <summary>
        /// 自分が全部コピー
        /// </summary>
        /// <param name="regs">コピー先</param>
        /// <param name="changeFlag">レジストリの更新を通知するフラグ</param>
        /// <returns>true/false</returns>
        /// *****************************************************************
        public virtual bool FullCopy(ref RegistryRapper regs, bool changeFlag)
        {
            try
            {
                // Values go through the target's setters, so they are range-checked again. The
                // calibration arrays are copied element by element into the target's own arrays,
                // so the two instances never share an array. RegKey and Hash are not copied.
                regs.TargetRegistryPath = this.TargetRegistryPath;

                regs.DeviceType = this.DeviceType;
                regs.DeviceNo = this.DeviceNo;
                regs.OperationArea = this.OperationArea;
                regs.DriverEnable = this.DriverEnable;
                regs.EEPROMEnable = this.EEPROMEnable;

                regs.BeepEnable = this.BeepEnable;
                regs.BeepTone = this.BeepTone;
                regs.BeepLength = this.BeepLength;
                regs.LiftEnable = this.LiftEnable;
                regs.LiftTime = this.LiftTime;
                regs.DoubleClickRangeVertical = this.DoubleClickRangeVertical;
                regs.DoubleClickRangeHorizontal = this.DoubleClickRangeHorizontal;


                // Each Enable flag travels with its value, so the target's RegistryKeyClear later
                // resets the same optional values.
                regs.EnableStabilization = this.EnableStabilization;
                regs.Stabilization = this.Stabilization;
                regs.EnableImmediateMode = this.EnableImmediateMode;
                regs.ImmediateMode = this.ImmediateMode;

                regs.EnableClickThrough = this.EnableClickThrough;
                regs.ClickThroughTime = this.ClickThroughTime;

                regs.PointCount = this.PointCount;
                regs.CalibrationTimeOut = this.CalibrationTimeOut;
                for (int i = 0; i < 9; i++)
                {
                    regs.CalibPt_CaptureX[i] = this.CalibPt_CaptureX[i];
                    regs.CalibPt_CaptureY[i] = this.CalibPt_CaptureY[i];
                    regs.CalibPt_ExpectX[i] = this.CalibPt_ExpectX[i];
                    regs.CalibPt_ExpectY[i] = this.CalibPt_ExpectY[i];
                }
                for (int i = 0; i < 8; i++)
                {
                    regs.CalibPt_CrossX[i] = this.CalibPt_CrossX[i];
                    regs.CalibPt_CrossY[i] = this.CalibPt_CrossY[i];
                }
            }
            catch (System.Exception)
            {
                // A failure leaves the target partly copied, with its Hash untouched.
                return false;
            }

            // 更新通知フラグがfalseなら
            if (changeFlag == false)
            {
                // With changeFlag false, the copy becomes the target's new baseline and its
                // IsChanged reports false. With true, the old baseline stays, so the copied values
                // show up as a change.
                regs.Hash = regs.HashCalc();
            }

            return true;
        }

        /// *****************************************************************
        /// <summary>
        /// レジストリのロード
        /// </summary>
        /// <returns>成功ならtrue、失敗ならfalse</returns>
        /// *****************************************************************
        public virtual bool LoadRegistry()
        {
            // Opens the device key first; it is closed on every path in the finally below.
            if (RegistryKeyOpen() == false)
            {
                return false;
            }

            RegistryKey mouseKey = null;

            try
            {
                // Double-click ranges come from the current user's system mouse settings, not from
                // the device key. If that key is missing, the load fails before any property
                // changes.
                mouseKey = Registry.CurrentUser.OpenSubKey(@"Control Panel\Mouse", false);
                if (mouseKey == null)
                {
                    return false;
                }

                //入力位置検出領域
                string operationArea = RegKey.GetValue("OperationArea", GlobalCommon.DefaultValue.OperationAreaCollection.SELBELIO_AREA_A1024).ToString();
                // Enum.Parse accepts a member name or a number. A number with no defined member
                // parses, but the OperationArea setter then throws, and the catch turns that into
                // false.
                OperationArea = (GlobalCommon.DefaultValue.OperationAreaCollection)Enum.Parse(typeof(GlobalCommon.DefaultValue.OperationAreaCollection), operationArea);
                //ドライバーの有効フラグ                
                var driverEnable = RegKey.GetValue("DriverEnable", true).ToString();
                // Each flag and number is read as text and converted, passing the same default
                // that GetValue falls back to when the value is missing.
                DriverEnable = GlobalCommon.GlobalFunction.Utility.ConvertStringToBool(driverEnable, true);
                //EEPROMの有効フラグ                
                var eepromEnable = RegKey.GetValue("EEPROMEnable", false).ToString();
                EEPROMEnable = GlobalCommon.GlobalFunction.Utility.ConvertStringToBool(eepromEnable, false);

                //LIFTの有効フラグ
                var liftEnable = RegKey.GetValue("LiftEnable", false).ToString();
                LiftEnable = GlobalCommon.GlobalFunction.Utility.ConvertStringToBool(liftEnable, false);
                //LIFT処理時間
                var lifttime = RegKey.GetValue("LiftTime", 10).ToString();
                // The setter clamps after conversion, so a stored LiftTime of 5000 loads as 10.
                LiftTime = GlobalCommon.GlobalFunction.Utility.ConvertStringToInt(lifttime, 10);
                //BEEPの有効フラグ
                var beepEnable = RegKey.GetValue("BeepEnable", true).ToString();
                BeepEnable = GlobalCommon.GlobalFunction.Utility.ConvertStringToBool(beepEnable, true);

                //BEEP音
                var beepTone = RegKey.GetValue("BeepTone", 1000).ToString();
                BeepTone = GlobalCommon.GlobalFunction.Utility.ConvertStringToInt(beepTone, 1000);
                //BEEP時間
                var beeptime = RegKey.GetValue("BeepLength", 55).ToString();
                BeepLength = GlobalCommon.GlobalFunction.Utility.ConvertStringToInt(beeptime, 55);

                //ダブルクリック判定上下
                var dcVert = mouseKey.GetValue("DoubleClickHeight", 30).ToString();
                // These values are read from the mouse key, and the range setter replaces anything
                // outside 0..100 with 30.
                DoubleClickRangeVertical = GlobalCommon.GlobalFunction.Utility.ConvertStringToInt(dcVert, 30);
                //ダブルクリック判定左右
                var dcHorz = mouseKey.GetValue("DoubleClickWidth", 30).ToString();
                DoubleClickRangeHorizontal = GlobalCommon.GlobalFunction.Utility.ConvertStringToInt(dcHorz, 30);

                //Workaround処理：StabilizationがOUTなどで拡張されているかどうか
                Object Stab_val = RegKey.GetValue("Stabilization");
                // Presence alone decides the Enable flag. When the value is absent, Stabilization
                // keeps whatever it held before.
                this.EnableStabilization = (Stab_val == null) ? false : true;
                if (this.EnableStabilization == true)
                {
                    // あれば取得
                    this.Stabilization = GlobalCommon.GlobalFunction.Utility.ConvertStringToInt(Stab_val.ToString(), 0);
                }

                //Workaround処理：ImmediateModeがOUTなどで拡張されているかどうか
                Object ImmdModeEnable_val = RegKey.GetValue("ImmediateMode");
                // Same presence rule for ImmediateMode.
                this.EnableImmediateMode = (ImmdModeEnable_val == null) ? false : true;
                if (this.EnableImmediateMode == true)
                {
                    // あれば取得
                    this.ImmediateMode = GlobalCommon.GlobalFunction.Utility.ConvertStringToBool(ImmdModeEnable_val.ToString(), false);
                }

                //Workaround処理：ClickThroughTimeがOUTなどで拡張されているかどうか
                Object ClickThroughTime_val = RegKey.GetValue("ClickThroughTime");
                // Same presence rule for ClickThroughTime.
                this.EnableClickThrough = (ClickThroughTime_val == null) ? false : true;
                if (this.EnableClickThrough == true)
                {
                    // あれば取得
                    this.ClickThroughTime = GlobalCommon.GlobalFunction.Utility.ConvertStringToInt(ClickThroughTime_val.ToString(), 0);
                }

                //キャリブレーション
                string valuePointCnt = RegKey.GetValue("PointCnt", 4).ToString();
                // Int32.Parse throws on non-numeric text, which ends the load with false. A number
                // missing from CalibrationPointEnum is stored as 4 by the setter.
                this.PointCount = Int32.Parse(valuePointCnt);
                string valueCalibTimeout = RegKey.GetValue("TimeOut", 15).ToString();
                // Same handling for the timeout, with 15 as the fallback.
                this.CalibrationTimeOut = Int32.Parse(valueCalibTimeout);

                for (Int32 i = 0; i < 9; i++)
                {
                    String ss;
                    // A missing capture point defaults to the expected point's coordinates, so an
                    // unset point reads as capture equal to expect.
                    ss = RegKey.GetValue(SELBELIORegKeyName.CalibPt_CaptureX[i], GlobalCommon.DefaultValue.RegDefault.CalibrationPointExpect[i].X).ToString();
                    this.CalibPt_CaptureX[i] = Int32.Parse(ss);

                    ss = RegKey.GetValue(SELBELIORegKeyName.CalibPt_CaptureY[i], GlobalCommon.DefaultValue.RegDefault.CalibrationPointExpect[i].Y).ToString();
                    this.CalibPt_CaptureY[i] = Int32.Parse(ss);

                    ss = RegKey.GetValue(SELBELIORegKeyName.CalibPt_ExpectX[i], GlobalCommon.DefaultValue.RegDefault.CalibrationPointExpect[i].X).ToString();
                    this.CalibPt_ExpectX[i] = Int32.Parse(ss);

                    ss = RegKey.GetValue(SELBELIORegKeyName.CalibPt_ExpectY[i], GlobalCommon.DefaultValue.RegDefault.CalibrationPointExpect[i].Y).ToString();
                    this.CalibPt_ExpectY[i] = Int32.Parse(ss);
                }

                for (Int32 j = 0; j < 8; j++)
                {
                    String ss;
                    // Cross point names come from RegKeyName, not SELBELIORegKeyName, and missing
                    // values read as 0.
                    ss = RegKey.GetValue(GlobalCommon.DefaultValue.RegKeyName.CalibPt_CrossX[j], 0).ToString();
                    this.CalibPt_CrossX[j] = Int32.Parse(ss);

                    ss = RegKey.GetValue(GlobalCommon.DefaultValue.RegKeyName.CalibPt_CrossY[j], 0).ToString();
                    this.CalibPt_CrossY[j] = Int32.Parse(ss);
                }
            }
            catch (System.Exception e)
            {
                // Returns before the hash is recomputed; fields read before the error keep their
                // new values.
                Console.WriteLine(e.Message);
                Console.WriteLine("RegistryValue load error!");
                // 読み出しエラー
                return false;
            }

            finally
            {
                // Runs after success, after failure and after the early mouse-key return, so
                // neither key stays open. The device key is closed even when RegistryKeyOpen
                // reused a key that was already open.
                if (mouseKey != null)
                {
                    mouseKey.Close();
                    mouseKey = null;
                }
                // Registry keyを閉じる
                RegistryKeyClose();
            }


            // The baseline is taken only after a full read, from the freshly loaded values.
            this.Hash = this.HashCalc();
            return true;
        }
        /// *****************************************************************
        /// <summary>
        /// Registryをデフォルト値に初期化
        /// </summary>
        /// <param name="WriteDoubleClickRange"></param>
        /// *****************************************************************
        public virtual void RegistryKeyClear(bool WriteDoubleClickRange)
        {
            // Sets each value through the same setters a load uses, with the same defaults
            // LoadRegistry falls back to, and leaves the Enable flags untouched.
            OperationArea = GlobalCommon.DefaultValue.OperationAreaCollection.SELBELIO_AREA_A1024;
            DriverEnable = true;
            EEPROMEnable = false;

            BeepEnable = true;
            BeepTone = 1000;
            BeepLength = 55;
            LiftEnable = false;
            LiftTime = 10;

            // Passing false keeps the current double-click ranges, which come from the system
            // mouse settings rather than the device key.
            if (WriteDoubleClickRange == true)
            {
			DoubleClickRangeVertical = 30;
			DoubleClickRangeHorizontal = 30;
            }

            // Optional values are reset only if they were present at the last load.
            if (EnableStabilization)
            {
                Stabilization = 0;
            }

            if (EnableImmediateMode)
            {
                ImmediateMode = false;
            }

            if (EnableClickThrough)
            {
                ClickThroughTime = 0;
            }

            this.PointCount = 4;
            // 4 and 15 still pass through the membership setters.
            this.CalibrationTimeOut = 15;
            for (int i = 0; i < 9; i++)
            {
                // Writes into the existing backing arrays, so any caller holding one of these
                // arrays sees the reset.
                this._calibPt_CaptureX[i] = GlobalCommon.DefaultValue.RegDefault.CalibrationPointExpect[i].X;
                this._calibPt_CaptureY[i] = GlobalCommon.DefaultValue.RegDefault.CalibrationPointExpect[i].Y;
                this._calibPt_ExpectX[i] = GlobalCommon.DefaultValue.RegDefault.CalibrationPointExpect[i].X;
                this._calibPt_ExpectY[i] = GlobalCommon.DefaultValue.RegDefault.CalibrationPointExpect[i].Y;
            }
            for (int i = 0; i < 8; i++)
            {
                this._calibPt_CrossX[i] = 0;
                this._calibPt_CrossY[i] = 0;
            }
        }

        /// <summary>
        /// Checks only the first PointCount capture and expect points, each axis within 0..1023.
        /// For example, with PointCount 4, a CaptureX of 1024 at index 2 gives false, while the
        /// same value at index 6 is ignored. Cross points are not checked.
        /// </summary>
        public bool CoordinatesCheck()
        {
            for (int i = 0; i < this.PointCount; i++)
            {
                if (this.CalibPt_CaptureX[i] < 0 || 1023 < this.CalibPt_CaptureX[i])
                {
                    return false;
                }
                if (this.CalibPt_CaptureY[i] < 0 || 1023 < this.CalibPt_CaptureY[i])
                {
                    return false;
                }
                if (this.CalibPt_ExpectX[i] < 0 || 1023 < this.CalibPt_ExpectX[i])
                {
                    return false;
                }
                if (this.CalibPt_ExpectY[i] < 0 || 1023 < this.CalibPt_ExpectY[i])
                {
                    return false;
                }
            }
            return true;
        }
        #endregion 

        private enum CoordinatesTypes 
        {
            UnloadOrInitialized = 0,
            Application = 1,
            Driver = 2,
        }

    }
    /// *****************************************************************
    /// <summary>
    /// シリアル接続レジストリ読み取りクラス
    /// </summary>
    /// <remarks>
    /// レジストリに依存しない情報は、RegistryRapper に記述してください。
    /// </remarks>
    /// *****************************************************************
    public class SerialRegistryRapper : RegistryRapper
    {
        /// <summary>
        /// Loaded from _Filter, _Port and _PowerSupply in the same device key. All three are
        /// included in Serialize, so they affect IsChanged.
        /// </summary>
        public Boolean UsefulFlag { get; set; }
        public string SerialPortName { get; set; }
        public Boolean PowerSupply { get; set; }

        /// <summary>
        /// The base constructor calls the overridden RegistryKeyClear, so these three values are
        /// reset before this body runs.
        /// </summary>
        public SerialRegistryRapper(int no)
            : base(GlobalCommon.DefaultValue.DeviceTypes.SERIAL, no)
        {

        }

        /// <summary>
        /// The base text comes first, then the three serial values; a null port name adds nothing
        /// to the string.
        /// </summary>
        internal override void Serialize(out string sData)
        {
            base.Serialize(out sData);

            sData += this.UsefulFlag.ToString();
            sData += this.SerialPortName;
            sData += this.PowerSupply.ToString();
        }

        /// <summary>
        /// Same digest as the base, applied to the extended Serialize output.
        /// </summary>
        internal override byte[] HashCalc()
        {
            // Hashでentropyを低くする
            string s;
            this.Serialize(out s);
            return new MD5CryptoServiceProvider().ComputeHash(Encoding.ASCII.GetBytes(s));
        }

        /// *****************************************************************
        /// <summary>
        /// インスタンス生成時からレジストリが変更されたかどうか
        /// </summary>
        /// <returns>
        /// 変更されている：true
        /// 変更なし：false
        /// </returns>
        /// *****************************************************************
        public override bool IsChanged()
        {
            // Same check as the base. The serial values are covered because Serialize and HashCalc
            // are overridden.
            if (Hash == null)
            {
                return false;
            }

            byte[] currentHash = HashCalc();

            if (currentHash.Length != Hash.Length)
            {
                return true;
            }
            for (int i = 0; i < currentHash.Length; i++)
            {
                if (currentHash[i] != Hash[i])
                {
                    return true;
                }
            }
            return false;
        }

        /// *****************************************************************
        /// <summary>
        /// 自分が全部コピー
        /// </summary>
        /// <param name="regs">コピー先</param>
        /// <param name="changeFlag">レジストリの更新を通知するフラグ</param>
        /// <returns>成功ならtrue、失敗ならfalse</returns>
        /// *****************************************************************
        public override bool FullCopy(ref RegistryRapper regs, bool changeFlag)
        {
            // Requires an exact type match, so a further subclass of SerialRegistryRapper is
            // rejected as well as a non-serial target.
            if (regs.GetType() != typeof(SerialRegistryRapper))
            {
                return false;
            }

            try
            {
                ((SerialRegistryRapper)regs).UsefulFlag = this.UsefulFlag;
                ((SerialRegistryRapper)regs).SerialPortName = this.SerialPortName;
                ((SerialRegistryRapper)regs).PowerSupply = this.PowerSupply;
            }
            catch (System.Exception)
            {
                return false;
            }

            // The base copy runs after the serial fields; when it fails, the serial fields are
            // already overwritten and the target keeps its old baseline.
            bool ret = base.FullCopy(ref regs, changeFlag);

            // 更新通知フラグがfalseなら
            if (ret && changeFlag == false)
            {
                regs.Hash = regs.HashCalc();
            }

            return ret;
        }

        /// *****************************************************************
        /// <summary>
        /// レジストリのロード
        /// </summary>
        /// <returns>成功ならtrue、失敗ならfalse</returns>
        /// *****************************************************************
        public override bool LoadRegistry()
        {
            // Opens the key here and leaves it open for base.LoadRegistry, whose RegistryKeyOpen
            // reuses it and whose finally block closes it.
            if (RegistryKeyOpen() == false)
            {
                return false;
            }

            try
            {
                String s;
                s = RegKey.GetValue("_Filter", false).ToString();
                this.UsefulFlag = GlobalCommon.GlobalFunction.Utility.ConvertStringToBool(s, false);
                // A missing _Port gives an empty name.
                this.SerialPortName = RegKey.GetValue("_Port", "").ToString();
                s = RegKey.GetValue("_PowerSupply", false).ToString();
                this.PowerSupply = GlobalCommon.GlobalFunction.Utility.ConvertStringToBool(s, false);
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine("RegistryValue load error!");
                // This path returns before the base load runs, so it closes the key itself.
                RegistryKeyClose();
                // 読み出しエラー
                return false;
            }

            // The hash is recomputed only when the base load succeeds.
            bool ret = base.LoadRegistry();
            if (ret) this.Hash = this.HashCalc();
            return ret;
        }

        /// *****************************************************************
        /// <summary>
        /// Registryをデフォルト値に初期化
        /// </summary>
        /// <param name="WriteDoubleClickRange"></param>
        /// *****************************************************************
        public override void RegistryKeyClear(bool WriteDoubleClickRange)
        {
            // Resets the serial values first, then the base values; this also runs from the base
            // constructor.
            this.UsefulFlag = false;
            this.SerialPortName = "";
            this.PowerSupply = false;

            base.RegistryKeyClear(WriteDoubleClickRange);
        }
    }

    /// <summary>
    /// Value names for the nine capture and nine expect points, indexed by point number 0..8 and
    /// read only by LoadRegistry.
    /// </summary>
    internal static class SELBELIORegKeyName
    {
        public static readonly String[] CalibPt_CaptureX = { "CroX_0", "CroX_1", "CroX_2",
                                                             "CroX_3", "CroX_4", "CroX_5",
                                                             "CroX_6", "CroX_7", "CroX_8" };
        public static readonly String[] CalibPt_CaptureY = { "CroY_0", "CroY_1", "CroY_2",
                                                             "CroY_3", "CroY_4", "CroY_5",
                                                             "CroY_6", "CroY_7", "CroY_8" };
        public static readonly String[] CalibPt_ExpectX = { "CalX_0", "CalX_1", "CalX_2",
                                                            "CalX_3", "CalX_4", "CalX_5",
                                                            "CalX_6", "CalX_7", "CalX_8" };
        public static readonly String[] CalibPt_ExpectY = { "CalY_0", "CalY_1", "CalY_2", 
                                                            "CalY_3", "CalY_4", "CalY_5",
                                                            "CalY_6", "CalY_7", "CalY_8" };
    }


}

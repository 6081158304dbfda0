/*
 * Keeps one device's settings in range-checked properties and moves them to and from storage.
 * LoadRegistry and WriteRegistry open the LocalMachine key built from CreatePath plus the device
 * number, and the CurrentUser Control Panel\Mouse key, then call virtual _Core methods. Those
 * methods use the keys or, when a file path is given, an INI section named by device type and
 * number. Calibration points are kept in a nine-slot layout and reordered into driver order before
 * writing and back after reading. An MD5 of the serialized settings lets IsChanged detect edits;
 * GetRootValue and SetRootValue handle values at the parent key.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.IO;

using GlobalCommon.GlobalFunction;
using GlobalCommon.DefaultValue;



/*
 * http://msdn.microsoft.com/ja-jp/library/microsoft.win32.registrykey.aspx
 * System.Security.SecurityException
 * 呼び出し元に必要な権限が付与されていません。 書き込み権限が必要です。
 * 
 * System.Security.SecurityException
 * Operation is not allowed on this platform.
 * かも知れない
 */
namespace GlobalCommon.RegistryRap
{
    /// <summary>
    /// ノルナ用のレジストリの独自クラス
    /// </summary>
    public abstract class RegistryRapper
    {

        #region メンバ定義

        /// <summary>
        /// Set by the constructor and by FullCopy. Together with DeviceNo it names the per-device
        /// INI section used by the getIniString and setIniString wrappers.
        /// </summary>
        public DeviceTypes DeviceType { get; protected set; }

        /// <summary>
        /// Backing field for DeviceNo. It stays 0 when the constructor rejects the device, because
        /// the assignment is then skipped.
        /// </summary>
        private int _deviceNo;

        public int DeviceNo
        {
            get { return this._deviceNo; }
            protected set
            {
                // Accepts 0 through 3 only. Other values, such as 4 or -1, throw instead of
                // falling back to a default, unlike the numeric setters below. FullCopy catches
                // that throw and returns false. The constructor and ChangeConnection reach this
                // setter only after Utility.ValidateDevice has accepted the number.
                if (value < 0 || 4 <= value)
                {
                    throw new System.ArgumentOutOfRangeException("DeviceNo");
                }
                this._deviceNo = value;
            }
        }

        /// <summary>
        /// 手ぶれ補正設定情報が利用可能か利用不可かを示す
        /// </summary>
        public bool EnableStabilization { get; protected set; }
        /// <summary>
        /// 即時対応モード設定情報が利用可能か利用不可かを示す
        /// </summary>
        public bool EnableImmediateMode { get; protected set; }
        /// <summary>
        /// クリックスルー機能設定情報が利用可能か利用不可かを示す
        /// </summary>
        public bool EnableClickThrough { get; protected set; }

        private OperationAreaCollection _operationArea;

        public OperationAreaCollection OperationArea
        {
            get { return this._operationArea; }
            set
            {
                // Enum.IsDefined checks the exact numeric value. Enum.Parse in the loaders accepts
                // any numeric text, so an undefined stored number throws here, and LoadRegistry's
                // catch turns that into a false result.
                if (Enum.IsDefined(typeof(OperationAreaCollection), value))
                {
                    this._operationArea = value;
                }
                else
                {
                    throw new ArgumentOutOfRangeException("OperationArea");
                }
            }
        }

        public bool DriverEnable { get; set; }

        /// <summary>
        /// Read before the coordinate sorts in the loaders. Together with
        /// GlobalFixValue.Calibration4ptOverride it decides whether the 4-point layout is forced
        /// regardless of PointCount.
        /// </summary>
        public bool EEPROMEnable { get; set; }

        public bool BeepEnable { get; set; }

        private int _beepTone;

        public int BeepTone
        {
            get { return this._beepTone; }
            set
            {
                // An out-of-range input is replaced by the default rather than clamped. For
                // example 25000 becomes 1000, not 20000, and 19 also becomes 1000. Every integer
                // setter below follows this replace-with-default rule, each with its own accepted
                // range or list and its own default.
                if (value < 20 || 20000 < value)
                {
                    this._beepTone = 1000;
                    return;
                }
                this._beepTone = value;
            }
        }

        private int _beepLength;

        public int BeepLength
        {
            get { return this._beepLength; }
            set
            {
                // Accepts 10 to 1000. Anything else stores 55, the same default that
                // RegistryKeyClear and both loaders use.
                if (value < 10 || 1000 < value)
                {
                    this._beepLength = 55;
                    return;
                }
                this._beepLength = value;
            }
        }

        public bool LiftEnable { get; set; }

        private int _liftTime;

        public int LiftTime
        {
            get { return this._liftTime; }
            set
            {
                // Accepts 10 to 1000. The fallback of 10 equals the lower bound, so both 5 and
                // 5000 end up as 10.
                if (value < 10 || 1000 < value)
                {
                    this._liftTime = 10;
                    return;
                }
                this._liftTime = value;
            }
        }

        private int _dcRangeVert;

        public int DoubleClickRangeVertical
        {
            get { return this._dcRangeVert; }
            set
            {
                // Accepts 0 to 100, otherwise 30. In the registry branch this value lives in the
                // CurrentUser Control Panel\Mouse key, not in the device key.
                if (value < 0 || 100 < value)
                {
                    this._dcRangeVert = 30;
                    return;
                }
                this._dcRangeVert = value;
            }
        }

        private int _dcRangeHorz;

        public int DoubleClickRangeHorizontal
        {
            get { return this._dcRangeHorz; }
            set
            {
                // Same rule as the vertical range: 0 to 100 is kept, anything else becomes 30.
                if (value < 0 || 100 < value)
                {
                    this._dcRangeHorz = 30;
                    return;
                }
                this._dcRangeHorz = value;
            }
        }

        private int _stabilization;

        public int Stabilization
        {
            get { return this._stabilization; }
            set
            {
                // Accepts 0 to 100, otherwise 0. It is read from storage or written to storage
                // only while EnableStabilization is true.
                if (value < 0 || 100 < value)
                {
                    this._stabilization = 0;
                    return;
                }
                this._stabilization = value;
            }
        }

        /// <summary>
        /// Loaded and written only while EnableImmediateMode is true. Otherwise a load leaves the
        /// current value in place and a write skips it.
        /// </summary>
        public bool ImmediateMode { get; set; }

        private int _clickThroughTime;

        public int ClickThroughTime
        {
            get { return this._clickThroughTime; }
            set
            {
                // Accepts 0 to 1000, otherwise 0. It is read or written only while
                // EnableClickThrough is true.
                if (value < 0 || 1000 < value)
                {
                    this._clickThroughTime = 0;
                    return;
                }
                this._clickThroughTime = value;
            }
        }

        private int _pointCount;

        public int PointCount
        {
            get { return this._pointCount; }
            set
            {
                // Only counts listed in RegDefault.CalibrationPointEnum are kept; any other value
                // becomes 4. The sort methods handle 4, 5 and 9 and throw for any other count. A
                // list entry outside those three would therefore make loading and writing throw.
                foreach (int pointCnt in RegDefault.CalibrationPointEnum)
                {
                    if (pointCnt == value)
                    {
                        this._pointCount = value;
                        return;
                    }
                }
                this._pointCount = 4;
            }
        }

        private int _calibrationTimeOut;

        public int CalibrationTimeOut
        {
            get { return this._calibrationTimeOut; }
            set
            {
                // Only values listed in RegDefault.CalibrationTimeOutEnum are kept; any other
                // value becomes 15.
                foreach (int timeOutSecs in RegDefault.CalibrationTimeOutEnum)
                {
                    if (timeOutSecs == value)
                    {
                        this._calibrationTimeOut = value;
                        return;
                    }
                }
                this._calibrationTimeOut = 15;
            }
        }

        /// <summary>
        /// Internal calibration layout. Capture and expect arrays have nine slots each and cross
        /// arrays have eight. After a 4- or 5-point load, the capture and expect slots the driver
        /// does not use hold -1.
        /// </summary>
        private int[] _calibPt_CaptureX = new int[9];
        private int[] _calibPt_CaptureY = new int[9];
        private int[] _calibPt_ExpectX = new int[9];
        private int[] _calibPt_ExpectY = new int[9];
        private int[] _calibPt_CrossX = new int[8];
        private int[] _calibPt_CrossY = new int[8];
        /// <summary>
        /// The getters return the live arrays, so callers can change elements in place and HashCalc
        /// sees the change. The setters store the given array as is with no length check.
        /// Serialize, FullCopy, the sorts and the loaders index slots 0 to 8, or 0 to 7 for the
        /// cross arrays.
        /// </summary>
        public int[] CalibPt_CaptureX { get { return this._calibPt_CaptureX; } set { this._calibPt_CaptureX = value; } }
        public int[] CalibPt_CaptureY { get { return this._calibPt_CaptureY; } set { this._calibPt_CaptureY = value; } }
        public int[] CalibPt_ExpectX { get { return this._calibPt_ExpectX; } set { this._calibPt_ExpectX = value; } }
        public int[] CalibPt_ExpectY { get { return this._calibPt_ExpectY; } set { this._calibPt_ExpectY = value; } }
        public int[] CalibPt_CrossX { get { return this._calibPt_CrossX; } set { this._calibPt_CrossX = value; } }
        public int[] CalibPt_CrossY { get { return this._calibPt_CrossY; } set { this._calibPt_CrossY = value; } }

        public bool RotateEnable { get; set; }

        private RotateCollection _rotate;

        public RotateCollection Rotate
        {
            get { return this._rotate; }
            set
            {
                // Unlike OperationArea, an undefined value does not throw here but falls back to
                // RotateNone.
                if (Enum.IsDefined(typeof(RotateCollection), value))
                {
                    this._rotate = value;
                }
                else
                {
                    this._rotate = RotateCollection.RotateNone;
                }
            }
        }

        private int _accelerationTopRange;

        public int AccelerationTopRange
        {
            get { return this._accelerationTopRange; }
            set
            {
                // All eight acceleration range and power properties share this rule: 0 to 50 is
                // kept and anything else becomes 0, so 51 reads back as 0.
                if (value < 0 || 50 < value)
                {
                    this._accelerationTopRange = 0;
                    return;
                }
                this._accelerationTopRange = value;
            }
        }

        private int _accelerationTopPower;

        public int AccelerationTopPower
        {
            get { return this._accelerationTopPower; }
            set
            {
                if (value < 0 || 50 < value)
                {
                    this._accelerationTopPower = 0;
                    return;
                }
                this._accelerationTopPower = value;
            }
        }

        private int _accelerationBottomRange;

        public int AccelerationBottomRange
        {
            get { return this._accelerationBottomRange; }
            set
            {
                if (value < 0 || 50 < value)
                {
                    this._accelerationBottomRange = 0;
                    return;
                }
                this._accelerationBottomRange = value;
            }
        }

        private int _accelerationBottomPower;

        public int AccelerationBottomPower
        {
            get { return this._accelerationBottomPower; }
            set
            {
                if (value < 0 || 50 < value)
                {
                    this._accelerationBottomPower = 0;
                    return;
                }
                this._accelerationBottomPower = value;
            }
        }

        private int _accelerationRightRange;

        public int AccelerationRightRange
        {
            get { return this._accelerationRightRange; }
            set
            {
                if (value < 0 || 50 < value)
                {
                    this._accelerationRightRange = 0;
                    return;
                }
                this._accelerationRightRange = value;
            }
        }

        private int _accelerationRightPower;

        public int AccelerationRightPower
        {
            get { return this._accelerationRightPower; }
            set
            {
                if (value < 0 || 50 < value)
                {
                    this._accelerationRightPower = 0;
                    return;
                }
                this._accelerationRightPower = value;
            }
        }

        private int _accelerationLeftRange;

        public int AccelerationLeftRange
        {
            get { return this._accelerationLeftRange; }
            set
            {
                if (value < 0 || 50 < value)
                {
                    this._accelerationLeftRange = 0;
                    return;
                }
                this._accelerationLeftRange = value;
            }
        }

        private int _accelerationLeftPower;

        public int AccelerationLeftPower
        {
            get { return this._accelerationLeftPower; }
            set
            {
                if (value < 0 || 50 < value)
                {
                    this._accelerationLeftPower = 0;
                    return;
                }
                this._accelerationLeftPower = value;
            }
        }

        private LockControlAuthorityCollection _lockControlUser;

        public LockControlAuthorityCollection LockControlUser
        {
            get { return this._lockControlUser; }
            set
            {
                // An undefined value falls back to User instead of throwing.
                if (Enum.IsDefined(typeof(LockControlAuthorityCollection), value))
                {
                    this._lockControlUser = value;
                }
                else
                {
                    this._lockControlUser = LockControlAuthorityCollection.User;
                }
            }
        }

        private int _lockControlTime;

        public int LockControlTime
        {
            get { return this._lockControlTime; }
            set
            {
                // Accepts 0 to 300, otherwise 0.
                if (value < 0 || 300 < value)
                {
                    this._lockControlTime = 0;
                    return;
                }
                this._lockControlTime = value;
            }
        }

        #endregion

        /// <summary>
        /// The device key path relative to HKEY_LOCAL_MACHINE: the CreatePath result with the
        /// device number appended. It stays empty when the constructor rejects the device, and the
        /// open and create methods then return false without touching the registry. The path is
        /// part of the serialized string, so changing the device changes the hash.
        /// </summary>
        protected string TargetRegistryPath = "";

        /// <summary>
        /// Handle shared by RegistryKeyOpen, RegistryKeyCreate and RegistryKeyClose and read by the
        /// _Core methods. LoadRegistry, WriteRegistry and IsUseful close it before they return, so
        /// it is normally null between calls. Both open methods reuse a handle that is already open
        /// without reopening it.
        /// </summary>
        protected RegistryKey RegKey;

        /// <summary>
        /// MD5 of the serialized settings at the last HashReset. It is null until the first
        /// successful load or write, or until FullCopy resets this object as a target. While it is
        /// null, IsChanged reports false.
        /// </summary>
        protected byte[] Hash;

        /// <summary>
        /// Each subclass supplies the device-independent key path. The constructor and
        /// ChangeConnection append the device number to it, so a path P with device 2 gives P2.
        /// GetRootValue uses the bare path as the location of the root values.
        /// </summary>
        protected abstract string CreatePath();

        #region メンバ定義

        /// <summary>
        /// コンストラクタ
        /// </summary>
        protected RegistryRapper(DeviceTypes type, int no)
        {
            // Defaults are filled in first, so even a rejected device has in-range values. The
            // Enable flags are still false at this point. RegistryKeyClear therefore skips
            // Stabilization, ImmediateMode and ClickThroughTime, which keep their field defaults
            // of 0 and false.
            this.RegistryKeyClear(true);

            // The three availability flags start false. Only a load sets them, according to
            // whether each optional value exists in storage.
            this.EnableStabilization = false;
            this.EnableImmediateMode = false;
            this.EnableClickThrough = false;

            // For a rejected type or number the constructor only logs and returns. DeviceType,
            // DeviceNo and TargetRegistryPath keep their defaults, and the empty path makes every
            // later open or create return false instead of throwing.
            if (!Utility.ValidateDevice(type, no))
            {
                Console.WriteLine("DeviceNo \"" + no + "\" is out of range.");
                return;
            }

            this.DeviceType = type;
            this.DeviceNo = no;
            // CreatePath is a virtual call made from the base constructor. The subclass override
            // therefore runs before the subclass constructor body, so the override must not depend
            // on fields that the body sets.
            this.TargetRegistryPath = CreatePath();
            TargetRegistryPath += no.ToString();

        }

        /// <summary>
        /// デストラクタ
        /// </summary>
        ~RegistryRapper()
        {
            // Closes RegKey if it is still open when the object is collected. RegistryKeyClose
            // does nothing when the handle is already null.
            this.RegistryKeyClose();
        }

        /// <summary>
        /// Opens the device key read-only under LocalMachine. It returns false for an empty path, a
        /// missing key, or any exception such as a SecurityException. It returns true when the key
        /// opened or RegKey was already open; in that case the existing handle is kept with
        /// whatever access it was opened with.
        /// </summary>
        protected bool RegistryKeyOpen()
        {
            if (TargetRegistryPath == "")
            {
                return false;
            }
            try
            {
                if (this.RegKey == null)
                {
                    this.RegKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(TargetRegistryPath, false);
                    if (this.RegKey == null)
                    {
                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine("Could not open the RegistryKey:" + TargetRegistryPath);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same shape as RegistryKeyOpen, but CreateSubKey creates the key if it is absent and
        /// opens it writable. An already open RegKey counts as success without being reopened, so
        /// the writers depend on every earlier read-only open having been closed.
        /// </summary>
        protected bool RegistryKeyCreate()
        {
            if (TargetRegistryPath == "")
            {
                return false;
            }
            try
            {
                if (this.RegKey == null)
                {
                    this.RegKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(TargetRegistryPath);
                    if (this.RegKey == null)
                    {
                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine("Could not create the RegistryKey:" + TargetRegistryPath);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Safe to call repeatedly. Setting the field back to null is what lets the next open or
        /// create actually reach the registry again.
        /// </summary>
        protected void RegistryKeyClose()
        {
            if (this.RegKey != null)
            {
                this.RegKey.Close();
                this.RegKey = null;
            }
        }

        /// <summary>
        /// シリアライズ
        /// </summary>
        /// <param name="sData">出力文字列</param>
        protected virtual void Serialize(out String sData)
        {
            // Joins the ToString of each setting in a fixed order with no separators; the string
            // only feeds HashCalc. DeviceType, DeviceNo and the three Enable flags are not
            // included directly. DeviceNo only enters through the path, so changing just the
            // Enable flags leaves IsChanged false.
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
            // The nine capture and expect points are written interleaved per index, followed by
            // the eight cross points. The loop bounds match the lengths set in the field
            // initializers.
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
            sData += this.RotateEnable.ToString();
            sData += this.Rotate.ToString();
            sData += this.AccelerationTopRange.ToString();
            sData += this.AccelerationTopPower.ToString();
            sData += this.AccelerationBottomRange.ToString();
            sData += this.AccelerationBottomPower.ToString();
            sData += this.AccelerationRightRange.ToString();
            sData += this.AccelerationRightPower.ToString();
            sData += this.AccelerationLeftRange.ToString();
            sData += this.AccelerationLeftPower.ToString();
            sData += this.LockControlUser.ToString();
            sData += this.LockControlTime.ToString();
        }

        /// <summary>
        /// ハッシュ値算出
        /// </summary>
        protected virtual Byte[] HashCalc()
        {
            // Rehashes the current serialized state. The virtual Serialize is used, so a subclass
            // override decides exactly which values take part in change detection.
            String sData;
            this.Serialize(out sData);
            // The MD5 is used only to compare two states of this object; the provider is disposed
            // after each call.
            using (var cs = new MD5CryptoServiceProvider())
                return cs.ComputeHash(System.Text.Encoding.ASCII.GetBytes(sData));
        }

        /// <summary>
        /// ハッシュ値リセット
        /// </summary>
        internal void HashReset()
        {
            // Takes the current state as the unchanged baseline. LoadRegistry and WriteRegistry
            // call it after they succeed, and FullCopy calls it on its target, which is why it is
            // internal.
            this.Hash = this.HashCalc();
        }

        /// <summary>
        /// 内部補正座標を並び替える（外部から補正座標をセットしているとき実行してはならない）
        /// </summary>
        public void CoordinatesDownSort(out int[] newCapX, out int[] newCapY, out int[] newExpX, out int[] newExpY)
        {
            // The outputs are new arrays, so the internal arrays are left as they are. Slots the
            // chosen driver layout does not use are filled with -1.
            newCapX = new int[9];
            newCapY = new int[9];
            newExpX = new int[9];
            newExpY = new int[9];

            // With the global 4-point override on and EEPROM off, the four-point layout is
            // produced whatever PointCount says, so a 9-point setting is written as 4 points.
            if (GlobalFixValue.Calibration4ptOverride && !this.EEPROMEnable)
            {
                // 9ptを押し込めて4pt特定の物を送る
                newCapX[0] = this.CalibPt_CaptureX[0];
                newCapY[0] = this.CalibPt_CaptureY[0];
                newExpX[0] = this.CalibPt_ExpectX[0];
                newExpY[0] = this.CalibPt_ExpectY[0];
                newCapX[1] = this.CalibPt_CaptureX[6];
                newCapY[1] = this.CalibPt_CaptureY[6];
                newExpX[1] = this.CalibPt_ExpectX[6];
                newExpY[1] = this.CalibPt_ExpectY[6];
                newCapX[2] = this.CalibPt_CaptureX[2];
                newCapY[2] = this.CalibPt_CaptureY[2];
                newExpX[2] = this.CalibPt_ExpectX[2];
                newExpY[2] = this.CalibPt_ExpectY[2];
                newCapX[3] = this.CalibPt_CaptureX[8];
                newCapY[3] = this.CalibPt_CaptureY[8];
                newExpX[3] = this.CalibPt_ExpectX[8];
                newExpY[3] = this.CalibPt_ExpectY[8];
                newCapX[4] = -1;
                newCapY[4] = -1;
                newExpX[4] = -1;
                newExpY[4] = -1;
                newCapX[5] = -1;
                newCapY[5] = -1;
                newExpX[5] = -1;
                newExpY[5] = -1;
                newCapX[6] = -1;
                newCapY[6] = -1;
                newExpX[6] = -1;
                newExpY[6] = -1;
                newCapX[7] = -1;
                newCapY[7] = -1;
                newExpX[7] = -1;
                newExpY[7] = -1;
                newCapX[8] = -1;
                newCapY[8] = -1;
                newExpX[8] = -1;
                newExpY[8] = -1;
                return;
            }

            // The layout is chosen by PointCount. CoordinatesUpSort must see the same PointCount
            // and override state when reading, or points land in the wrong slots.
            switch (this.PointCount)
            {
                // Internal slots 0, 6, 2 and 8, in that order, become driver slots 0 to 3, and
                // driver slots 4 to 8 are -1. Example: CaptureX {a0..a8} gives {a0, a6, a2, a8,
                // -1, -1, -1, -1, -1}.
                case 4:
                    newCapX[0] = this.CalibPt_CaptureX[0];
                    newCapY[0] = this.CalibPt_CaptureY[0];
                    newExpX[0] = this.CalibPt_ExpectX[0];
                    newExpY[0] = this.CalibPt_ExpectY[0];
                    newCapX[1] = this.CalibPt_CaptureX[6];
                    newCapY[1] = this.CalibPt_CaptureY[6];
                    newExpX[1] = this.CalibPt_ExpectX[6];
                    newExpY[1] = this.CalibPt_ExpectY[6];
                    newCapX[2] = this.CalibPt_CaptureX[2];
                    newCapY[2] = this.CalibPt_CaptureY[2];
                    newExpX[2] = this.CalibPt_ExpectX[2];
                    newExpY[2] = this.CalibPt_ExpectY[2];
                    newCapX[3] = this.CalibPt_CaptureX[8];
                    newCapY[3] = this.CalibPt_CaptureY[8];
                    newExpX[3] = this.CalibPt_ExpectX[8];
                    newExpY[3] = this.CalibPt_ExpectY[8];
                    newCapX[4] = -1;
                    newCapY[4] = -1;
                    newExpX[4] = -1;
                    newExpY[4] = -1;
                    newCapX[5] = -1;
                    newCapY[5] = -1;
                    newExpX[5] = -1;
                    newExpY[5] = -1;
                    newCapX[6] = -1;
                    newCapY[6] = -1;
                    newExpX[6] = -1;
                    newExpY[6] = -1;
                    newCapX[7] = -1;
                    newCapY[7] = -1;
                    newExpX[7] = -1;
                    newExpY[7] = -1;
                    newCapX[8] = -1;
                    newCapY[8] = -1;
                    newExpX[8] = -1;
                    newExpY[8] = -1;
                    break;
                // Same as the 4-point case, plus internal slot 4 copied into driver slot 4. Driver
                // slots 5 to 8 are -1.
                case 5:
                    newCapX[0] = this.CalibPt_CaptureX[0];
                    newCapY[0] = this.CalibPt_CaptureY[0];
                    newExpX[0] = this.CalibPt_ExpectX[0];
                    newExpY[0] = this.CalibPt_ExpectY[0];
                    newCapX[1] = this.CalibPt_CaptureX[6];
                    newCapY[1] = this.CalibPt_CaptureY[6];
                    newExpX[1] = this.CalibPt_ExpectX[6];
                    newExpY[1] = this.CalibPt_ExpectY[6];
                    newCapX[2] = this.CalibPt_CaptureX[2];
                    newCapY[2] = this.CalibPt_CaptureY[2];
                    newExpX[2] = this.CalibPt_ExpectX[2];
                    newExpY[2] = this.CalibPt_ExpectY[2];
                    newCapX[3] = this.CalibPt_CaptureX[8];
                    newCapY[3] = this.CalibPt_CaptureY[8];
                    newExpX[3] = this.CalibPt_ExpectX[8];
                    newExpY[3] = this.CalibPt_ExpectY[8];
                    newCapX[4] = this.CalibPt_CaptureX[4];
                    newCapY[4] = this.CalibPt_CaptureY[4];
                    newExpX[4] = this.CalibPt_ExpectX[4];
                    newExpY[4] = this.CalibPt_ExpectY[4];
                    newCapX[5] = -1;
                    newCapY[5] = -1;
                    newExpX[5] = -1;
                    newExpY[5] = -1;
                    newCapX[6] = -1;
                    newCapY[6] = -1;
                    newExpX[6] = -1;
                    newExpY[6] = -1;
                    newCapX[7] = -1;
                    newCapY[7] = -1;
                    newExpX[7] = -1;
                    newExpY[7] = -1;
                    newCapX[8] = -1;
                    newCapY[8] = -1;
                    newExpX[8] = -1;
                    newExpY[8] = -1;
                    break;
                // All nine points are kept: driver slot 3a+b takes internal slot 3b+a, so the
                // driver order is internal 0,3,6,1,4,7,2,5,8. Applying this rule twice restores
                // the original order, which is why CoordinatesUpSort uses the same mapping for 9
                // points.
                case 9:
                    newCapX[0] = this.CalibPt_CaptureX[0];
                    newCapY[0] = this.CalibPt_CaptureY[0];
                    newExpX[0] = this.CalibPt_ExpectX[0];
                    newExpY[0] = this.CalibPt_ExpectY[0];
                    newCapX[1] = this.CalibPt_CaptureX[3];
                    newCapY[1] = this.CalibPt_CaptureY[3];
                    newExpX[1] = this.CalibPt_ExpectX[3];
                    newExpY[1] = this.CalibPt_ExpectY[3];
                    newCapX[2] = this.CalibPt_CaptureX[6];
                    newCapY[2] = this.CalibPt_CaptureY[6];
                    newExpX[2] = this.CalibPt_ExpectX[6];
                    newExpY[2] = this.CalibPt_ExpectY[6];
                    newCapX[3] = this.CalibPt_CaptureX[1];
                    newCapY[3] = this.CalibPt_CaptureY[1];
                    newExpX[3] = this.CalibPt_ExpectX[1];
                    newExpY[3] = this.CalibPt_ExpectY[1];
                    newCapX[4] = this.CalibPt_CaptureX[4];
                    newCapY[4] = this.CalibPt_CaptureY[4];
                    newExpX[4] = this.CalibPt_ExpectX[4];
                    newExpY[4] = this.CalibPt_ExpectY[4];
                    newCapX[5] = this.CalibPt_CaptureX[7];
                    newCapY[5] = this.CalibPt_CaptureY[7];
                    newExpX[5] = this.CalibPt_ExpectX[7];
                    newExpY[5] = this.CalibPt_ExpectY[7];
                    newCapX[6] = this.CalibPt_CaptureX[2];
                    newCapY[6] = this.CalibPt_CaptureY[2];
                    newExpX[6] = this.CalibPt_ExpectX[2];
                    newExpY[6] = this.CalibPt_ExpectY[2];
                    newCapX[7] = this.CalibPt_CaptureX[5];
                    newCapY[7] = this.CalibPt_CaptureY[5];
                    newExpX[7] = this.CalibPt_ExpectX[5];
                    newExpY[7] = this.CalibPt_ExpectY[5];
                    newCapX[8] = this.CalibPt_CaptureX[8];
                    newCapY[8] = this.CalibPt_CaptureY[8];
                    newExpX[8] = this.CalibPt_ExpectX[8];
                    newExpY[8] = this.CalibPt_ExpectY[8];
                    break;
                // Any PointCount other than 4, 5 or 9 throws. This propagates to the load or write
                // method's catch, which returns false.
                default:
                    throw new ArgumentOutOfRangeException("PointCount");
            }
        }

        /// <summary>
        /// 外部から取得した座標を配列配置に戻す（外部から補正座標をセットしているとき実行してはならない）
        /// </summary>
        private void CoordinatesUpSort(ref int[] drvCapX, ref int[] drvCapY, ref int[] drvExpX, ref int[] drvExpY)
        {
            // Inverse of CoordinatesDownSort, written straight into the live internal arrays. The
            // loaders read EEPROMEnable and PointCount before calling it, so the same override
            // condition and count decide the layout in both directions.
            if (GlobalFixValue.Calibration4ptOverride && !this.EEPROMEnable)
            {
                this.CalibPt_CaptureX[0] = drvCapX[0];
                this.CalibPt_CaptureY[0] = drvCapY[0];
                this.CalibPt_ExpectX   [0] = drvExpX[0];
                this.CalibPt_ExpectY   [0] = drvExpY[0];

                // Slots unused by the four-point layout are set to -1, not left with their old
                // values. CoordinatesCheckAndRecovery skips slots that RegDefault.CalibrationExec
                // does not flag for the point count.
                this.CalibPt_CaptureX[1] = -1;
                this.CalibPt_CaptureY[1] = -1;
                this.CalibPt_ExpectX   [1] = -1;
                this.CalibPt_ExpectY   [1] = -1;

                this.CalibPt_CaptureX[2] = drvCapX[2];
                this.CalibPt_CaptureY[2] = drvCapY[2];
                this.CalibPt_ExpectX   [2] = drvExpX[2];
                this.CalibPt_ExpectY   [2] = drvExpY[2];

                this.CalibPt_CaptureX[3] = -1;
                this.CalibPt_CaptureY[3] = -1;
                this.CalibPt_ExpectX   [3] = -1;
                this.CalibPt_ExpectY   [3] = -1;

                this.CalibPt_CaptureX[4] = -1;
                this.CalibPt_CaptureY[4] = -1;
                this.CalibPt_ExpectX   [4] = -1;
                this.CalibPt_ExpectY   [4] = -1;

                this.CalibPt_CaptureX[5] = -1;
                this.CalibPt_CaptureY[5] = -1;
                this.CalibPt_ExpectX   [5] = -1;
                this.CalibPt_ExpectY   [5] = -1;

                this.CalibPt_CaptureX[6] = drvCapX[1];
                this.CalibPt_CaptureY[6] = drvCapY[1];
                this.CalibPt_ExpectX   [6] = drvExpX[1];
                this.CalibPt_ExpectY   [6] = drvExpY[1];

                this.CalibPt_CaptureX[7] = -1;
                this.CalibPt_CaptureY[7] = -1;
                this.CalibPt_ExpectX   [7] = -1;
                this.CalibPt_ExpectY   [7] = -1;

                this.CalibPt_CaptureX[8] = drvCapX[3];
                this.CalibPt_CaptureY[8] = drvCapY[3];
                this.CalibPt_ExpectX   [8] = drvExpX[3];
                this.CalibPt_ExpectY   [8] = drvExpY[3];
                return;
            }

            switch (this.PointCount)
            {
                // Driver slots 0, 1, 2 and 3 go back to internal slots 0, 6, 2 and 8, and every
                // other internal slot becomes -1. Driver slots 4 to 8 are ignored.
                case 4:
                    this.CalibPt_CaptureX[0] = drvCapX[0];
                    this.CalibPt_CaptureY[0] = drvCapY[0];
                    this.CalibPt_ExpectX   [0] = drvExpX[0];
                    this.CalibPt_ExpectY   [0] = drvExpY[0];

                    this.CalibPt_CaptureX[1] = -1;
                    this.CalibPt_CaptureY[1] = -1;
                    this.CalibPt_ExpectX   [1] = -1;
                    this.CalibPt_ExpectY   [1] = -1;

                    this.CalibPt_CaptureX[2] = drvCapX[2];
                    this.CalibPt_CaptureY[2] = drvCapY[2];
                    this.CalibPt_ExpectX   [2] = drvExpX[2];
                    this.CalibPt_ExpectY   [2] = drvExpY[2];

                    this.CalibPt_CaptureX[3] = -1;
                    this.CalibPt_CaptureY[3] = -1;
                    this.CalibPt_ExpectX   [3] = -1;
                    this.CalibPt_ExpectY   [3] = -1;

                    this.CalibPt_CaptureX[4] = -1;
                    this.CalibPt_CaptureY[4] = -1;
                    this.CalibPt_ExpectX   [4] = -1;
                    this.CalibPt_ExpectY   [4] = -1;

                    this.CalibPt_CaptureX[5] = -1;
                    this.CalibPt_CaptureY[5] = -1;
                    this.CalibPt_ExpectX   [5] = -1;
                    this.CalibPt_ExpectY   [5] = -1;

                    this.CalibPt_CaptureX[6] = drvCapX[1];
                    this.CalibPt_CaptureY[6] = drvCapY[1];
                    this.CalibPt_ExpectX   [6] = drvExpX[1];
                    this.CalibPt_ExpectY   [6] = drvExpY[1];

                    this.CalibPt_CaptureX[7] = -1;
                    this.CalibPt_CaptureY[7] = -1;
                    this.CalibPt_ExpectX   [7] = -1;
                    this.CalibPt_ExpectY   [7] = -1;

                    this.CalibPt_CaptureX[8] = drvCapX[3];
                    this.CalibPt_CaptureY[8] = drvCapY[3];
                    this.CalibPt_ExpectX   [8] = drvExpX[3];
                    this.CalibPt_ExpectY   [8] = drvExpY[3];
                    break;
                // Same as the 4-point case, plus driver slot 4 copied back into internal slot 4.
                case 5:
                    this.CalibPt_CaptureX[0] = drvCapX[0];
                    this.CalibPt_CaptureY[0] = drvCapY[0];
                    this.CalibPt_ExpectX   [0] = drvExpX[0];
                    this.CalibPt_ExpectY   [0] = drvExpY[0];

                    this.CalibPt_CaptureX[1] = -1;
                    this.CalibPt_CaptureY[1] = -1;
                    this.CalibPt_ExpectX   [1] = -1;
                    this.CalibPt_ExpectY   [1] = -1;

                    this.CalibPt_CaptureX[2] = drvCapX[2];
                    this.CalibPt_CaptureY[2] = drvCapY[2];
                    this.CalibPt_ExpectX   [2] = drvExpX[2];
                    this.CalibPt_ExpectY   [2] = drvExpY[2];

                    this.CalibPt_CaptureX[3] = -1;
                    this.CalibPt_CaptureY[3] = -1;
                    this.CalibPt_ExpectX   [3] = -1;
                    this.CalibPt_ExpectY   [3] = -1;

                    this.CalibPt_CaptureX[4] = drvCapX[4];
                    this.CalibPt_CaptureY[4] = drvCapY[4];
                    this.CalibPt_ExpectX   [4] = drvExpX[4];
                    this.CalibPt_ExpectY   [4] = drvExpY[4];

                    this.CalibPt_CaptureX[5] = -1;
                    this.CalibPt_CaptureY[5] = -1;
                    this.CalibPt_ExpectX   [5] = -1;
                    this.CalibPt_ExpectY   [5] = -1;

                    this.CalibPt_CaptureX[6] = drvCapX[1];
                    this.CalibPt_CaptureY[6] = drvCapY[1];
                    this.CalibPt_ExpectX   [6] = drvExpX[1];
                    this.CalibPt_ExpectY   [6] = drvExpY[1];

                    this.CalibPt_CaptureX[7] = -1;
                    this.CalibPt_CaptureY[7] = -1;
                    this.CalibPt_ExpectX   [7] = -1;
                    this.CalibPt_ExpectY   [7] = -1;

                    this.CalibPt_CaptureX[8] = drvCapX[3];
                    this.CalibPt_CaptureY[8] = drvCapY[3];
                    this.CalibPt_ExpectX   [8] = drvExpX[3];
                    this.CalibPt_ExpectY   [8] = drvExpY[3];
                    break;
                // The same transpose as in CoordinatesDownSort: internal 1 takes driver 3,
                // internal 3 takes driver 1, and so on. Slots 0, 4 and 8 stay in place.
                case 9:
                    this.CalibPt_CaptureX[0] = drvCapX[0];
                    this.CalibPt_CaptureY[0] = drvCapY[0];
                    this.CalibPt_ExpectX   [0] = drvExpX[0];
                    this.CalibPt_ExpectY   [0] = drvExpY[0];

                    this.CalibPt_CaptureX[1] = drvCapX[3];
                    this.CalibPt_CaptureY[1] = drvCapY[3];
                    this.CalibPt_ExpectX   [1] = drvExpX[3];
                    this.CalibPt_ExpectY   [1] = drvExpY[3];

                    this.CalibPt_CaptureX[2] = drvCapX[6];
                    this.CalibPt_CaptureY[2] = drvCapY[6];
                    this.CalibPt_ExpectX   [2] = drvExpX[6];
                    this.CalibPt_ExpectY   [2] = drvExpY[6];

                    this.CalibPt_CaptureX[3] = drvCapX[1];
                    this.CalibPt_CaptureY[3] = drvCapY[1];
                    this.CalibPt_ExpectX   [3] = drvExpX[1];
                    this.CalibPt_ExpectY   [3] = drvExpY[1];

                    this.CalibPt_CaptureX[4] = drvCapX[4];
                    this.CalibPt_CaptureY[4] = drvCapY[4];
                    this.CalibPt_ExpectX   [4] = drvExpX[4];
                    this.CalibPt_ExpectY   [4] = drvExpY[4];

                    this.CalibPt_CaptureX[5] = drvCapX[7];
                    this.CalibPt_CaptureY[5] = drvCapY[7];
                    this.CalibPt_ExpectX   [5] = drvExpX[7];
                    this.CalibPt_ExpectY   [5] = drvExpY[7];

                    this.CalibPt_CaptureX[6] = drvCapX[2];
                    this.CalibPt_CaptureY[6] = drvCapY[2];
                    this.CalibPt_ExpectX   [6] = drvExpX[2];
                    this.CalibPt_ExpectY   [6] = drvExpY[2];

                    this.CalibPt_CaptureX[7] = drvCapX[5];
                    this.CalibPt_CaptureY[7] = drvCapY[5];
                    this.CalibPt_ExpectX   [7] = drvExpX[5];
                    this.CalibPt_ExpectY   [7] = drvExpY[5];

                    this.CalibPt_CaptureX[8] = drvCapX[8];
                    this.CalibPt_CaptureY[8] = drvCapY[8];
                    this.CalibPt_ExpectX   [8] = drvExpX[8];
                    this.CalibPt_ExpectY   [8] = drvExpY[8];
                    break;
                default:
                    throw new ArgumentOutOfRangeException("PointCount");
            }
        }

        /// <summary>
        /// The section name is the device type name followed by the device number, so every device
        /// has its own INI section. For a type named A and device 2 the section is A2.
        /// </summary>
        protected bool getIniString(String filepath, String key, String def, StringBuilder sb)
        {
            return Utility.getIniString(filepath, this.DeviceType.ToString() + this.DeviceNo.ToString(), key, def, sb);
        }

        /// <summary>
        /// Passes NotFoundAndFailed through to Utility.getIniString. The loaders use this
        /// overload's return value as the optional-value availability flags and to detect a missing
        /// coordinate.
        /// </summary>
        protected bool getIniString(String filepath, String key, String def, StringBuilder sb, bool NotFoundAndFailed)
        {
            return Utility.getIniString(filepath, this.DeviceType.ToString() + this.DeviceNo.ToString(), key, def, sb, NotFoundAndFailed);
        }

        /// <summary>
        /// Writes into the same per-device section. WriteRegistry_Core ORs the negated result into
        /// isFailed.
        /// </summary>
        protected bool setIniString(String filepath, String key, String str)
        {
            return Utility.setIniString(filepath, this.DeviceType.ToString() + this.DeviceNo.ToString(), key, str);
        }

        /// <summary>
        /// 現在の設定情報とドライバの設定項目が有効かを判定
        /// </summary>
        public bool IsUseful()
        {
            // True only if the device key exists and can be opened, and the handle is closed again
            // at once. If RegKey was already open, it is reported as usable and then closed as a
            // side effect.
            if (RegistryKeyOpen())
            {
                RegistryKeyClose();
                return true;
            }
            return false;
        }

        /// <summary>
        /// 値に変更があったか
        /// </summary>
        public bool IsChanged()
        {
            // With no baseline yet, the object counts as unchanged.
            if (Hash == null) return false;

            // Rehashes the current state on every call. Any byte difference from the baseline
            // means at least one serialized setting has changed.
            var newHash = this.HashCalc();
            if (newHash.Length != Hash.Length) return true;
            for (int i = 0; i < newHash.Length; i++)
            {
                if (newHash[i] != Hash[i]) return true;
            }
            return false;
        }

        /// <summary>
        /// 接続するデバイスを変更する
        /// </summary>
        /// <param name="no"></param>
        public void ChangeConnection(int no)
        {
            // 指定したデバイスNoがタイプ上アクセスできるか
            if (!Utility.ValidateDevice(this.DeviceType, no))
            {
                // An invalid number only logs and returns, leaving the current device, path and
                // values untouched.
                Console.WriteLine("DeviceNo \"" + no + "\" is out of range.");
                return;
            }
            // パスを再設定する
            this.DeviceNo = no;
            // Only the number and path change. The settings still hold the previous device's
            // values until LoadRegistry runs. Because the path is serialized, IsChanged turns true
            // after switching to a different number.
            this.TargetRegistryPath = CreatePath();
            TargetRegistryPath += no.ToString();
        }

        /// <summary>
        /// 現在値を受け取り側へコピーする
        /// </summary>
        /// <param name="regs"></param>
        /// <param name="changeFlag"></param>
        public virtual bool FullCopy(ref RegistryRapper regs, bool changeFlag)
        {
            // Copies through the target's property setters, so each value is validated again. The
            // calibration arrays are copied element by element into the target's own arrays rather
            // than shared. The target keeps its own RegKey and Hash, and the ref parameter is
            // never reassigned.
            try
            {
                regs.TargetRegistryPath = this.TargetRegistryPath;
                regs.DeviceType = this.DeviceType;
                // The DeviceNo setter can throw here. The catch then returns false with the
                // earlier fields already copied and the rest unchanged, and no HashReset is done
                // on the target.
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
                regs.EnableStabilization = this.EnableStabilization;
                regs.Stabilization = this.Stabilization;
                regs.EnableImmediateMode = this.EnableImmediateMode;
                regs.ImmediateMode = this.ImmediateMode;
                regs.EnableClickThrough = this.EnableClickThrough;
                regs.ClickThroughTime = this.ClickThroughTime;
                regs.PointCount = this.PointCount;
                regs.CalibrationTimeOut = this.CalibrationTimeOut;
                // The loops assume the target's arrays still have at least nine and eight
                // elements, which holds unless a caller has assigned shorter ones through the
                // array setters.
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
                regs.RotateEnable = this.RotateEnable;
                regs.Rotate = this.Rotate;
                regs.AccelerationTopRange = this.AccelerationTopRange;
                regs.AccelerationTopPower = this.AccelerationTopPower;
                regs.AccelerationBottomRange = this.AccelerationBottomRange;
                regs.AccelerationBottomPower = this.AccelerationBottomPower;
                regs.AccelerationRightRange = this.AccelerationRightRange;
                regs.AccelerationRightPower = this.AccelerationRightPower;
                regs.AccelerationLeftRange = this.AccelerationLeftRange;
                regs.AccelerationLeftPower = this.AccelerationLeftPower;
                regs.LockControlUser = this.LockControlUser;
                regs.LockControlTime = this.LockControlTime;
            }
            catch (System.Exception)
            {
                return false;
            }
            // With changeFlag false, the copied state becomes the target's baseline and the
            // target's IsChanged reads false. With true, the target keeps its old baseline, if it
            // has one, so the copy shows up there as a change.
            if (!changeFlag)
            {
                regs.HashReset();
            }
            return true;
        }

        /// <summary>
        /// レジストリ情報の読み込み
        /// </summary>
        public bool LoadRegistry()
        {
            // A null path selects the registry branch of LoadRegistry_Core.
            return LoadRegistry(null);
        }

        /// <summary>
        /// レジストリ情報の読み込み
        /// </summary>
        /// <param name="filepath"></param>
        public bool LoadRegistry(string filepath)
        {
            // A missing INI file is logged and rejected before any registry access.
            if (filepath != null)
            {
                if (!File.Exists(filepath))
                {
                    Utility.ErrLogL("LoadRegistry from file was not found the target file.[{0}]", filepath);
                    return false;
                }
            }
            RegistryKey MouseDCRange = null;

            try
            {
                // Both keys are opened even when reading from a file, so a file load still fails
                // when the device key is absent from the registry.
                if (!this.RegistryKeyOpen())
                {
                    // レジストリキーが取得できない…
                    return false;
                }
                // このキーデータはCurrentUserにあるよ
                MouseDCRange = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Mouse", false);
                if (MouseDCRange == null)
                {
                    // レジストリキーが取得できない…
                    return false;
                }
                // Parse errors and throwing setters, such as OperationArea's, land in the catch
                // below. Properties assigned before the failure keep their new values, and the
                // hash is not reset.
                this.LoadRegistry_Core(filepath, MouseDCRange);
            }
            catch (System.Exception ex)
            {
                // Every failure inside the try is reported through the console and turned into a
                // false result.
                Console.WriteLine(ex.Message);
                Console.WriteLine("RegistryValue load error!");
                return false;
            }
            finally
            {
                if (MouseDCRange != null)
                {
                    MouseDCRange.Close();
                    MouseDCRange = null;
                }
                // Both keys are closed in every outcome, which keeps RegKey null for the next open
                // or create.
                this.RegistryKeyClose();
            }
            // 取得に成功したので登録されている情報はそのままハッシュ値にする
            HashReset();
            return true;
        }

        /// <summary>
        /// 読み込みのビジネスロジック
        /// </summary>
        /// <param name="filepath"></param>
        /// <param name="MouseDCRange"></param>
        protected virtual void LoadRegistry_Core(String filepath, RegistryKey MouseDCRange)
        {
            // Both branches read the same settings in the same order with matching defaults. The
            // double-click sizes come from the INI file in the first branch and from the
            // CurrentUser mouse key in the second. EEPROMEnable and PointCount must be assigned
            // before CoordinatesUpSort, which branches on them.
            if (filepath != null)
            {
                // One buffer with a capacity of 1024 is passed to every lookup and read with
                // ToString after each call.
                StringBuilder sb = new StringBuilder(1024);

                this.getIniString(filepath, "OperationArea", OperationAreaCollection.Disp1.ToString(), sb);
                // The writer stores the enum's integer, and Enum.Parse accepts numeric text as
                // well as a member name. An undefined number then makes the OperationArea setter
                // throw.
                this.OperationArea = (OperationAreaCollection)Enum.Parse(typeof(OperationAreaCollection), sb.ToString());

                this.getIniString(filepath, "DriverEnable", true.ToString(), sb);
                this.DriverEnable = sb.ToString().ConvertStringToBool(true);

                this.getIniString(filepath, "EEPROMEnable", false.ToString(), sb);
                this.EEPROMEnable = sb.ToString().ConvertStringToBool(false);

                this.getIniString(filepath, "LiftEnable", false.ToString(), sb);
                this.LiftEnable = sb.ToString().ConvertStringToBool(false);

                // The same default is given both to the INI lookup and to ConvertStringToInt, so
                // an absent key and an unparsable entry end the same way.
                this.getIniString(filepath, "LiftTime", 10.ToString(), sb);
                this.LiftTime = sb.ToString().ConvertStringToInt(10);

                this.getIniString(filepath, "BeepEnable", true.ToString(), sb);
                this.BeepEnable = sb.ToString().ConvertStringToBool(true);

                this.getIniString(filepath, "BeepTone", 1000.ToString(), sb);
                this.BeepTone = sb.ToString().ConvertStringToInt(1000);

                this.getIniString(filepath, "BeepLength", 55.ToString(), sb);
                this.BeepLength = sb.ToString().ConvertStringToInt(55);

                this.getIniString(filepath, "DoubleClickHeight", 30.ToString(), sb);
                this.DoubleClickRangeVertical = sb.ToString().ConvertStringToInt(30);

                this.getIniString(filepath, "DoubleClickWidth", 30.ToString(), sb);
                this.DoubleClickRangeHorizontal = sb.ToString().ConvertStringToInt(30);

                // The result of the lookup with the extra true argument becomes the availability
                // flag, and the value is parsed only when that flag is true. Otherwise
                // Stabilization keeps whatever it held before.
                this.EnableStabilization = this.getIniString(filepath, "Stabilization", 0.ToString(), sb, true);
                if (this.EnableStabilization)
                {
                    this.Stabilization = sb.ToString().ConvertStringToInt(0);
                }

                // Same pattern: the lookup result sets EnableImmediateMode, and ImmediateMode is
                // updated only when the flag is set.
                this.EnableImmediateMode = this.getIniString(filepath, "ImmediateMode", false.ToString(), sb, true);
                if (this.EnableImmediateMode)
                {
                    this.ImmediateMode = sb.ToString().ConvertStringToBool(false);
                }

                // Same pattern for ClickThroughTime. The flag later decides whether
                // WriteRegistry_Core writes the value back.
                this.EnableClickThrough = this.getIniString(filepath, "ClickThroughTime", 0.ToString(), sb, true);
                if (this.EnableClickThrough)
                {
                    this.ClickThroughTime = sb.ToString().ConvertStringToInt(0);
                }

                // int.Parse throws on non-numeric text. A numeric count outside the allowed list
                // becomes 4 in the setter, and that count then steers CoordinatesUpSort.
                this.getIniString(filepath, "PointCnt", 4.ToString(), sb);
                this.PointCount = int.Parse(sb.ToString());

                this.getIniString(filepath, "TimeOut", 15.ToString(), sb);
                this.CalibrationTimeOut = int.Parse(sb.ToString());

                // Driver-order buffers start at 0. After a failed lookup the loop stops and the
                // remaining entries stay 0, but SetCoordinatesInvalid overwrites the internal
                // arrays in that case.
                int[] drvCapX = new int[9];
                int[] drvCapY = new int[9];
                int[] drvExpX = new int[9];
                int[] drvExpY = new int[9];

                bool isFailed = false;

                // Tries nine indexes with four values each, using key names from RegKeyName, and
                // stops at the first value that cannot be read.
                for (int i = 0; i < 9; i++)
                {
                    if (this.getIniString(filepath, RegKeyName.CalibPt_CaptureX[i], (-1).ToString(), sb, true))
                    {
                        drvCapX[i] = int.Parse(sb.ToString());
                    }
                    else
                    {
                        isFailed = true;
                        break;
                    }
                    if (this.getIniString(filepath, RegKeyName.CalibPt_CaptureY[i], (-1).ToString(), sb, true))
                    {
                        drvCapY[i] = int.Parse(sb.ToString());
                    }
                    else
                    {
                        isFailed = true;
                        break;
                    }
                    if (this.getIniString(filepath, RegKeyName.CalibPt_ExpectX   [i], (-1).ToString(), sb, true))
                    {
                        drvExpX[i] = int.Parse(sb.ToString());
                    }
                    else
                    {
                        isFailed = true;
                        break;
                    }
                    if (this.getIniString(filepath, RegKeyName.CalibPt_ExpectY   [i], (-1).ToString(), sb, true))
                    {
                        drvExpY[i] = int.Parse(sb.ToString());
                    }
                    else
                    {
                        isFailed = true;
                        break;
                    }
                }
                // Runs even after a failure, but its result is then replaced by
                // SetCoordinatesInvalid below.
                this.CoordinatesUpSort(ref drvCapX, ref drvCapY, ref drvExpX, ref drvExpY);

                // Cross points are read straight into the internal arrays without reordering. A
                // failure here also marks the whole coordinate set invalid, including the capture
                // and expect values just read.
                for (int i = 0; i < 8; i++)
                {
                    if (this.getIniString(filepath, RegKeyName.CalibPt_CrossX[i], "0", sb, true))
                    {
                        this.CalibPt_CrossX[i] = int.Parse(sb.ToString());
                    }
                    else
                    {
                        isFailed = true;
                        break;
                    }
                    if (this.getIniString(filepath, RegKeyName.CalibPt_CrossY[i], "0", sb, true))
                    {
                        this.CalibPt_CrossY[i] = int.Parse(sb.ToString());
                    }
                    else
                    {
                        isFailed = true;
                        break;
                    }
                }
                // A missing value in either loop sets every capture and expect value to -1 and
                // every cross value to 0. The other settings are still loaded normally.
                if (isFailed)
                {
                    // 失敗したら座標群は初期化してから補正
                    Utility.WrnLog("Coordinates load error. All points is overwrite default.");
                    this.SetCoordinatesInvalid();
                }

                this.getIniString(filepath, "RotateEnable", false.ToString(), sb);
                this.RotateEnable = sb.ToString().ConvertStringToBool(false);

                this.getIniString(filepath, "Rotate", RotateCollection.RotateNone.ToString(), sb);
                // An undefined number falls back to RotateNone in the setter instead of throwing.
                this.Rotate = (RotateCollection)Enum.Parse(typeof(RotateCollection), sb.ToString());

                this.getIniString(filepath, "AccelerationTopRange", 0.ToString(), sb);
                // int.Parse throws on non-numeric text. A number outside 0 to 50 becomes 0 in the
                // setter.
                this.AccelerationTopRange = int.Parse(sb.ToString());

                this.getIniString(filepath, "AccelerationTopPower", 0.ToString(), sb);
                this.AccelerationTopPower = int.Parse(sb.ToString());

                this.getIniString(filepath, "AccelerationBottomRange", 0.ToString(), sb);
                this.AccelerationBottomRange = int.Parse(sb.ToString());

                this.getIniString(filepath, "AccelerationBottomPower", 0.ToString(), sb);
                this.AccelerationBottomPower = int.Parse(sb.ToString());

                this.getIniString(filepath, "AccelerationRightRange", 0.ToString(), sb);
                this.AccelerationRightRange = int.Parse(sb.ToString());

                this.getIniString(filepath, "AccelerationRightPower", 0.ToString(), sb);
                this.AccelerationRightPower = int.Parse(sb.ToString());

                this.getIniString(filepath, "AccelerationLeftRange", 0.ToString(), sb);
                this.AccelerationLeftRange = int.Parse(sb.ToString());

                this.getIniString(filepath, "AccelerationLeftPower", 0.ToString(), sb);
                this.AccelerationLeftPower = int.Parse(sb.ToString());

                this.getIniString(filepath, "LockControlUser", LockControlAuthorityCollection.User.ToString(), sb);
                // An undefined number falls back to User in the setter.
                this.LockControlUser = (LockControlAuthorityCollection)Enum.Parse(typeof(LockControlAuthorityCollection), sb.ToString());

                this.getIniString(filepath, "LockControlTime", 0.ToString(), sb);
                // A value outside 0 to 300 becomes 0 in the setter. Non-numeric text throws and
                // fails the whole load.
                this.LockControlTime = int.Parse(sb.ToString());
            }
            else
            {
                // In the registry branch, GetValue returns the given default object when a value
                // is absent, and its ToString is parsed the same way as the file text.
                String strBuff;

                // OperationArea is stored as a DWORD integer, so it comes back as number text,
                // while the absent-value default comes back as the member name. Enum.Parse accepts
                // both forms.
                strBuff = this.RegKey.GetValue("OperationArea", OperationAreaCollection.Disp1).ToString();
                this.OperationArea = (OperationAreaCollection)Enum.Parse(typeof(OperationAreaCollection), strBuff);

                // Booleans are written as DWORD 1 or 0, but the absent-value defaults are boxed
                // bools. ConvertStringToBool therefore receives either number text or True/False
                // text.
                strBuff = this.RegKey.GetValue("DriverEnable", true).ToString();
                this.DriverEnable = strBuff.ConvertStringToBool(true);

                strBuff = this.RegKey.GetValue("EEPROMEnable", false).ToString();
                this.EEPROMEnable = strBuff.ConvertStringToBool(false);

                strBuff = this.RegKey.GetValue("LiftEnable", false).ToString();
                this.LiftEnable = strBuff.ConvertStringToBool(false);

                strBuff = this.RegKey.GetValue("LiftTime", 10).ToString();
                this.LiftTime = strBuff.ConvertStringToInt(10);

                strBuff = this.RegKey.GetValue("BeepEnable", true).ToString();
                this.BeepEnable = strBuff.ConvertStringToBool(true);

                strBuff = this.RegKey.GetValue("BeepTone", 1000).ToString();
                this.BeepTone = strBuff.ConvertStringToInt(1000);

                strBuff = this.RegKey.GetValue("BeepLength", 55).ToString();
                this.BeepLength = strBuff.ConvertStringToInt(55);

                // The double-click sizes come from the CurrentUser mouse key, where
                // WriteRegistry_Core stores them as strings.
                strBuff = MouseDCRange.GetValue("DoubleClickHeight", 30).ToString();
                this.DoubleClickRangeVertical = strBuff.ConvertStringToInt(30);

                strBuff = MouseDCRange.GetValue("DoubleClickWidth", 30).ToString();
                this.DoubleClickRangeHorizontal = strBuff.ConvertStringToInt(30);

                // GetValue without a default returns null for a missing value, so the flag records
                // whether the device key has the value at all.
                object oBuff = this.RegKey.GetValue("Stabilization");
                this.EnableStabilization = (oBuff != null);
                if (this.EnableStabilization)
                {
                    this.Stabilization = oBuff.ToString().ConvertStringToInt(0);
                }

                oBuff = this.RegKey.GetValue("ImmediateMode");
                this.EnableImmediateMode = (oBuff != null);
                if (this.EnableImmediateMode)
                {
                    this.ImmediateMode = oBuff.ToString().ConvertStringToBool(false);
                }

                oBuff = this.RegKey.GetValue("ClickThroughTime");
                this.EnableClickThrough = (oBuff != null);
                if (this.EnableClickThrough)
                {
                    this.ClickThroughTime = oBuff.ToString().ConvertStringToInt(0);
                }

                // PointCnt and TimeOut must be numeric if present; otherwise int.Parse throws and
                // LoadRegistry's catch fails the load.
                strBuff = this.RegKey.GetValue("PointCnt", 4).ToString();
                this.PointCount = int.Parse(strBuff);

                strBuff = this.RegKey.GetValue("TimeOut", 15).ToString();
                this.CalibrationTimeOut = int.Parse(strBuff);

                int[] drvCapX = new int[9];
                int[] drvCapY = new int[9];
                int[] drvExpX = new int[9];
                int[] drvExpY = new int[9];

                object objBuff;
                bool isFailed = false;

                // Same early-stop reading as in the file branch, with absence detected by a null
                // GetValue result.
                for (int i = 0; i < 9; i++)
                {
                    objBuff = this.RegKey.GetValue(RegKeyName.CalibPt_CaptureX[i]);
                    if (objBuff != null)
                    {
                        drvCapX[i] = int.Parse(objBuff.ToString());
                    }
                    else
                    {
                        isFailed = true;
                        break;
                    }
                    objBuff = this.RegKey.GetValue(RegKeyName.CalibPt_CaptureY[i]);
                    if (objBuff != null)
                    {
                        drvCapY[i] = int.Parse(objBuff.ToString());
                    }
                    else
                    {
                        isFailed = true;
                        break;
                    }
                    objBuff = this.RegKey.GetValue(RegKeyName.CalibPt_ExpectX   [i]);
                    if (objBuff != null)
                    {
                        drvExpX[i] = int.Parse(objBuff.ToString());
                    }
                    else
                    {
                        isFailed = true;
                        break;
                    }
                    objBuff = this.RegKey.GetValue(RegKeyName.CalibPt_ExpectY   [i]);
                    if (objBuff != null)
                    {
                        drvExpY[i] = int.Parse(objBuff.ToString());
                    }
                    else
                    {
                        isFailed = true;
                        break;
                    }
                }
                // Uses the EEPROMEnable and PointCount values just read from this key.
                this.CoordinatesUpSort(ref drvCapX, ref drvCapY, ref drvExpX, ref drvExpY);

                // Cross points are read unsorted. Any missing one also triggers the invalidation
                // below.
                for (int i = 0; i < 8; i++)
                {
                    objBuff = this.RegKey.GetValue(RegKeyName.CalibPt_CrossX[i]);
                    if (objBuff != null)
                    {
                        this.CalibPt_CrossX[i] = int.Parse(objBuff.ToString());
                    }
                    else
                    {
                        isFailed = true;
                        break;
                    }
                    objBuff = this.RegKey.GetValue(RegKeyName.CalibPt_CrossY[i]);
                    if (objBuff != null)
                    {
                        this.CalibPt_CrossY[i] = int.Parse(objBuff.ToString());
                    }
                    else
                    {
                        isFailed = true;
                        break;
                    }
                }
                // Same recovery as the file branch: every point becomes invalid, while the
                // remaining settings are still read.
                if (isFailed)
                {
                    // 失敗したら座標群は初期化してから補正
                    Utility.WrnLog("Coordinates load error. All points is overwrite default.");
                    this.SetCoordinatesInvalid();
                }

                strBuff = this.RegKey.GetValue("RotateEnable", false).ToString();
                this.RotateEnable = strBuff.ConvertStringToBool(false);

                strBuff = this.RegKey.GetValue("Rotate", RotateCollection.RotateNone).ToString();
                // An undefined stored number becomes RotateNone rather than failing the load.
                this.Rotate = (RotateCollection)Enum.Parse(typeof(RotateCollection), strBuff);

                strBuff = this.RegKey.GetValue("AccelerationTopRange", 0).ToString();
                this.AccelerationTopRange = int.Parse(strBuff);

                strBuff = this.RegKey.GetValue("AccelerationTopPower", 0).ToString();
                this.AccelerationTopPower = int.Parse(strBuff);

                strBuff = this.RegKey.GetValue("AccelerationBottomRange", 0).ToString();
                this.AccelerationBottomRange = int.Parse(strBuff);

                strBuff = this.RegKey.GetValue("AccelerationBottomPower", 0).ToString();
                this.AccelerationBottomPower = int.Parse(strBuff);

                strBuff = this.RegKey.GetValue("AccelerationRightRange", 0).ToString();
                this.AccelerationRightRange = int.Parse(strBuff);

                strBuff = this.RegKey.GetValue("AccelerationRightPower", 0).ToString();
                this.AccelerationRightPower = int.Parse(strBuff);

                strBuff = this.RegKey.GetValue("AccelerationLeftRange", 0).ToString();
                this.AccelerationLeftRange = int.Parse(strBuff);

                strBuff = this.RegKey.GetValue("AccelerationLeftPower", 0).ToString();
                this.AccelerationLeftPower = int.Parse(strBuff);

                strBuff = this.RegKey.GetValue("LockControlUser", LockControlAuthorityCollection.User).ToString();
                // An undefined stored number becomes User rather than failing the load.
                this.LockControlUser = (LockControlAuthorityCollection)Enum.Parse(typeof(LockControlAuthorityCollection), strBuff);

                strBuff = this.RegKey.GetValue("LockControlTime", 0).ToString();
                this.LockControlTime = int.Parse(strBuff);
            }
        }

        /// <summary>
        /// レジストリ情報の書き込み
        /// </summary>
        public bool WriteRegistry(bool WriteDoubleClickRange)
        {
            // A null path selects the registry branch. The double-click flag only affects that
            // branch of WriteRegistry_Core.
            return this.WriteRegistry(null, WriteDoubleClickRange);
        }

        /// <summary>
        /// レジストリ情報の書き込み
        /// </summary>
        public bool WriteRegistry(string filepath, bool WriteDoubleClickRange)
        {
            // A missing INI file is not created; the write is refused and logged.
            if (filepath != null)
            {
                if (!File.Exists(filepath))
                {
                    Utility.ErrLogL("WriteRegistry to file was not found the target file.[{0}]", filepath);
                    return false;
                }
            }
            RegistryKey MouseDCRange = null;
            bool result;
            try
            {
                // The device key is created or opened writable even for a file write. A file write
                // therefore also needs LocalMachine write access and can leave a new empty device
                // key behind.
                if (!this.RegistryKeyCreate())
                {
                    // レジストリが作成できない
                    return false;
                }
                // このキーデータはCurrentUserにあるよ
                MouseDCRange = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Control Panel\Mouse");
                // CreateSubKey opens the CurrentUser mouse key writable, which the registry branch
                // needs for the double-click sizes.
                if (MouseDCRange == null)
                {
                    // レジストリが作成できない
                    return false;
                }
                // Exceptions from SetValue, such as access-denied errors, end in the catch and
                // return false without resetting the hash.
                result = this.WriteRegistry_Core(filepath, MouseDCRange, WriteDoubleClickRange);
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine("RegistryValue write error!");
                return false;
            }
            finally
            {
                if (MouseDCRange != null)
                {
                    MouseDCRange.Close();
                    MouseDCRange = null;
                }
                // Both keys are closed in every outcome, so RegKey is null again afterwards.
                this.RegistryKeyClose();
            }
            // 成功したので実行機とハッシュ値を揃える
            if (result) this.HashReset();

            return result;
        }

        protected virtual bool WriteRegistry_Core(string filepath, RegistryKey MouseDCRange, bool WriteDoubleClickRange)
        {
            // isFailed collects the result of each INI write, and writing continues after a
            // failure so later values are still stored. The registry branch never sets it;
            // SetValue errors reach WriteRegistry as exceptions instead.
            bool isFailed = false;

            if (filepath != null)
            {
                // Enums and booleans are written as integers and 1/0, which the loaders read back
                // through Enum.Parse and ConvertStringToBool.
                isFailed |= !this.setIniString(filepath, "OperationArea", ((int)this.OperationArea).ToString());
                isFailed |= !this.setIniString(filepath, "DriverEnable", (this.DriverEnable) ? "1" : "0");
                isFailed |= !this.setIniString(filepath, "EEPROMEnable", (this.EEPROMEnable) ? "1" : "0");
                isFailed |= !this.setIniString(filepath, "BeepEnable", (this.BeepEnable) ? "1" : "0");
                isFailed |= !this.setIniString(filepath, "BeepTone", this.BeepTone.ToString());
                isFailed |= !this.setIniString(filepath, "BeepLength", this.BeepLength.ToString());
                isFailed |= !this.setIniString(filepath, "LiftEnable", (this.LiftEnable) ? "1" : "0");
                isFailed |= !this.setIniString(filepath, "LiftTime", this.LiftTime.ToString());

                // Unlike the registry branch, the file branch writes the double-click sizes
                // whatever WriteDoubleClickRange says.
                isFailed |= !this.setIniString(filepath, "DoubleClickHeight", this.DoubleClickRangeVertical.ToString());
                isFailed |= !this.setIniString(filepath, "DoubleClickWidth", this.DoubleClickRangeHorizontal.ToString());

                // Optional values are written only when the last load found them, so a value
                // absent from storage stays absent.
                if (this.EnableStabilization)
                {
                    isFailed |= !this.setIniString(filepath, "Stabilization", this.Stabilization.ToString());
                }
                if (this.EnableImmediateMode)
                {
                    isFailed |= !this.setIniString(filepath, "ImmediateMode", (this.ImmediateMode) ? "1" : "0");
                }
                if (this.EnableClickThrough)
                {
                    isFailed |= !this.setIniString(filepath, "ClickThroughTime", this.ClickThroughTime.ToString());
                }
                // PointCnt is written before the coordinates so that the stored count matches the
                // layout produced by CoordinatesDownSort just below, except when the 4-point
                // override applies.
                isFailed |= !this.setIniString(filepath, "PointCnt", this.PointCount.ToString());
                isFailed |= !this.setIniString(filepath, "TimeOut", this.CalibrationTimeOut.ToString());

                int[] drvCapX;
                int[] drvCapY;
                int[] drvExpX;
                int[] drvExpY;
                // Capture and expect points are reordered into driver order first, with unused
                // driver slots written as -1. Cross points are written as stored.
                this.CoordinatesDownSort(out drvCapX, out drvCapY, out drvExpX, out drvExpY);
                for (int i = 0; i < 9; i++)
                {
                    isFailed |= !this.setIniString(filepath, RegKeyName.CalibPt_CaptureX[i], drvCapX[i].ToString());
                    isFailed |= !this.setIniString(filepath, RegKeyName.CalibPt_CaptureY[i], drvCapY[i].ToString());
                    isFailed |= !this.setIniString(filepath, RegKeyName.CalibPt_ExpectX   [i], drvExpX[i].ToString());
                    isFailed |= !this.setIniString(filepath, RegKeyName.CalibPt_ExpectY   [i], drvExpY[i].ToString());
                }
                for (int i = 0; i < 8; i++)
                {
                    isFailed |= !this.setIniString(filepath, RegKeyName.CalibPt_CrossX[i], this.CalibPt_CrossX[i].ToString());
                    isFailed |= !this.setIniString(filepath, RegKeyName.CalibPt_CrossY[i], this.CalibPt_CrossY[i].ToString());
                }

                isFailed |= !this.setIniString(filepath, "RotateEnable", (this.RotateEnable) ? "1" : "0");
                isFailed |= !this.setIniString(filepath, "Rotate", ((int)this.Rotate).ToString());

                isFailed |= !this.setIniString(filepath, "AccelerationTopRange", this.AccelerationTopRange.ToString());
                isFailed |= !this.setIniString(filepath, "AccelerationTopPower", this.AccelerationTopPower.ToString());
                isFailed |= !this.setIniString(filepath, "AccelerationBottomRange", this.AccelerationBottomRange.ToString());
                isFailed |= !this.setIniString(filepath, "AccelerationBottomPower", this.AccelerationBottomPower.ToString());
                isFailed |= !this.setIniString(filepath, "AccelerationRightRange", this.AccelerationRightRange.ToString());
                isFailed |= !this.setIniString(filepath, "AccelerationRightPower", this.AccelerationRightPower.ToString());
                isFailed |= !this.setIniString(filepath, "AccelerationLeftRange", this.AccelerationLeftRange.ToString());
                isFailed |= !this.setIniString(filepath, "AccelerationLeftPower", this.AccelerationLeftPower.ToString());

                isFailed |= !this.setIniString(filepath, "LockControlUser", ((int)this.LockControlUser).ToString());
                isFailed |= !this.setIniString(filepath, "LockControlTime", this.LockControlTime.ToString());
            }
            else
            {
                // Booleans passed with RegistryValueKind.DWord are stored as 1 or 0.
                this.RegKey.SetValue("OperationArea", (int)this.OperationArea, RegistryValueKind.DWord);
                this.RegKey.SetValue("DriverEnable", this.DriverEnable, RegistryValueKind.DWord);
                this.RegKey.SetValue("EEPROMEnable", this.EEPROMEnable, RegistryValueKind.DWord);
                this.RegKey.SetValue("BeepEnable", this.BeepEnable, RegistryValueKind.DWord);
                this.RegKey.SetValue("BeepTone", this.BeepTone, RegistryValueKind.DWord);
                this.RegKey.SetValue("BeepLength", this.BeepLength, RegistryValueKind.DWord);
                this.RegKey.SetValue("LiftEnable", this.LiftEnable, RegistryValueKind.DWord);
                this.RegKey.SetValue("LiftTime", this.LiftTime, RegistryValueKind.DWord);
                // The double-click sizes go to the CurrentUser mouse key as REG_SZ strings, and
                // only when the caller asks for it.
                if (WriteDoubleClickRange)
                {
                    MouseDCRange.SetValue("DoubleClickHeight", this.DoubleClickRangeVertical, RegistryValueKind.String);
                    MouseDCRange.SetValue("DoubleClickWidth", this.DoubleClickRangeHorizontal, RegistryValueKind.String);
                }
                if (this.EnableStabilization)
                {
                    this.RegKey.SetValue("Stabilization", this.Stabilization, RegistryValueKind.DWord);
                }
                if (this.EnableImmediateMode)
                {
                    this.RegKey.SetValue("ImmediateMode", this.ImmediateMode, RegistryValueKind.DWord);
                }
                if (this.EnableClickThrough)
                {
                    this.RegKey.SetValue("ClickThroughTime", this.ClickThroughTime, RegistryValueKind.DWord);
                }
                this.RegKey.SetValue("PointCnt", this.PointCount, RegistryValueKind.DWord);
                this.RegKey.SetValue("TimeOut", this.CalibrationTimeOut, RegistryValueKind.DWord);

                int[] drvCapX;
                int[] drvCapY;
                int[] drvExpX;
                int[] drvExpY;
                // The same reordering as in the file branch, so both stores hold the driver layout
                // and CoordinatesUpSort can restore it on load.
                this.CoordinatesDownSort(out drvCapX, out drvCapY, out drvExpX, out drvExpY);
                for (int i = 0; i < 9; i++)
                {
                    this.RegKey.SetValue(RegKeyName.CalibPt_CaptureX[i], drvCapX[i], RegistryValueKind.DWord);
                    this.RegKey.SetValue(RegKeyName.CalibPt_CaptureY[i], drvCapY[i], RegistryValueKind.DWord);
                    this.RegKey.SetValue(RegKeyName.CalibPt_ExpectX   [i], drvExpX[i], RegistryValueKind.DWord);
                    this.RegKey.SetValue(RegKeyName.CalibPt_ExpectY   [i], drvExpY[i], RegistryValueKind.DWord);
                }
                for (int i = 0; i < 8; i++)
                {
                    this.RegKey.SetValue(RegKeyName.CalibPt_CrossX[i], this.CalibPt_CrossX[i], RegistryValueKind.DWord);
                    this.RegKey.SetValue(RegKeyName.CalibPt_CrossY[i], this.CalibPt_CrossY[i], RegistryValueKind.DWord);
                }

                this.RegKey.SetValue("RotateEnable", this.RotateEnable, RegistryValueKind.DWord);
                this.RegKey.SetValue("Rotate", (int)this.Rotate, RegistryValueKind.DWord);

                this.RegKey.SetValue("AccelerationTopRange", this.AccelerationTopRange, RegistryValueKind.DWord);
                this.RegKey.SetValue("AccelerationTopPower", this.AccelerationTopPower, RegistryValueKind.DWord);
                this.RegKey.SetValue("AccelerationBottomRange", this.AccelerationBottomRange, RegistryValueKind.DWord);
                this.RegKey.SetValue("AccelerationBottomPower", this.AccelerationBottomPower, RegistryValueKind.DWord);
                this.RegKey.SetValue("AccelerationRightRange", this.AccelerationRightRange, RegistryValueKind.DWord);
                this.RegKey.SetValue("AccelerationRightPower", this.AccelerationRightPower, RegistryValueKind.DWord);
                this.RegKey.SetValue("AccelerationLeftRange", this.AccelerationLeftRange, RegistryValueKind.DWord);
                this.RegKey.SetValue("AccelerationLeftPower", this.AccelerationLeftPower, RegistryValueKind.DWord);

                this.RegKey.SetValue("LockControlUser", (int)this.LockControlUser, RegistryValueKind.DWord);
                this.RegKey.SetValue("LockControlTime", this.LockControlTime, RegistryValueKind.DWord);
            }

            // Always true for the registry branch. False when any INI write reported failure.
            return !isFailed;
        }

        public RegistryRootValue GetRootValue()
        {
            // A null path selects the registry branch.
            return this.GetRootValue(null);
        }

        /// <summary>
        /// レジストリ情報の取得
        /// </summary>
        public RegistryRootValue GetRootValue(string filepath)
        {
            // レジストリにアクセスできるか
            if (!this.IsUseful()) return null;
            
            // The device key must exist even for a file read, because IsUseful is checked first. A
            // missing file is logged and gives null.
            if (filepath != null)
            {
                if (!File.Exists(filepath))
                {
                    Utility.ErrLogL("GetRootValue from file was not found the target file.[{0}]", filepath);
                    return null;
                }
            }

            /*
             * レジストリから情報を取得
             */

            RegistryRootValue rrv = new RegistryRootValue();
            // Root values live at the bare CreatePath result, without the device number, so they
            // are shared by all device numbers of this type. SetRootValue later writes to the same
            // path through rrv.Path.
            rrv.Path = this.CreatePath();

            RegistryKey regkey = null;
            try
            {
                // A missing key yields a null handle. The file branch does not use the handle; the
                // registry branch then throws, and the catch below returns null.
                regkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(rrv.Path, true);
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine("Could not open the RegistryKey:" + rrv.Path);
                return null;
            }

            try
            {
                // rrv's own HashReset is called right after filling, mirroring what this class
                // does after its own loads.
                this.GetRootValue_Core(filepath, regkey, ref rrv);
                rrv.HashReset();
            }
            catch (System.Exception)
            {
                Utility.ErrLogL("RegistryValue load error!");
                return null;
            }
            finally
            {
                if (regkey != null)
                {
                    regkey.Close();
                }
            }

            return rrv;
        }

        private void GetRootValue_Core(string filepath, RegistryKey regkey, ref RegistryRootValue rrv)
        {
            if (filepath != null)
            {
                StringBuilder sb = new StringBuilder(1024);

                // The file branch reads the section named by the device type alone, not type plus
                // number. It does not fill CompulsionUSB or USB_ID_Path.
                Utility.getIniString(filepath, this.DeviceType.ToString(), "BuiltVersion", "--------", sb);
                rrv.BuiltVersion = sb.ToString();
                Utility.getIniString(filepath, this.DeviceType.ToString(), "DisplayName", "", sb);
                rrv.DisplayName = sb.ToString();
                Utility.getIniString(filepath, this.DeviceType.ToString(), "DriverVersion", "----", sb);
                rrv.DriverVersion = sb.ToString();
                Utility.getIniString(filepath, this.DeviceType.ToString(), "ErrorControl", "0", sb);
                // int.Parse throws on non-numeric text, which GetRootValue's catch turns into a
                // null result.
                rrv.ErrorControl = int.Parse(sb.ToString());
                Utility.getIniString(filepath, this.DeviceType.ToString(), "Group", "", sb);
                rrv.Group = sb.ToString();
                Utility.getIniString(filepath, this.DeviceType.ToString(), "ImagePath", "", sb);
                rrv.ImagePath = sb.ToString();
                Utility.getIniString(filepath, this.DeviceType.ToString(), "Start", "0", sb);
                rrv.Start = int.Parse(sb.ToString());
                Utility.getIniString(filepath, this.DeviceType.ToString(), "Tag", "0", sb);
                rrv.Tag = int.Parse(sb.ToString());
                Utility.getIniString(filepath, this.DeviceType.ToString(), "Type", "0", sb);
                rrv.Type = int.Parse(sb.ToString());

                Utility.getIniString(filepath, this.DeviceType.ToString(), "Dgtmode", "0", sb);
                // Booleans are read as text and converted with a fallback matching the string
                // default passed to the lookup.
                rrv.DigitalMode = sb.ToString().ConvertStringToBool(false);
                Utility.getIniString(filepath, this.DeviceType.ToString(), "HibernationRepairWork", "1", sb);
                rrv.HibernationRepairWork = sb.ToString().ConvertStringToBool(true);
                Utility.getIniString(filepath, this.DeviceType.ToString(), "DoubleTouchEnable", "1", sb);
                rrv.DoubleTouchEnable = sb.ToString().ConvertStringToBool(true);
                Utility.getIniString(filepath, this.DeviceType.ToString(), "RightClickEnable", "0", sb);
                rrv.RightClickEnable = sb.ToString().ConvertStringToBool(false);
                Utility.getIniString(filepath, this.DeviceType.ToString(), "RightClickEffect", "0", sb);
                rrv.RightClickEffect = sb.ToString().ConvertStringToBool(false);
                Utility.getIniString(filepath, this.DeviceType.ToString(), "RightClickThreshold", 500.ToString(), sb);
                rrv.RightClickThreshold = int.Parse(sb.ToString());
                Utility.getIniString(filepath, this.DeviceType.ToString(), "RightClickTime", 1000.ToString(), sb);
                rrv.RightClickTime = int.Parse(sb.ToString());
                Utility.getIniString(filepath, this.DeviceType.ToString(), "RightClickHeight", 5.ToString(), sb);
                rrv.RightClickHeight = int.Parse(sb.ToString());
                Utility.getIniString(filepath, this.DeviceType.ToString(), "RightClickWidth", 5.ToString(), sb);
                rrv.RightClickWidth = int.Parse(sb.ToString());
            }
            else
            {
                String strBuff;

                /*
                 * レジストリから情報を取得
                 */

                strBuff = regkey.GetValue("BuiltVersion", "--------").ToString();
                // Text values are taken as stored, with the given defaults when absent.
                rrv.BuiltVersion = strBuff;

                strBuff = regkey.GetValue("DisplayName", "").ToString();
                rrv.DisplayName = strBuff;

                strBuff = regkey.GetValue("DriverVersion", "----").ToString();
                rrv.DriverVersion = strBuff;

                strBuff = regkey.GetValue("ErrorControl", "0").ToString();
                // The integer defaults are given as strings. Either the stored DWORD or the
                // default string ends up as text for int.Parse.
                rrv.ErrorControl = int.Parse(strBuff);

                strBuff = regkey.GetValue("Group", "").ToString();
                rrv.Group = strBuff;

                strBuff = regkey.GetValue("ImagePath", "").ToString();
                rrv.ImagePath = strBuff;

                strBuff = regkey.GetValue("Start", "0").ToString();
                rrv.Start = int.Parse(strBuff);

                strBuff = regkey.GetValue("Tag", "0").ToString();
                rrv.Tag = int.Parse(strBuff);

                strBuff = regkey.GetValue("Type", "0").ToString();
                rrv.Type = int.Parse(strBuff);

                // Boolean defaults are boxed bools here, so ConvertStringToBool may receive
                // True/False text or the stored number text.
                strBuff = regkey.GetValue("Dgtmode", false).ToString();
                rrv.DigitalMode = strBuff.ConvertStringToBool(false);

                strBuff = regkey.GetValue("HibernationRepairWork", true).ToString();
                rrv.HibernationRepairWork = strBuff.ConvertStringToBool(true);

                strBuff = regkey.GetValue("DoubleTouchEnable", true).ToString();
                rrv.DoubleTouchEnable = strBuff.ConvertStringToBool(true);

                strBuff = regkey.GetValue("RightClickEnable", false).ToString();
                rrv.RightClickEnable = strBuff.ConvertStringToBool(false);

                strBuff = regkey.GetValue("RightClickEffect", false).ToString();
                rrv.RightClickEffect = strBuff.ConvertStringToBool(false);

                strBuff = regkey.GetValue("RightClickThreshold", 500).ToString();
                rrv.RightClickThreshold = int.Parse(strBuff);

                strBuff = regkey.GetValue("RightClickTime", 1000).ToString();
                rrv.RightClickTime = int.Parse(strBuff);

                strBuff = regkey.GetValue("RightClickHeight", 5).ToString();
                rrv.RightClickHeight = int.Parse(strBuff);

                strBuff = regkey.GetValue("RightClickWidth", 5).ToString();
                rrv.RightClickWidth = int.Parse(strBuff);

                // USBコネクタ部品名強制指定
                string[] usbIdPathNames = new string[] { "USB_ID_0_Path",
                                                       "USB_ID_1_Path",
                                                       "USB_ID_2_Path",
                                                       "USB_ID_3_Path"};

                // USB_IDの各ポート値を再取得
                strBuff = regkey.GetValue("CompulsionUSB", false).ToString();
                // Read whether or not it is set, so the returned object always carries the flag
                // and four path entries.
                rrv.CompulsionUSB = strBuff.ConvertStringToBool(false);
                rrv.USB_ID_Path = new string[4];
                for (int i = 0; i < 4; i++)
                {
                    strBuff = regkey.GetValue(usbIdPathNames[i], "").ToString();
                    // A path is kept only if it begins with two backslashes. Any other text,
                    // including an empty or absent value, is stored as an empty string.
                    if (strBuff == null || !strBuff.StartsWith(@"\\"))
                    {
                        strBuff = "";
                    }
                    rrv.USB_ID_Path[i] = strBuff;
                }
            }
        }

        public bool SetRootValue(RegistryRootValue value)
        {
            // A null path selects the registry branch.
            return this.SetRootValue(null, value);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="filepath"></param>
        /// <param name="value"></param>
        public bool SetRootValue(string filepath, RegistryRootValue value)
        {
            // レジストリにアクセスできるか
            if (!this.IsUseful() || value.Path == "")
            {
                // Returned when the device key cannot be opened or the target has an empty path.
                // No file existence check is made in this method.
                return false;
            }
            bool result = false;

            RegistryKey regkey = null;

            try
            {
                // CreateSubKey creates the root key if it is missing, even when the values go to a
                // file.
                regkey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(value.Path);
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine("Could not create the RegistryKey");
                return false;
            }

            try
            {
                // Exceptions from the writes are logged and turn into false, and the key is closed
                // either way.
                result = this.SetRootValue_Core(filepath, regkey, value);
            }
            catch (System.Exception)
            {
                Utility.ErrLogL("RegistryValue load error!");
                return false;
            }
            finally
            {
                if (regkey != null)
                {
                    regkey.Close();
                }
            }

            return result;
        }

        private bool SetRootValue_Core(string filepath, RegistryKey regkey, RegistryRootValue value)
        {
            // Writes only the digital-mode, hibernation, double-touch and right-click values, plus
            // the USB paths in the registry branch. BuiltVersion, DisplayName, the service values
            // and CompulsionUSB itself are read by GetRootValue but not written here.
            bool isFailed = false;

            if (filepath != null)
            {
                // INI writes go to the section named by the device type alone, matching
                // GetRootValue_Core.
                isFailed |= !Utility.setIniString(filepath, this.DeviceType.ToString(), "Dgtmode", (value.DigitalMode) ? "1" : "0");
                isFailed |= !Utility.setIniString(filepath, this.DeviceType.ToString(), "HibernationRepairWork", (value.HibernationRepairWork) ? "1" : "0");
                isFailed |= !Utility.setIniString(filepath, this.DeviceType.ToString(), "DoubleTouchEnable", (value.DoubleTouchEnable) ? "1" : "0");
                isFailed |= !Utility.setIniString(filepath, this.DeviceType.ToString(), "RightClickEnable", (value.RightClickEnable) ? "1" : "0");
                isFailed |= !Utility.setIniString(filepath, this.DeviceType.ToString(), "RightClickEffect", (value.RightClickEffect) ? "1" : "0");
                isFailed |= !Utility.setIniString(filepath, this.DeviceType.ToString(), "RightClickThreshold", value.RightClickThreshold.ToString());
                isFailed |= !Utility.setIniString(filepath, this.DeviceType.ToString(), "RightClickTime", value.RightClickTime.ToString());
                isFailed |= !Utility.setIniString(filepath, this.DeviceType.ToString(), "RightClickHeight", value.RightClickHeight.ToString());
                isFailed |= !Utility.setIniString(filepath, this.DeviceType.ToString(), "RightClickWidth", value.RightClickWidth.ToString());
            }
            else
            {
                // Booleans are stored as DWORD 1 or 0 and integers as DWORDs, matching what
                // GetRootValue_Core parses.
                regkey.SetValue("Dgtmode", value.DigitalMode, RegistryValueKind.DWord);
                regkey.SetValue("HibernationRepairWork", value.HibernationRepairWork, RegistryValueKind.DWord);
                regkey.SetValue("DoubleTouchEnable", value.DoubleTouchEnable, RegistryValueKind.DWord);
                regkey.SetValue("RightClickEnable", value.RightClickEnable, RegistryValueKind.DWord);
                regkey.SetValue("RightClickEffect", value.RightClickEffect, RegistryValueKind.DWord);
                regkey.SetValue("RightClickThreshold", value.RightClickThreshold, RegistryValueKind.DWord);
                regkey.SetValue("RightClickTime", value.RightClickTime, RegistryValueKind.DWord);
                regkey.SetValue("RightClickHeight", value.RightClickHeight, RegistryValueKind.DWord);
                regkey.SetValue("RightClickWidth", value.RightClickWidth, RegistryValueKind.DWord);

                // USB paths are written only when CompulsionUSB is set, and then all four are
                // written.
                if (value.CompulsionUSB)
                {
                    string[] usbIdPathNames = new string[] { "USB_ID_0_Path",
                                                           "USB_ID_1_Path",
                                                           "USB_ID_2_Path",
                                                           "USB_ID_3_Path"};

                    for (int i = 0; i < 4; i++)
                    {
                        // An entry that is null or does not begin with two backslashes is written
                        // as an empty string. This keeps the stored values in the same form
                        // GetRootValue_Core accepts.
                        if (value.USB_ID_Path[i] != null && value.USB_ID_Path[i].StartsWith(@"\\"))
                        {
                            regkey.SetValue(usbIdPathNames[i], value.USB_ID_Path[i], RegistryValueKind.String);
                        }
                        else
                        {
                            regkey.SetValue(usbIdPathNames[i], "", RegistryValueKind.String);
                        }
                    }
                }
            }

            // The passed object's baseline is renewed only after a fully successful write. In the
            // registry branch isFailed stays false.
            if (!isFailed)
            {
                value.HashReset();
            }

            return !isFailed;
        }

        /// <summary>
        /// レジストリの現在保持している値をすべて初期値に戻す
        /// </summary>
        public virtual void RegistryKeyClear(bool WriteDoubleClickRange)
        {
            // Resets settings in memory only. Nothing is written and the hash is left alone, so
            // IsChanged turns true whenever the defaults differ from the loaded values.
            this.OperationArea = OperationAreaCollection.Disp1;
            this.DriverEnable = true;
            this.EEPROMEnable = false;
            this.BeepEnable = true;
            this.BeepTone = 1000;
            this.BeepLength = 55;
            this.LiftEnable = false;
            this.LiftTime = 10;
            // Here WriteDoubleClickRange only decides whether the two double-click sizes return to
            // 30.
            if (WriteDoubleClickRange)
            {
                this.DoubleClickRangeVertical = 30;
                this.DoubleClickRangeHorizontal = 30;
            }
            // Optional settings are reset only when the last load found them, matching the write
            // rule.
            if (this.EnableStabilization)
            {
                this.Stabilization = 0;
            }
            if (this.EnableImmediateMode)
            {
                this.ImmediateMode = false;
            }
            if (this.EnableClickThrough)
            {
                this.ClickThroughTime = 0;
            }
            // A count of 4 is always accepted by the coordinate sorts, so the defaults never make
            // loading or writing throw.
            this.PointCount = 4;
            this.CalibrationTimeOut = 15;
            // Capture and expect points both get the ideal values from
            // RegDefault.CalibrationPointExpect, written into the existing arrays, and cross
            // points become 0. Unlike SetCoordinatesInvalid, every slot ends up holding a value
            // rather than -1.
            for (int i = 0; i < 9; i++)
            {
                this._calibPt_CaptureX[i] = RegDefault.CalibrationPointExpect[i].X;
                this._calibPt_CaptureY[i] = RegDefault.CalibrationPointExpect[i].Y;
                this._calibPt_ExpectX   [i] = RegDefault.CalibrationPointExpect[i].X;
                this._calibPt_ExpectY   [i] = RegDefault.CalibrationPointExpect[i].Y;
            }
            for (int i = 0; i < 8; i++)
            {
                this._calibPt_CrossX[i] = 0;
                this._calibPt_CrossY[i] = 0;
            }
            this.RotateEnable = false;
            this.Rotate = RotateCollection.RotateNone;
            this.AccelerationTopRange = 0;
            this.AccelerationTopPower = 0;
            this.AccelerationBottomRange = 0;
            this.AccelerationBottomPower = 0;
            this.AccelerationRightRange = 0;
            this.AccelerationRightPower = 0;
            this.AccelerationLeftRange = 0;
            this.AccelerationLeftPower = 0;
            this.LockControlUser = LockControlAuthorityCollection.User;
            this.LockControlTime = 0;
            return;
        }

        /// <summary>
        /// 座標群を無効値に更新
        /// </summary>
        public void SetCoordinatesInvalid()
        {
            // -1 is below the 0 lower bound used by CoordinatesCheckAndRecovery. After this call,
            // a recovery pass replaces every slot it checks with that slot's ideal value.
            for (int i = 0; i < 9; i++)
            {
                this.CalibPt_CaptureX[i] = -1;
                this.CalibPt_CaptureY[i] = -1;
                this.CalibPt_ExpectX   [i] = -1;
                this.CalibPt_ExpectY   [i] = -1;
            }
            for (int i = 0; i < 8; i++)
            {
                // ドライバ側からは有効の範囲に見えてしまいますが4pt限定の時にみられる条件で補正を合わせてあげてね
                this.CalibPt_CrossX[i] = 0;
                this.CalibPt_CrossY[i] = 0;
            }
        }

        /// <summary>
        /// 座標群をノルナ専用の理想正格値で更新
        /// </summary>
        public void SetCoordinatesIdeal(bool Capture, bool Expect)
        {
            // Capture and expect points can be reset to the ideal values separately.
            if (Capture)
            {
                for (int i = 0; i < 9; i++)
                {
                    this._calibPt_CaptureX[i] = RegDefault.CalibrationPointExpect[i].X;
                    this._calibPt_CaptureY[i] = RegDefault.CalibrationPointExpect[i].Y;
                }
            }
            if (Expect)
            {
                for (int i = 0; i < 9; i++)
                {
                    this._calibPt_ExpectX[i] = RegDefault.CalibrationPointExpect[i].X;
                    this._calibPt_ExpectY[i] = RegDefault.CalibrationPointExpect[i].Y;
                }
            }
            // The cross points are zeroed when either set is reset, and left alone when neither
            // flag is set.
            if (Capture || Expect)
            {
                for (int i = 0; i < 8; i++)
                {
                    // ドライバ側からは有効の範囲に見えてしまいますが4pt限定の時にみられる条件で補正を合わせてあげてね
                    this.CalibPt_CrossX[i] = 0;
                    this.CalibPt_CrossY[i] = 0;
                }
            }
        }

        /// <summary>
        /// 座標群の適正範囲チェック
        /// </summary>
        public bool CoordinatesCheckAndRecovery()
        {
            // Returns true when at least one value was replaced, so the caller can tell the
            // coordinates were repaired.
            bool result = false;
            int pointCount;
            // The same override rule as in the sort methods decides which point count governs the
            // check.
            if (GlobalFixValue.Calibration4ptOverride && !this.EEPROMEnable)
            {
                pointCount = 4;
            }
            else
            {
                pointCount = this.PointCount;
            }
            for (int i = 0; i < 9; i++)
            {
                // Only slots flagged true in RegDefault.CalibrationExec for this point count are
                // checked. The others keep whatever they hold, such as -1.
                if (RegDefault.CalibrationExec(pointCount)[i])
                {
                    // Each coordinate is checked on its own against 0 to 1023 inclusive, and a bad
                    // value is replaced by the ideal value of the same slot and axis. Example:
                    // CaptureX[0] = -1 becomes CalibrationPointExpect[0].X, while a valid
                    // CaptureY[0] = 500 stays.
                    if (this.CalibPt_CaptureX[i] < 0 || 1023 < this.CalibPt_CaptureX[i])
                    {
                        this.CalibPt_CaptureX[i] = RegDefault.CalibrationPointExpect[i].X;
                        result = true;
                    }
                    if (this.CalibPt_CaptureY[i] < 0 || 1023 < this.CalibPt_CaptureY[i])
                    {
                        this.CalibPt_CaptureY[i] = RegDefault.CalibrationPointExpect[i].Y;
                        result = true;
                    }
                    if (this.CalibPt_ExpectX[i] < 0 || 1023 < this.CalibPt_ExpectX[i])
                    {
                        this.CalibPt_ExpectX[i] = RegDefault.CalibrationPointExpect[i].X;
                        result = true;
                    }
                    if (this.CalibPt_ExpectY[i] < 0 || 1023 < this.CalibPt_ExpectY[i])
                    {
                        this.CalibPt_ExpectY[i] = RegDefault.CalibrationPointExpect[i].Y;
                        result = true;
                    }
                }
            }
            return result;
        }

        #endregion

        #region Static method

        /// <summary>
        /// Operation Areaから適切な画面名を取得
        /// </summary>
        /// <param name="oac"></param>
        public static string GetOperationAreaName(OperationAreaCollection oac)
        {
            // Returns a localized display name for an operation area, with an empty string as the
            // starting value.
            string name = "";
            switch (oac)
            {
                // The four half areas get their own localized names. Their cases are tested before
                // the default, so they win even if their numbers also fall within 1 to
                // PhysicalMax.
                case OperationAreaCollection.TopHalf:
                    name = InLocal.GlobalResourceTranslator.GetCommonString(InLocal.ResStrCommon.TopHalf);
                    break;
                case OperationAreaCollection.BottomHalf:
                    name = InLocal.GlobalResourceTranslator.GetCommonString(InLocal.ResStrCommon.BottomHalf);
                    break;
                case OperationAreaCollection.RightHalf:
                    name = InLocal.GlobalResourceTranslator.GetCommonString(InLocal.ResStrCommon.RightHalf);
                    break;
                case OperationAreaCollection.LeftHalf:
                    name = InLocal.GlobalResourceTranslator.GetCommonString(InLocal.ResStrCommon.LeftHalf);
                    break;
                default:
                    // Other values from 1 to PhysicalMax become the localized prefix followed by
                    // the number; for example, 2 gives the prefix plus "2".
                    if (1 <= (int)oac && (int)oac <= (int)OperationAreaCollection.PhysicalMax)
                    {
                        name = InLocal.GlobalResourceTranslator.GetCommonString(InLocal.ResStrCommon.OperationAreaPrefix) + ((int)oac).ToString();
                    }
                    else
                    {
                        // Any other value, such as one below 1 or above PhysicalMax, gets an
                        // UnknownArea label built from the enum's ToString.
                        name = string.Format("UnknownArea:{0}", oac);
                    }
                    break;
            }
            return name;
        }

        #endregion
    }
}

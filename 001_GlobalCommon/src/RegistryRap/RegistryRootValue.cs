/*
 * Holds a service's registry values (path, version, start, type and similar) with touch and
 * right-click settings, and tracks whether they have changed since the last save. The right-click
 * numeric setters replace out-of-range input with a fixed default. Change tracking works by
 * serializing the fields into one string, hashing it with MD5, and comparing the result against
 * the stored Hash. HashReset must run to set a baseline; until then IsChanged reports no change.
 */
using GlobalCommon;
using Microsoft.Win32;
using System.Text;
using System.Security.Cryptography;
using System;

namespace GlobalCommon.RegistryRap
{
    public class RegistryRootValue
    {

        public string Path
        {
            get { return _path; }
            internal set { _path = value; }
        }

        public string BuiltVersion
        {
            get; set;
        }

        public string DisplayName
        {
            get; set;
        }

        public string DriverVersion
        {
            get; set;
        }

        public int ErrorControl
        {
            get; set;
        }

        public string Group
        {
            get; set;
        }

        public string ImagePath
        {
            get; set;
        }

        public int Start
        {
            get; set;
        }

        public int Tag
        {
            get; set;
        }

        public int Type
        {
            get; set;
        }

        public bool DigitalMode
        {
            get; set;
        }

        public bool HibernationRepairWork
        {
            get; set;
        }

        public bool DoubleTouchEnable
        {
            get; set;
        }

        public bool RightClickEnable
        {
            get; set;
        }

        public bool RightClickEffect
        {
            get; set;
        }

        private int _rightClickThreshold;
        public int RightClickThreshold
        {
            get
            {
                return _rightClickThreshold;
            }
            set
            {
                // Out-of-range input is replaced, not clamped: -1 and 10001 both store 500.
                if (value < 0 || 10000 < value)
                {
                    _rightClickThreshold = 500;
                }
                else
                {
                    _rightClickThreshold = value;
                }
            }
        }

        private int _rightClickTime;
        public int RightClickTime
        {
            get
            {
                return _rightClickTime;
            }
            set
            {
                // The value is first rounded toward zero to a multiple of 500, then range-checked.
                // For example, 1700 becomes 1500 and is kept, and 5400 becomes 5000 and is kept.
                // 5600 becomes 5500, which is out of range, so 1000 is stored. 400 becomes 0,
                // which also stores 1000.
                if (value % 500 != 0)
                {
                    value -= value % 500;
                }
                if (value < 500 || 5000 < value)
                {
                    _rightClickTime = 1000;
                }
                else
                {
                    _rightClickTime = value;
                }
            }
        }

        private int _rightClickHeight;
        public int RightClickHeight
        {
            get
            {
                return _rightClickHeight;
            }
            set
            {
                // Any height outside 0 to 100 stores 5 rather than the nearest bound.
                if (value < 0 || 100 < value)
                {
                    _rightClickHeight = 5;
                }
                else
                {
                    _rightClickHeight = value;
                }
            }
        }

        private int _rightClickWidth;
        public int RightClickWidth
        {
            get
            {
                return _rightClickWidth;
            }
            set
            {
                // Same rule as the height: any width outside 0 to 100 stores 5.
                if (value < 0 || 100 < value)
                {
                    _rightClickWidth = 5;
                }
                else
                {
                    _rightClickWidth = value;
                }
            }
        }

        public bool CompulsionUSB
        {
            get; set;
        }

        public string[] USB_ID_Path
        {
            get; set;
        }

        /// <summary>
        /// The concatenation order fixes the hash, so reordering or adding lines changes every
        /// stored comparison. Booleans append "True" or "False", null strings append nothing, and
        /// there is no separator. CompulsionUSB and USB_ID_Path are not part of the string.
        /// </summary>
        private void Serialize(out string sData)
        {
            sData = "";

            sData += this.Path;
            sData += this.BuiltVersion;
            sData += this.DisplayName;
            sData += this.DriverVersion;
            sData += this.ErrorControl.ToString();
            sData += this.Group;
            sData += this.ImagePath;
            sData += this.Start.ToString();
            sData += this.Tag.ToString();
            sData += this.Type.ToString();
            sData += this.DigitalMode.ToString();
            sData += this.HibernationRepairWork.ToString();
            sData += this.DoubleTouchEnable.ToString();
            sData += this.RightClickEnable.ToString();
            sData += this.RightClickEffect.ToString();
            sData += this.RightClickThreshold.ToString();
            sData += this.RightClickTime.ToString();
            sData += this.RightClickHeight.ToString();
            sData += this.RightClickWidth.ToString();
        }

        /// <summary>
        /// このレジストリデータの「ハッシュ計算」をおこなう
        /// These "hash calculation" is performed for the registry data
        /// </summary>
        internal byte[] HashCalc()
        {
            //このクラスのシリアライズ
            string specificValue;
            // The serialized text is encoded as UTF-8 and hashed with MD5, which always yields 16
            // bytes.
            Serialize(out specificValue);
            //ハッシュ値計算
            using (MD5CryptoServiceProvider cs = new MD5CryptoServiceProvider())
                return cs.ComputeHash(Encoding.UTF8.GetBytes(specificValue));
        }

        /// <summary>
        /// このレジストリデータのハッシュ値を更新する
        /// Updates the hash of the registry data
        /// </summary>
        internal void HashReset()
        {
            // Records the current field values as the saved baseline that IsChanged compares
            // against.
            Hash = this.HashCalc();
        }

        /// <summary>
        /// このオブジェクトのデータをディープコピーをおこなう
        /// Perform a deep copy of the data of the object
        /// </summary>
        public void FullCopy(ref RegistryRootValue rrv, bool pathCopy, bool driverArea)
        {
            // When pathCopy is false, the target keeps its own Path; when driverArea is false, it
            // keeps its own driver fields. The right-click values go through the target's setters.
            // A source whose RightClickTime was never assigned holds 0, which the setter turns
            // into 1000 on the target.
            if (pathCopy)
            {
                rrv.Path = this.Path;
            }
            if (driverArea)
            {
                rrv.BuiltVersion = this.BuiltVersion;
                rrv.DisplayName = this.DisplayName;
                rrv.DriverVersion = this.DriverVersion;
                rrv.ErrorControl = this.ErrorControl;
                rrv.Group = this.Group;
                rrv.ImagePath = this.ImagePath;
                rrv.Start = this.Start;
                rrv.Tag = this.Tag;
                rrv.Type = this.Type;
            }

            rrv.DigitalMode = this.DigitalMode;
            rrv.HibernationRepairWork = this.HibernationRepairWork;
            rrv.DoubleTouchEnable = this.DoubleTouchEnable;
            rrv.RightClickEnable = this.RightClickEnable;
            rrv.RightClickEffect = this.RightClickEffect;
            rrv.RightClickThreshold = this.RightClickThreshold;
            rrv.RightClickTime = this.RightClickTime;
            rrv.RightClickHeight = this.RightClickHeight;
            rrv.RightClickWidth = this.RightClickWidth;

            // The target's baseline is reset after copying, so its IsChanged returns false until
            // it is edited again.
            rrv.HashReset();
        }

        /// <summary>
        /// このレジストリデータがセーブされた状態から変更されているか
        /// Is that data has been changed from the saved state
        /// </summary>
        public bool IsChanged()
        {
            //ハッシュがnullならば、このオブジェクトのデータはセーブ済
            //If hash is null, the data of this object is saved
            if (this.Hash == null)
            {
                // A null Hash means HashReset has never run, so an object that was never given a
                // baseline never reports a change.
                return false;
            }

            byte[] newHash = this.HashCalc();
            // MD5 output always has the same length, so in practice the byte loop below decides
            // the result.
            if (newHash.Length != this.Hash.Length)
                return true;

            for (int i = 0; i < newHash.Length; i++)
            {
                if (newHash[i] != this.Hash[i])
                    return true;
            }

            return false;
        }

        /// <summary>
        /// This is set here only by HashReset and read by IsChanged; null means there is no
        /// baseline.
        /// </summary>
        internal byte[] Hash;
        /// <summary>
        /// Starting with an empty string means a new object adds nothing for Path to the serialized
        /// text.
        /// </summary>
        private string _path = "";
    }
}

/*
 * Reads and writes the settings of one numbered serial touch panel entry (0 to 3), adding a filter
 * flag, a port name and a power supply flag to the data handled by the RegistryRapper base. Each
 * override deals with these three fields first and then calls the base version. Loading and
 * writing use the registry key when no file path is given, and otherwise go to an INI-style test
 * file. The MD5 hash is computed over the serialized text of the base data followed by the three
 * fields. InitializeRegistry creates the four entry subkeys under HKEY_LOCAL_MACHINE, writes the
 * root value back through entry 0, and then rewrites each entry.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;
using GlobalCommon.GlobalFunction;
using GlobalCommon.IniData;

namespace GlobalCommon.RegistryRap
{
    /// <summary>
    /// シリアル接続タッチパネル在籍情報レジストリ読み出し・書き込みクラス
    /// </summary>
    public class SerialRegistryRapper : RegistryRapper
    {
        /* プロパティ */
        public bool UsefulFlag { get; set; }
        public string SerialPortName { get; set; }
        public bool PowerSupply { get; set; }

        /* 公開メソッド */
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="no">データ番号(0～3)</param>
        public SerialRegistryRapper(int no)
            : base(DefaultValue.DeviceTypes.SERIAL, no)
        {
        }

        /* 非公開メソッド */
        /// <summary>
        /// レジストリパス生成
        /// </summary>
        /// <returns>レジストリパス</returns>
        override protected string CreatePath()
        {
            // A trailing backslash is added so that an entry number can be appended directly, so
            // "A\B" becomes "A\B\" and "A\B\" is left as it is. An empty path stays empty, because
            // LastIndexOf returns -1 and Length - 1 is also -1.
            string RegPath = IniManager.GetInstance().PathRegistrySERIAL;
            if (RegPath.LastIndexOf('\\') != RegPath.Length - 1)
            {
                RegPath += '\\';
            }
            return RegPath;
        }

        /// <summary>
        /// レジストリ情報を文字列にして返す
        /// </summary>
        /// <param name="sData">レジストリ情報文字列</param>
        override protected void Serialize(out string sData)
        {
            // The base text comes first, then the fields in a fixed order with no separators. For
            // example, true, "COM1" and false append "TrueCOM1False", so changing the order or the
            // formatting changes every hash.
            base.Serialize(out sData);
            sData += UsefulFlag.ToString();
            sData += SerialPortName;
            sData += PowerSupply.ToString();
        }

        /// <summary>
        /// MD5ハッシュ生成
        /// </summary>
        /// <returns>byte型ハッシュコード配列</returns>
        override protected byte[] HashCalc()
        {
            string sData = "";

            // レジストリ情報取り出し
            Serialize(out sData);

            // ハッシュ生成準備
            MD5CryptoServiceProvider cryptmd5 = new MD5CryptoServiceProvider();
            byte[] result;
            byte[] btData;

            // ハッシュ生成
            btData = Encoding.ASCII.GetBytes(sData);
            // The using block disposes the provider once the single hash has been computed.
            using (cryptmd5) result = cryptmd5.ComputeHash(btData);

            return result;
        }

        /// <summary>
        /// 全情報のコピー
        /// </summary>
        /// <param name="regs">コピー先</param>
        /// <param name="changeFlag">データ変更フラグ</param>
        /// <returns>true：成功 false：失敗</returns>
        override public bool FullCopy(ref RegistryRapper regs, bool changeFlag)
        {
            // The check is for the exact type, so a subclass is rejected as well, and false is
            // returned before anything is copied.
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
            catch (Exception)
            {
                return false;
            }
            // The base data is copied only after the three fields have been copied. When
            // changeFlag is false, the destination's HashReset is called after both copies.
            bool ret = base.FullCopy(ref regs, changeFlag);
            if (!changeFlag)
            {
                regs.HashReset();
            }
            return ret;
        }

        /// <summary>
        /// SERIAL接続タッチパネル情報レジストリの初期化
        /// </summary>
        /// <param name="ClearDefault">基準時データクリア指定フラグ</param>
        /// <param name="WriteDoubleClickRange">ダブルクリック範囲情報書き込みフラグ</param>
        /// <returns>true：成功 false：失敗</returns>
        public static bool InitializeRegistry(bool ClearDefault, bool WriteDoubleClickRange)
        {
            bool bResult = true;

            string BasePath = IniManager.GetInstance().PathRegistrySERIAL;
            if (BasePath.LastIndexOf('\\') != BasePath.Length - 1)
            {
                BasePath += '\\';
            }

            // Subkeys "0" to "3" are created or opened first. A null key or an exception logs the
            // error and returns false before any entry is written.
            for (int i = 0; i < 4; i++)
            {
                try
                {
                    RegistryKey regkey = Registry.LocalMachine.CreateSubKey(BasePath + i.ToString());
                    if (regkey == null)
                    {
                        Utility.ErrLogH("Serial base registry open error.");
                        return false;
                    }
                    regkey.Close();
                }
                catch (Exception e)
                {
                    Utility.ErrLogH("Serial base registry open error.[{0}]", e.Message);
                    return false;
                }
            }

            // Entry 0 is loaded and its root value is written back with SetRootValue. A failed
            // load, a null root value or a failed set ends the method with false.
            SerialRegistryRapper reg_base = new SerialRegistryRapper(0);
            if (!reg_base.LoadRegistry())
            {
                return false;
            }
            RegistryRootValue root_val = reg_base.GetRootValue();
            if (root_val == null)
            {
                return false;
            }
            if (!reg_base.SetRootValue(root_val))
            {
                return false;
            }

            for (int i = 0; i < 4; i++)
            {
                try
                {
                    // The result of LoadRegistry is ignored here. A failed write or an exception
                    // for one entry sets the result to false, but the remaining entries are still
                    // processed.
                    SerialRegistryRapper reg = new SerialRegistryRapper(i);
                    reg.LoadRegistry();
                    if (ClearDefault)
                    {
                        reg.RegistryKeyClear(WriteDoubleClickRange);
                    }
                    if (!reg.WriteRegistry(WriteDoubleClickRange))
                    {
                        bResult = false;
                    }
                }
                catch (Exception ex)
                {
                    // InitializeRegistryはPCツールで使用するので、コンソール出力
                    Console.WriteLine("Error in InitializeRegistry");
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    bResult = false;
                }
            }

            return bResult;
        }

        /// <summary>
        /// レジストリ情報読み込み主体処理
        /// </summary>
        /// <param name="filepath">デバッグ用テストファイルパス</param>
        /// <param name="MouseDCRange">ダブルクリック範囲情報読み込み場所(null の時レジストリ)</param>
        override protected void LoadRegistry_Core(string filepath, RegistryKey MouseDCRange)
        {
            // One buffer with a capacity of 1024 is reused for all three file reads, and
            // getIniString refills it each time.
            StringBuilder getVal = new StringBuilder(1024);

            // フィルタ情報
            if (filepath != null)
            {
                getIniString(filepath, "_Filter", false.ToString(), getVal);
                UsefulFlag = Utility.ConvertStringToBool(getVal.ToString(), false);
            }
            else
            {
                // When the value is missing, the default false gives "False". Values written as
                // DWord come back as an integer's text, which ConvertStringToBool reads with false
                // as the fallback.
                string boolval = RegKey.GetValue("_Filter", false).ToString();
                UsefulFlag = Utility.ConvertStringToBool(boolval, false);
            }

            // ポート情報
            if (filepath != null)
            {
                getIniString(filepath, "_Port", "", getVal);
                SerialPortName = getVal.ToString();
            }
            else
            {
                // When the value is missing, the port name becomes an empty string.
                SerialPortName = RegKey.GetValue("_Port", "").ToString();
            }

            // 給電情報
            if (filepath != null)
            {
                getIniString(filepath, "_PowerSupply", false.ToString(), getVal);
                PowerSupply = Utility.ConvertStringToBool(getVal.ToString(), false);
            }
            else
            {
                string boolval = RegKey.GetValue("_PowerSupply", false).ToString();
                PowerSupply = Utility.ConvertStringToBool(boolval, false);
            }

            // The base data is loaded after the three fields.
            base.LoadRegistry_Core(filepath, MouseDCRange);
        }

        /// <summary>
        /// レジストリ情報書き込み主体処理
        /// </summary>
        /// <param name="filepath">デバッグ用テストファイルパス</param>
        /// <param name="MouseDCRange">ダブルクリック範囲情報書き込み場所(null の時レジストリ)</param>
        /// <param name="WriteDoubleClickRange">ダブルクリック範囲情報書き込みフラグ(true：書き込む/false：書き込まない)</param>
        /// <returns>true：成功 false：失敗</returns>
        override protected bool WriteRegistry_Core(string filepath, RegistryKey MouseDCRange, bool WriteDoubleClickRange)
        {
            // isFailed collects failures, which is why each file result is negated. Every step
            // still runs after a failure. Registry writes return nothing and report errors only by
            // throwing.
            bool isFailed = false;

            // フィルタ情報
            if (filepath != null)
            {
                // In the file, flags are stored as "1" or "0". In the registry they are stored as
                // DWord values.
                isFailed |= !setIniString(filepath, "_Filter", UsefulFlag ? "1" : "0");
            }
            else
            {
                RegKey.SetValue("_Filter", UsefulFlag, RegistryValueKind.DWord);
            }

            // ポート情報
            if (filepath != null)
            {
                isFailed |= !setIniString(filepath, "_Port", SerialPortName);
            }
            else
            {
                // RegistryKey.SetValue throws ArgumentNullException when the value is null, so a
                // null port name makes the registry write throw.
                RegKey.SetValue("_Port", SerialPortName, RegistryValueKind.String);
            }

            // 給電情報
            if (filepath != null)
            {
                isFailed |= !setIniString(filepath, "_PowerSupply", PowerSupply ? "1" : "0");
            }
            else
            {
                RegKey.SetValue("_PowerSupply", PowerSupply, RegistryValueKind.DWord);
            }

            // The base write runs even when a field write has already failed, and its result is
            // folded into the same flag.
            isFailed |= !base.WriteRegistry_Core(filepath, MouseDCRange, WriteDoubleClickRange);

            return !isFailed;
        }

        /// <summary>
        /// レジストリ情報クリア主体処理
        /// </summary>
        /// <param name="WriteDoubleClickRange">ダブルクリック範囲情報書き込みフラグ(true：書き込む/false：書き込まない)</param>
        override public void RegistryKeyClear(bool WriteDoubleClickRange)
        {
            UsefulFlag = false;
            // The port name is cleared to an empty string rather than null, so a later registry
            // write still succeeds.
            SerialPortName = "";
            PowerSupply = false;

            base.RegistryKeyClear(WriteDoubleClickRange);
        }

    }
}

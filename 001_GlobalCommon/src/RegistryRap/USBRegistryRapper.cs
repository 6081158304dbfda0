/*
 * Handles one numbered USB touch panel entry (0 to 3), which adds no fields of its own to the
 * RegistryRapper base and only supplies the registry path from IniManager. The static
 * InitializeRegistry follows three steps: it creates the four entry subkeys, writes the root value
 * back through entry 0, and then loads, optionally clears and rewrites each entry.
 */
using System;
using Microsoft.Win32;
using GlobalCommon.GlobalFunction;
using GlobalCommon.IniData;

namespace GlobalCommon.RegistryRap
{
    /// <summary>
    /// USB接続タッチパネル在籍情報レジストリ読み出し・書き込みクラス
    /// </summary>
    public class USBRegistryRapper : RegistryRapper
    {
        /* 公開メソッド */
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="no">データ番号(0～3)</param>
        public USBRegistryRapper(int no)
            : base(DefaultValue.DeviceTypes.USB, no)
        {
        }

        /* 非公開メソッド */
        /// <summary>
        /// レジストリパス生成
        /// </summary>
        /// <returns>レジストリパス</returns>
        override protected string CreatePath()
        {
            // A trailing backslash is added so that entry numbers can be appended, so "A\B"
            // becomes "A\B\". An empty path stays empty because -1 equals Length - 1.
            string RegPath = IniManager.GetInstance().PathRegistryUSB;
            if (RegPath.LastIndexOf('\\') != RegPath.Length - 1)
            {
                RegPath += '\\';
            }
            return RegPath;
        }

        /// <summary>
        /// USB接続タッチパネル情報レジストリの初期化
        /// </summary>
        /// <param name="ClearDefault">基準時データクリア指定フラグ</param>
        /// <param name="WriteDoubleClickRange">ダブルクリック範囲情報書き込みフラグ</param>
        /// <returns>true：成功 false：失敗</returns>
        public static bool InitializeRegistry(bool ClearDefault, bool WriteDoubleClickRange)
        {
            bool bResult = true;

            string BasePath = IniManager.GetInstance().PathRegistryUSB;
            if (BasePath.LastIndexOf('\\') != BasePath.Length - 1)
            {
                BasePath += '\\';
            }

            // Subkeys "0" to "3" are created or opened under HKEY_LOCAL_MACHINE. The first null
            // key or exception logs the error and returns false.
            for (int i = 0; i < 4; i++)
            {
                try
                {
                    RegistryKey regkey = Registry.LocalMachine.CreateSubKey(BasePath + i.ToString());
                    if (regkey == null)
                    {
                        Utility.ErrLogH("USB base registry open error.");
                        return false;
                    }
                    regkey.Close();
                }
                catch (Exception e)
                {
                    Utility.ErrLogH("USB base registry open error.[{0}]", e.Message);
                    return false;
                }
            }

            // A failed load, a null root value or a failed SetRootValue on entry 0 stops the
            // method before any entry is rewritten.
            USBRegistryRapper reg_base = new USBRegistryRapper(0);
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
                    // The result of LoadRegistry is ignored. A failure for one entry sets the
                    // result to false but does not stop the later entries.
                    USBRegistryRapper reg = new USBRegistryRapper(i);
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
    }
}

/*
 * Keeps one process-wide instance that reads two settings from a fixed key under
 * HKEY_LOCAL_MACHINE and writes the driver version string back to that key. GetInstance builds the
 * instance lazily under SyncRoot. LoadKey fills LogLevel and DigitalMode, which hold 0 and false
 * until it succeeds. WriteKey takes the same lock and checks a static flag, so at most one
 * successful write reaches the registry per process.
 */
using System;
using Microsoft.Win32;

namespace SELBELIO
{
	/// *****************************************************************
	/// <summary>
	/// レジストリ情報を管理するクラス
	/// </summary>
	/// *****************************************************************
	internal sealed class RegistryManager
	{
		#region 定数
		/// *****************************************************************
		/// <summary>
		/// 共通パスのディレクトリ
		/// </summary>
		/// *****************************************************************
		static readonly String regkey_RootPath = @"SYSTEM\CurrentControlSet\Services\SELBELIO\";
		/// <summary>
		/// Written by WriteKey as a REG_SZ string; LoadKey never reads it back.
		/// </summary>
		static readonly String regkey_DriverVersion = @"DriverVersion";

		static readonly String regkey_LogLevel = @"DebugLevel";
		/// <summary>
		/// Read as an integer; only the value 1 turns DigitalMode on.
		/// </summary>
		static readonly String regkey_DigitalMode = @"Dgtmode";
		#endregion

		#region インスタンス
		/// *****************************************************************
		/// <summary>
		/// インスタンス
		/// </summary>
		/// *****************************************************************
		static RegistryManager _instance = null;
		/// <summary>
		/// Guards both instance creation and WriteKey, so a write never overlaps the first
		/// construction.
		/// </summary>
		static readonly object SyncRoot = new object();

		#endregion

		#region プロパティ
		/// *****************************************************************
		/// <summary>
		/// Log Level
		/// </summary>
		/// *****************************************************************
		public int LogLevel { get; private set; }
		/// *****************************************************************
		/// <summary>
		///「DigitalMode」プロパティ。
		/// </summary>
		/// *****************************************************************
		public Boolean DigitalMode { get; private set; }
		#endregion

		#region フィールド
		/// *****************************************************************
		/// <summary>
		/// 書き込み作業が行われたかどうかを保持します
		/// </summary>
		/// *****************************************************************
		static Boolean AlreadyWrite = false;
		#endregion

		//****************************************************************
		/// <summary>
		/// インスタンス
		/// </summary>
		//****************************************************************
		public static RegistryManager GetInstance()
		{
			// Any exception during construction yields null instead of propagating, so callers
			// must check the result for null.
			try
			{
				// Double-checked: the outer test skips the lock once the instance exists, and the
				// inner test stops a thread that waited on the lock from building a second one.
				if (_instance == null)
				{
					lock (SyncRoot)
					{
						if (_instance == null)
						{
							_instance = new RegistryManager();
						}
					}
				}

				return _instance;
			}
			catch
			{
				return null;
			}
		}

		/// *****************************************************************
		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// *****************************************************************
		private RegistryManager() { }

		/// *****************************************************************
		/// <summary>
		/// レジストリキーをロードします
		/// </summary>
		/// <returns>成功ならtrue、失敗ならfalse</returns>
		/// *****************************************************************
		public Boolean LoadKey()
		{
			try
			{
				RegistryKey regkey = null;
                // Opened read-only. A missing key returns false and leaves LogLevel and
                // DigitalMode at their previous values.
                regkey = Registry.LocalMachine.OpenSubKey(regkey_RootPath);
                
                if (regkey == null)
                {
					//Registory not registered...
					return false;
				}

				//デバックレベル
				this.LogLevel = (int)regkey.GetValue(regkey_LogLevel, 0);
				//Digitial mode
				int value = (int)regkey.GetValue(regkey_DigitalMode, 0);
				// Only 1 counts as on: 0, 2 or any other number gives false. Both values above are
				// cast from GetValue, which yields an int only for a DWORD value, so a value of
				// another type makes the cast throw and the method return false.
				DigitalMode = (value == 1) ? true : false;

				if (regkey != null)
				{
					regkey.Close();
					regkey = null;
				}

				return true;
			}
			catch (System.Exception)
			{
				return false;
			}
		}

		/// *****************************************************************
		/// <summary>
		/// レジストリキーを書き込みます
		/// </summary>
		/// <returns>成功ならtrue、失敗ならfalse</returns>
		/// *****************************************************************
		public Boolean WriteKey()
		{
			try
			{
				lock (SyncRoot)
				{
					// AlreadyWrite is static and is set only after a successful write. A failed
					// attempt is therefore retried on the next call, while every call after a
					// success returns true without touching the registry.
					if (AlreadyWrite)
					{
						return true;
					}

					RegistryKey regkey = null;

					if (regkey == null)
					{
						// CreateSubKey opens the key for writing and creates it if it is absent.
						// This needs write access to HKEY_LOCAL_MACHINE, and a denial surfaces as
						// an exception that the catch below turns into false.
						regkey = Registry.LocalMachine.CreateSubKey(regkey_RootPath);
						if (regkey == null)
						{
							//アクセス権のエラーの可能性があります。
							return false;
						}
					}

					regkey.SetValue(regkey_DriverVersion, VersionInfo.TPD_DRIVERVERSION, RegistryValueKind.String);

					if (regkey != null)
					{
						regkey.Close();
						regkey = null;
					}
					
					AlreadyWrite = true;

					return AlreadyWrite;
				}
			}
			catch(System.Exception)
			{
				//アクセス権のエラー
				return false;
			}
		}
	}
}

/*
 * The IOCTL value order indexes TouchPanelDevice's code table and must match it; TP_INFO holds the
 * id and flags that GetDeviceInfo reads from the driver.
 */
namespace GlobalCommon.Win32Rap.W32Types {

	/// <summary>
	/// タッチパネルドライバへのIOCTL種別（IOCTLコード表の添字）
	/// </summary>
	public enum IOCTL {
		RUN = 0,
		RUN_RAW,
		RESET,
		RELOAD,
		SETUP,
		MANUAL,
		LOAD,
		GETINFO,
		REQSTATE,
		SETID,
		SEND
	}
}

namespace GlobalCommon.GlobalData {

	/// <summary>
	/// タッチパネルデバイス情報
	/// </summary>
	public struct TP_INFO {
		public string id;
		public bool available;
		public bool iseeprom;
		public bool firmCalib;
	}
}

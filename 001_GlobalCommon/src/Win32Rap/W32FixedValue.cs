namespace GlobalCommon.Win32Rap {
	using System;

	/// <summary>
	/// Numbers here must match the Windows and driver definitions they mirror; changing one alone
	/// breaks the interface.
	/// </summary>
	public static class W32FixedValue {

		/// <summary>
		/// Mouse event kind: moved
		/// </summary>
		public const int MOUSEEVENTF_MOVED = 1;

		/// <summary>
		/// Mouse event kind: left button down
		/// </summary>
		public const int MOUSEEVENTF_LEFTDOWN = 2;

		/// <summary>
		/// Mouse event kind: left button up
		/// </summary>
		public const int MOUSEEVENTF_LEFTUP = 4;

		/// <summary>
		/// Mouse event kind: right button down
		/// </summary>
		public const int MOUSEEVENTF_RIGHTDOWN = 8;

		/// <summary>
		/// Mouse event kind: right button up
		/// </summary>
		public const int MOUSEEVENTF_RIGHTUP = 16;

		/// <summary>
		/// Mouse event kind: absolute coordinates
		/// </summary>
		public const int MOUSEEVENTF_ABSOLUTE = 32768;

		/// <summary>
		/// DeviceInfoData filter(like enumerate devices)
		/// Only Devices which present.
		/// </summary>
		public const int DIGCF_PRESENT = 0x00000002;

		/// <summary>
		/// DeviceInfoData filter(like enumerate devices)
		/// All device setup classes.
		/// </summary>
		public const int DIGCF_ALLCLASSES = 0x00000004;

		/// <summary>
		/// DeviceInfoData filter(like enumerate devices)
		/// Only the device with spcified interface.
		/// </summary>
		public const int DIGCF_DEVICEINTERFACE = 0x00000010;

		/// <summary>
		/// DeviceInfoData.DataTypePropertyName.
		/// For to obtain HardwareID of deivce.
		/// </summary>
		public const uint SPDRP_HARDWAREID = 0x00000001;

		/// <summary>
		/// DeviceInfoData.DataTypePropertyName.
		/// For to make sure the kind of device.
		/// </summary>
		public const uint SPDRP_CLASSGUID = 0x00000008;

		/// <summary>
		/// A device attached to the system is not functioning.
		/// </summary>
		public const int ERROR_GEN_FAILURE = 31;

		/// <summary>
		/// Buffer invalid parameter for DeviceIO
		/// </summary>
		public const int ERROR_BAD_COMMAND = 22;

		/// <summary>
		/// The device was disconnectioned from win32 subsystem.
		/// </summary>
		public const int ERROR_DEVICE_NOT_CONNECTED = 1167;

		/// <summary>
		/// Win32 constants for opening the device handle.
		/// </summary>
		public const uint GENERIC_READ = 0x80000000;
		public const short OPEN_EXISTING = 3;

		// Touch Panel
		public const byte TP_RESOLUTION_BIT = 10;
		/// <summary>
		/// 1 &lt;&lt; 10 gives 1024 steps per axis.
		/// </summary>
		public const int TP_RESOLUTION = (1 << TP_RESOLUTION_BIT);	// resolution of touchpanel value 
		public const byte TP_STAT_UP = 0x10;			// touchpanel is up
		public const byte TP_STAT_DOWN = 0x11;			// touchpanel is down
		public const byte TP_STAT_DATA = 0xFF;			// touchpanel downloading coord value.

		// flag control
		public const byte TP_STAT_AHWR = 0x12;			// HW asked
		/// <summary>
		/// TP_STAT_SAUP is one below TP_STAT_UP, so the two states must not be confused.
		/// </summary>
		public const byte TP_STAT_SAUP = 0x0F;			// for sync A/W PRESS and A/W UP.

		//TPD IOCTRL
		public const uint FILE_DEVICE_UNKNOWN = 0x00000022;
		/// <summary>
		/// Used with the device type when building IOCTL codes.
		/// </summary>
		public const uint METHOD_BUFFERED = 0;
		public const uint FILE_ANY_ACCESS = 0;

		/// <summary>
		/// 0x800 is where custom function codes start; the driver's own codes begin at 0x810.
		/// </summary>
		public const uint TPD_IOCTL_INDEX = 0x800;
		public const uint TPD_IOCTL_MODE_STARTCAL = 0x810;
		public const uint TPD_IOCTL_MODE_STARTRAW = 0x811;
		public const uint TPD_IOCTL_MODE_RESET = 0x812;
		public const uint TPD_IOCTL_REGISTRY_RELOAD = 0x820;
		public const uint TPD_IOCTL_CALIBRATION_SETUP = 0x830;
		public const uint TPD_IOCTL_CALIBRATION_MANUAL = 0x831;
		public const uint TPD_IOCTL_CALIBRATION_LOAD = 0x835;
		public const uint TPD_IOCTL_DEVICE_GETINFO = 0x840;
		public const uint TPD_IOCTL_DEVICE_GETSTATE = 0x841;
		public const uint TPD_IOCTL_DEVICE_SETID = 0x842;
		public const uint TPD_IOCTL_SEND_COMMAND = 0x850;

		/// <summary>
		/// Device interface class of the touch panel driver, enumerated with the SetupDi calls.
		/// </summary>
		public static readonly Guid TPD_INTERFACE_GUID = new Guid("5B1C2E7A-3F4D-4A8E-9C61-2D7B0E84F1A3");

		// device mode
		public const byte DEVICE_MODE_INIT = 0;	// Initialize Mode	
		/// <summary>
		/// Mode numbers are not in order: idle is 5, and raw and calibration each have three
		/// values.
		/// </summary>
		public const byte DEVICE_MODE_IDLE = 5;	// Idle Mode
		public const byte DEVICE_MODE_RAW1 = 1;	// Raw Mode
		/// <summary>
		/// Each group of three numbers belongs to one mode, so a check must test all three.
		/// </summary>
		public const byte DEVICE_MODE_RAW2 = 33;	// Raw Mode
		public const byte DEVICE_MODE_RAW3 = 49;	// Raw Mode
		/// <summary>
		/// Two idle variants record which mode ran before, raw or calibration.
		/// </summary>
		public const byte DEVICE_MODE_IDLER = 2;	// Idle after worked Raw.
		public const byte DEVICE_MODE_CAL1 = 10;	// Calibration Mode
		public const byte DEVICE_MODE_CAL2 = 42;	// Calibration Mode
		public const byte DEVICE_MODE_CAL3 = 58;	// Calibration Mode
		public const byte DEVICE_MODE_IDLEC = 11;	// Idle after worked Cal.

		/// <summary>
		/// Report ID put in the HID control data; it must match what the device expects.
		/// </summary>
		public const byte HIDCONTROL_SELLECTION_REPORT_ID = 2;
		public const byte HIDMINI_CONTROL_CODE_MOUSE_EVENT = 3 ;


		/// <summary>
		/// Effective only under USB Mode
		/// </summary>
		public const byte NOPARITY = 0;

		/// <summary>
		/// Effective Only under USB Mode
		/// </summary>
		public const byte ONESTOPBIT = 0;

		/// <summary>
		/// Attache to the Calibrator.exe
		/// </summary>
		public const int INVALID_HANDLE_VALUE = -1;

		/// <summary>
		/// メッセージ変数
		/// </summary>
		public const int WM_DISPLAYCHANGE = 0x7E;

		/// <summary>
		/// メッセージ変数
		/// </summary>
		public const int WM_DEVICECHANGE = 0x0219;

		/// <summary>
		/// PC-HID仮想制御信号：左ボタンプレス
		/// </summary>
		public const UInt16 VHID_MOUSE_EVENT_LBUTTON_PRESS = 1;

		/// <summary>
		/// PC-HID仮想制御信号：左ボタンリリース
		/// </summary>
		public const UInt16 VHID_MOUSE_EVENT_LBUTTON_RELEASE = 0;

		/// <summary>
		/// PC-HID仮想制御信号：右ボタンプレス
		/// </summary>
		public const UInt16 VHID_MOUSE_EVENT_RBUTTON_PRESS = 2;

		/// <summary>
		/// PC-HID仮想制御信号：右ボタンリリース
		/// </summary>
		public const UInt16 VHID_MOUSE_EVENT_RBUTTON_RELEASE = 0;

		/// <summary>
		/// プライマリモニタを示すフラグ
		/// </summary>
		public const uint MONITORINFOF_PRIMARY = 1;

		/// <summary>
		/// Windowsカスタムメッセージ：タッチパネルイベント
		/// </summary>
		public const uint TPTouchEvent = 0x83e8;

		/// <summary>
		/// Windowsカスタムメッセージ：API生成エラー
		/// </summary>
		public const uint ApiErrorEvent = 0x83e9;

		/// <summary>
		/// State Dow as GodHand API defined.
		/// </summary>
		public const UInt16 TPAPI_STAT_DOWN = 1;

		/// <summary>
		/// State Up as GodHand API defined.
		/// </summary>
		public const UInt16 TPAPI_STAT_UP = 0;


	}

}

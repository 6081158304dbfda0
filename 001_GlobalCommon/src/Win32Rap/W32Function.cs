/*
 * Platform-invoke declarations for the Win32 calls used here: profile-file reads and writes, the
 * console session id, device handles with reads and device I/O control, monitor enumeration,
 * cursor loading and replacement, synthetic input, HID feature reports and SetupAPI interface
 * enumeration. A few managed wrappers sit beside the raw imports to settle handle ownership or
 * parameter width. Imports marked SetLastError let callers read Marshal.GetLastWin32Error
 * afterwards; for the others that value is not meaningful.
 */
namespace GlobalCommon.Win32Rap {
	using System;
	using System.Text;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Win32 API宣言（Windows以外ではdllmapで代替ライブラリへ向く）
	/// </summary>
	public static class W32Function {

		#region kernel32

		/// <summary>
		/// The StringBuilder form suits a single value; section or key lists come back as
		/// null-separated strings ending in a double null, so the byte-array form below binds the
		/// ANSI entry, where each character is one byte and nothing after the first null is lost.
		/// </summary>
		[DllImport("kernel32.dll")]
		public static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault,
			StringBuilder lpReturnedString, uint nSize, string lpFileName);

		/// <summary>
		/// セクション・キー名の一覧（NULL区切り）取得用
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileStringA")]
		public static extern uint GetPrivateProfileStringByByteArray(string lpAppName, string lpKeyName, string lpDefault,
			byte[] lpReturnedString, uint nSize, string lpFileName);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);

		[DllImport("kernel32.dll")]
		public static extern uint WTSGetActiveConsoleSessionId();

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
			ref W32Struct.SECURITY_ATTRIBUTES lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, uint hTemplateFile);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool CloseHandle(IntPtr hObject);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize,
			IntPtr lpOutBuffer, int nOutBufferSize, ref int lpBytesReturned, IntPtr lpOverlapped);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool ReadFile(IntPtr hFile, IntPtr lpBuffer, int nNumberOfBytesToRead, ref int lpNumberOfBytesRead, IntPtr lpOverlapped);

		#endregion

		#region user32

		public delegate bool MonitorEnumDelegate(IntPtr hMonitor, IntPtr hdcMonitor, ref W32Struct.RECT lprcMonitor, IntPtr dwData);

		[DllImport("user32.dll", SetLastError = true)]
		public static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumDelegate lpfnEnum, IntPtr dwData);

		/// <summary>
		/// CharSet.Ansi binds the ANSI entry, so the device name in MONITORINFOEX comes back as
		/// single-byte text.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Ansi)]
		public static extern bool GetMonitorInfo(IntPtr hMonitor, ref W32Struct.MONITORINFOEX lpmi);

		[DllImport("user32.dll")]
		public static extern IntPtr LoadCursor(IntPtr hInstance, uint lpCursorName);

		/// <summary>
		/// システムカーソルの複製を取得する（SetSystemCursorに渡しても元が残る）
		/// </summary>
		public static IntPtr LoadCursor(uint id) {
			// A null instance loads a shared system cursor, which must not be destroyed; the copy
			// returned here belongs to the caller, who frees it with DestroyIcon.
			return CopyIcon(LoadCursor(IntPtr.Zero, id));
		}

		[DllImport("user32.dll")]
		public static extern IntPtr CopyIcon(IntPtr hIcon);

		[DllImport("user32.dll")]
		public static extern bool SetSystemCursor(IntPtr hcur, uint id);

		/// <summary>
		/// SetSystemCursorは渡したハンドルを破棄するので複製を渡す
		/// </summary>
		public static bool SetSysCursor(IntPtr hcur, uint id) {
			// The caller keeps ownership of hcur and may reuse or destroy it; only the copy is
			// consumed.
			return SetSystemCursor(CopyIcon(hcur), id);
		}

		[DllImport("user32.dll", SetLastError = true)]
		public static extern IntPtr CreateIconIndirect([In] W32Struct.ICONINFO piconinfo);

		[DllImport("user32.dll")]
		public static extern bool DestroyIcon(IntPtr hIcon);

		/// <summary>
		/// cbSize is the marshaled size of one INPUT, not of the whole array; the return value is
		/// the number of events inserted.
		/// </summary>
		[DllImport("user32.dll", SetLastError = true)]
		public static extern uint SendInput(int nInputs, W32Struct.INPUT[] pInputs, int cbSize);

		[DllImport("user32.dll", SetLastError = true)]
		public static extern bool PostMessage(HandleRef hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

		#endregion

		#region setupapi / hid

		[DllImport("hid.dll")]
		public static extern void HidD_GetHidGuid(ref Guid HidGuid);

		/// <summary>
		/// U1 reads the one-byte BOOLEAN that the HID library returns, not a four-byte BOOL.
		/// </summary>
		[DllImport("hid.dll", EntryPoint = "HidD_SetFeature", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool HidD_SetFeatureCore(IntPtr HidDeviceObject, ref W32Struct.HIDMINI_CONTROL_INFO lpReportBuffer, uint ReportBufferLength);

		/// <summary>
		/// バッファ長はネイティブ側ULONG（32bit）で渡す
		/// </summary>
		public static bool HidD_SetFeature(IntPtr HidDeviceObject, ref W32Struct.HIDMINI_CONTROL_INFO lpReportBuffer, ulong ReportBufferLength) {
			// The cast keeps only the low 32 bits of the length.
			return HidD_SetFeatureCore(HidDeviceObject, ref lpReportBuffer, (uint)ReportBufferLength);
		}

		[DllImport("setupapi.dll", SetLastError = true)]
		public static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid, string Enumerator, IntPtr hwndParent, uint Flags);

		[DllImport("setupapi.dll", SetLastError = true)]
		public static extern bool SetupDiEnumDeviceInterfaces(IntPtr DeviceInfoSet, IntPtr DeviceInfoData, ref Guid InterfaceClassGuid,
			int MemberIndex, ref W32Struct.SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

		[DllImport("setupapi.dll", SetLastError = true)]
		public static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

		/// <summary>
		/// Called twice: first with a null buffer and size 0 to learn RequiredSize, then with a
		/// buffer of that size, as the USB manager's GetDevicePaths does.
		/// </summary>
		[DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet, ref W32Struct.SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
			IntPtr DeviceInterfaceDetailData, int DeviceInterfaceDetailDataSize, out int RequiredSize, IntPtr DeviceInfoData);

		#endregion
	}

	/// <summary>
	/// SetSystemCursorのシステムカーソルID
	/// </summary>
	public enum SysCursors : uint {
		/// <summary>
		/// Standard OCR_ identifiers, accepted as the id of SetSystemCursor and as the resource
		/// argument of LoadCursor.
		/// </summary>
		OCR_NORMAL = 32512,
		OCR_IBEAM = 32513,
		OCR_WAIT = 32514,
		OCR_CROSS = 32515,
		OCR_UP = 32516,
		OCR_SIZENWSE = 32642,
		OCR_SIZENESW = 32643,
		OCR_SIZEWE = 32644,
		OCR_SIZENS = 32645,
		OCR_SIZEALL = 32646,
		OCR_NO = 32648,
		OCR_HAND = 32649,
		OCR_APPSTARTING = 32650
	}
}

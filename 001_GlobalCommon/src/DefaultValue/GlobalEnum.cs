namespace GlobalCommon.DefaultValue {

	/// <summary>
	/// ドライバの稼働情報
	/// </summary>
	public enum DevMode : int {
		/// <summary>無効</summary>
		Invalid = -1,

		/// <summary>不明モード</summary>
		ActiveUnknownMode,

		/// <summary>初期化モード</summary>
		ActiveInitMode,

		/// <summary>アイドリングモード</summary>
		ActiveIdleMode,

		/// <summary>インデット稼働（何ソフトと動かしているか不明）</summary>
		ActiveRawMode,

		/// <summary>キャリブソフト稼働中</summary>
		ActiveCalMode,

		/// <summary>組込失敗</summary>
		DriverNotFound,

		/// <summary>サービス非稼働</summary>
		ServiceInactive,

		/// <summary>未使用項目あり</summary>
		UnusedRegistrySetting,

		/// <summary>運用（補正あり）</summary>
		OPERATION,

		/// <summary>セットアップ（RAW）</summary>
		SETUP_RAW,

		/// <summary>セットアップ（補正）</summary>
		SETUP_CAL,

		/// <summary>セットアップ（正規化）</summary>
		SETUP_NORMALIZATION,

		/// <summary>キャリブレーション結果</summary>
		CALIBRATION_RESULT,

		/// <summary>停止</summary>
		OFF,

		/// <summary>待機（RAW後）</summary>
		CONTINUE_RAW,

		/// <summary>待機（補正後）</summary>
		CONTINUE_CAL
	}

	/// <summary>
	/// デバイス種別
	/// </summary>
	public enum DeviceTypes {

		/// <summary>USB</summary>
		USB = 0,

		/// <summary>SERIAL</summary>
		SERIAL,

		/// <summary>どのデバイスでもない（ロック保持者なし）</summary>
		MES_tpMICU,

	}

	/// <summary>
	/// Each value is the rotation angle in degrees, so it can be used directly as a number.
	/// </summary>
	public enum RotateCollection {
		RotateNone = 0,
		Rotate90 = 90,
		Rotate180 = 180,
		Rotate270 = 270,
	}

	/// <summary>
	/// Values 1 to 10 are single displays; halves and All sit well above them so the ranges stay
	/// apart.
	/// </summary>
	public enum OperationAreaCollection {

		/// <summary>Disp1</summary>
		Disp1 = 1,

		/// <summary>Disp2</summary>
		Disp2,

		/// <summary>Disp3</summary>
		Disp3,

		/// <summary>Disp4</summary>
		Disp4,

		/// <summary>Disp5</summary>
		Disp5,

		/// <summary>Disp6</summary>
		Disp6,

		/// <summary>Disp7</summary>
		Disp7,

		/// <summary>Disp8</summary>
		Disp8,

		/// <summary>Disp9</summary>
		Disp9,

		/// <summary>Disp10</summary>
		Disp10,

		/// <summary>
		/// Values from 101 up must stay above PhysicalMax to stay apart from display numbers.
		/// </summary>
		TopHalf = 101,

		BottomHalf = 102,

		RightHalf = 103,

		LeftHalf = 104,

		/// <summary>
		/// 999 stands for the whole area and lies outside both the display and half ranges.
		/// </summary>
		All = 999,

		/// <summary>
		/// 物理ディスプレイ最大値
		/// </summary>
		PhysicalMax = 10,

		/// <summary>
		/// SELBELIO既定値：パネル全域（1024）
		/// </summary>
		SELBELIO_AREA_A1024 = 1024
	}

	/// <summary>
	/// These values are process exit codes, so callers compare the numbers; keep existing values
	/// fixed.
	/// </summary>
	public enum CalibratorExitCode{
		/// <summary>
		/// Zero means success, as usual for exit codes.
		/// </summary>
		AllClear = 0,

		CalibrationOK_AnotherNG = 1,

		InitializeFailed = 2,

		AlwaysRunning = 3,

		DriverNotConnect = 4,

		ListGetFailed = 5,

		DriverModeChangeFailed = 6,

		TargetNothing = 7,

		CalibrationFailed = 8,

		UnknownError = 9
	}

	/// <summary>
	/// Values begin at 1, so 0 is not a defined authority.
	/// </summary>
	public enum LockControlAuthorityCollection {
		Administrator = 1,
		User = 2,
		OnlyMine,
		Maintenance,
		Local,
		Normal
	}

	/// <summary>
	/// Calibrator exit codes (the same numbers as CalibratorExitCode) and argument parse results,
	/// which are 0 or below so that a parse result above 0 is the count of options.
	/// </summary>
	public enum Results {
		Normal = CalibratorExitCode.AllClear,
		ModifyFailed = CalibratorExitCode.CalibrationOK_AnotherNG,
		FileNotFound = CalibratorExitCode.InitializeFailed,
		MultiInvoke = CalibratorExitCode.AlwaysRunning,
		RemotingFailed = CalibratorExitCode.DriverNotConnect,
		NoDeviceFound = CalibratorExitCode.ListGetFailed,
		ModeChangeFailed = CalibratorExitCode.DriverModeChangeFailed,
		DeviceUnavailable = CalibratorExitCode.TargetNothing,
		NormalCancel = CalibratorExitCode.CalibrationFailed,
		OtherException = CalibratorExitCode.UnknownError,

		NoArgument = 0,
		ArgumentNotFound = -1,
		UnknownArgument = -2,
		InvalidArgumentFormat = -3,
		OutOfRangeArgument = -4,
		SafetyCheckFailed = -5
	}

	/// <summary>
	/// デバイスID種別
	/// </summary>
	public enum DeviceIDTypes {
		/// <summary>複数デバイス共通（個別のIDではない）</summary>
		MulchDevice = -2
	}
}

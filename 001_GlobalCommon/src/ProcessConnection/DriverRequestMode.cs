namespace GlobalCommon.ProcessConnection {

	/// <summary>
	/// ドライバリクエスト種別列挙
	/// </summary>
	public enum DriverRequestMode {

		/// <summary>
		/// デバイス活性化
		/// </summary>
		DeviceStart = 0,

		/// <summary>
		/// デバイス非活性化
		/// </summary>
		DeviceStop,

		/// <summary>
		/// 現在のステータス取得
		/// </summary>
		StatusGet,

		/// <summary>
		/// 使用中デバイス取得
		/// </summary>
		ListGet,

		/// <summary>
		/// レジストリのリロード
		/// </summary>
		RegistryReload,

		/// <summary>
		/// キャリブレーション設定切替（HW）
		/// </summary>
		CalibrationOnHW,

		/// <summary>
		/// キャリブレーション設定切替（SW）
		/// </summary>
		CalibrationOnSW,

		/// <summary>
		/// キャリブレーション設定切替（デフォルト）
		/// </summary>
		CalibrationOnDefault,

		/// <summary>
		/// キャリブレーション無し
		/// </summary>
		CalibrationOff,

		/// <summary>
		/// キャリブレーション開始
		/// </summary>
		CalibrationStart,

		/// <summary>
		/// キャリブレーションセットアップ
		/// </summary>
		CalibrationSetup,

		/// <summary>
		/// キャリブレーション設定
		/// </summary>
		CalibrationManual,

		/// <summary>
		/// キャリブレーションロード
		/// </summary>
		CalibrationLoad,

		/// <summary>
		/// キャリブレーション終了
		/// </summary>
		CalibrationBeforeEnd,

		/// <summary>
		/// デバイス再起動（WinApi経由）
		/// </summary>
		DeviceReset,

		/// <summary>
		/// デバイスID変更命令
		/// </summary>
		IDChange ,

		/// <summary>
		/// TPイベント有効化状態を取得
		/// </summary>
		TPEventEnableGet ,

		/// <summary>
		/// TPイベントを有効化
		/// </summary>
		TPEventEnableSet ,

		/// <summary>
		/// TPイベントの送信経路を記録
		/// </summary>
		TPEventNotifyOn,

		/// <summary>
		/// TPイベントの送信経路を回収
		/// </summary>
		TPEventNotifyOff ,

		/// <summary>
		/// タッチパネルコマンド送信
		/// </summary>
		TPSendCommand ,

		/// <summary>
		/// API-エラー受信設定
		/// </summary>
		TPRegisterApiError ,

		/// <summary>
		/// API-エラー受信解除
		/// </summary>
		TPUnregisterApiError ,

		/// <summary>
		/// 右クリック設定
		/// </summary>
		TPSetRightClickMode ,

	}
}

namespace GlobalCommon.ProcessConnection {

	/// <summary>
	/// デバイス稼働ステータス
	/// </summary>
	public enum DeviceActivation {

		/// <summary>
		/// 稼動可能
		/// </summary>
		OK,

		/// <summary>
		/// 無効
		/// </summary>
		DISABLE,

		/// <summary>
		/// 配線不備
		/// </summary>
		NAK,

		/// <summary>
		/// 信号取れず
		/// </summary>
		NO_SIGNAL,

		/// <summary>
		/// 組込失敗
		/// </summary>
		NG,

		/// <summary>
		/// 稼働中
		/// </summary>
		ONLINE,

		/// <summary>
		/// 停止中
		/// </summary>
		OFFLINE,

		/// <summary>
		/// 状態応答のない版（状態取得不可）
		/// </summary>
		REVISION,

		/// <summary>
		/// 使用可能
		/// </summary>
		ENABLED,

		/// <summary>
		/// 不明
		/// </summary>
		Other
	}
}

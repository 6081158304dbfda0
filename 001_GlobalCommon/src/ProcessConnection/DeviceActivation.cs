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
		NG
	}
}

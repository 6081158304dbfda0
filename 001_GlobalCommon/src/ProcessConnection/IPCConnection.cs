/*
 * Remoting contract between processes: a server subscribes to OnCall on the IPCConnection it
 * publishes, and a client calls DataTrance with a DriverRequest to get a DriverResponse back. The
 * request, response and status types are serializable, so they cross the boundary by value, while
 * IPCConnection itself is reached by reference.
 */
namespace GlobalCommon.ProcessConnection {
	using System;
	using DefaultValue;

	/// <summary>
	/// IPCで公開する接続オブジェクト（サーバー側で登録した処理を呼び出す）
	/// </summary>
	public class IPCConnection : MarshalByRefObject {

		/// <summary>
		/// 要求処理
		/// </summary>
		public delegate DriverResponse CallEventHandler(DriverRequest request);

		/// <summary>
		/// 要求受信時の処理
		/// </summary>
		public event CallEventHandler OnCall;

		/// <summary>
		/// 公開中は期限切れにしない（Monoはリース時間0を即時期限切れとして扱う）
		/// </summary>
		public override object InitializeLifetimeService() {
			return null;
		}

		/// <summary>
		/// 要求を登録処理へ渡し、その応答を返す（複数登録時は最後の処理の応答）
		/// </summary>
		public DriverResponse DataTrance(DriverRequest request) {
			// The handler is copied to a local so that a handler removed between the null check
			// and the call cannot null the invocation; with no handler the caller receives null
			// instead of a response.
			CallEventHandler handler = this.OnCall;
			if (handler == null)
				return null;
			return handler(request);
		}
	}

	/// <summary>
	/// ドライバ要求
	/// </summary>
	[Serializable]
	public class DriverRequest {
		public DriverRequestMode RequestMode;
		public DeviceTypes DeviceType;
		/// <summary>
		/// レジストリ番号（USBはデバイスID）
		/// </summary>
		public int DeviceNo;
		/// <summary>
		/// USB:デバイスパス、SERIAL:ポート名
		/// </summary>
		public string UniqueCode;
		/// <summary>
		/// Extra arguments for a mode; the constructor never sets this, so it stays null unless
		/// filled later.
		/// </summary>
		public object[] ExValue;

		public DriverRequest(DriverRequestMode mode, DeviceTypes type, int id, string uniqueCode) {
			this.RequestMode = mode;
			this.DeviceType = type;
			this.DeviceNo = id;
			this.UniqueCode = uniqueCode;
		}

		/// <summary>
		/// 送信前の妥当性確認
		/// </summary>
		public bool Validation() {
			// Enum.IsDefined rejects integers cast into either enum without a named member; an
			// empty UniqueCode passes, only null fails, and DeviceNo and ExValue are not checked.
			return Enum.IsDefined(typeof(DriverRequestMode), this.RequestMode)
				&& Enum.IsDefined(typeof(DeviceTypes), this.DeviceType)
				&& this.UniqueCode != null;
		}
	}

	/// <summary>
	/// ドライバ応答
	/// </summary>
	[Serializable]
	public class DriverResponse {
		public bool Result;
		public DeviceStatusItem[] Value;
		public DeviceActivation DeviceAct;
		public object[] ExValue;
	}

	/// <summary>
	/// デバイス状態
	/// </summary>
	[Serializable]
	public class DeviceStatusItem {
		public DeviceTypes DeviceType;
		public int ID;
		public string UniqueCode;
		public string DeviceID;
		public bool EEPROMEnable;
		public bool FirmwareCalibration;
		public bool TPEventEnable;

		public DeviceStatusItem() {
		}

		public DeviceStatusItem(DeviceTypes type, int id, string uniqueCode, string deviceID, bool isEEPROM, bool firmwareCalibration, bool tpEventEnable) {
			this.DeviceType = type;
			this.ID = id;
			this.UniqueCode = uniqueCode;
			this.DeviceID = deviceID;
			this.EEPROMEnable = isEEPROM;
			this.FirmwareCalibration = firmwareCalibration;
			this.TPEventEnable = tpEventEnable;
		}
	}

	/// <summary>
	/// 不正な要求
	/// </summary>
	public class InvalidRequestException : Exception {
		public InvalidRequestException(string message) : base(message) {
		}
	}
}

namespace GlobalCommon.ProcessConnection {
	using System;
	using System.Security.AccessControl;
	using System.Security.Principal;
	using System.Collections;
	using System.Runtime.Remoting;
	using System.Runtime.Remoting.Channels;
	using System.Runtime.Remoting.Lifetime;
	using System.Runtime.Remoting.Channels.Ipc;

	/// <summary>
	/// IPC接続を管理する
	/// 
	/// 使い方：
	///		1)プロセスを起動する時点でサーバ側のモードで起動すること。
	///		2)クライアント側は、サーバーと同じ引数でインスタンス化したうえで
	///		　　ExecRequest(DriverRequest)で通信する。
	/// </summary>
	public class IPCManager : IDisposable {

		#region [Member / Property]
		private readonly static string IPCPortName = "RENVARELTouchPanelService";
		/// <summary>
		/// Object URI under which the server marshals the connection; the client appends it after
		/// the port name, so a change must reach both modes.
		/// </summary>
		private readonly static string URI = "{FC29F53D-7EB1-4637-B117-4DD9C0F1697A}";

		//IPC接続設定
		private IpcClientChannel clientChannel;

		//IPC接続設定
		private IpcServerChannel serverChannel;

		//共有したいリソース
		private IPCConnection connection;

		/// <summary>
		/// Set only after channel setup succeeds, so it is still false if Initialize throws.
		/// </summary>
		private bool IsServerMode;

		#endregion

		#region [Constructer]

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="ServerMode">true:サーバーとして稼働。false:クライアントとして稼働。</param>
		/// <param name="callback">呼び出し時の対応メソッド</param>
		public IPCManager(bool ServerMode, params IPCConnection.CallEventHandler[] callback) {
			// With the public constructor the suffix is always empty, so every instance shares the
			// port name "RENVARELTouchPanelService".
			this.Initialize(ServerMode, "", callback);
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="ServerMode">true:サーバーとして稼働。false:クライアントとして稼働。</param>
		/// <param name="UserName">ユーザー名（一意に区別できる文字列のため、ログイン時のユーザー名以外でも可）</param>
		/// <param name="callback">呼び出し時の対応メソッド</param>
		private IPCManager(bool ServerMode, string UserName, params IPCConnection.CallEventHandler[] callback) {
			this.Initialize(ServerMode, UserName, callback);
		}

		/// <summary>
		/// Only one of the two channels is ever set, since Initialize takes a single branch;
		/// exceptions on unregister are swallowed so disposal never throws.
		/// </summary>
		void IDisposable.Dispose() {
			try {
				if (this.clientChannel != null)
					ChannelServices.UnregisterChannel(this.clientChannel);

				if (this.serverChannel != null)
					ChannelServices.UnregisterChannel(this.serverChannel);
			} catch {
				//Pass
			}
		}

		#endregion

		#region [Privete Method]

		/// <summary>
		/// インスタンス初期化
		/// </summary>
		/// <param name="ServerMode">true:サーバーとして稼働。false:クライアントとして稼働。</param>
		/// <param name="UserName">ユーザー名（一意に区別できる文字列のため、ログイン時のユーザー名以外でも可）</param>
		/// <param name="callback">呼び出し時の対応メソッド（デザイナ向け）</param>
		private void Initialize(bool ServerMode, string UserName, params IPCConnection.CallEventHandler[] callback) {

			// The server must start first; a client registers no port of its own and only reaches
			// the port the server opened.
			if (ServerMode) {
				#region サーバーモード

				/* ============================== サーバーモード =========================================== */

				//サーバー側からしかインスタンス化出来ないように。
				if (callback == null || callback.Length == 0)
					throw new NullReferenceException("callback");

				//リモートオブジェクト自動消滅の無効化
				LifetimeServices.LeaseTime = TimeSpan.Zero;
				// With both lease times at zero the marshalled connection never expires, so
				// clients keep working however long the service runs idle.
				LifetimeServices.RenewOnCallTime = TimeSpan.Zero;

				//IPCチャンネル設定
				IDictionary ipcProperties = new Hashtable();
				// The user name is appended unchanged, so server and client must pass the same
				// string to meet on one port.
				ipcProperties["portName"] = IPCPortName + UserName;

				// Only local administrators and power users get into the pipe; other accounts are
				// refused when they connect.
				SecurityIdentifier localAdminsSID = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
				SecurityIdentifier powerUsersSID = new SecurityIdentifier(WellKnownSidType.BuiltinPowerUsersSid, null);

				// Capacity 1 is only the initial size; AddAccess grows the list, so both entries
				// below are kept.
				DiscretionaryAcl dacl = new DiscretionaryAcl(false, false, 1); // ACE 1つ
				// An access mask of -1 sets every bit, which grants full control.
				dacl.AddAccess(AccessControlType.Allow, localAdminsSID, -1, InheritanceFlags.None, PropagationFlags.None); //  -1=FullControl
				dacl.AddAccess(AccessControlType.Allow, powerUsersSID, -1, InheritanceFlags.None, PropagationFlags.None); //  -1=FullControl

				// Owner and group are defaulted, and the DACL flag makes the access list above
				// take effect.
				CommonSecurityDescriptor securityDesc = new CommonSecurityDescriptor(
					false, false, // isContainer, isDS
					ControlFlags.OwnerDefaulted | ControlFlags.GroupDefaulted | ControlFlags.DiscretionaryAclPresent,
					null, null, null, dacl);

				// The channel opens its port when it is built, so the security descriptor must be
				// complete before this line.
#if MONO
				// Mono has neither the secured constructor nor a securable unix channel.
				this.serverChannel = new IpcServerChannel(ipcProperties, null);
				ChannelServices.RegisterChannel(this.serverChannel, false);
#else
				this.serverChannel = new IpcServerChannel(ipcProperties, null, securityDesc);

				// Passing true turns on channel security, so both ends must register with security
				// on to talk.
				ChannelServices.RegisterChannel(this.serverChannel, true);
#endif

				this.connection = new IPCConnection();

				//処理対象の登録
				foreach (IPCConnection.CallEventHandler handler in callback) {
					// Every handler is added in array order; with several handlers an event
					// returns only the last handler's value.
					this.connection.OnCall += new IPCConnection.CallEventHandler(handler.Invoke);
				}

				//公開
				RemotingServices.Marshal(this.connection, URI, typeof(IPCConnection));
				#endregion
			} else {
				#region クライアントモード

				/* ============================== クライアントモード =========================================== */

				this.clientChannel = new IpcClientChannel();

#if MONO
				ChannelServices.RegisterChannel(this.clientChannel, false);
#else
				// Security must be on here as well, to match the server's secure channel.
				ChannelServices.RegisterChannel(this.clientChannel, true);
#endif

				// Activator.GetObject only makes a proxy; a missing server shows up on the first
				// call, not here.
				this.connection = (IPCConnection)Activator.GetObject(
					typeof(IPCConnection),
					"ipc://" + IPCPortName + UserName + "/" + URI);

				#endregion
			}
			this.IsServerMode = ServerMode;
		}

		#endregion

		#region [Public Method]

		/// <summary>
		/// サーバ側にデータを送信し、結果を取得する
		/// </summary>
		/// <param name="request">要求オブジェクト</param>
		/// <returns>要求結果</returns>
		public DriverResponse ExecRequest(DriverRequest request) {

			// Checked locally so a bad request never crosses the process boundary.
			if (!request.Validation())
				throw new InvalidRequestException("request");

			// This is a remote call in client mode and may throw remoting exceptions if the
			// service is gone.
			return this.connection.DataTrance(request);
		}

		#endregion

	}
}

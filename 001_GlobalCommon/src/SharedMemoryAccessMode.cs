/*
 * Shared memory access flags; AllAccess's 0x1f bits include both Write and Read.
 */
namespace GlobalCommon {

	/// <summary>
	/// 共通メモリアクセスモード
	/// </summary>
	public enum SharedMemoryAccessMode : uint {
		Write = 0x00000002,
		Read = 0x00000004,
		AllAccess = 0x0000001f
	}
}

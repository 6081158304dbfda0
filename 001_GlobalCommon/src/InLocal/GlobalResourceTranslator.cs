/*
 * Looks up common message strings through MessageTable, keyed by a prefixed enum name.
 */
namespace GlobalCommon.InLocal {
	using ResourceStrings;

	public static class GlobalResourceTranslator {

		private const string AssemblyHeader = "Glob";
		private const string CommonStringHeader = "Res";

		public static string GetCommonString(ResStrCommon id, params string[] args) {
			// ResStrCommon.TopHalf becomes key "GlobResTopHalf"; args pass through unchanged.
			return MessageTable.GetInstance().GetMessage(AssemblyHeader + CommonStringHeader + id.ToString(), args);
		}
	}
}

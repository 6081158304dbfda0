/*
 * Names common string resources; renaming a member changes the message key looked up.
 */
namespace GlobalCommon.InLocal {

		public enum ResStrCommon :int {
			BottomHalf,
			LeftHalf,
			OperationAreaPrefix,
			RightHalf,
			TopHalf,
		}
}

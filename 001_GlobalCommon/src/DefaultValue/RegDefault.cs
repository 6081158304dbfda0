/*
 * Static calibration defaults: the allowed point counts and timeouts, nine ideal target positions
 * on a 0..1023 grid, which slots each point count uses, the registry value names for each slot,
 * and the screen division the targets follow. Slot index i is shared by CalibrationPointExpect,
 * CalibrationExec and the per-slot name arrays, so entry i in each of them refers to the same
 * target.
 */
namespace GlobalCommon.DefaultValue {
	using System.Drawing;

	/// <summary>
	/// レジストリ既定値
	/// </summary>
	public static class RegDefault {

		/// <summary>
		/// 補正点数として有効な値（並び替えは4,5,9点のみ対応）
		/// </summary>
		public static readonly int[] CalibrationPointEnum = { 4, 5, 9 };

		/// <summary>
		/// キャリブレーションタイムアウト秒として有効な値（0:タイムアウトなし）
		/// </summary>
		public static readonly int[] CalibrationTimeOutEnum = { 0, 15, 30, 60 };

		/// <summary>
		/// 理想補正点（0..1023）。スロット/3が列(X)、スロット%3が行(Y)：0=左上、2=左下、4=中央、6=右上、8=右下。
		/// 値は画面をAreaDivideNumで割った位置に合わせてある。
		/// </summary>
		public static readonly Point[] CalibrationPointExpect = {
			new Point(170, 170), new Point(170, 511), new Point(170, 852),
			new Point(511, 170), new Point(511, 511), new Point(511, 852),
			new Point(852, 170), new Point(852, 511), new Point(852, 852),
		};

		/// <summary>
		/// 点数ごとに使うスロット（4点:四隅、5点:四隅+中央、9点:全て）
		/// </summary>
		public static bool[] CalibrationExec(int pointCount) {
			// Any count other than 9 or 5 falls through to corners only: 5 gives slots 0,2,4,6,8,
			// while 4, 7 or 0 each give 0,2,6,8.
			bool[] exec = new bool[9];
			for (int i = 0; i < 9; i++) {
				bool corner = (i == 0 || i == 2 || i == 6 || i == 8);
				exec[i] = (pointCount == 9) || corner || (pointCount == 5 && i == 4);
			}
			return exec;
		}
	}

	/// <summary>
	/// 補正点のレジストリ値名（SELBELIOドライバと同じキーを読むので名前を合わせる）
	/// </summary>
	public static class RegKeyName {
		public static readonly string[] CalibPt_CaptureX = Names("CroX_", 9);
		public static readonly string[] CalibPt_CaptureY = Names("CroY_", 9);
		public static readonly string[] CalibPt_ExpectX = Names("CalX_", 9);
		public static readonly string[] CalibPt_ExpectY = Names("CalY_", 9);
		public static readonly string[] CalibPt_CrossX = Names("CrsX_", 8);
		public static readonly string[] CalibPt_CrossY = Names("CrsY_", 8);

		/// <summary>
		/// Names("CalX_", 9) yields "CalX_0" through "CalX_8"; the cross arrays stop at index 7.
		/// </summary>
		private static string[] Names(string prefix, int count) {
			string[] names = new string[count];
			for (int i = 0; i < count; i++)
				names[i] = prefix + i;
			return names;
		}
	}

	/// <summary>
	/// 固定設定値
	/// </summary>
	public static class GlobalFixValue {
		/// <summary>
		/// trueかつEEPROM無効のとき、点数設定に関わらず四隅の4点だけを使う
		/// </summary>
		public static readonly bool Calibration4ptOverride = false;
	}

	/// <summary>
	/// キャリブレーション画面の分割数（ターゲットは1/Nと(N-1)/Nの位置）
	/// </summary>
	public static class AreaDivideNum {
		/// <summary>
		/// With 6 divisions of 0..1023, 1023/6 truncates to 170 and 1023*5/6 to 852, which are the
		/// outer target coordinates.
		/// </summary>
		public const int Horizontal = 6;
		public const int Vertical = 6;
	}
}

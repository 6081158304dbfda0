using GlobalCommon.DefaultValue;

namespace TPManager
{
    /// <summary>
    /// 変更時の処理の分岐値(TOUCHPAD処理用)
    /// </summary>
    public enum TPDataType
    {
        /// <summary>
        /// Tells the receiver which TPData fields to act on when a change arrives.
        /// </summary>
        Mouse = 0x00,           //ドラッグ
        State = 0x01,           //状態
        Reset = 0x02,           //リセット
        StandAloneUP = 0x03,    //スタンドアロンUP
    }

    /// <summary>
    /// 入力モード
    /// </summary>
    public enum RawMode
    {
        /// <summary>
        /// The numeric values are fixed, so other code that relies on them keeps working.
        /// </summary>
        HardwareOn = 0x00,  //ハードウェアモードスタート
        SoftwareOn = 0x01,  //ソフトウェアモードスタート
        RegDefaultOn = 0x02,//デフォルト設定モードスタート
        Off = 0x03,         //通常モード
        CalibrationBeforeEnd = 0x04,//キャリブレーション前モード終了
    }

    /// <summary>
    /// TouchPad状態格納クラス
    /// </summary>
    public struct TPData
    {
        /// <summary>
        /// Decides which of the fields below the receiver uses.
        /// </summary>
        public TPDataType type;         //変更時の処理の分岐値
        /// <summary>
        /// Holds only when type is Mouse.
        /// </summary>
        public MouseButtonState stat;   //ボタンの状態
        public int x;                   //X座標
        public int y;                   //Y座標
        public DevMode mode;            //デバイス状態
    }

    /// <summary>
    /// ボタンの動作タイプ列挙型
    /// </summary>
    public enum MouseButtonState
    {
        Press = 0,          //押した時
        Release = 1,        //離した時
        /// <summary>
        /// Right-button events have their own values, distinct from the left-button Press and
        /// Release.
        /// </summary>
        RightPress = 2,     //押した時
        RightRelease = 3,   //離した時
        Move = 4,           //移動
    }
}

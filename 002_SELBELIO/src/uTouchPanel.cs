/*
 * Declares the callback signatures for serial errors and received packets, the numbered commands
 * sent to the driver, and the status byte values used in packets. The error callback passes the
 * System.IO.Ports error arguments through unchanged, while the packet callback carries no
 * arguments.
 */
using System.IO.Ports;

namespace SELBELIO
{
    /// *****************************************************************
    /// <summary>
    /// シリアル通信エラー受信時のイベントハンドラ
    /// </summary>
    /// <param name="e">エラー情報</param>
    /// *****************************************************************
    public delegate void SerialTouchPanelErrorReceivedEventHandler(SerialErrorReceivedEventArgs e);

    /// *****************************************************************
    /// <summary>
    /// パケット受信時のイベントハンドラ
    /// </summary>
    /// *****************************************************************
    public delegate void SerialTouchPanelPacketReceivedEventHandler();

    /// *****************************************************************
    /// <summary>
    /// ドライバへのコマンド
    /// </summary>
    /// *****************************************************************
    public enum TPDIOCMD
    {
        /// <summary>
        /// Explicit numbers fix each command's code regardless of declaration order.
        /// </summary>
        MODE_STARTCAL = 0,
        MODE_STARTRAW = 1,
        MODE_RESET = 2,
        REGISTRY_RELOAD = 3,
        CALIBRATION_SETUP = 4,
        CALIBRATION_SETUP_MANUAL = 5,
        CALIBRATION_LOAD = 6,
        DEVICE_GETINFO = 7,
        DEVICE_GETSTATE = 8,
        SEND_COMMAND = 9,
    }

    /// *****************************************************************
    /// <summary>
    /// パケットのステータス値
    /// </summary>
    /// *****************************************************************
    public static class TPDPACKET_STAT
    {
        /// <summary>
        /// The four PEID values are the four combinations of the two bits in BITMASK_PEID.
        /// </summary>
        public const byte BITMASK_PEID = 0x0C;
        public const byte PEID_00 = 0x00;
        public const byte PEID_01 = 0x04;
        public const byte PEID_10 = 0x08;
        public const byte PEID_11 = 0x0C;

        /// <summary>
        /// Each DOWN code differs from its UP partner below only in the lowest bit. Within each
        /// group, the four codes differ only in their top two bits, which run 00 to 11 in step with
        /// the suffixes.
        /// </summary>
        public const byte TP_STAT_DOWN_00 = 0x11;
        public const byte TP_STAT_DOWN_01 = 0x51;
        public const byte TP_STAT_DOWN_10 = 0x91;
        public const byte TP_STAT_DOWN_11 = 0xD1;

        public const byte TP_STAT_UP_00 = 0x10;
        public const byte TP_STAT_UP_01 = 0x50;
        public const byte TP_STAT_UP_10 = 0x90;
        public const byte TP_STAT_UP_11 = 0xD0;

        public const byte TP_STAT_PANELINFO = 0xFF;
        public const byte TP_STAT_RESETREQUEST = 0x12;
        public const byte TP_STAT_SAUP = 0x0F;
    }
}

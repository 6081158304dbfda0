/*
 * Drives a touch panel on a serial port. It opens and configures the port after matching it
 * against registry entries, resets the device and queries its state. It then turns incoming bytes
 * into TPDPACKET touch events and runs control commands on request. Each idc_TPDCMD value indexes
 * idc_CommandTable, which gives the command bytes, whether a reply is read, the wait after sending
 * and the mode to cache afterwards; TpdCommandExecution sends one entry and returns the combined
 * two-byte reply. Higher-level operations (mode switch, calibration write or read) chain a reset,
 * rate configuration, the command itself and a GETINFO refresh, some with up to five attempts.
 * Read and ExecCommand both lock the SerialPort object, so polling never runs in the middle of a
 * command exchange. Flags cached from GETINFO (digital or DMC, EEPROM present, pen-down and pen-up
 * id bytes, current mode) decide how later reports and commands are handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.IO;
using System.Threading;
using GlobalCommon.Win32Rap;
using GlobalCommon.GlobalFunction;

namespace SELBELIO
{
    /// <summary>
    /// シリアルタッチパネルコマンド処理クラス
    /// </summary>
    public class SerialTouchPanel
    {
        #region circular reference resolution.
        /// <summary>
        /// Set false by Open and refreshed by each GETINFO: true only in DMC mode when the flags
        /// byte says so, and forced false in digital mode. ExecCommand refuses every calibration
        /// request while it is false.
        /// </summary>
        private bool _isDeviceOnEEPROM { get; set; }
        /// <summary>
        /// Each GETINFO starts from the registry's DigitalMode setting and corrects it by the reply
        /// length. TpdRateConfiguration uses it to decide which rate-command refusals it tolerates.
        /// </summary>
        private bool _isDigitalMode { get; set; }
        /// <summary>
        /// Records whether the last successful TpdDeviceChangeMode chose a correct mode rather than
        /// a raw one; MODE_RESET uses it to return to the same kind of mode.
        /// </summary>
        private bool _isHWCalibration { get; set; }
        #endregion

        #region +++++ private enum/const +++++
        /// <summary>
        /// タッチパネル上に送信する際のコマンド配列
        /// </summary>
        private enum idc_TPDCMD
        {
            // 送信データレート設定コマンド
            TPDCMD_S_RATE_30 = 0,
            /// <summary>
            /// These values double as indices into idc_CommandTable, which TpdCommandExecution
            /// reads as idc_CommandTable[(int)cmd]. The enum order and the table order must
            /// therefore stay identical: a member inserted here without a matching table entry at
            /// the same position shifts every later command onto the wrong bytes.
            /// </summary>
            TPDCMD_S_RATE_50 = 1,
            TPDCMD_S_RATE_80 = 2,
            TPDCMD_S_RATE_100 = 3,
            TPDCMD_S_RATE_130 = 4,
            TPDCMD_S_RATE_150 = 5,
            TPDCMD_S_RATE_POINT = 6,

            // モードコマンド
            TPDCMD_MODE_RAW_1 = 7,
            /// <summary>
            /// The members from here on take consecutive values after 7, ending with TPDCMD_GETINFO
            /// at 20, which matches the 21 entries of the table (indices 0 to 20).
            /// </summary>
            TPDCMD_MODE_RAW_2,
            TPDCMD_MODE_RAW_3,
            TPDCMD_MODE_RAW_END,
            TPDCMD_MODE_CORRECT_1,
            TPDCMD_MODE_CORRECT_2,
            TPDCMD_MODE_CORRECT_3,
            TPDCMD_MODE_CORRECT_END,
            TPDCMD_MODE_SETUP_1,
            TPDCMD_MODE_SETUP_2,
            /// <summary>
            /// TpdDeviceLoadCalibration writes this entry itself instead of going through
            /// TpdCommandExecution, because its reply is a long data block rather than a two-byte
            /// result.
            /// </summary>
            DCMD_READ_CORRECT,
            TPDCMD_MODE_STOP,
            TPDCMD_RESET,
            TPDCMD_GETINFO,
        }

        /// <summary>
        /// コマンドの方向
        /// </summary>
        private enum idc_TPDCMD_DIRECTION
        {
            /// <summary>送信方向</summary>
            HOST_TO_DEVICE = 0,
            /// <summary>受信方向</summary>
            DEVICE_TO_HOST
        }

        /// <summary>
        /// ウェイト時間[ms]
        /// </summary>
        private enum idc_TPDCMD_WAIT
        {
            /// <summary>リセット処理ウェイト</summary>
            CMDWAIT_RESET = 60,
        }

        /// <summary>
        /// ドライバデフォルト設定エリア
        /// </summary>
        private static class idc_TPDCMD_DEFAULT
        {
            /// <summary>データレートデフォルト設定</summary>
            public static readonly idc_TPDCMD TPDCMD_S_RATE_DEFAULT = idc_TPDCMD.TPDCMD_S_RATE_150;
            /// <summary>通常モードデフォルトコマンド</summary>
            public static readonly idc_TPDCMD TPDCMD_MODE_RAW_DEFAULT = idc_TPDCMD.TPDCMD_MODE_RAW_3;
            /// <summary>補正モードデフォルトコマンド</summary>
            public static readonly idc_TPDCMD TPDCMD_MODE_CORRECT_DEFAULT = idc_TPDCMD.TPDCMD_MODE_CORRECT_3;
            /// <summary>デフォルトコマンド</summary>
            public static readonly idc_TPDCMD TPDCMD_MODE_DEFAULT = TPDCMD_MODE_RAW_DEFAULT;
        }

        /// <summary>
        /// コマンドパラメータ
        /// </summary>
        private struct idc_TPDCMD_PARAM
        {
            /// <summary>コマンド名[説明用]</summary>
            public readonly string Name;
            /// <summary>コマンドの方向</summary>
            public readonly idc_TPDCMD_DIRECTION Direction;
            /// <summary>送信コマンド値</summary>
            public readonly byte[] Command;
            /// <summary>送信後のウェイト時間</summary>
            public readonly int AfterCommandWait;
            /// <summary>コマンド送信後の指定ステータス(255は変更無し)</summary>
            public readonly byte AfterState;

            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="name">コマンド名</param>
            /// <param name="direction">コマンド方向</param>
            /// <param name="command">コマンド</param>
            /// <param name="afterCommandWait">送信後ウェイト時間</param>
            /// <param name="afterState">コマンド正常終了後のモード</param>
            public idc_TPDCMD_PARAM(string name, idc_TPDCMD_DIRECTION direction, byte[] command, int afterCommandWait, byte afterState)
            {
                this.Name = name;
                this.Direction = direction;
                this.Command = command;
                this.AfterCommandWait = afterCommandWait;
                // An AfterState of DEVICE_STATE_NOSWT (0xFF) means the cached _nowDeviceMode is
                // left alone; in the table only the GETINFO entry uses it, because
                // TpdGetDeviceInfo sets the mode from the reply instead.
                this.AfterState = afterState;
            }
        }

        /// <summary>
        /// コマンド結果
        /// </summary>
        private sealed class idc_COMMAND_RESUT
        {
            #region Singleton
            private static idc_COMMAND_RESUT _instance = null;
            private static Object SyncRoot = new Object();

            /// <summary>
            /// Singletonパターン
            /// </summary>
            /// <returns>コンテンツ管理クラスインスタンス</returns>
            public static idc_COMMAND_RESUT GetInstance()
            {
                idc_COMMAND_RESUT Instance;
                try
                {
                    // The instance is created lazily with a check, then a lock on SyncRoot, then a
                    // second check, so concurrent first calls still create only one object. Any
                    // exception makes GetInstance return null.
                    if (_instance == null)
                    {
                        lock (SyncRoot)
                        {
                            if (_instance == null)
                            {
                                _instance = new idc_COMMAND_RESUT();
                            }
                        }
                    }
                    Instance = _instance;
                }
                catch
                {
                    Instance = null;
                }

                return Instance;
            }

            /// <summary>
            /// The private constructor means instances come only through GetInstance.
            /// </summary>
            private idc_COMMAND_RESUT()
            {
            }
            #endregion

            /// <summary>
            /// コマンド結果を設定
            /// </summary>
            /// <param name="command">実行したコマンド</param>
            /// <param name="result">コマンド結果</param>
            public void SetResult(idc_TPDCMD command, short result)
            {
            }

            private static int _commandNum = idc_CommandTable.Length;
        }

        /// <summary>
        /// コマンド結果エリア
        /// </summary>
        private static class idc_TPDCMD_RESULT
        {
            /// <summary>
            /// Two-byte replies are compared as big-endian shorts, with the first byte high. A
            /// reply of 0x06 followed by 0x00 becomes 0x0600 and matches CMDRESULT_ACK, and 0x06
            /// 0xFF matches CMDRESULT_ACK_OLDNONEEPROM. The byte constants ending in 1 serve
            /// one-byte replies.
            /// </summary>
            public static readonly short CMDRESULT_ACK = 0x0600;
            public static readonly byte CMDRESULT_ACK1 = 0x06;
            public static readonly short CMDRESULT_ACK_OLDNONEEPROM = 0x06FF;
            public static readonly short CMDRESULT_NAK = 0x1500;
            public static readonly byte CMDRESULT_NAK1 = 0x15;
            public static readonly byte CMDINFO_STANDBY = 0x12;
            /// <summary>
            /// These reason codes are compared with the low byte of a NAK reply as returned by
            /// GetNAKReason. For example 0x15 0x01 gives reason 0x01, CMDRESULT_NAK_EEPROMEMPTY,
            /// which TpdRateConfiguration handles specially.
            /// </summary>
            public static readonly byte CMDRESULT_NAK_EEPROMEMPTY = 0x01;
            public static readonly byte CMDRESULT_NAK_EEPROMDTERR = 0x02;
            public static readonly byte CMDRESULT_NAK_EEPROMWTERR = 0x04;
            public static readonly byte CMDRESULT_NAK_NOTCONNECT = 0x08;

            /// <summary>
            /// NAK判定
            /// </summary>
            /// <param name="value"></param>
            /// <returns></returns>
            public static bool IS_NAK_RESULT(byte value)
            {
                if (value != CMDRESULT_NAK1)
                {
                    return false;
                }
                return true;
            }
            public static bool IS_NAK_RESULT(Int16 value)
            {
                // The whole 16-bit value is compared, so only 0x1500 matches and a NAK carrying a
                // nonzero reason byte such as 0x1501 returns false from this overload.
                if (value != CMDRESULT_NAK)
                {
                    return false;
                }
                return true;
            }
            public static bool IS_NAK_RESULT(byte[] value)
            {
                // An empty array counts as neither ACK nor NAK. A one-byte array is judged by that
                // byte alone; longer arrays use only their first two bytes, combined as a
                // big-endian short, and ignore the rest.
                if (value.Length < 1)
                {
                    return false;
                }
                else if (value.Length == 1)
                {
                    return IS_NAK_RESULT(value[0]);
                }
                else
                {
                    // The shift and OR are done in int and then narrowed, e.g. {0x15, 0x00} gives
                    // 0x1500.
                    return IS_NAK_RESULT((short)((value[0] << 8) | value[1]));
                }
            }

            /// <summary>
            /// ACK判定
            /// </summary>
            /// <param name="value"></param>
            /// <returns></returns>
            public static bool IS_ACK_RESULT(byte value)
            {
                if (value != CMDRESULT_ACK1)
                {
                    return false;
                }
                return true;
            }
            public static bool IS_ACK_RESULT(short value)
            {
                // Both the plain ACK 0x0600 and 0x06FF count as success, so every caller that
                // tests IS_ACK_RESULT accepts either form.
                if (value != CMDRESULT_ACK && value != CMDRESULT_ACK_OLDNONEEPROM)
                {
                    return false;
                }
                return true;
            }
            public static bool IS_ACK_RESULT(byte[] value)
            {
                if (value.Length < 1)
                {
                    return false;
                }
                else if (value.Length == 1)
                {
                    return IS_ACK_RESULT(value[0]);
                }
                else
                {
                    return IS_ACK_RESULT((short)((value[0] << 8) | value[1]));
                }
            }

            /// <summary>
            /// NAK理由
            /// </summary>
            /// <param name="value"></param>
            /// <returns></returns>
            public static byte GetNAKReason(byte[] value)
            {
                // With fewer than two bytes there is no reason byte and 0x00 is returned;
                // otherwise the second byte is the reason.
                if (value.Length < 2)
                {
                    return 0x00;
                }
                else
                {
                    return value[1];
                }
            }
            public static byte GetNAKReason(short value)
            {
                // Takes the low byte of the combined reply, matching the byte[] overload: 0x1504
                // gives 0x04, CMDRESULT_NAK_EEPROMWTERR.
                return (byte)(value & 0xFF);
            }
        }

        /// <summary>
        /// モード・状態
        /// </summary>
        private static class idm_TPDMODE
        {
            /// <summary>
            /// Mode bytes cached in _nowDeviceMode, either from a table entry's AfterState after a
            /// command or from the first GETINFO reply byte in DMC mode.
            /// </summary>
            public const byte DEVICE_STATE_INIT = 0x00;
            public const byte DEVICE_STATE_IDLE = 0x05;

            public const byte DEVICE_STATE_RAW1 = 0x01;
            public const byte DEVICE_STATE_RAW2 = 0x21;
            public const byte DEVICE_STATE_RAW3 = 0x31;

            public const byte DEVICE_STATE_IDLER = 0x02;

            public const byte DEVICE_STATE_CAL1 = 0x0A;
            public const byte DEVICE_STATE_CAL2 = 0x2A;
            public const byte DEVICE_STATE_CAL3 = 0x3A;

            public const byte DEVICE_STATE_IDLEC = 0x0B;

            public const byte DEVICE_STATE_STOP = 0x0F;
            /// <summary>
            /// DEVICE_STATE_NOSWT is the table marker meaning "leave the cached mode unchanged",
            /// not a state the code assigns.
            /// </summary>
            public const byte DEVICE_STATE_NOSWT = 0xFF;

            public static bool IsDefined(byte value)
            {
                // Used only to log a GETINFO mode byte that is not listed here; TpdGetDeviceInfo
                // still caches such a byte in _nowDeviceMode.
                switch (value)
                {
                    case DEVICE_STATE_INIT:
                    case DEVICE_STATE_IDLE:
                    case DEVICE_STATE_RAW1:
                    case DEVICE_STATE_RAW2:
                    case DEVICE_STATE_RAW3:
                    case DEVICE_STATE_IDLER:
                    case DEVICE_STATE_CAL1:
                    case DEVICE_STATE_CAL2:
                    case DEVICE_STATE_CAL3:
                    case DEVICE_STATE_IDLEC:
                    case DEVICE_STATE_STOP:
                    case DEVICE_STATE_NOSWT:
                        return true;
                    default:
                        return false;
                }
            }
            public static byte GETINFO2MODE(short value)
            {
                // Returns the high byte of a combined reply, e.g. 0x3104 gives 0x31.
                return (byte)(value >> 8);
            }
        }

        /// <summary>
        /// GETINFOステータスマスク
        /// </summary>
        private static class ids_TPDSTATE
        {
            /// <summary>デジタルモード</summary>
            private static readonly byte BITMASK_DIGITALMODE = 0x40;

            /// <summary>EEPROMモード</summary>
            private static readonly byte BITMASK_EEPROM = 0x80;

            /// <summary>
            /// デジタルモード
            /// </summary>
            /// <param name="value"></param>
            /// <returns></returns>
            public static bool IsDigitalMode(byte value)
            {
                // True only when bit 0x40 is set: 0x40 and 0xC0 pass, 0x80 does not.
                if ((value & BITMASK_DIGITALMODE) != BITMASK_DIGITALMODE)
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// EEPROMモード
            /// </summary>
            /// <param name="value"></param>
            /// <returns></returns>
            public static bool IsEEPROM(byte value)
            {
                if ((value & BITMASK_EEPROM) != BITMASK_EEPROM)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// シリアルドライバ既定値
        /// </summary>
        private static class ids_DefaultSerialSetting
        {
            /// <summary>
            /// StimulateWait is the sleep between polls in SerialReadSynchronously when no byte is
            /// pending. TimeOut, in milliseconds, is both the SerialPort read and write timeout and
            /// the total budget of one SerialReadSynchronously call. So a read with nothing
            /// arriving polls about every 50 ms and gives up after 500 ms.
            /// </summary>
            public static readonly int StimulateWait = 50;
            public static readonly int TimeOut = 500;
            /// <summary>
            /// Open applies these as 9600 baud, 8 data bits, no parity and one stop bit; the
            /// handshake setting comes from the ini file instead.
            /// </summary>
            public static readonly int BaudRate = 9600;
            public static readonly Parity Parity = System.IO.Ports.Parity.None;
            public static readonly int DataBit = 8;
            public static readonly StopBits StopBit = System.IO.Ports.StopBits.One;
        }

        /// <summary>
        /// 受信パケットサイズ
        /// </summary>
        private enum idp_TPDPACKET_SIZE
        {
            /// <summary>
            /// A pen-up report is one stat byte. A pen-down report is the stat byte followed by
            /// four coordinate bytes: X high, X low, Y high, Y low. MAX sizes _rcvBytes, so it must
            /// stay at least as large as DOWN.
            /// </summary>
            UP = 1,
            DOWN = 5,
            MAX = DOWN
        }
        #endregion

        #region +++++ private member +++++
        /// <summary>
        /// コマンドテーブル
        /// </summary>
        private static readonly idc_TPDCMD_PARAM[] idc_CommandTable =
        {
            new idc_TPDCMD_PARAM(
                "S_RATE_30",
                idc_TPDCMD_DIRECTION.DEVICE_TO_HOST,
                new byte[2] { 0x05, 0x40 },
                0,
                idm_TPDMODE.DEVICE_STATE_IDLE),
            new idc_TPDCMD_PARAM(
                "S_RATE_50",
                idc_TPDCMD_DIRECTION.DEVICE_TO_HOST,
                new byte[2] { 0x05, 0x41 },
                0,
                idm_TPDMODE.DEVICE_STATE_IDLE),
            new idc_TPDCMD_PARAM(
                "S_RATE_80",
                idc_TPDCMD_DIRECTION.DEVICE_TO_HOST,
                new byte[2] { 0x05, 0x42 },
                0,
                idm_TPDMODE.DEVICE_STATE_IDLE),
            new idc_TPDCMD_PARAM(
                "S_RATE_100",
                idc_TPDCMD_DIRECTION.DEVICE_TO_HOST,
                new byte[2] { 0x05, 0x43 },
                0,
                idm_TPDMODE.DEVICE_STATE_IDLE),
            new idc_TPDCMD_PARAM(
                "S_RATE_130",
                idc_TPDCMD_DIRECTION.DEVICE_TO_HOST,
                new byte[2] { 0x05, 0x44 },
                0,
                idm_TPDMODE.DEVICE_STATE_IDLE),
            new idc_TPDCMD_PARAM(
                "S_RATE_150",
                idc_TPDCMD_DIRECTION.DEVICE_TO_HOST,
                new byte[2] { 0x05, 0x45 },
                0,
                idm_TPDMODE.DEVICE_STATE_IDLE),
            new idc_TPDCMD_PARAM(
                "S_RATE_POINT",
                idc_TPDCMD_DIRECTION.DEVICE_TO_HOST,
                new byte[2] { 0x05, 0x50 },
                0,
                idm_TPDMODE.DEVICE_STATE_IDLE),

            new idc_TPDCMD_PARAM(
                "MODE_RAW_1",
                idc_TPDCMD_DIRECTION.HOST_TO_DEVICE,
                new byte[1] { 0x01 },
                0,
                idm_TPDMODE.DEVICE_STATE_RAW1),
            new idc_TPDCMD_PARAM(
                "MODE_RAW_2",
                idc_TPDCMD_DIRECTION.HOST_TO_DEVICE,
                new byte[1] { 0x21 },
                0,
                idm_TPDMODE.DEVICE_STATE_RAW2),
            new idc_TPDCMD_PARAM(
                "MODE_RAW_3",
                idc_TPDCMD_DIRECTION.HOST_TO_DEVICE,
                new byte[1] { 0x31 },
                0,
                idm_TPDMODE.DEVICE_STATE_RAW3),
            new idc_TPDCMD_PARAM(
                "MODE_RAW_END",
                idc_TPDCMD_DIRECTION.DEVICE_TO_HOST,
                new byte[1] { 0x02 },
                0,
                idm_TPDMODE.DEVICE_STATE_IDLER),

            new idc_TPDCMD_PARAM(
                "TPDCMD_MODE_CORRECT_1",
                idc_TPDCMD_DIRECTION.HOST_TO_DEVICE,
                new byte[1] { 0x0A },
                0,
                idm_TPDMODE.DEVICE_STATE_CAL1),
            new idc_TPDCMD_PARAM(
                "TPDCMD_MODE_CORRECT_2",
                idc_TPDCMD_DIRECTION.HOST_TO_DEVICE,
                new byte[1] { 0x2A },
                0,
                idm_TPDMODE.DEVICE_STATE_CAL2),
            new idc_TPDCMD_PARAM(
                "TPDCMD_MODE_CORRECT_3",
                idc_TPDCMD_DIRECTION.HOST_TO_DEVICE,
                new byte[1] { 0x3A },
                0,
                idm_TPDMODE.DEVICE_STATE_CAL3),
            new idc_TPDCMD_PARAM(
                "TPDCMD_MODE_CORRECT_END",
                idc_TPDCMD_DIRECTION.DEVICE_TO_HOST,
                new byte[1] { 0x0B },
                0,
                idm_TPDMODE.DEVICE_STATE_IDLEC),

            new idc_TPDCMD_PARAM(
                "TPDCMD_MODE_SETUP_1",
                idc_TPDCMD_DIRECTION.DEVICE_TO_HOST,
                new byte[1] { 0x0D },
                300,
                idm_TPDMODE.DEVICE_STATE_IDLE),
            new idc_TPDCMD_PARAM(
                "TPDCMD_MODE_SETUP_2",
                idc_TPDCMD_DIRECTION.DEVICE_TO_HOST,
                new byte[1] { 0x0E },
                300,
                idm_TPDMODE.DEVICE_STATE_IDLE),

            new idc_TPDCMD_PARAM(
                "TPDCMD_READ_CORRECT",
                idc_TPDCMD_DIRECTION.HOST_TO_DEVICE,
                new byte[1] { 0x1D },
                0,
                idm_TPDMODE.DEVICE_STATE_IDLE),

            new idc_TPDCMD_PARAM(
                "TPDCMD_MODE_STOP",
                idc_TPDCMD_DIRECTION.DEVICE_TO_HOST,
                new byte[1] { 0x0F },
                0,
                idm_TPDMODE.DEVICE_STATE_STOP),

            new idc_TPDCMD_PARAM(
                "RESET",
                idc_TPDCMD_DIRECTION.DEVICE_TO_HOST,
                new byte[1] { 0x55 },
                (int)idc_TPDCMD_WAIT.CMDWAIT_RESET,
                idm_TPDMODE.DEVICE_STATE_INIT),

            new idc_TPDCMD_PARAM(
                "GETINFO",
                idc_TPDCMD_DIRECTION.DEVICE_TO_HOST,
                new byte[1] { 0x15 },
                0,
                idm_TPDMODE.DEVICE_STATE_NOSWT),
        };

        /// <summary>
        /// Null until Open creates it and again after Close. The same object is the lock shared by
        /// Read, Open and ExecCommand.
        /// </summary>
        private SerialPort _targetDevice = null;
        /// <summary>
        /// Count returned by the latest port read in ProcessTouchData; its reset-request check
        /// compares it with 4.
        /// </summary>
        private int _rcvLen = 0;
        /// <summary>
        /// Assembly buffer for one report. Byte 0 holds the stat byte and bytes 1 to 4 the
        /// coordinates; the contents persist across ProcessTouchData calls while a pen-down report
        /// is incomplete.
        /// </summary>
        private byte[] _rcvBytes = new byte[(int)(idp_TPDPACKET_SIZE.MAX)];

        /// <summary>
        /// Stat bytes that identify pen-down and pen-up reports. TpdGetDeviceInfo replaces them
        /// from the PEID bits of the GETINFO flags byte, or sets the 00 variants in digital mode,
        /// so packet recognition depends on that query having run.
        /// </summary>
        private byte _peid_up = TPDPACKET_STAT.TP_STAT_UP_00;
        private byte _peid_down = TPDPACKET_STAT.TP_STAT_DOWN_00;

        /// <summary>
        /// Last decoded touch. Pen-up results reuse its X and Y, and its STAT decides whether a
        /// pen-up is reported as TP_STAT_SAUP.
        /// </summary>
        private TPDPACKET _lastPacket = new TPDPACKET(TPDPACKET_STAT.TP_STAT_UP_00, 0, 0);

        /// <summary>
        /// Registry entry whose SerialPortName matched the port, set by TpdRegistryConfiguration.
        /// Its UsefulFlag gates Open, and its PowerSupply flag decides whether a reset raises DTR
        /// and RTS.
        /// </summary>
        private RegistryRap.SerialRegistryRapper _regdata = null;
        /// <summary>
        /// Cached device mode byte. It is updated after every table command whose AfterState is not
        /// NOSWT and overwritten with the first GETINFO reply byte in DMC mode; DEVICE_GETSTATE
        /// reports it.
        /// </summary>
        private byte _nowDeviceMode;

        /// <summary>更に受信するバイトがある</summary>
        private bool _readMoreByte = false;
        /// <summary>受信済バイト数</summary>
        private int _readingByteCount = 0;
        /// <summary>ペンダウン中のメッセージ受信を開始したtick値</summary>
        private long _beforeTick = 0;

        /// <summary>オブジェクト同期用</summary>
        private static readonly object syncObject = new object();
        #endregion

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SerialTouchPanel()
        {
            // Construction only calls RegistryManager.WriteKey and logs when it reports failure; a
            // null manager skips the call, and no port is created until Open.
            RegistryManager manager = RegistryManager.GetInstance();
            if (manager != null && !manager.WriteKey())
            {
                Utility.SDRLog("DriverVersion write error.[{0}]");
            }
        }

        /// <summary>
        /// デバックログ出力(連続出力を抑止するため通常は使用しない・開発用)
        /// </summary>
        /// <param name="level"></param>
        /// <param name="m"></param>
        /// <param name="args"></param>
        private static void DebugLog(string level, string m, params object[] args)
        {
        }

        /// <summary>
        /// シリアルデバイス使用可否取得
        /// </summary>
        public bool IsOpen
        {
            get
            {
                try
                {
                    // A port counts as open only when Open has created it and the SerialPort
                    // reports IsOpen; after Close the field is null, so this returns false.
                    if (_targetDevice!=null && _targetDevice.IsOpen)
                    {
                        return true;
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    Utility.SDRLog("port available check error.[{0}:{1}]", _targetDevice.PortName, ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// シリアルデータ受信処理
        /// </summary>
        /// <returns>受信したパケット値NULLは受信なし</returns>
        public TPDPACKET Read()
        {
            // Each call handles at most one report and returns null when nothing complete is
            // available, including while a pen-down report is only partly received. Holding the
            // port lock keeps these reads from taking bytes in the middle of an ExecCommand
            // exchange. If the port was never opened, locking the null reference throws and the
            // catch returns null.
            TPDPACKET rcv = null;

            try
            {
                lock (_targetDevice)
                {
                    rcv = ProcessTouchData();
                }
            }
            catch
            {
                rcv = null;
            }
            return rcv;
        }

        /// <summary>
        /// デバイスオープン
        /// </summary>
        /// <param name="PortName"></param>
        /// <returns></returns>
        public bool Open(string PortName, bool noRetry)
        {
            try
            {
                Utility.SDRLog("Serial port open request.[{0}]", PortName);
                // The ini file is reloaded on every Open, so the log level and flow control
                // reflect its current contents.
                GlobalCommon.IniData.IniManager.GetInstance().ReloadIni();

                // LogLevel設定
                if (Utility.IsDebug())
                {
                    // When Utility.IsDebug reports true, the debug level is used and the ini
                    // LogLevel is not read.
                    Utility.loglevel = Utility.LogLevel.Dbg;
                }
                else
                {
                    // Enum.Parse is case-insensitive here. An ini value that names no LogLevel
                    // member throws, and the general catch makes Open return false.
                    Utility.loglevel = (Utility.LogLevel)Enum.Parse(typeof(Utility.LogLevel), GlobalCommon.IniData.IniManager.GetInstance().LogLevel, true);
                }

                // レジストリの値でログレベルを再設定
                RegistryManager manager = RegistryManager.GetInstance();
                // A loaded registry LogLevel of exactly 100 adds the Info flag to the level chosen
                // above, and any other loaded value removes it. If LoadKey fails, the level from
                // the ini file stands.
                if (manager.LoadKey())
                {
                    if (100 == manager.LogLevel) //100であること
                    {
                        Utility.loglevel |= GlobalCommon.GlobalFunction.Utility.LogLevel.Info;
                    }
                    else //0~99に範囲で選択させる方法が本当は良いが、INIファイルをすでにいじっているかもしれないので。、、
                    {
                        Utility.loglevel &= ~GlobalCommon.GlobalFunction.Utility.LogLevel.Info;
                    }
                }

                // A second Open on an open port is refused and the existing port stays in use.
                if (IsOpen){
                    Utility.SDRLog("Serial port is already opened.[{0}]", PortName);
                    return false;
                }

                // Capability flags and partial-report state from an earlier session are cleared
                // before the new device is queried.
                _isDeviceOnEEPROM = false;
                _isDigitalMode = false;
                _isHWCalibration = false;
                _readMoreByte = false;
                _readingByteCount = 0;

                Thread.Sleep(100);

                // The SerialPort is created unopened first, because TpdRegistryConfiguration
                // matches registry entries against _targetDevice.PortName. If the registry checks
                // below fail, the object stays assigned but closed, so IsOpen remains false.
                _targetDevice = new SerialPort(PortName);

                // レジストリから該当するレジストリキーの値を取得佐う
                if (!TpdRegistryConfiguration())
                {
                    Utility.SDRLog("Serial registry load failed.[{0}]", PortName);
                    return false;
                }

                // レジストリキー不読込
                if (!_regdata.UsefulFlag)
                {
                    Utility.SDRLog("Serial registry setting is not usage.[{0}:{1}]", _regdata.DeviceNo, PortName);
                    return false;
                }

                // シリアル通信設定
                _targetDevice.BaudRate = ids_DefaultSerialSetting.BaudRate;
                _targetDevice.Parity = ids_DefaultSerialSetting.Parity;
                _targetDevice.DataBits = ids_DefaultSerialSetting.DataBit;
                _targetDevice.StopBits = ids_DefaultSerialSetting.StopBit;
                // The ini FlowControl number is cast straight to Handshake, so it must hold a
                // valid value: 0 None, 1 XOnXOff, 2 RequestToSend, 3 RequestToSendXOnXOff.
                _targetDevice.Handshake = (Handshake)GlobalCommon.IniData.IniManager.GetInstance().FlowControl;
                Utility.DbgLog("Serial Flow Control[{0}]", _targetDevice.Handshake);
                // With both timeouts at 500 ms, a SerialPort read or write that waits longer
                // throws TimeoutException.
                _targetDevice.ReadTimeout = ids_DefaultSerialSetting.TimeOut;
                _targetDevice.WriteTimeout = ids_DefaultSerialSetting.TimeOut;

                // デバイスオープン
                _targetDevice.Open();
                Utility.SDRLog("Serial port open successed.[{0}:{1}]", _regdata.DeviceNo, _regdata.SerialPortName);
                if (IsOpen)
                {
                    // The startup exchange runs under the same lock as Read, so a polling thread
                    // cannot take the reset reply. Stale input is discarded first and then the
                    // device is reset. If the reset is not acknowledged, the port is closed again
                    // and Open fails; noRetry limits the reset to a single attempt.
                    lock (_targetDevice)
                    {
                        // シリアル受信バッファをクリア
                        DisposalSerialBuffer();

                        // デバイスリセットコマンド送信
                        if (!TpdDeviceReset(noRetry))
                        {
                            _targetDevice.Close();
                            return false;
                        }

                        // デバイス情報取得コマンド送信
                        TpdGetDeviceInfo();
                        // The GETINFO result is not checked. Setting _lastPacket to the pen-up id
                        // it produced means a pen-up byte that arrives before any pen-down is
                        // reported as TP_STAT_SAUP.
                        _lastPacket.STAT = _peid_up;
                    }
                }
                // If the port does not report open after Open(), the setup block is skipped and
                // false is returned.
                return IsOpen;
            }
            catch (IOException ex)
            {
                Utility.SDRLog("IOException:SerialPort Open.[{0}]", ex.Message);
                return false;
            }
            catch (Exception e)
            {
                Utility.SDRLog("Exception:SerialPort Open.[{0}{1}]", e.Message, e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// デバイスクローズ
        /// </summary>
        /// <returns></returns>
        public bool Close()
        {
            // Returns true even when the port was not open, and the finally block always drops the
            // reference, so the next Open builds a fresh SerialPort. If _regdata is null the log
            // call throws, the catch returns false, and the reference is still cleared.
            try
            {
                if (IsOpen)
                {
                    _targetDevice.Close();
                    Utility.SDRLog("Serial port close succeed.[{0}:{1}]", _regdata.DeviceNo, _regdata.SerialPortName);
                }
                else
                {
                    Utility.SDRLog("Serial port unnecessary.[{0}:{1}]", _regdata.DeviceNo, _regdata.SerialPortName);
                }
                return true;
            }
            catch (Exception e)
            {
                Utility.SDRLog("Exception:SerialPort Close.[{0}{1}]", e.Message, e.StackTrace);
                return false;
            }
            finally
            {
                _targetDevice = null;
            }
        }

        /// <summary>
        /// 受信したタッチデータを読み込み、解釈する
        /// </summary>
        /// <returns>TPDPACKET</returns>
        private TPDPACKET ProcessTouchData()
        {
            // The first byte read is matched against the current pen-down id, the pen-up id and
            // the reset-request stat. A pen-down needs four more bytes, which may arrive over
            // several calls, so the partial state lives in _readMoreByte, _readingByteCount and
            // _beforeTick until FinishTouchData clears it. The result is null when no byte is
            // waiting, when a pen-down is still incomplete, or when the stat byte is unknown.
            TPDPACKET result = null;

            try
            {
                if (_readMoreByte)
                {
                    // DateTime ticks are 100 ns, so 1,000,000 ticks is 100 ms since the last
                    // partial read. A pen-down left incomplete that long ends one of two ways: if
                    // its last received byte is the reset stat it is returned as a reset packet,
                    // otherwise it is abandoned so the next byte starts a new report.
                    if (Math.Abs(DateTime.Now.Ticks - _beforeTick) > 1000000) //経過時間が100ms
                    {
                        if (_readingByteCount > 0 && _rcvBytes[_readingByteCount - 1] == TPDPACKET_STAT.TP_STAT_RESETREQUEST)
                        {
                            DebugLog("info", "ProcessTouchData 実は、リセットコマンドでした　その１");
                            result = new TPDPACKET(TPDPACKET_STAT.TP_STAT_RESETREQUEST, 0, 0);
                            return FinishTouchData(result);
                        }
                        else
                        {
                            DebugLog("info", "ProcessTouchData 受信バッファクリア{5}[0x{0},0x{1},0x{2},0x{3},0x{4}]",
                            _rcvBytes[0].ToString("X02"), _rcvBytes[1].ToString("X02"), _rcvBytes[2].ToString("X02"), _rcvBytes[3].ToString("X02"), _rcvBytes[4].ToString("X02"), _readingByteCount);
                            _readMoreByte = false;
                            _readingByteCount = 0;
                            _beforeTick = 0;
                        }
                    }
                }

                // With nothing waiting, the call sleeps 1 ms so a tight polling loop yields the
                // CPU, and the partial state is kept for a later call to resume.
                if (_targetDevice.BytesToRead == 0)
                {
                    System.Threading.Thread.Sleep(1);
                    return null;
                }

                // A new report starts with a one-byte read of the stat byte into _rcvBytes[0].
                // When resuming, nothing is read here; the stat byte left in _rcvBytes[0] by the
                // earlier call routes control back into the pen-down branch.
                if (!_readMoreByte)
                {
                    _rcvLen = _targetDevice.Read(_rcvBytes, 0, 1);
                    if (_rcvLen == 0)
                    {
                        // 受信データ無し
                        return null;
                    }
                }

                if (_rcvBytes[0] == _peid_down)
                {
                    // ペンダウン開始
                    DebugLog("info", "ProcessTouchData ペンダウンstart[0x{0},0x{1},0x{2},0x{3},0x{4}]",
                    _rcvBytes[0].ToString("X02"), _rcvBytes[1].ToString("X02"), _rcvBytes[2].ToString("X02"), _rcvBytes[3].ToString("X02"), _rcvBytes[4].ToString("X02"));
                    // A new pen-down asks for 4 bytes at offset 1, and a resumed one asks for the
                    // rest at offset _readingByteCount. Example: the first call gets the stat byte
                    // plus 2 coordinate bytes, so _readingByteCount becomes 3; the next call
                    // requests 5 - 3 = 2 bytes at offset 3.
                    int reqCount = _readMoreByte ? (int)idp_TPDPACKET_SIZE.MAX - _readingByteCount : (int)idp_TPDPACKET_SIZE.DOWN - 1;
                    _rcvLen = _targetDevice.Read(_rcvBytes, (_readMoreByte ? _readingByteCount : 1), reqCount);
                    // SerialPort.Read returns once some bytes are available, so fewer than
                    // requested is normal when the device sends slowly. The count is accumulated,
                    // the time of this partial read is stored, and null is returned so the caller
                    // polls again instead of blocking.
                    if (_rcvLen < reqCount)
                    {
                        //CPUが高負荷になった場合に座標データの読み出しが途中で終了してしまう件の対策。
                        if (_readMoreByte)
                        {
                            _readingByteCount += _rcvLen;
                        }
                        else
                        {
                            _readingByteCount = _rcvLen + 1;
                            _readMoreByte = true;
                        }
                        DebugLog("info", "ProcessTouchData ペンダウンend 座標データ足らない {5} [0x{0},0x{1},0x{2},0x{3},0x{4}]",
                        _rcvBytes[0].ToString("X02"), _rcvBytes[1].ToString("X02"), _rcvBytes[2].ToString("X02"), _rcvBytes[3].ToString("X02"), _rcvBytes[4].ToString("X02"), _readingByteCount);
                        _beforeTick = (System.DateTime.Now).Ticks;
                        return null; //こうしないと、送信時間の遅い、Digitalマウスにしたとき、ペンダウン通知後、座標を取れていない状態で　オープンが必要になってしまう。
                    }
                    
                    //リセットコマンドも5バイトなので、最後のバイトが0x12なら時間をチェックしてみる。
                    if( _rcvLen != 4 && _rcvBytes[4] == TPDPACKET_STAT.TP_STAT_RESETREQUEST ) 
                    {
                        DebugLog("info", "ProcessTouchData リセットコマンドかも？？？？{0}", _beforeTick);
                        if (Math.Abs(DateTime.Now.Ticks - _beforeTick) > 1000000) //経過時間が100ms
                        {
                            DebugLog("info", "ProcessTouchData 実は、リセットコマンドでした　その２");
                            result = new TPDPACKET(TPDPACKET_STAT.TP_STAT_RESETREQUEST, 0, 0);
                            return FinishTouchData(result);
                        }
                    }
                    
                    _lastPacket.STAT = _rcvBytes[0];
                    // Coordinates are big-endian 16-bit values: bytes 0x01 0x2C give X = 300, and
                    // bytes 0x03 0x99 give Y = 921.
                    _lastPacket.X = (ushort)((_rcvBytes[1] << 8) | (_rcvBytes[2] & 0xFF));
                    _lastPacket.Y = (ushort)((_rcvBytes[3] << 8) | (_rcvBytes[4] & 0xFF));
                    // _lastPacket keeps this stat and these coordinates for later pen-up results.
                    // The caller gets the object returned by MemberwiseClone, whose STAT
                    // FinishTouchData may still normalise.
                    result = _lastPacket.MemberwiseClone();
                    DebugLog("info", "ProcessTouchData ペンダウンend 正常[0x{0},0x{1},0x{2},0x{3},0x{4}]",
                    _rcvBytes[0].ToString("X02"), _rcvBytes[1].ToString("X02"), _rcvBytes[2].ToString("X02"), _rcvBytes[3].ToString("X02"), _rcvBytes[4].ToString("X02"));
                }
                else if (_rcvBytes[0] == _peid_up)
                {
                    // ペンリリース開始
                    DebugLog("info", "ProcessTouchData ペンアップstart[0x{0}]", _rcvBytes[0].ToString("X02"));
                    // A pen-up report has no coordinates, so the result carries the last pen-down
                    // X and Y from _lastPacket. If the previous result was also a pen-up, or the
                    // session has just opened, STAT becomes TP_STAT_SAUP; otherwise it is the
                    // pen-up id.
                    result = _lastPacket.MemberwiseClone();
                    if (_lastPacket.STAT == _peid_up && _rcvBytes[0] == _peid_up)
                    {
                        result.STAT = TPDPACKET_STAT.TP_STAT_SAUP;
                    }
                    else
                    {
                        result.STAT = _peid_up;
                    }
                    // Recording pen-up here is what turns a second consecutive pen-up into
                    // TP_STAT_SAUP.
                    _lastPacket.STAT = _peid_up;
                    DebugLog("info", "ProcessTouchData ペンアップend[0x{0}]", _rcvBytes[0].ToString("X02"));

                }
                else if (_rcvBytes[0] == TPDPACKET_STAT.TP_STAT_RESETREQUEST)
                {
                    // リセット
                    DebugLog("info", "ProcessTouchData リセットstart[0x{0}]", _rcvBytes[0].ToString("X02"));
                    // A lone reset-request byte yields a packet with zero coordinates, and
                    // _lastPacket is left unchanged.
                    result = new TPDPACKET(TPDPACKET_STAT.TP_STAT_RESETREQUEST, 0, 0);
                    DebugLog("info", "ProcessTouchData リセットend[0x{0}]", _rcvBytes[0].ToString("X02"));
                }
                else
                {
                    // Unrecognised stat bytes are logged and dropped. result stays null, and
                    // FinishTouchData still clears any partial state.
                    Utility.SDRLog("Unknown touch type.[0x{0}]", _rcvBytes[0].ToString("X02"));
                    DebugLog("info", "ProcessTouchData Unknown  touch type.[0x{0}]", _rcvBytes[0].ToString("X02"));
                }

                return FinishTouchData(result);
            }
            catch (Exception e)
            {
                // An exception, such as a TimeoutException from the coordinate read after 500 ms,
                // is logged and yields null. The partial-read fields keep their values.
                Utility.SDRLog("Exception:ProcessTouchData[{0}{1}]", e.Message, e.StackTrace);
                DebugLog("info", "ProcessTouchData Exception[{0}{1}]", e.Message, e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// 受信結果のステータスを置き換え、受信途中の情報をクリアする
        /// </summary>
        /// <param name="result">受信結果</param>
        /// <returns>TPDPACKET</returns>
        private TPDPACKET FinishTouchData(TPDPACKET result)
        {
            // The PEID variants are normalised to the 00 forms, so callers see one pen-down code
            // and one pen-up code whichever of the four ids the device uses. TP_STAT_SAUP, reset
            // and other codes pass through unchanged.
            if (result != null)
            {
                switch (result.STAT)
                {
                    case TPDPACKET_STAT.TP_STAT_DOWN_01:  // ペンダウン中の何らかの情報通知は、ペンダウンに置き換える
                    case TPDPACKET_STAT.TP_STAT_DOWN_10:
                    case TPDPACKET_STAT.TP_STAT_DOWN_11:
                        result.STAT = TPDPACKET_STAT.TP_STAT_DOWN_00;
                        break;
                    case TPDPACKET_STAT.TP_STAT_UP_01:  // ペンアップ中の何らかの情報通知は、ペンアップに置き換える
                    case TPDPACKET_STAT.TP_STAT_UP_10:
                    case TPDPACKET_STAT.TP_STAT_UP_11:
                        result.STAT = TPDPACKET_STAT.TP_STAT_UP_00;
                        break;
                    default:
                        break;
                }
            }

            //メッセージを正しく処理できたので、バイト数とか保存データを削除する
            _readMoreByte = false;
            // Every path that returns a decoded report, or drops an unknown byte, ends here, and
            // this is what closes a resumed pen-down sequence.
            _readingByteCount = 0;
            _beforeTick = 0;
            return result;
        }

        /// <summary>
        /// シリアルバッファをクリア
        /// </summary>
        private void DisposalSerialBuffer()
        {
            byte[] dummy;

            try
            {
                // Input is read in 256-byte chunks and discarded until BytesToRead reaches 0,
                // which also consumes bytes that arrive during the loop. Exceptions are logged and
                // swallowed, so callers carry on with whatever input is left.
                if (_targetDevice.BytesToRead > 0)
                {
                    dummy = new byte[256];
                    while (_targetDevice.BytesToRead != 0)
                    {
                        // 受信データが空になるまで全て破棄する
                        _targetDevice.Read(dummy, 0, dummy.Length);
                    }
                }
            }
            catch (Exception e)
            {
                Utility.SDRLog("Exception:DisposalSerialBuffer[{0}{1}]", e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// シリアルデバイスへ同期的にデータを書き込む
        /// </summary>
        /// <param name="buff">書き込みバッファ</param>
        /// <returns>正常終了：TRUE, 異常終了:FALSE</returns>
        private bool SerialWriteSynchronously(byte[] buff)
        {
            try
            {
                // Writes the whole buffer. A write that passes WriteTimeout (500 ms) or otherwise
                // fails on the port is logged and reported as false instead of throwing.
                _targetDevice.Write(buff, 0, buff.Length);
                return true;
            }
            catch (Exception e)
            {
                Utility.SDRLog("Exception:SerialWriteSynchronously[{0}{1}]", e.Message, e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// SerialPort同期データ受信処理
        /// </summary>
        /// <param name="buff">受信バッファ</param>
        /// <param name="offset">受信開始位置</param>
        /// <param name="size">取得したいバイト数</param>
        private int SerialReadSynchronously(ref byte[] buff, int offset, int size)
        {
            // Polls until size bytes have been stored from offset, or TimeOut (500 ms) has passed
            // on Utility's tick counter, and returns how many bytes arrived. A short count is not
            // treated as an error, so callers must check it. Example: a device that sends one byte
            // of a two-byte reply returns 1 after about 500 ms.
            int readCnt = 0;
            int startTick = Utility.GetTickCount_UnsignedHalfCycle();

            try
            {
                while (Utility.ElapseGetTickCountUHC(startTick) < ids_DefaultSerialSetting.TimeOut)
                {
                    if (readCnt >= size)
                    {
                        break;
                    }

                    if (_targetDevice.BytesToRead > 0)
                    {
                        try
                        {
                            // Each read asks only for the bytes still missing and stores them
                            // after those already received. A TimeoutException on one read is
                            // ignored and polling continues until the overall budget runs out.
                            readCnt += _targetDevice.Read(buff, offset + readCnt, size - readCnt);
                        }
                        catch (TimeoutException)
                        {
                        }
                        continue;
                    }

                    Thread.Sleep(ids_DefaultSerialSetting.StimulateWait);
                }
                return readCnt;
            }
            catch (Exception e)
            {
                // Any other exception ends the loop early and returns the bytes gathered so far.
                Utility.SDRLog("Exception:SerialReadSynchronously[{0}{1}]", e.Message, e.StackTrace);
                DebugLog("err", "Exception:SerialReadSynchronously[{0}{1}]", e.Message, e.StackTrace);
                return readCnt;
            }
        }

        /// <summary>
        /// 定義されたコマンドを実行する
        /// </summary>
        /// <param name="CmdIdx">定義されたコマンド</param>
        /// <param name="InBuffer">コマンド情報</param>
        /// <param name="OutBuffer">応答情報</param>
        /// <returns>正常終了：TRUE, 異常終了:FALSE</returns>
        public bool ExecCommand(TPDIOCMD CmdIdx, ref Object InBuffer, out Object OutBuffer)
        {
            // Returns false without touching the device when the port is not open; otherwise the
            // requested operation runs under the port lock. OutBuffer stays null unless the chosen
            // case produces data, and a CmdIdx with no case leaves ret false.
            OutBuffer = null;
            bool ret = false;
            string portName = (_targetDevice != null) ? _targetDevice.PortName : string.Empty;

            Utility.SDRLog("Serial Touch Panel Command Execution.[{0}:{1}]", portName, CmdIdx);
            DebugLog("info", "Serial Touch Panel Command Execution.[{0}:{1}]", portName, CmdIdx);

            if (!IsOpen)
            {
                Utility.SDRLog("Serial device is not available.");
                DebugLog("err", "Serial Touch Panel Command Execution.[{0}:{1}]", portName, CmdIdx);
                return false;
            }

            try
            {
                lock (_targetDevice)
                {
                    switch (CmdIdx)
                    {
                        // MODE_STARTCAL and MODE_STARTRAW both reset the device, configure the
                        // rate and switch to the default correct or raw mode, then refresh the
                        // cached device info; they return true only if both steps succeed.
                        case TPDIOCMD.MODE_STARTCAL:
                            {
                                // 補正モードを開始する
                                ret = TpdDeviceChangeMode(idc_TPDCMD_DEFAULT.TPDCMD_MODE_CORRECT_DEFAULT, true);
                                if (ret)
                                {
                                    // リセットの結果が成功の場合、情報を取得する
                                    ret = TpdGetDeviceInfo();
                                }
                                break;
                            }
                        case TPDIOCMD.MODE_STARTRAW:
                            {
                                // 通常モードを開始する
                                ret = TpdDeviceChangeMode(idc_TPDCMD_DEFAULT.TPDCMD_MODE_RAW_DEFAULT, true);
                                if (ret)
                                {
                                    // リセットの結果が成功の場合、情報を取得する
                                    ret = TpdGetDeviceInfo();
                                }
                                break;
                            }
                        // MODE_RESET restores the kind of mode that the last successful switch
                        // chose, using _isHWCalibration. No info refresh follows.
                        case TPDIOCMD.MODE_RESET:
                            {
                                // リセットする
                                ret = TpdDeviceChangeMode(
                                    _isHWCalibration ? idc_TPDCMD_DEFAULT.TPDCMD_MODE_CORRECT_DEFAULT : idc_TPDCMD_DEFAULT.TPDCMD_MODE_RAW_DEFAULT,
                                    true);
                                break;
                            }
                        // REGISTRY_RELOAD only re-reads the registry into _regdata; the port
                        // settings are not changed.
                        case TPDIOCMD.REGISTRY_RELOAD:
                            {
                                // レジストリデータ取得
                                ret = TpdRegistryConfiguration();
                                break;
                            }
                        case TPDIOCMD.CALIBRATION_SETUP:
                            {
                                // Calibration commands do nothing and return false when the last
                                // GETINFO reported no EEPROM, which includes every time it
                                // reported digital mode.
                                if (_isDeviceOnEEPROM)
                                {
                                    // キャリブレーションをセットアップする
                                    ret = TpdDeviceSetupCalibration();
                                }
                                break;
                            }
                        case TPDIOCMD.CALIBRATION_SETUP_MANUAL:
                            {
                                if (_isDeviceOnEEPROM)
                                {
                                    // InBuffer must be exactly TPD_EEPROM_LOAD_DATA, since the
                                    // check compares GetType for equality rather than testing
                                    // assignability; anything else leaves ret false.
                                    if(InBuffer != null &&  InBuffer.GetType() == typeof(W32Struct.TPD_EEPROM_LOAD_DATA))
                                    {
                                        W32Struct.TPD_EEPROM_LOAD_DATA data = (W32Struct.TPD_EEPROM_LOAD_DATA)InBuffer;
                                        // 手動キャリブレーションをセットアップする
                                        ret = TpdDeviceSetupCalibrationManual(ref data);
                                    }
                                }
                                break;
                            }
                        case TPDIOCMD.CALIBRATION_LOAD:
                            {
                                if (_isDeviceOnEEPROM)
                                {
                                    // 現在のEEPROMエリアのキャリブレーションデータを取得する
                                    W32Struct.TPD_EEPROM_LOAD_DATA calData;
                                    // ret takes the load result inside the condition, and
                                    // OutBuffer is filled only on success.
                                    if (ret = TpdDeviceLoadCalibration(out calData))
                                    {
                                        OutBuffer = calData;
                                    }
                                }
                                break;
                            }
                        case TPDIOCMD.DEVICE_GETINFO:
                            {
                                // デバイス情報を取得する
                                TPD_DEVINFO devInfo;
                                // DEVICE_GETINFO reports cached flags only; nothing is sent to the
                                // device.
                                if (ret = TpdSendDeviceInfo(out devInfo))
                                {
                                    OutBuffer = devInfo;
                                }
                                break;
                            }
                        case TPDIOCMD.DEVICE_GETSTATE:
                            {
                                // デバイス状態を取得する
                                ret = TpdGetDeviceInfo();
                                if (ret) 
                                {
                                    // The mode byte is shifted into the high byte of X, e.g. mode
                                    // 0x31 gives X = 0x3100, and Y is 0.
                                    OutBuffer = new TPDPACKET(TPDPACKET_STAT.TP_STAT_PANELINFO, (ushort)(_nowDeviceMode << 8), 0);
                                }
                                break;
                            }
                        // SEND_COMMAND passes InBuffer to the device as raw bytes through
                        // TpdSendCommand.
                        case TPDIOCMD.SEND_COMMAND:
                            {
                                // デバイスにコマンドを送信する
                                ret = TpdSendCommand(ref InBuffer, out OutBuffer);
                                break;
                            }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions, including a failed cast in SEND_COMMAND, are logged, and the method
                // returns whatever ret held when the exception was thrown.
                Utility.SDRLog("Exception:ExecCommand[{0}{1}]", e.Message, e.StackTrace);
                DebugLog("err", "Exception:ExecCommand[{0}{1}]", e.Message, e.StackTrace);
            }

            Utility.SDRLog("Serial Touch Panel Command Execution end.[{0}:{1}={2}]", _targetDevice.PortName, CmdIdx, ret);
            return ret;
        }

        /// <summary>
        /// デバイスコマンドを送信する同期処理
        /// </summary>
        /// <param name="CommandIndex">コマンドテーブル上のインデックス</param>
        /// <param name="ExtBuffer">送信コマンドに連続して書き込む内容(任意)</param>
        /// <returns>
        /// 実行結果
        /// エラー時は、共通エリアのCMDRESULT_NAK値が、
        /// 正常実行時は実行結果の下位バイトで、IS_NAK_RESULT か IS_ACK_RESULTで詳細判定できる
        /// </returns>
        private short TpdCommandExecution(idc_TPDCMD CommandIndex, byte[] ExtBuffer)
        {
            // The stale-input flush happens only when a reply is expected. Then the command bytes
            // and any ExtBuffer payload are written, AfterCommandWait elapses, up to two reply
            // bytes are read and _nowDeviceMode is updated. HOST_TO_DEVICE commands read nothing
            // and return CMDRESULT_ACK whenever the writes succeed.
            idc_TPDCMD_PARAM cmdInf = idc_CommandTable[(int)CommandIndex];
            short retValue = idc_TPDCMD_RESULT.CMDRESULT_ACK;
            byte[] cmdResult;
            int rcvLen;

            try
            {
                // 受信バッファのクリア
                if (cmdInf.Direction == idc_TPDCMD_DIRECTION.DEVICE_TO_HOST)
                {
                    // Flushing before the write keeps leftover touch bytes from being read as this
                    // command's reply.
                    DisposalSerialBuffer();
                }

                // コマンド送信
                if (!SerialWriteSynchronously(cmdInf.Command))
                {
                    Utility.SDRLog("Serial command write failed.[{0}:{1}]", _targetDevice.PortName, CommandIndex);
                    DebugLog("err", "Serial command write failed.[{0}:{1}]", _targetDevice.PortName, CommandIndex);
                    return idc_TPDCMD_RESULT.CMDRESULT_NAK;
                }

                // 送信データを書き込む
                if (ExtBuffer != null)
                {
                    if (!SerialWriteSynchronously(ExtBuffer))
                    {
                        Utility.SDRLog("Serial command extend write failed.[{0}:{1}]", _targetDevice.PortName, CommandIndex);
                        DebugLog("err", "Serial command extend write failed.[{0}:{1}]", _targetDevice.PortName, CommandIndex);
                        return idc_TPDCMD_RESULT.CMDRESULT_NAK;
                    }
                }

                // In the table only SETUP_1 and SETUP_2 (300 ms) and RESET (60 ms) have a nonzero
                // wait.
                if (cmdInf.AfterCommandWait != 0)
                {
                    System.Threading.Thread.Sleep(cmdInf.AfterCommandWait);
                }

                // 応答がある場合、結果を取得する
                if (cmdInf.Direction == idc_TPDCMD_DIRECTION.DEVICE_TO_HOST)
                {
                    // The reply buffer starts zeroed, so when one byte arrives the second stays
                    // 0x00. A lone 0x06 becomes 0x0600 (ACK) and a lone 0x15 becomes 0x1500 (NAK).
                    // No byte within 500 ms is reported as CMDRESULT_NAK.
                    cmdResult = new byte[2] { 0x00, 0x00 };
                    rcvLen = this.SerialReadSynchronously(ref cmdResult, 0, cmdResult.Length);
                    if (rcvLen < 1)
                    {
                        Utility.SDRLog("Serial return value read length is null.[{0}:{1}]", _targetDevice.PortName, CommandIndex);
                        DebugLog("err", "Serial return value read length is null.[{0}:{1}]", _targetDevice.PortName, CommandIndex);
                        return idc_TPDCMD_RESULT.CMDRESULT_NAK;
                    }
                    else
                    {
                        DebugLog("debug info", "SerialReadSynchronously return CmdRet [{0}][{1}]", cmdResult[0], cmdResult[1]);
                        idc_COMMAND_RESUT.GetInstance().SetResult(CommandIndex, ByteArr2Short(cmdResult));
                        if (!idc_TPDCMD_RESULT.IS_ACK_RESULT(cmdResult))
                        {
                            Utility.SDRLog("Serial command return is NAK.[{0}:{1}(detail=0x{2})]",
                                _targetDevice.PortName,
                                CommandIndex,
                                idc_TPDCMD_RESULT.GetNAKReason(cmdResult).ToString("X02"));
                            DebugLog("err", "Serial command return is NAK.[{0}:{1}(detail=0x{2})]",
                                _targetDevice.PortName,
                                CommandIndex,
                                idc_TPDCMD_RESULT.GetNAKReason(cmdResult).ToString("X02"));
                        }
                        // The combined reply is returned for both ACK and NAK; callers decide with
                        // IS_ACK_RESULT and GetNAKReason.
                        retValue = ByteArr2Short(cmdResult);
                    }
                }

                // This runs after both ACK and NAK replies, so the cached mode follows the table
                // even when the device refused the command.
                if (cmdInf.AfterState != idm_TPDMODE.DEVICE_STATE_NOSWT)
                {
                    _nowDeviceMode = cmdInf.AfterState;
                }
                return retValue;
            }
            catch (Exception e)
            {
                // Exceptions map to CMDRESULT_NAK, whose reason byte is 0x00.
                Utility.SDRLog("Exception:TpdCommandExecution[{0}{1}]", e.Message, e.StackTrace);
                DebugLog("err", "Exception:TpdCommandExecution[{0}{1}]", e.Message, e.StackTrace);
                return idc_TPDCMD_RESULT.CMDRESULT_NAK;
            }
        }

        /// <summary>
        /// 送信データレート設定
        /// </summary>
        /// <param name="isInitEEPROM">FALSE:なし, TRUE:成功の場合初期キャリブレーションデータを登録する</param>
        /// <returns>処理結果</returns>
        private bool TpdRateConfiguration(bool isInitEEPROM)
        {
            short retValue;
            W32Struct.TPD_EEPROM_LOAD_DATA initData;

            try
            {
                // Sends the default rate command, TPDCMD_S_RATE_150. A refusal is tolerated in two
                // cases: digital mode with reason EEPROM-empty, and any refusal in DMC mode; other
                // refusals fail. Example: a 0x1502 reply returns false in digital mode but
                // continues in DMC mode.
                retValue = TpdCommandExecution(idc_TPDCMD_DEFAULT.TPDCMD_S_RATE_DEFAULT, null);
                if (!idc_TPDCMD_RESULT.IS_ACK_RESULT(retValue))
                {
                    // データーレートの設定が失敗した場合、原因を強制を無視して処理を続行する場合がある[OCX#10436]
                    if (_isDigitalMode && idc_TPDCMD_RESULT.GetNAKReason(retValue) == idc_TPDCMD_RESULT.CMDRESULT_NAK_EEPROMEMPTY)
                    {
                        Utility.SDRLog("Serial rate setting command failed.But digital mode and EEPROM empty pattern is safe.");
                    }
                    else if (!_isDigitalMode)
                    {
                        Utility.SDRLog("Serial rate setting command failed.But DMC mode rate setting error is ignore.");
                    }
                    else
                    {
                        Utility.SDRLog("Serial rate setting NAK result return.[{0}:0x{1}]", _targetDevice.PortName, idc_TPDCMD_RESULT.GetNAKReason(retValue).ToString("X02"));
                        return false;
                    }

                    // With isInitEEPROM set and an EEPROM-empty refusal, a four-point table is
                    // written whose points pair 102 and 921 on each axis, with raw values equal to
                    // calibrated ones; its result is ignored. The calibration writer calls this
                    // method with false, so the two do not keep calling each other.
                    if (isInitEEPROM && idc_TPDCMD_RESULT.GetNAKReason(retValue) == idc_TPDCMD_RESULT.CMDRESULT_NAK_EEPROMEMPTY)
                    {
                        initData = new W32Struct.TPD_EEPROM_LOAD_DATA();
                        initData.PointNum = 4;
                        initData.RAW_X = new ushort[] { 102, 921, 102, 921 };
                        initData.RAW_Y = new ushort[] { 102, 102, 921, 921 };
                        initData.CAL_X = new ushort[] { 102, 921, 102, 921 };
                        initData.CAL_Y = new ushort[] { 102, 102, 921, 921 };
                        TpdDeviceSetupCalibrationManual(ref initData);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Utility.SDRLog("Exception:TpdRateConfiguration[{0}{1}]", e.Message, e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// デバイスモード変更
        /// </summary>
        /// <param name="cmd">変更する動作モード</param>
        /// <param name="reset">リセットする</param>
        /// <returns>処理結果</returns>
        private bool TpdDeviceChangeMode(idc_TPDCMD cmd, bool reset)
        {
            bool isCallibrateMode;
            short retValue;

            // Only the three raw and three correct mode commands are accepted; any other value
            // returns false before the device is touched. The order that follows is an optional
            // reset, then rate configuration (allowed to seed an empty EEPROM), then the mode
            // command.
            switch (cmd)
            {
                case idc_TPDCMD.TPDCMD_MODE_RAW_1:
                case idc_TPDCMD.TPDCMD_MODE_RAW_2:
                case idc_TPDCMD.TPDCMD_MODE_RAW_3:
                    isCallibrateMode = false;
                    break;
                case idc_TPDCMD.TPDCMD_MODE_CORRECT_1:
                case idc_TPDCMD.TPDCMD_MODE_CORRECT_2:
                case idc_TPDCMD.TPDCMD_MODE_CORRECT_3:
                    isCallibrateMode = true;
                    break;
                default:
                    return false;
            }

            try
            {
                // デバイスリセット
                if (reset && !TpdDeviceReset(false))
                {
                    Utility.SDRLog("Serial reset command failed.[{0}]", _targetDevice.PortName);
                    DebugLog("TpdDeviceChangeMode", "Serial reset command failed.[{0}]", _targetDevice.PortName);
                    return false;
                }

                // データレート設定
                if (!TpdRateConfiguration(true))
                {
                    Utility.SDRLog("Serial rate setting command failed.[{0}]", _targetDevice.PortName);
                    return false;
                }

                // モード変更
                retValue = TpdCommandExecution(cmd, null);
                // Mode commands are HOST_TO_DEVICE, so this check fails only when writing the
                // command byte fails or an exception occurs.
                if (!idc_TPDCMD_RESULT.IS_ACK_RESULT(retValue))
                {
                    Utility.SDRLog("Serial data mode NAK result return.[{0}:0x{1}]", _targetDevice.PortName, idc_TPDCMD_RESULT.GetNAKReason(retValue).ToString("X02"));
                    return false;
                }

                // モード切り替えが成功した場合 現在のモード情報を変更する
                _isHWCalibration = isCallibrateMode;
                return true;
            }
            catch (Exception e)
            {
                Utility.SDRLog("Exception:TpdDeviceChangeMode[{0}{1}]", e.Message, e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// デバイス設定
        /// </summary>
        /// <returns>処理結果</returns>
        private bool TpdRegistryConfiguration()
        {
            bool isMatch;
            int deviceNo;

            try
            {
                // Registry device numbers 0 to 3 are tried in order, and the first whose
                // SerialPortName equals the port's name wins; entries that fail to load are
                // skipped. _targetDevice must exist, since its PortName is the key.
                isMatch = false;
                for (deviceNo = 0; deviceNo < 4; deviceNo++)
                {
                    _regdata = new RegistryRap.SerialRegistryRapper(deviceNo);
                    if (!_regdata.LoadRegistry())
                    {
                        Utility.SDRLog("Registry load error.[{0}:{1}]", deviceNo, _targetDevice.PortName);
                        continue;
                    }

                    if (_regdata.SerialPortName == _targetDevice.PortName)
                    {
                        isMatch = true;
                        break;
                    }
                }

                if (isMatch)
                {
                    Utility.SDRLog("Registry key detect![{0}:{1}]", _regdata.DeviceNo, _targetDevice.PortName);
                }
                else
                {
                    Utility.SDRLog("Registry key not detect![{0}]", _targetDevice.PortName);
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Utility.SDRLog("Exception:TpdRegistryConfiguration[{0}{1}]", e.Message, e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// デバイスキャリブレーションセットアップ
        /// </summary>
        /// <returns>処理結果</returns>
        private bool TpdDeviceSetupCalibration()
        {
            idc_TPDCMD cmd;
            byte pointNumX = 0, pointNumY = 0;
            List<byte> sendBytes = new List<byte>();
            RegistryRap.RegistryRapper tempReg;
            int execCnt = 0;

            int pointCnt;
            short rcvValue;

            try
            {
                // The registry is re-read first so the calibration written reflects its current
                // contents. Then FullCopy copies it into a new wrapper, and those coordinates are
                // checked before anything is sent.
                if (!TpdRegistryConfiguration())
                {
                    Utility.SDRLog("TpdRegistryConfiguration error.[{0}]", _targetDevice.PortName);
                    DebugLog("err", "TpdRegistryConfiguration error.[{0}]", _targetDevice.PortName);
                    return false;
                }

                // 初期化対象のレジストリの書き込みを行う
                tempReg = new RegistryRap.SerialRegistryRapper(0);
                if (!_regdata.FullCopy(ref tempReg, false))
                {
                    Utility.SDRLog("Registry copy failed.[{0}]", _targetDevice.PortName);
                    DebugLog("err", "Registry copy failed.[{0}]", _targetDevice.PortName);
                    return false;
                }

                // EEPROMへ保管する座標の整合性チェック
                if (!tempReg.CoordinatesCheck())
                {
                    Utility.SDRLog("Check calibration point error.[{0}]", _targetDevice.PortName);
                    DebugLog("err", "Check calibration point error.[{0}]", _targetDevice.PortName);
                    return false;
                }

                // The point count picks the command and grid header: 4 points send SETUP_1 with a
                // 2 by 2 header, 9 points send SETUP_1 with 3 by 3, and 5 points send SETUP_2 with
                // no header; any other count fails. The count comes from _regdata, and the
                // coordinates from tempReg.
                pointCnt = _regdata.PointCount;
                switch (pointCnt)
                {
                    case 4:
                    {
                        cmd = idc_TPDCMD.TPDCMD_MODE_SETUP_1;
                        pointNumX = 2;
                        pointNumY = 2;
                        break;
                    }
                    case 5:
                    {
                        cmd = idc_TPDCMD.TPDCMD_MODE_SETUP_2;
                        break;
                    }
                    case 9:
                    {
                        cmd = idc_TPDCMD.TPDCMD_MODE_SETUP_1;
                        pointNumX = 3;
                        pointNumY = 3;
                        break;
                    }
                    default:
                    {
                        Utility.SDRLog("Unsupported calibration point count.[{0}:{1}]", _targetDevice.PortName, _regdata.PointCount);
                        DebugLog("err", "Unsupported calibration point count.[{0}:{1}]", _targetDevice.PortName, _regdata.PointCount);
                        return false;
                    }
                }

                // キャリブレーションデータを連結
                if (cmd == idc_TPDCMD.TPDCMD_MODE_SETUP_1)
                {
                    // The payload is the optional X and Y grid counts, then 8 bytes per point
                    // (capture X, capture Y, expect X, expect Y, each big-endian), then four
                    // trailing bytes. Example: 4 points give 2 + 32 + 4 = 38 bytes, and 921 is
                    // sent as 0x03 0x99.
                    sendBytes.Add(pointNumX);
                    sendBytes.Add(pointNumY);
                }
                // At most 9 points are packed, whatever PointCount says.
                for (int pointNo = 0; pointNo < tempReg.PointCount && pointNo < 9; pointNo++)
                {
                    sendBytes.Add((byte)((tempReg.CalibPt_CaptureX[pointNo] >> 8) & 0xFF));
                    sendBytes.Add((byte)((tempReg.CalibPt_CaptureX[pointNo]) & 0xFF));
                    sendBytes.Add((byte)((tempReg.CalibPt_CaptureY[pointNo] >> 8) & 0xFF));
                    sendBytes.Add((byte)((tempReg.CalibPt_CaptureY[pointNo]) & 0xFF));
                    sendBytes.Add((byte)((tempReg.CalibPt_ExpectX[pointNo] >> 8) & 0xFF));
                    sendBytes.Add((byte)((tempReg.CalibPt_ExpectX[pointNo]) & 0xFF));
                    sendBytes.Add((byte)((tempReg.CalibPt_ExpectY[pointNo] >> 8) & 0xFF));
                    sendBytes.Add((byte)((tempReg.CalibPt_ExpectY[pointNo]) & 0xFF));
                }
                sendBytes.Add(0x03); //デジタルモードのとき設定するクロック。　デジタルでないとき、設定しても反映されない。
                sendBytes.Add(0xFF);
                sendBytes.Add(0x03); //デジタルモードのとき設定するレート。　デジタルでないとき、設定しても反映されない。
                sendBytes.Add(0xFF);

                // Up to 5 attempts, each running a reset, rate setup without EEPROM seeding, the
                // setup command (300 ms wait before its reply is read) and a GETINFO refresh. In a
                // do-while loop, continue jumps to the condition, so every failed step still uses
                // up an attempt, and the fifth failure returns false.
                do
                {
                    if (!TpdDeviceReset(false))
                    {
                        Utility.SDRLog("Serial reset command failed.({0}/{1})[{2}]", execCnt + 1, 5, _targetDevice.PortName);
                        DebugLog("TpdDeviceSetupCalibration", "Serial reset command failed.({0}/{1})[{2}]", execCnt + 1, 5, _targetDevice.PortName);
                        continue;
                    }

                    if (!TpdRateConfiguration(false))
                    {
                        Utility.SDRLog("Serial rate setting command failed.({0}/{1})[{2}]", execCnt + 1, 5, _targetDevice.PortName);
                        DebugLog("err", "Serial rate setting command failed.({0}/{1})[{2}]", execCnt + 1, 5, _targetDevice.PortName);
                        continue;
                    }

                    // セットアップコマンドを実行
                    rcvValue = TpdCommandExecution(cmd, sendBytes.ToArray());
                    if (!idc_TPDCMD_RESULT.IS_ACK_RESULT(rcvValue))
                    {
                        Utility.SDRLog("Serial setup calibration NAK result return.[{0}:0x{1}]",_targetDevice.PortName,idc_TPDCMD_RESULT.GetNAKReason(rcvValue).ToString("X02"));
                        DebugLog("err", "Serial setup calibration NAK result return.[{0}:0x{1}]", _targetDevice.PortName, idc_TPDCMD_RESULT.GetNAKReason(rcvValue).ToString("X02"));
                        continue;
                    }
                   
                    // デバイス状態を更新
                    if (!TpdGetDeviceInfo())
                    {
                        Utility.SDRLog("Serial get device Information failed.({0}/{1})[{2}]", execCnt + 1, 5, _targetDevice.PortName);
                        DebugLog("err", "Serial get device Information failed.({0}/{1})[{2}]", execCnt + 1, 5, _targetDevice.PortName);
                        continue;
                    }

                    return true;

                } while (++execCnt < 5);

                return false;
            }
            catch (Exception e)
            {
                Utility.SDRLog("Exception:TpdDeviceSetupCalibration[{0}{1}]", e.Message, e.StackTrace);
                DebugLog("err", "Exception:TpdDeviceSetupCalibration[{0}{1}]", e.Message, e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// 手動キャリブレーションによるデバイスセットアップ
        /// </summary>
        /// <param name="CalibData"></param>
        /// <returns></returns>
        private bool TpdDeviceSetupCalibrationManual(ref W32Struct.TPD_EEPROM_LOAD_DATA CalibData)
        {
            idc_TPDCMD cmd;
            byte pointNumX = 0, pointNumY = 0;
            List<byte> sendBytes = new List<byte>();
            int execCnt = 0;

            int pointCnt;
            short rcvValue;

            try
            {
                // EEPROMへ保管する座標の整合性チェック
                for (int pointNo = 0; pointNo < CalibData.RAW_X.Length; pointNo++)
                {
                    // Every value must be at most 0x3FF (1023). The check covers RAW_X.Length
                    // entries, so RAW_Y, CAL_X and CAL_Y need at least that many.
                    if (CalibData.RAW_X[pointNo] < 0 || 0x3ff < CalibData.RAW_X[pointNo] ||
                        CalibData.RAW_Y[pointNo] < 0 || 0x3ff < CalibData.RAW_Y[pointNo] ||
                        CalibData.CAL_X[pointNo] < 0 || 0x3ff < CalibData.CAL_X[pointNo] ||
                        CalibData.CAL_Y[pointNo] < 0 || 0x3ff < CalibData.CAL_Y[pointNo])
                    {
                        Utility.SDRLog("Check calibration point error.[{0}]", _targetDevice.PortName);
                        return false;
                    }
                }

                // Same point-count mapping and payload layout as the registry-based setup, but the
                // data comes from CalibData. The packing loop uses PointNum, capped at 9, so the
                // arrays need at least that many entries; the four-point default from
                // TpdRateConfiguration gives 38 bytes.
                pointCnt = CalibData.PointNum;
                switch (pointCnt)
                {
                    case 4:
                        {
                            cmd = idc_TPDCMD.TPDCMD_MODE_SETUP_1;
                            pointNumX = 2;
                            pointNumY = 2;
                            break;
                        }
                    case 5:
                        {
                            cmd = idc_TPDCMD.TPDCMD_MODE_SETUP_2;
                            break;
                        }
                    case 9:
                        {
                            cmd = idc_TPDCMD.TPDCMD_MODE_SETUP_1;
                            pointNumX = 3;
                            pointNumY = 3;
                            break;
                        }
                    default:
                        {
                            Utility.SDRLog("Unsupported calibration point count.[{0}:{1}]", _targetDevice.PortName, _regdata.PointCount);
                            return false;
                        }
                }

                // キャリブレーションデータを連結
                if (cmd == idc_TPDCMD.TPDCMD_MODE_SETUP_1)
                {
                    sendBytes.Add(pointNumX);
                    sendBytes.Add(pointNumY);
                }
                for (int pointNo = 0; pointNo < CalibData.PointNum && pointNo < 9; pointNo++)
                {
                    sendBytes.Add((byte)((CalibData.RAW_X[pointNo] >> 8) & 0xFF));
                    sendBytes.Add((byte)((CalibData.RAW_X[pointNo]) & 0xFF));
                    sendBytes.Add((byte)((CalibData.RAW_Y[pointNo] >> 8) & 0xFF));
                    sendBytes.Add((byte)((CalibData.RAW_Y[pointNo]) & 0xFF));
                    sendBytes.Add((byte)((CalibData.CAL_X[pointNo] >> 8) & 0xFF));
                    sendBytes.Add((byte)((CalibData.CAL_X[pointNo]) & 0xFF));
                    sendBytes.Add((byte)((CalibData.CAL_Y[pointNo] >> 8) & 0xFF));
                    sendBytes.Add((byte)((CalibData.CAL_Y[pointNo]) & 0xFF));
                }
                sendBytes.Add(0x03); //デジタルモードのとき設定するクロック。　デジタルでないとき、設定しても反映されない。
                sendBytes.Add(0xFF);
                sendBytes.Add(0x03); //デジタルモードのとき設定するレート。　デジタルでないとき、設定しても反映されない。
                sendBytes.Add(0xFF);
                 
                // Same five-attempt sequence as TpdDeviceSetupCalibration. TpdRateConfiguration is
                // called with false, so an EEPROM-empty refusal does not re-enter this method.
                do
                {
                    if (!TpdDeviceReset(false))
                    {
                        Utility.SDRLog("Serial reset command failed.({0}/{1})[{2}]", execCnt + 1, 5, _targetDevice.PortName);
                        DebugLog("TpdDeviceSetupCalibrationManual", "Serial reset command failed.({0}/{1})[{2}]", execCnt + 1, 5, _targetDevice.PortName);
                        continue;
                    }

                    if (!TpdRateConfiguration(false))
                    {
                        Utility.SDRLog("Serial rate setting command failed.({0}/{1})[{2}]", execCnt + 1, 5, _targetDevice.PortName);
                        continue;
                    }

                    // セットアップコマンドを実行
                    rcvValue = TpdCommandExecution(cmd, sendBytes.ToArray());
                    if (!idc_TPDCMD_RESULT.IS_ACK_RESULT(rcvValue))
                    {
                        Utility.SDRLog("Serial setup calibration NAK result return.[{0}:0x{1}]", _targetDevice.PortName, idc_TPDCMD_RESULT.GetNAKReason(rcvValue).ToString("X02"));
                        continue;
                    }
                   
                    // デバイス状態を更新
                    if (!TpdGetDeviceInfo())
                    {
                        Utility.SDRLog("Serial get device Information failed.({0}/{1})[{2}]", execCnt + 1, 5, _targetDevice.PortName);
                        continue;
                    }

                    return true;

                } while (++execCnt < 5);

                return false;
            }
            catch (Exception e)
            {
                Utility.SDRLog("Exception:TpdDeviceSetupCalibration[{0}{1}]", e.Message, e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// デバイスキャリブレーション読込
        /// </summary>
        /// <returns>処理結果</returns>
        private bool TpdDeviceLoadCalibration(out W32Struct.TPD_EEPROM_LOAD_DATA CalibData)
        {
            // CalibData is assigned first, so the out value is defined on every return, including
            // failures.
            CalibData = new W32Struct.TPD_EEPROM_LOAD_DATA();

            // 応答取得コマンドの取得
            idc_TPDCMD_PARAM cmdInf = idc_CommandTable[(int)idc_TPDCMD.DCMD_READ_CORRECT];

            // キャリブレーション読込用バッファ
            byte[] rcvData = new byte[6 + (4 * 25 * 2)];
            // rcvData has room for 206 bytes; the parser uses 2 count bytes plus 25 records of 8
            // bytes, 202 bytes in all.
            int execCnt = 0;
            int rcvLen;

            try
            {
                // READ_CORRECT is HOST_TO_DEVICE, so the flush below is skipped. The reset and
                // rate commands that follow flush before their own exchanges, then the read
                // command is written directly and the reply block is collected with
                // SerialReadSynchronously.
                do
                {
                    // 受信バッファのクリア
                    if (cmdInf.Direction == idc_TPDCMD_DIRECTION.DEVICE_TO_HOST)
                    {
                        DisposalSerialBuffer();
                    }

                    if (!TpdDeviceReset(false))
                    {
                        Utility.SDRLog("Serial reset command failed.({0}/{1})[{2}]", execCnt + 1, 5, _targetDevice.PortName);
                        DebugLog("TpdDeviceLoadCalibration", "Serial reset command failed.({0}/{1})[{2}]", execCnt + 1, 5, _targetDevice.PortName);
                        continue;
                    }

                    if (!TpdRateConfiguration(false))
                    {
                        Utility.SDRLog("Serial rate setting command failed.({0}/{1})[{2}]", execCnt + 1, 5, _targetDevice.PortName);
                        continue;
                    }

                    // コマンド送信
                    if (!SerialWriteSynchronously(cmdInf.Command))
                    {
                        Utility.SDRLog("Serial command write failed.[{0}:{1}]", _targetDevice.PortName, idc_TPDCMD.DCMD_READ_CORRECT);
                        return false;
                    }

                    // For READ_CORRECT the table's AfterState is DEVICE_STATE_IDLE, cached as soon
                    // as the write succeeds.
                    if (cmdInf.AfterState != idm_TPDMODE.DEVICE_STATE_NOSWT)
                    {
                        _nowDeviceMode = cmdInf.AfterState;
                    }

                    if (cmdInf.AfterCommandWait != 0)
                    {
                        System.Threading.Thread.Sleep(cmdInf.AfterCommandWait);
                    }

                    // 応答取得
                    rcvLen = SerialReadSynchronously(ref rcvData, 0, rcvData.Length);
                    // Any nonzero count is accepted. Bytes that did not arrive within 500 ms stay
                    // 0x00 and parse as zero coordinates.
                    if (rcvLen == 0)
                    {
                        Utility.SDRLog("Serial read correct command, get flags failed.[{0}]", _targetDevice.PortName);
                        return false;
                    }

                    Utility.SDRLog("---------- EEPROM dump start ----------");
                    // Record i starts at byte 2 + 8i and holds raw X, raw Y, calibrated X and
                    // calibrated Y as big-endian pairs. Record 1 uses bytes 10 to 17, and record
                    // 24 ends at byte 201.
                    CalibData.PointNum_X = rcvData[0];
                    CalibData.PointNum_Y = rcvData[1];
                    Utility.SDRLog(" Num:0x{0}{1}", rcvData[0].ToString("X02"), rcvData[1].ToString("X02"));
                    for (int i = 0; i < 25; i++)
                    {
                        CalibData.RAW_X[i] = (ushort)((rcvData[(i * 8) + 2] << 8) | rcvData[(i * 8) + 3]);
                        CalibData.RAW_Y[i] = (ushort)((rcvData[(i * 8) + 4] << 8) | rcvData[(i * 8) + 5]);
                        CalibData.CAL_X[i] = (ushort)((rcvData[(i * 8) + 6] << 8) | rcvData[(i * 8) + 7]);
                        CalibData.CAL_Y[i] = (ushort)((rcvData[(i * 8) + 8] << 8) | rcvData[(i * 8) + 9]);
                        Utility.SDRLog("{0}:0x{1}({2}) 0x{3}({4}) 0x{5}({6}) 0x{7}({8})", i.ToString("D04"),
                            CalibData.RAW_X[i].ToString("X04"), CalibData.RAW_X[i].ToString("D04"),
                            CalibData.RAW_Y[i].ToString("X04"), CalibData.RAW_Y[i].ToString("D04"),
                            CalibData.CAL_X[i].ToString("X04"), CalibData.CAL_X[i].ToString("D04"),
                            CalibData.CAL_Y[i].ToString("X04"), CalibData.CAL_Y[i].ToString("D04")
                            );
                    }
                    Utility.SDRLog("---------- EEPROM dump end ----------");
                    // The first attempt that gets past the reset and rate steps returns. A later
                    // failure returns false without retrying.
                    return true;
                } while (++execCnt < 5);

                return false;
            }
            catch (Exception e)
            {
                Utility.SDRLog("Exception:TpdGetDeviceInfo[{0}{1}]", e.Message, e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// デバイス情報送信
        /// </summary>
        /// <param name="Info"></param>
        /// <returns>処理結果</returns>
        private bool TpdSendDeviceInfo(out TPD_DEVINFO Info)
        {
            try
            {
                // Built only from cached state: the port counts as available when the registry
                // entry is usable and the port is open, and the EEPROM, calibration-mode and
                // digital flags come from the last GETINFO or mode switch.
                Info = new TPD_DEVINFO(
                    _targetDevice.PortName,
                    _regdata.UsefulFlag && IsOpen,
                    _isDeviceOnEEPROM,
                    _isHWCalibration,
                    _isDigitalMode);
                return true;
            }
            catch (Exception e)
            {
                Utility.SDRLog("Exception:TpdGetDeviceInfo[{0}{1}]", e.Message, e.StackTrace);
                Info = null;
                return false;
            }
        }

        /// <summary>
        /// デバイス状態取得
        /// </summary>
        /// <returns>処理結果</returns>
        private bool TpdGetDeviceInfo()
        {
            // コマンドの取得
            idc_TPDCMD_PARAM cmdInf = idc_CommandTable[(int)idc_TPDCMD.TPDCMD_GETINFO];

            // 現在の端末状態を表す配列
            byte[] rcvData = new byte[2] { 0x00, 0x00 };
            // Sends GETINFO and reads up to 2 bytes. The reply length decides the panel type: one
            // byte means digital, two mean DMC. The registry DigitalMode setting is only the
            // starting assumption and is overridden, with an error log, when the length disagrees.
            int rcvLen;

            try
            {
                // 受信バッファのクリア
                if (cmdInf.Direction == idc_TPDCMD_DIRECTION.DEVICE_TO_HOST)
                {
                    DisposalSerialBuffer();
                }

                // コマンド送信
                if (!SerialWriteSynchronously(cmdInf.Command))
                {
                    Utility.SDRLog("Serial command write failed.[{0}:{1}]", _targetDevice.PortName, idc_TPDCMD.TPDCMD_GETINFO);
                    return false;
                }

                // GETINFO's AfterState is NOSWT, so the cached mode is not changed here; in DMC
                // mode it is set from the reply at the end.
                if (cmdInf.AfterState != idm_TPDMODE.DEVICE_STATE_NOSWT)
                {
                    _nowDeviceMode = cmdInf.AfterState;
                }

                if (cmdInf.AfterCommandWait != 0)
                {
                    System.Threading.Thread.Sleep(cmdInf.AfterCommandWait);
                }

                // 応答取得
                rcvLen = SerialReadSynchronously(ref rcvData, 0, 2);
                // With no reply within 500 ms the method fails and every cached flag keeps its
                // previous value.
                if (rcvLen == 0)
                {
                    Utility.SDRLog("Serial panel info command, get flags failed.[{0}]", _targetDevice.PortName);
                    return false;
                }

                // 取得データを結果コマンドに記憶
                idc_COMMAND_RESUT.GetInstance().SetResult(idc_TPDCMD.TPDCMD_GETINFO, ByteArr2Short(rcvData));

                // レジストリの値と差異があればログに通知して応答から判定したモードで稼動開始させる
                _isDigitalMode = RegistryManager.GetInstance().DigitalMode;
                // Example: the registry says DMC but only one byte arrives, so _isDigitalMode
                // becomes true and digital handling follows.
                if ((rcvLen == 1 && !_isDigitalMode) || (rcvLen != 1 && _isDigitalMode))
                {
                    Utility.ErrLogL("Serial driver DMC/Digital mode is different from 15h between registry.[{0}:15h={1} registry={2}]", _targetDevice.PortName, rcvLen==1?"Digital":"DMC", (_isDigitalMode?"Digital":"DMC"));
                    _isDigitalMode = (rcvLen == 1);
                    Utility.InfoLog("Serial driver DMC/Digital mode is override![{0}:mode={1}]", _targetDevice.PortName, (_isDigitalMode ? "Digital" : "DMC"));
                }

                // In digital mode the EEPROM flag is cleared and the 00 pen ids are used, whatever
                // the reply contains.
                if (_isDigitalMode)
                {
                    _isDeviceOnEEPROM = false;
                    _peid_down = TPDPACKET_STAT.TP_STAT_DOWN_00;
                    _peid_up = TPDPACKET_STAT.TP_STAT_UP_00;
                    Utility.SDRLog("Digital mode status Information.[{0}:stat=0x{1} EEPROM={2}->{3} PenDown=0x{4}]",
                        _targetDevice.PortName,
                        rcvData[0].ToString("X02"),
                        ids_TPDSTATE.IsEEPROM(rcvData[0]), false,
                        _peid_down.ToString("X02"));

                    return true;
                }
                else
                {
                    // 取得データよりデバイスの現在モードを表す値を取得
                    if( !idm_TPDMODE.IsDefined(rcvData[0]) )
                    {
                        Utility.SDRLog("Unknown device mode.[{0}:0x{1}]", _targetDevice.PortName, rcvData[0].ToString("X02"));
                    }

                    // 取得データよりデバイス情報の現在設定値を取得
                    _isDeviceOnEEPROM = ids_TPDSTATE.IsEEPROM(rcvData[1]);
                    // The PEID bits of the flags select the matching pen-down and pen-up ids for
                    // ProcessTouchData. If the masked value matches none of the four cases, the
                    // previous ids stay.
                    switch (rcvData[1] & TPDPACKET_STAT.BITMASK_PEID)
                    {
                        case TPDPACKET_STAT.PEID_00:
                            _peid_down = TPDPACKET_STAT.TP_STAT_DOWN_00;
                            _peid_up = TPDPACKET_STAT.TP_STAT_UP_00;
                            break;
                        case TPDPACKET_STAT.PEID_01:
                            _peid_down = TPDPACKET_STAT.TP_STAT_DOWN_01;
                            _peid_up = TPDPACKET_STAT.TP_STAT_UP_01;
                            break;
                        case TPDPACKET_STAT.PEID_10:
                            _peid_down = TPDPACKET_STAT.TP_STAT_DOWN_10;
                            _peid_up = TPDPACKET_STAT.TP_STAT_UP_10;
                            break;
                        case TPDPACKET_STAT.PEID_11:
                            _peid_down = TPDPACKET_STAT.TP_STAT_DOWN_11;
                            _peid_up = TPDPACKET_STAT.TP_STAT_UP_11;
                            break;
                    }
                    Utility.SDRLog("DMC mode status information.[{0}:stat=0x{1}->0x{2} flags=0x{3} EEPROM={4} PenDown=0x{5}]",
                        _targetDevice.PortName,
                        _nowDeviceMode.ToString("X02"),
                        rcvData[0].ToString("X02"),
                        rcvData[1].ToString("X02"),
                        _isDeviceOnEEPROM,
                        _peid_down.ToString("X02"));
                    // Assigned after the log line, so the log shows both the old and the new mode.
                    _nowDeviceMode = rcvData[0];
                    return true;
                }
            }
            catch (Exception e)
            {
                Utility.SDRLog("Exception:TpdGetDeviceInfo[{0}{1}]", e.Message, e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// デバイスのリセット
        /// </summary>
        /// <returns>処理結果</returns>
        private bool TpdDeviceReset(bool noRetry)
        {
            short retValue=0;
            DebugLog("debug info", "TpdDeviceReset start.");

            try
            {
                #region 電源供給をON
                // 電源供給ありに設定されている場合は、DTRとRTSをONにする。
                if (_regdata.PowerSupply)
                {
                    // When the registry entry asks for power supply, DTR and RTS are raised before
                    // resetting unless both are already on. Without that flag the lines are left
                    // as they are, and nothing here lowers them.
                    if (_targetDevice.DtrEnable && _targetDevice.RtsEnable)
                    {
                        Utility.SDRLog("DTR and RTS already enabled.[{0}]",_targetDevice.PortName);
                        DebugLog("debug info", "DTR and RTS already enabled.[{0}]", _targetDevice.PortName);
                    }
                    else
                    {
                        _targetDevice.DtrEnable = true;
                        _targetDevice.RtsEnable = true;
                        Utility.SDRLog("Truned on DTR and RTS.");
                        DebugLog("debug info", "Truned on DTR and RTS.");
                    }
                }
                #endregion

                // 最大10回までリトライを行う
                for (int count = 1; count <= 10; count++)
                {
                    // リセットコマンド実行
                    retValue = TpdCommandExecution(idc_TPDCMD.TPDCMD_RESET, null);
                    // Each attempt goes through the RESET table entry: it flushes input, waits 60
                    // ms, reads the reply and sets _nowDeviceMode to DEVICE_STATE_INIT whether or
                    // not the reply is an ACK. With noRetry the loop stops after the first
                    // refusal.
                    if (idc_TPDCMD_RESULT.IS_ACK_RESULT(retValue))
                    {
                        DebugLog("debug info", "TpdDeviceReset end.");
                        return true;
                    }
                    if (noRetry)
                    {
                        DebugLog("debug info", "TpdDeviceReset NoRetry Error end.");
                        break;
                    }
                    // The wait grows with each refusal: 100, 200, up to 1000 ms, or 5.5 s of sleep
                    // in all if every one of the 10 attempts is refused, on top of each attempt's
                    // reply wait.
                    System.Threading.Thread.Sleep(100 * count);
                }

                // Only the reason byte of the last reply is logged.
                Utility.SDRLog("Serial reset NAK result return.[{0}:0x{1}]",_targetDevice.PortName,idc_TPDCMD_RESULT.GetNAKReason(retValue).ToString("X02"));
                DebugLog("err", "Serial reset NAK result return.[{0}:0x{1}]", _targetDevice.PortName, idc_TPDCMD_RESULT.GetNAKReason(retValue).ToString("X02"));
                return false;
            }
            catch (Exception e)
            {
                Utility.SDRLog("Exception:TpdDeviceReset[{0}{1}]", e.Message, e.StackTrace);
                DebugLog("err", "Exception:TpdDeviceReset[{0}{1}]", e.Message, e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// 2バイトの Signedな値を
        /// 2バイトの配列に変換する
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private byte[] Short2ByteArr(short value)
        {
            // Splits a value big-endian, e.g. -2 (0xFFFE) gives {0xFF, 0xFE}, the reverse of
            // ByteArr2Short for two-byte arrays.
            byte[] retBytes = new byte[2];
            retBytes[0] = (byte)((value >> 8) & 0xFF);
            retBytes[1] = (byte)(value & 0xFF);
            return retBytes;
        }

        /// <summary>
        /// 2バイトの uint8[]を
        /// Signedな値に変換する
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private short ByteArr2Short(byte[] value)
        {
            // Empty input yields 0. For a two-byte array the first byte is the high one: {0x15,
            // 0x01} gives 0x1501.
            if (value.Length == 0)
            {
                return 0;
            }
            short retvalue = (short)((value[0] & 0xFF) << 8);
            if (value.Length > 0)
            {
                retvalue |= (short)(value[1] & 0xFF);
            }
            return retvalue;
        }

        /// <summary> 
        /// ドライバのコマンドを実行する。テストOCX用。
        /// </summary>
        /// <param name="request"></param>
        /// <param name="response"></param>
        /// <returns></returns>
        private bool TpdSendCommand(ref Object request, out Object response)
        {
            // Raw pass-through of caller bytes. request must be a byte[]: the cast throws
            // otherwise, and ExecCommand's catch turns that into false. Input is flushed, the
            // bytes are written unchanged, and up to 8 reply bytes are collected within 500 ms.
            response = null;
            byte[] rcvData = new byte[8];

            //request.Lengthの値は保障できない。　コマンドはクライアントからのコマンドをそのまま使うが
            //コマンド実行のためにswitchすることもできないので。

            DisposalSerialBuffer();

            if (!SerialWriteSynchronously((byte[])request))
            {
                Utility.SDRLog("Serial command write failed.[{0}:{1}]", _targetDevice.PortName, idc_TPDCMD.TPDCMD_GETINFO);
                Utility.ErrLogL("Serial command write failed.[{0}]", BitConverter.ToString((byte[])request));
                return false;
            }

            int rcvLen = SerialReadSynchronously(ref rcvData, 0, 8);

            if (rcvLen == 0)
            {
                Utility.SDRLog("Serial panel info command, get flags failed.[{0}]", _targetDevice.PortName);
                Utility.ErrLogL("No return value.[{0}]", BitConverter.ToString((byte[])request));
                return false;
            }

            // The full 8-byte array is returned even when fewer bytes arrived. Unfilled positions
            // stay 0x00, so the caller cannot tell a received zero from a missing byte.
            response = rcvData;
            return true;
        }
    }
}

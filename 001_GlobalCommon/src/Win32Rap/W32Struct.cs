using System;
using System.Runtime.InteropServices; //IntPtr, StructLayout, LayoutKind, MarshalAs using

namespace GlobalCommon.Win32Rap
{
    /// <summary>
    /// 構造体定義クラス
    /// </summary>
    public static class W32Struct
    {
        // 定数
        private const int CCHDEVICENAME = 32;

        /// <summary>
        /// Pack = 1 leaves no padding: 8 header bytes, then four arrays of 25 ushorts at 50 bytes
        /// each, 208 bytes in all. Field order and array lengths must match the driver's layout. As
        /// a class, it is passed as a pointer.
        /// </summary>
        [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class TPD_EEPROM_LOAD_DATA
        {
            [MarshalAs(UnmanagedType.U1)]
            public byte PointNum_X;

            [MarshalAs(UnmanagedType.U1)]
            public byte PointNum_Y;

            [MarshalAs(UnmanagedType.U2)]
            public ushort PointNum;

            [MarshalAs(UnmanagedType.U2)]
            public ushort XMax;

            [MarshalAs(UnmanagedType.U2)]
            public ushort YMax;

            /// <summary>
            /// ByValArray always marshals exactly 25 elements. A replacement array must keep length
            /// 25.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)]
            public ushort[] RAW_X = new ushort[25];	// X of raw
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)]
            public ushort[] RAW_Y = new ushort[25];	// Y of raw
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)] 
            public ushort[] CAL_X = new ushort[25];	// x of cal
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)] 
            public ushort[] CAL_Y = new ushort[25];	// Y of cal
        }

        /// <summary>
        /// モニター情報
        /// </summary>
        public struct MONITORINFOEX
        {
            public int cbSize;
            public RECT rcMonitor;          //モニター座標
            public RECT rcWork;             //作業領域
            public uint dwFlags;            //dwFlags
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
            public string szDevice;         //モニター名

            public void Init()
            {
                // 72 = 4 + 16 + 16 + 4 + 32. With no CharSet given, szDevice marshals as 32
                // one-byte ANSI characters. Under Unicode it would take 64 bytes and cbSize would
                // be 104.
                this.cbSize = 72;   // sizeof(MONITORINFOEX);
                this.szDevice = string.Empty;
            }
        }

        /// <summary>
        /// アイコン情報
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class ICONINFO
        {
            /// <summary>
            /// fIcon is a 4-byte BOOL. As a class, this is passed as a pointer.
            /// </summary>
            public int fIcon;
            public int xHotspot;
            public int yHotspot;
            public IntPtr hbmMask;
            public IntPtr hbmColor;
        }

        /// <summary>
        /// DCB構造体
        /// </summary>
        public struct DCB
        {
            // The length of the structure, in bytes. The caller must set this member to sizeof(DCB).
            public int DCBlength;
            // The current baud rate.
            public int BaudRate;

            // flags
            public uint flags;

            // Bit: (LSB)          0       fBinary     USED
            //                      1       fParity     USED
            //                      2       fOutxCtsFlow
            //                      3       fOutxDsrFlow
            //                      4-5     fDtrControl USED       00:disable DTR  01:enable DTR  10:enable DTR(+Sensitivity)
            //                      6       fDsrSensitivity
            //                      7       fTXContinueOnXoff
            //                      8       fOutX
            //                      9       fInX           USED
            //                      10      fErrorChar
            //                      11      fNull
            //                      12-13   fRtsControlHigh
            //                        RTS_CONTROL_DISABLE    0x00
            //                        RTS_CONTROL_ENABLE     0x01
            //                        RTS_CONTROL_HANDSHAKE  0x02
            //                        RTS_CONTROL_TOGGLE     0x03
            //                      14      fAbortOnError   USED
            //                      15      fDtrControlLow

            public ushort wReserved;
            public ushort XonLim;
            public ushort XoffLim;
            public byte ByteSize;
            public byte Parity;
            public byte StopBits;
            /// <summary>
            /// Under the default ANSI charset each char field marshals as one byte, so the struct
            /// is 28 bytes, the size DCBlength takes.
            /// </summary>
            public char XonChar;
            public char XoffChar;
            public char ErrorChar;
            public char EofChar;
            public char EvtChar;
            public ushort wReserved1;
        }
        /// <summary>
        /// Pack = 1 gives 10 bytes: ReportId, ControlCode, then the 8-byte HID_MOUSE_STATE inline.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct HIDMINI_CONTROL_INFO
        {
            public byte ReportId;
            public byte ControlCode;
            public HID_MOUSE_STATE ControlBuffer;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct HID_MOUSE_STATE
        {
            public ushort Button;
            public ushort X;
            public ushort Y;
            /// <summary>
            /// dummy keeps the state at 8 bytes.
            /// </summary>
            public ushort dummy;
        }

        /// <summary>
        /// マウスイベント用データ作成
        /// </summary>
        public struct INPUT
        {
            /// <summary>
            /// Only the mouse member of the native input union is declared. It is the largest
            /// member, so the size still fits: 28 bytes in a 32-bit process and 40 in a 64-bit one,
            /// where type is padded to 8.
            /// </summary>
            public Int32 type;
            public MOUSEINPUT mi;
        }

        /// <summary>
        /// マウスイベント用データ作成
        /// </summary>
        public struct MOUSEINPUT
        {
            public Int32 dx;
            public Int32 dy;
            public Int32 mouseData;
            public Int32 dwFlags;
            public Int32 time;
            public IntPtr dwExtraInfo;
        }

        /// <summary>
        /// 矩形座標取得用構
        /// </summary>
        public struct RECT
        {
            public Int32 left;
            public Int32 top;
            public Int32 right;
            public Int32 bottom;
        }

        /// <summary>
        /// いろいろ
        /// </summary>
        public struct SECURITY_ATTRIBUTES
        {
            /// <summary>
            /// nLength takes the struct size, which is 12 bytes in a 32-bit process and 24 in a
            /// 64-bit one. bInheritHandle marshals as a 4-byte BOOL.
            /// </summary>
            public Int32 nLength;
            public IntPtr lpSecurityDescriptor;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bInheritHandle;
        }

        /// <summary>
        /// デバイス接続情報構造体
        /// </summary>
        public struct SP_DEVICE_INTERFACE_DATA
        {
            /// <summary>
            /// cbSize takes the struct size: 28 bytes in a 32-bit process, 32 in a 64-bit one.
            /// </summary>
            public Int32 cbSize;
            public Guid InterfaceClassGuid;
            public Int32 Flags;
            public IntPtr Reserved;
        }

        /// <summary>
        /// デバイス接続情報詳細構造体
        /// </summary>
        public struct SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            /// <summary>
            /// cbSize takes the size of the native fixed part. That is not Marshal.SizeOf of this
            /// struct, which is 260 here (4 + 256 ANSI characters).
            /// </summary>
            public Int32 cbSize;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string DevicePath;
        }

        /// <summary>
        /// デバイス接続情報構造体
        /// </summary>
        public struct SP_DEVINFO_DATA
        {
            /// <summary>
            /// The same size rule as SP_DEVICE_INTERFACE_DATA applies: 28 or 32 bytes.
            /// </summary>
            public Int32 cbSize;
            public Guid ClassGuid;
            public Int32 DevInst;
            public IntPtr Reserved;
        }

        /// <summary>
        /// タッチパネルデバイス情報
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TPD_DEVINFO
        {
            /// <summary>
            /// Pack = 1 and one-byte ANSI chars give 12 bytes: 8 for id, then four one-byte fields.
            /// id must hold exactly 8 chars. The I1 bools marshal as one byte each, not as 4-byte
            /// BOOLs.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public char[] id;                                   // Device ID

            [MarshalAs(UnmanagedType.U1)]
            public byte available;                             // Check validity is true

            [MarshalAs(UnmanagedType.I1)]
            public bool IsEEPROM;                               // EEPROM (TRUE : Both / FALSE : Not Both)

            [MarshalAs(UnmanagedType.I1)]
            public bool FirmwareCalibration;                    // Firmware calibration (TRUE : Firmware / FALSE : Driver)

            [MarshalAs(UnmanagedType.I1)]
            public bool IsDigitalMode;                          // Digital mode (TRUE : Digital / FALSE : Analog)
        }

        /// <summary>
        /// タッチパネルデバイス状態
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TPD_DEVSTATE
        {
            /// <summary>
            /// Together with the 2-byte reserve array the struct is 4 bytes, and reserve must hold
            /// exactly 2 bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.U2)]
            public ushort data;                                 // USB       : 0000 0000 0000 00[DT][PN]  [DT]=Init, 0x00 : OK, 0x01 : NG                                        [PN]=device state, 0x00 : NG, 0x01 : OK
                                                                // SERIAL    : 0000 [PN][DT] 0000 00[DS]  [DT]=Init, 0x00 : OK, 0x01 : NG                                        [PN] = [DS]=device state, 0x00 : NG, 0x01 : OK
                                                                // old SERIAL: 00[DT] 0000 0000 00[DS]  [DT]=Init, 0x00 : OK, 0x01 : NG                                        [DS]=device state, 0x00 : NG, 0x01 : OK measuring, 0x02 : OK waiting
                                                                // old USB   : 0000 0000 0000 0000
                                                                // new SERIAL: 0000 [PN][DT] 0000 0000  [DT]=Initialized or not, 0x00 : OK, 0x01 : NG (When a value after that is not 0x00, becoming OK by an appearance of the notice of a touch)
                                                                // new USB   : 0000 0000 0000 [DT][PN]  [DT]=Initialized or not, 0x00 : OK, 0x01 : NG (When a value after that is not 0x00, becoming OK by an appearance of the notice of a touch)
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] reserve;
        }

        /// <summary>
        /// RAW データ
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TP_RAW_DATA
        {
            /// <summary>
            /// Pack = 1 puts x at offset 1, giving 5 bytes. Default packing would put it at offset
            /// 2 and give 6.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public byte stat;

            [MarshalAs(UnmanagedType.U2)]
            public ushort x;

            [MarshalAs(UnmanagedType.U2)]
            public ushort y;
        }
    }
}

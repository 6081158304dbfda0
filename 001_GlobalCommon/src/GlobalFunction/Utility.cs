/*
 * Static helpers shared by the program: leveled logging, INI file access, string, number and color
 * conversions, text-encoding detection, tick-count timing and version strings. Logging flows from
 * the public wrappers into Log, which filters by the shared _loglevel and prefixes each line with
 * time, level and calling method. Under syncObject it then appends to log.txt with size-based
 * rotation, keeps the line in a bounded in-memory queue, or writes it to the console, and finally
 * hands it to SubLog handlers. COMError later saves that file or queue under a timestamped name.
 * The INI settings object is fetched at type initialization and supplies LogDir, LogMode and
 * MaxLogCount on each call.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Drawing;
using System.Runtime.InteropServices;

using System.IO;
using System.Diagnostics;
using System.Reflection;

using System.Windows.Forms;

using GlobalCommon;
using GlobalCommon.IniData;
using GlobalCommon.DefaultValue;
using GlobalCommon.Win32Rap;
using GlobalCommon.ResourceStrings;

namespace GlobalCommon.GlobalFunction
{
    /// <summary>
    /// C#共通コードです。
    /// ＊Static Classとしてます。
    /// </summary>
    public static class Utility
    {
        #region Constant variable
        #region Log level Injection
        /// <summary>
        /// Values 0x10 to 0x200 are severities where a smaller number is more severe. Log drops a
        /// message whose level is numerically above the configured one. The low values 0x1 to 0x8
        /// serve as separate bits that the detailed-log wrappers test.
        /// </summary>
        public enum LogLevel : int
        {
            None = 0x00,
            ErrH = 0x10,
            ErrL = 0x20,
            Warn = 0x40,
            Info = 0x80,
            Key = 0x0100,
            Dbg = 0x0200,
            SDR = 0x0001,
            UDR = 0x0002,
            VDR = 0x0004,
            Drv = 0x0008,


            Default = ErrL
        };
        /// <summary>
        /// Starts at ErrL, so until the loglevel property is set only ErrH and ErrL messages are
        /// written.
        /// </summary>
        static private LogLevel _loglevel = LogLevel.ErrL;
        static private bool _isLogFile = true;
        /// <summary>
        /// Rotation threshold in bytes. 524288 equals 0x80000, the value the setter uses for every
        /// level except Dbg.
        /// </summary>
        static private uint _flFileSizeMax = 524288;
        /// <summary>
        /// Serializes the log file, the queue and the SubLog calls so that lines from different
        /// threads are not interleaved or lost.
        /// </summary>
        static private readonly object syncObject = new object();
        static private IniManager ini = IniManager.GetInstance();
        /// <summary>
        /// Declared after ini because static field initializers run in textual order and this one
        /// reads ini.MaxLogCount.
        /// </summary>
        static private Queue<string> queue = new Queue<string>(ini.MaxLogCount);
        #endregion
        #endregion

        #region Utility
        /// <summary>
        /// Utility.StringFromCString
        /// C++やVCの char* 等をCSのStringへ変換します。
        /// </summary>
        /// <param name="ca">[IN]c#のchar型配列</param>
        /// <returns>NullChar('\0')までのstring</returns>
        public static string StringFromCString(char[] ca)
        {
            // Text is cut at the first null character. For example, {'a','b','\0','c'} gives "ab",
            // and an array with no '\0' is returned whole.
            string sRet = new string(ca);

            /* NullChar('\0')を削除 */
            int n = sRet.IndexOf('\0');
            return (n < 0) ? sRet : sRet.Substring(0, n);
        }

        /// <summary>
        /// ValidateDevice
        /// タイプと番号をチェックします。
        /// </summary>
        /// <param name="type">[IN]DeviceTypeを入力</param>
        /// <param name="no">[IN]デバイスのインデックスNoを入力</param>
        /// <returns>チェック結果(エラーの場合はFalseを返します)</returns>
        public static bool ValidateDevice(DeviceTypes type, int no)
        {
            // tpyeが不定
            if ((type != DeviceTypes.USB) && (type != DeviceTypes.SERIAL))
            {
                // USB and SERIAL are the only accepted types.
                return false;
            }

            // noが不定
            if ((no < 0) || (no >= 4))
            {
                // The index must be 0 to 3, so 4 or -1 fails.
                return false;
            }

            // OK
            return true;
        } //ValidateDevice
        #endregion

        #region config property
        /// <summary>
        /// ログのレベル
        /// </summary>
        public static LogLevel loglevel
        {
            get { return _loglevel; }
            // Only a value exactly equal to Dbg raises the cap to 0x200000 (2 MiB). A combined
            // value such as Dbg|SDR (0x201) is not equal to Dbg, so it gets 0x80000 (512 KiB).
            set {
                _loglevel = value; 
                if(_loglevel == GlobalCommon.GlobalFunction.Utility.LogLevel.Dbg)
                {
                    _flFileSizeMax = 0x200000;
                }
                else
                {
                    _flFileSizeMax = 0x80000;
                }
            }
        }
        #endregion

        #region debug depend check
        /// <summary>
        /// デバッグ用。
        /// Debugファイルが存在したら「True」を返します。
        /// </summary>
        /// <returns>Debugファイル有無</returns>
        public static bool IsDebug()
        {
            // Only the existence of a file named "Debug" in the executable's folder matters; its
            // content is not read.
            String DirPath = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            String FilePath = Path.Combine(DirPath, "Debug");
            bool retFlag;

            if (File.Exists(FilePath) == true)
                retFlag = true;
            else
                retFlag = false;

            return retFlag;
        }

        /// <summary>
        /// デバッグ用。
        /// Testファイルが存在したら「True」を返します。
        /// </summary>
        /// <returns>Testファイル有無</returns>
        public static bool IsTest()
        {
            // Same check as IsDebug, but for a file named "Test".
            String DirPath = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            String FilePath = Path.Combine(DirPath, "Test");
            bool retFlag;

            if (File.Exists(FilePath) == true)
                retFlag = true;
            else
                retFlag = false;

            return retFlag;
        }
        #endregion

        #region log append
        /// <summary>
        /// Log出力する文字列とLog情報を従属する側が処理を追加できるデリゲート関数です。
        /// </summary>
        /// <param name="message">Debugレベル以上のLog情報</param>
        public delegate void LogInjection(string message);

        /// <summary>
        /// Log出力する文字列とLog情報を従属する側が処理を追加できるデリゲート変数です。
        /// </summary>
        static public event LogInjection SubLog;
        #endregion

        #region create log string
        /// <summary>
        /// Every wrapper passes frame 2 so that Log's stack trace skips Log and the wrapper and
        /// names the method that called the wrapper.
        /// </summary>
        public static void DbgLog(string m, params object[] args)
        {
            Log(LogLevel.Dbg, 2, m, args);
        }

        public static void KeyLog(string m, params object[] args)
        {
            Log(LogLevel.Key, 2, m, args);
        }

        public static void InfoLog(string m, params object[] args)
        {
            Log(LogLevel.Info, 2, m, args);
        }

        public static void WrnLog(string m, params object[] args)
        {
            Log(LogLevel.Warn, 2, m, args);
        }

        public static void ErrLogL(string m, params object[] args)
        {
            Log(LogLevel.ErrL, 2, m, args);
        }

        public static void ErrLogH(string m, params object[] args)
        {
            Log(LogLevel.ErrH, 2, m, args);
        }

        /// <summary>
        /// 現在のログを日時付きのファイルへ保存します。
        /// </summary>
        public static void COMError()
        {
            // Falls back to the executable's folder when LogDir does not exist, the same choice
            // Log makes, so the right log.txt is found.
            string dir = ini.LogDir;
            if (!Directory.Exists(dir))
                dir = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);

            string dst = Path.Combine(dir, "log" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
            // LogMode is compared case-insensitively, so "Memory" also selects the queue.
            if (String.Compare(ini.LogMode, "memory", true) == 0)
            {
                string[] lines;
                // The snapshot is taken under the lock so concurrent Log calls cannot change the
                // queue while it is copied.
                lock (syncObject) lines = queue.ToArray();
                File.WriteAllLines(dst, lines, Encoding.GetEncoding(932));
            }
            else
            {
                // File.Copy without overwrite throws if log.txt is missing or a file with the same
                // second-resolution name already exists, and nothing here catches it.
                File.Copy(Path.Combine(dir, "log.txt"), dst);
            }
        }

        /// <summary>
        /// Scanner詳細ログ用
        /// </summary>
        public static void SDRLog(string m, params object[] args)
        {
            // Besides the SDR bit, Log still applies its level filter with Drv (0x8), so the
            // configured value must also be numerically 8 or more. For example, Dbg|SDR (0x201)
            // logs, while plain SDR (0x1) is dropped inside Log.
            if ((_loglevel & LogLevel.SDR) == LogLevel.SDR)
                Log(LogLevel.Drv, 2, m, args);
        }

        /// <summary>
        /// User詳細ログ用
        /// </summary>
        public static void UDRLog(string m, params object[] args)
        {
            // Same double condition as SDRLog, using the UDR bit.
            if ((_loglevel & LogLevel.UDR) == LogLevel.UDR)
                Log(LogLevel.Drv, 2, m, args);
        }

        /// <summary>
        /// VSA詳細ログ用
        /// </summary>
        public static void VDRLog(string m, params object[] args)
        {
            // Same double condition as SDRLog, using the VDR bit.
            if ((_loglevel & LogLevel.VDR) == LogLevel.VDR)
                Log(LogLevel.Drv, 2, m, args);
        }
        #endregion

        #region final log create
        /// <summary>
        /// Any exception, including a format string that does not match args, is swallowed so that
        /// logging never throws to its caller. For example, with ErrL (0x20) configured, ErrH
        /// (0x10) and ErrL pass and Warn (0x40) returns early.
        /// </summary>
        private static void Log(LogLevel level, int frame, string m, params object[] args)
        {
            // logレベル外なら出力しない。
            if (_loglevel < level)
            {
                return;
            }

            try
            {
                // The trace skips the given number of frames, so GetFrame(0) is the caller of the
                // public wrapper.
                StackTrace st = new StackTrace(frame, true);
                StackFrame sf = st.GetFrame(0);

                string dir = ini.LogDir;
                if (!Directory.Exists(dir))
                    dir = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
                
                string logpath = Path.Combine(dir, "log.txt");

                StringBuilder sb;
                DateTime dt = DateTime.Now;
                // The line is the timestamp with milliseconds, the level name padded to 4 columns,
                // the method name padded to 24, then the message; longer names are not cut.
                sb = new StringBuilder(dt.ToString("yyyy/MM/dd HH:mm:ss.fff"));
                sb.Append(string.Format("[{0,-4}]", level.ToString()));
                sb.Append(string.Format("[{0,-24}]", sf.GetMethod().Name));
                sb.Append(string.Format(m, args));

                lock (syncObject)
                {
                    // File output needs _isLogFile set and any mode other than "memory". The
                    // console branch is reached only when _isLogFile is false and the mode is not
                    // memory.
                    if (_isLogFile && String.Compare(ini.LogMode, "memory", true) != 0)
                    {
                        long fileLen = 0;
                        if (File.Exists(logpath))
                        {
                            FileInfo fi = new FileInfo(logpath);
                            fileLen = fi.Length;
                        }

                        // The size is checked before appending. The line that crosses the cap
                        // still lands in the old file, and the next line starts a new one. The
                        // previous .bak is overwritten, so at most one backup is kept.
                        if (fileLen >= _flFileSizeMax)
                        {
                            File.Copy(logpath, logpath + ".bak", true);
                            File.Delete(logpath);
                        }

                        // Code page 932 is Shift-JIS, used for both the file and COMError's dump.
                        File.AppendAllText(logpath, sb.ToString() + Environment.NewLine, Encoding.GetEncoding(932));
                    }
                    else if (String.Compare(ini.LogMode, "memory", true) == 0)
                    {
                        // The oldest entry is dropped before adding, which keeps the queue at
                        // MaxLogCount lines.
                        if (queue.Count == ini.MaxLogCount)
                            queue.Dequeue();

                        queue.Enqueue(sb.ToString());
                    }
                    else
                    {
                        Console.WriteLine(sb.ToString());
                    }
                    // Handlers receive the same line plus a newline in every output mode, and they
                    // run while syncObject is held.
                    if (SubLog != null)
                        SubLog(sb.ToString() + Environment.NewLine);
                }
            }
            catch (Exception)
            {

            }
        }
        #endregion

        #region やっつけtime機能（BSP古臭い感じしか出来ない）
        /// <summary>
        /// Clears the sign bit of Environment.TickCount, giving 0 to int.MaxValue, so the value
        /// wraps to 0 instead of going negative.
        /// </summary>
        public static int GetTickCount_UnsignedHalfCycle()
        {
            return Environment.TickCount & int.MaxValue;
        }

        /// <summary>
        /// UHCCount is expected to be a value earlier taken from GetTickCount_UnsignedHalfCycle;
        /// the result is the milliseconds elapsed since then.
        /// </summary>
        public static int ElapseGetTickCountUHC(int UHCCount)
        {
            int NowCount = GetTickCount_UnsignedHalfCycle();

            if(NowCount == UHCCount)
            {
                return 0;
            }
            else if (UHCCount < NowCount)
            {
                return (NowCount - UHCCount);
            }
            else
            {
                // A start value above the current one means the counter wrapped. For example,
                // start 2147483640 and now 5 gives (2147483647 - 2147483640) + 5 = 12.
                return ((int.MaxValue - UHCCount) +  NowCount);
            }
        }
        #endregion

        #region type conversion
        /// <summary>
        /// 四捨五入でIntへ変換
        /// </summary>
        /// <param name="value">変換元</param>
        /// <returns>変換後</returns>
        public static int IntRound(double value)
        {
            // Rounds half away from zero. The cast truncates toward zero, then the size of the
            // dropped fraction decides. For example, 2.5 gives 2 plus 1, so 3; -2.5 gives -3; 2.4
            // stays 2.
            int n = (int)value;
            double a = Math.Abs(value);
            if (a - Math.Abs((double)n) >= 0.5)
                n += (value >= 0) ? 1 : -1;
            return n;
        }

        /// <summary>
        /// 対象アセンブリのバージョン情報（Major/Minor/Build）を取得します。
        /// </summary>
        /// <param name="asm">対象アセンブリ</param>
        /// <returns>バージョン文字列（Major.Minor.Build）</returns>
        public static string GetVersionString(Assembly asm)
        {
            // Each part is zero-padded to at least two digits, so version 1.2.3 gives "01.02.03".
            return (asm.GetName().Version.Major.ToString("D2") + "."
                + asm.GetName().Version.Minor.ToString("D2") + "."
                + asm.GetName().Version.Build.ToString("D2"));
        }

        /// <summary>
        /// このアセンブリのFULLバージョン情報（Major/Minor/Build/Revision）を取得します。
        /// </summary>
        /// <returns>バージョン文字列（Major.Minor.Build.Revision）</returns>
        public static string GetVersionFullString()
        {
            return (Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + "." +
                Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString() + "." +
                Assembly.GetExecutingAssembly().GetName().Version.Build.ToString("0000") + "." +
                Assembly.GetExecutingAssembly().GetName().Version.Revision.ToString("0000"));
        }

        /// <summary>
        /// このアセンブリのMajor/Minorバージョン情報（Major/Minor/）を取得します。
        /// </summary>
        /// <returns>バージョン文字列（Major.Minor）</returns>
        public static string GetVersionMajorMinorString()
        {
            // No padding here, so version 1.2 gives "1.2".
            return (Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + "." +
                    Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString ());
        }

        /// <summary>
        /// "#RRGGBB"文字列をColor型へ変換します。
        /// 例外が発生した場合は、Empty色を返します。
        /// </summary>
        /// <param name="colorStr">色情報(#RRGGBB)</param>
        /// <returns>色情報</returns>
        public static Color ConvertStringToColor(string colorStr)
        {
            try
            {
                Color retColor = Color.Empty;

                // Only 7 characters, the length of "#RRGGBB", get past this check. Anything else,
                // such as "#RGB", returns Color.Empty, and a null string throws and ends in the
                // catch with Empty too.
                if (colorStr.Length != 7)
                {
                    return retColor;
                }

                retColor = ColorTranslator.FromHtml(colorStr.Replace("#", "0x"));

                return retColor;
            }
            catch
            {
                return Color.Empty;
            }
        }
        /// <summary>
        /// colorの内容を#RRGGBBに変換します。
        /// 変換できない場合は、空文字を返します。
        /// </summary>
        /// <param name="color">色情報</param>
        /// <returns>#RRGGBB</returns>
        public static string ConvertColorToString(Color color)
        {
            string retStr = "";

            try
            {
                // An empty color yields the empty string.
                if (!color.IsEmpty)
                {
                    // A named color's Name is a word such as "Red", so its components are
                    // formatted directly; Red gives "#FF0000".
                    if (color.IsNamedColor)
                    {
                        retStr = string.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
                    }
                    else
                    {
                        // An unnamed color's Name holds its ARGB value in hex, which
                        // ConvertStringToHtmlColor reduces to the RGB part.
                        retStr = ConvertStringToHtmlColor(color.Name);
                    }
                }
            }
            catch
            {

            }

            return retStr;
        }
        /// <summary>
        /// 0xAARRGGBBの色情報文字列を#RRGGBBに変換します。
        /// 変換できない場合は、元の文字列を返します。
        /// </summary>
        /// <param name="str">色を表す文字列</param>
        /// <returns>#RRGGBB</returns>
        public static string ConvertStringToHtmlColor(string str)
        {
            string retStr = str;
            try
            {
                // Only an 8-character string is read as AARRGGBB; other lengths are returned
                // unchanged. The first pair is skipped and the rest are reused, so "ff112233"
                // gives "#112233". The pairs are strings, so the X2 format leaves their text and
                // case as given.
                if (str.Length == 8)
                {
                    string r = retStr.Substring(2, 2);
                    string g = retStr.Substring(4, 2);
                    string b = retStr.Substring(6, 2);
                    retStr = string.Format("#{0:X2}{1:X2}{2:X2}", r, g, b);
                }
            }
            catch { }

            return retStr;
        }

        /// <summary>
        /// intを表す文字列へ変換する際へ変換します。
        /// 例外が発生した場合はNullを返します。
        /// </summary>
        /// <param name="value">変換対象</param>
        /// <returns>変換後</returns>
        public static string ConvertIntToHexString(int value)
        {
            try
            {
                // Produces lowercase hex with no padding, and a negative value appears in
                // two's-complement form. For example, 255 gives "0xff" and -1 gives "0xffffffff".
                return "0x" + Convert.ToString(value, 16);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// itn型を表す文字列からintへ変換する際へ変換します。
        /// 空文字が指定された場合・例外が発生した場合は引数（Val）の値を返します。
        /// </summary>
        /// <param name="val">変換対象</param>
        /// <param name="defVal">変換できなかったときの値</param>
        /// <returns>変換後</returns>
        public static int ConvertStringToInt(this string val, int defVal)
        {
            try
            {
                // null returns defVal directly. An empty or non-numeric string, or one outside the
                // int range, throws and also returns defVal, so "12" gives 12 and "abc" gives
                // defVal.
                if (val != null)
                {
                    return Convert.ToInt32(val);
                }
                else
                {
                    return defVal;
                }
            }
            catch
            {
                return defVal;
            }
        }
        /// <summary>
        /// byte型を表す文字列からintへ変換する際へ変換します。
        /// 空文字が指定された場合・例外が発生した場合は引数（Val）の値を返します。
        /// </summary>
        /// <param name="val">変換対象</param>
        /// <param name="defVal">変換できなかったときの値</param>
        /// <returns>変換後</returns>
        public static byte ConvertStringToByte(string val, byte defVal)
        {
            try
            {
                if (val != null)
                {
                    // Text that is not a number from 0 to 255, the empty string included, throws and
                    // returns defVal.
                    return Convert.ToByte(val);
                }
                else
                {
                    return defVal;
                }
            }
            catch
            {
                return defVal;
            }
        }
        /// <summary>
        /// bool型を表す文字列からboolへ変換する際へ変換します。
        /// 空文字が指定された場合・例外が発生した場合は引数（val）の値を返します。
        /// </summary>
        /// <param name="val">変換対象</param>
        /// <param name="defVal">変換できなかったときの値</param>
        /// <returns>変換後</returns>
        public static bool ConvertStringToBool(this string val, bool defVal)
        {
            try
            {
                // "1" and "0" are checked first. Other text goes to bool.Parse, which accepts
                // "true" and "false" in any case; anything else, including null, falls through to
                // defVal.
                if (val == "1")
                {
                    return true;
                }
                else if (val == "0")
                {
                    return false;
                }
                else
                {
                    return bool.Parse(val);
                }
            }
            catch
            {
                return defVal;
            }
        }

        /// <summary>
        /// boolをintへ変換します。
        /// trueの場合は1、それ以外は引数（defVal）の値を返します。
        /// </summary>
        /// <param name="val">変換対象</param>
        /// <param name="defVal">falseのときの値</param>
        /// <returns>変換後</returns>
        public static int ConvertBoolToInt(bool val, int defVal)
        {
            int retVal = defVal;

            try
            {
                // Only true maps to 1, so (false, -1) returns -1.
                if(val == true)
                {
                    retVal = 1;
                }
            }
            catch
            {
                retVal = defVal;
            }

            return retVal;
        }

        /// <summary>
        /// 文字列で指定された列挙定数への変換を試み、変換の成否に従って、TryParseメソッドが属する値を戻します。
        /// </summary>
        /// <param name="val">変換対象</param>
        /// <param name="cnvType">列挙型</param>
        /// <param name="defVal">変換できなかったときの値</param>
        /// <param name="retVal">変換後の値</param>
        /// <returns>変換の成否</returns>
        public static bool ConvertStringToEnum(string val, Type cnvType, int defVal, out int retVal)
        {
            // Set first so that retVal holds defVal whenever false is returned.
            retVal = defVal;
            try
            {
                // Names are matched case-insensitively, and a numeric string is also accepted.
                // Unboxing to int fails for an enum whose underlying type is not int, and that
                // also returns false.
                retVal = (int)Enum.Parse(cnvType, val, true);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 与えられたテキストのバイト列の文字コードを判別する
        /// </summary>
        /// <param name="bytes">調べるバイト列</param>
        /// <returns>適当と思われるEncodingオブジェクト、
        /// 判断できなかった時はnull</returns>
        public static Encoding GetCode(byte[] bytes)
        {
            // Runs a series of tests and returns at the first that decides: UTF-16 or binary
            // control bytes, then plain ASCII, then ISO-2022-JP escape sequences, and finally a
            // byte-pattern score for EUC-JP, Shift-JIS and UTF-8.
            int len = bytes.Length;

            bool isBinary = false;

            //NUL
            for (int i = 0; i < len; i++)
            {
                byte b = bytes[i];
                // Bytes 0x00 to 0x06, 0x7F and 0xFF mark the data as binary. A 0x00 followed by a
                // byte up to 0x7F returns UTF-16 little-endian at once; for 41 00 42 00 this
                // happens at index 1. A 0x00 that is the last byte does not trigger this.
                if (0x00 <= b && b <= 0x06 || b == 0x7f || b == 0xff)
                {
                    //BINARYである
                    isBinary = true;
                    if (b == 0x00 && i < len - 1 && bytes[i + 1] <= 0x7f)
                    {
                        return Encoding.Unicode;
                    }
                }
            }

            // Binary data without that pattern returns null.
            if (isBinary)
                return null;

            //----------------------------------------
            //ISO-2022-JP(JIS)かを調べる
            //----------------------------------------
            //ISO-2022-JPは、ESC($@ ESC$B ESC(J ESC(B ESC(Iのいずれかを含んでいる
            bool isAscii = true;
            for (int i = 0; i < len; i++)
            {
                byte b = bytes[i];
                // ESC (0x1B) is counted as non-ASCII so that ISO-2022-JP text, which is otherwise
                // 7-bit, reaches the escape test. An empty array passes this test and returns
                // ASCII.
                if (b == 0x1b || 0x80 <= b)
                {
                    isAscii = false;
                    break;
                }
            }

            if (isAscii)
            {
                //テストに合格
                return Encoding.ASCII;
            }

            //ISO2022
            for (int i = 0; i < len - 2; i++)
            {
                byte b1 = bytes[i];
                byte b2 = bytes[i + 1];
                byte b3 = bytes[i + 2];

                // Each recognized escape sequence returns code page 50220.
                if (b1 == 0x1b)
                {
                    if (b2 == 0x24 && b3 == 0x40)
                        //jis 78
                        return Encoding.GetEncoding(50220);
                    else if (b2 == 0x24 && b3 == 0x42)
                        //j8 83
                        return Encoding.GetEncoding(50220);
                    else if (b2 == 0x28)
                    {
                        if (b3 == 0x42 || b3 == 0x4a)
                            //ascii roma
                            return Encoding.GetEncoding(50220);
                    }

                    if (b2 == 0x28 && b3 == 0x49)
                        //ascii kana
                        return Encoding.GetEncoding(50220);

                    // The longer sequences read extra bytes, so each length is bounds-checked
                    // before those bytes are read.
                    if (i < len - 3)
                    {
                        byte b4 = bytes[i + 3];
                        if (b2 == 0x24 && b3 == 0x28 && b4 == 0x44)
                            //ks 90
                            return Encoding.GetEncoding(50220);

                        if (i < len - 5 &&
                            b2 == 0x26 && b3 == 0x40 && b4 == 0x1b &&
                            bytes[i + 4] == 0x24 && bytes[i + 5] == 0x42)
                            //mjmj 03
                            return Encoding.GetEncoding(50220);
                    }
                }
            }

            //----------------------------------------
            //Shift-JISかUTF-8を探す
            //（Big5, EUC-KR, GB2312, ASCII等が混在すると苦しい。）
            //----------------------------------------

            //もし、もし、Shift-JISデコードして、かつUTF-8デコードして、
            //同じマルチバイト文字に変わって、
            //かつ、ともに不正バイト文字でないバイト列である場合・・・
            //最低限、その文字にShift-JISとUTF-8の区別がないことになっている。

            //バイト列の小計
            int SJIS = 0, EUCJP = 0, UTF8 = 0;

            //Shift-JIS
            //81-9F	E0-FC	zero+
            for (int i = 0; i < len - 1; i++)
            {
                // On a match, each scoring loop skips the bytes it consumed, so one byte is never
                // counted twice within the same encoding.
                byte b1 = bytes[i];
                byte b2 = bytes[i + 1];
                if ((0x81 <= b1 && b1 <= 0x9f || 0xe0 <= b1 && b1 <= 0xfc) &&
                    ((0x40 <= b2 && b2 <= 0x7e) || (0x80 <= b2 && b2 <= 0xfc)))
                {
                    SJIS += 2;
                    i++;
                }
            }

            //EUC-JP
            //	A1-FE     	A1-FE     	zero+
            //  8E        	A1-DF     	1 kana
            //  8F        	A1-FE     	A1-FE zero-x 
            for (int i = 0; i < len - 1; i++)
            {
                byte b1 = bytes[i];
                byte b2 = bytes[i + 1];
                // Counts two-byte pairs and half-width kana pairs here; the three-byte 0x8F form
                // is tried only when these do not match.
                if ((0xa1 <= b1 && b1 <= 0xfe) && (0xa1 <= b2 && b2 <= 0xfe) ||
                    (b1 == 0x8e && 0xa1 <= b2 && b2 <= 0xdf)) //かな？
                {
                    EUCJP += 2;
                    i++;
                }
                else if (i < len - 2)
                {
                    byte b3 = bytes[i + 2];
                    if (b1 == 0x8f && (0xa1 <= b2 && b2 <= 0xfe) &&
                        (0xa1 <= b3 && b3 <= 0xfe)) //汎用拡張
                    {
                        EUCJP += 3;
                        i += 2;
                    }
                }
            }

            //UTF-8
            //	C2-DF    	80-BF    	        zero-one
            //  E0-EF        80-BF        	80-BF     zero-x
            for (int i = 0; i < len - 1; i++)
            {
                // For E3 81 82, one kana in UTF-8, the scores are: Shift-JIS 2 (it pairs E3 81),
                // EUC-JP 0 and UTF-8 3, so UTF-8 wins below.
                byte b1 = bytes[i];
                byte b2 = bytes[i + 1];
                if ((0xc0 <= b1 && b1 <= 0xdf) && (0x80 <= b2 && b2 <= 0xbf))
                {
                    //2バイト文字
                    UTF8 += 2;
                    i++;
                }
                else if (i < len - 2)
                {
                    byte b3 = bytes[i + 2];
                    if ((0xe0 <= b1 && b1 <= 0xef) && (0x80 <= b2 && b2 <= 0xbf) && (0x80 <= b3 && b3 <= 0xbf))
                    {
                        //3バイト文字
                        UTF8 += 3;
                        i += 2;
                    }
                }
                //4バイト文字は今のところ無いものとして扱う
            }


            //全くマルチバイト文字が無い場合は、でたらめになる可能性あり。

            //お？なんか確率的に見てEUC-JPだったらすごくね？
            if (EUCJP > SJIS && EUCJP > UTF8)
                return Encoding.GetEncoding(51932);

            //お？なんか確率的に見てShift-JISだったらすごくね？
            if (SJIS > EUCJP && SJIS > UTF8)
                return Encoding.GetEncoding(932);

            //お？なんか確率的に見てUTF-8だったらすごくね？
            if (UTF8 > EUCJP && UTF8 > SJIS)
                return Encoding.UTF8;

            // A winner must score strictly above both others, so a tie for the top score,
            // including all zero, ends here with null.
            return null;
        }
        #endregion

        #region kernel function
        /// <summary>
        /// Iniファイル読み出し処理のラップ関数です。　フォーマットの「[Sec] Key=Val」で取ります。
        /// 例外が発生した場合はfalseが返ります。(実績:ファイルアクセス権・正しくない文字列)
        /// </summary>
        /// <param name="filepath">Iniのパス</param>
        /// <param name="section">Sec</param>
        /// <param name="key">Key</param>
        /// <param name="def">内容がなかった際のDefault値</param>
        /// <param name="NotFoundAndFailed">
        /// 内容がなかった際に、NotFoundと判定するかどうかをも設定する引数。 false:Fault, true:result fault
        /// </param>
        /// <returns>読み出しの成否</returns>
        public static bool getIniString(string filepath, string section, string key, string def, StringBuilder sb, bool NotFoundAndFailed)
        {
            // sb is cleared first, so on every path it ends up holding only the value read or def.
            sb.Remove(0, sb.Length);

            try
            {
                // In this mode an empty read counts as a failure. "" is passed as the API default,
                // so a missing key and an empty value both append def and return false.
                if (NotFoundAndFailed)
                {
                    // The buffer size passed is sb.Capacity, so the caller's capacity bounds how
                    // long a value can be read.
                    W32Function.GetPrivateProfileString(section, key, "", sb, (uint)sb.Capacity, filepath);
                    if (sb.ToString().Length == 0)
                    {
                        sb.Append(def);
                        return false;
                    }
                }
                else
                {
                    // Here def is passed to the API, and the Append below covers an empty value;
                    // this path returns true either way.
                    W32Function.GetPrivateProfileString(section, key, def, sb, (uint)sb.Capacity, filepath);
                    if (sb.ToString().Length == 0)
                    {
                        sb.Append(def);
                    }
                }

                return true;
            }
            catch
            {
                // sb still receives def on an exception, so callers can use it even when false is
                // returned.
                sb.Append(def);
                return false;
            }
        }
        /// <summary>
        /// Iniファイル読み出し処理のラップ関数です。　フォーマットの「[Sec] Key=Val」で取ります。
        /// 例外が発生した場合はfalseが返ります。(実績:ファイルアクセス権・正しくない文字列)
        /// </summary>
        /// <param name="filepath">Iniのパス</param>
        /// <param name="section">Sec</param>
        /// <param name="key">Key</param>
        /// <param name="def">内容がなかった際のDefault値</param>
        /// <returns>読み出しの成否</returns>
        public static bool getIniString(string filepath, string section, string key, string def, StringBuilder sb)
        {
            // This overload treats a missing or empty key as success and yields def.
            return getIniString(filepath, section, key, def, sb, false);
        }

        /// <summary>
        /// Iniファイル書き込み処理のラップ関数です。　フォーマットの「[Sec] Key=Val」で置きます。
        /// 例外が発生した場合はfalseが返ります。(実績:ファイルアクセス権・正しくない文字列)
        /// </summary>
        /// <param name="filepath">Iniのパス</param>
        /// <param name="section">Sec</param>
        /// <param name="key">Key</param>
        /// <param name="str">内容</param>
        /// <returns>書き込みの成否</returns>
        public static bool setIniString(string filepath, string section, string key, string str)
        {
            bool result = false;
            try
            {
                result = W32Function.WritePrivateProfileString(section, key, str, filepath);
                if (result == false)
                {
                    // The log line includes section, key, value and the Win32 error code to help
                    // trace a failed write.
                    Utility.ErrLogL("WritePrivateProfileString Err.[{0},{1}={2},Win32({3,0:X})]",
                        section, key, str, Marshal.GetLastWin32Error());
                    return false;
                }
                else
                    return result;
            }
            catch (Exception ex)
            {
                // An exception is logged and reported as false, the same as a failed write.
                Utility.ErrLogL("Exception from WritePrivateProfileString.[{0},{1}={2},{3}]",
                    section, key, str, ex.Message);
                return false;
            }
        }
        #endregion
    }//Class
}//NameSpace

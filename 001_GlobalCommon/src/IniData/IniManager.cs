/*
 * Loads the settings of one INI section, from a file beside the running assembly, into a single
 * process-wide object, and can write some of them back. GetInstance builds that object under a
 * lock. The constructor first sets every property to a built-in default and then calls ReloadIni,
 * so any key that is not read keeps its default. ReloadIni reads each key through
 * Utility.getIniString into one shared StringBuilder, then checks, clamps or replaces the text
 * before the private setters store it. Static helpers list the sections and key/value pairs of any
 * INI file and copy them into another file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Resources;
using System.IO;
using System.Globalization;	//CultureInfo
using System.Reflection;
using System.Diagnostics;	//ProcessPriorityClass
using GlobalCommon.GlobalFunction;	// Utility, LogLevel
using GlobalCommon.Win32Rap;	// W32Function

namespace GlobalCommon.IniData
{
    /// <summary>
    /// The constructor is private, so GetInstance is the only way to get an instance. Every
    /// property has a private setter and is changed only by the constructor and by ReloadIni.
    /// </summary>
    public sealed class IniManager
    {
        #region パラメータ初期値
        // キー・初期値宣言
        private const string INI_KEY_FILENAME = "MSTP.ini";

        // インストーラ設定記録項目
        private const string INI_KEY_SECTION = "MSTP";
        private const string INI_KEY_PATHREGISTRY_USB = "PathRegistryUSB";
        private const string INI_KEY_PATHREGISTRY_SERIAL = "PathRegistrySERIAL";
        /// <summary>
        /// These paths are returned by PathRegistryUSB and PathRegistrySERIAL until a read reports
        /// success, and they are also the fallback text passed to getIniString.
        /// </summary>
        private const string INI_DEFAULT_PATHREGISTRY_USB = "SYSTEM\\CurrentControlSet\\Services\\MES_2X\\";
        private const string INI_DEFAULT_PATHREGISTRY_SERIAL = "SYSTEM\\CurrentControlSet\\Services\\SELBELIO\\";
        private const string INI_KEY_LOGLEVEL = "LogLevel";
        /// <summary>
        /// Only the member name is used: ReloadIni passes ErrL.ToString() as the fallback text, and
        /// the LogLevel setter falls back to the same name.
        /// </summary>
        private const Utility.LogLevel INI_DEFAULT_LOGLEVEL = Utility.LogLevel.ErrL;

        private const string INI_KEY_LOGDIR = "LogDir";
        private const string INI_KEY_COM_CHECK_ENABLED = "COMCheckEnabled";
        private const string INI_KEY_COM_CHECK_INTERVAL = "COMCheckInterval";
        private const string INI_KEY_RESTART_COUNT = "RestartCount";
        /// <summary>
        /// LogDir is given the literal word "Default" as its fallback text; this class gives that
        /// word no meaning.
        /// </summary>
        private const string INI_DEFAULT_LOGDIR = "Default";
        private const bool INI_DEFAULT_COM_CHECK_ENABLED = false;
        /// <summary>
        /// These are passed as text fallbacks and then parsed with Convert, so they must stay in
        /// forms that Convert.ToBoolean and Convert.ToInt32 accept, such as "False" and "30".
        /// </summary>
        private const int INI_DEFAULT_COM_CHECK_INTERVAL = 30;
        private const int INI_DEFAULT_RESTART_COUNT = 3;

        private const string INI_KEY_LOG_MODE = "LogMode";
        private const string INI_KEY_MAX_LOG_COUNT = "MaxLogCount";
        /// <summary>
        /// LogMode is never checked against a list of modes, so any text read from the file is
        /// stored unchanged.
        /// </summary>
        private const string INI_DEFAULT_LOG_MODE = "file";
        private const int INI_DEFAULT_MAX_LOG_COUNT = 100;

        // 共通
        private const string INI_KEY_LANGUAGE = "Language";
        /// <summary>
        /// Sentinel word shared by Language and Priority; both setters, LanguageToCulture and
        /// PriorityToPPC compare against it case-insensitively.
        /// </summary>
        private const string INI_DEFAULT_LANGUAGE = "Default";
        private const string INI_KEY_PRIORITY = "Priority";
        /// <summary>
        /// Used when a Priority name is not recognised, and returned by PriorityToPPC while
        /// Priority holds "Default".
        /// </summary>
        private const ProcessPriorityClass INI_DEFAULT_PRIORITY = ProcessPriorityClass.High;

        // 中心光量
        private const string INI_KEY_DEFPT = "DefPt";
        /// <summary>
        /// Each numeric setting below has a default, a MIN and a MAX, and ReloadIni clamps a value
        /// it reads to that range. For example, DefPt=75 becomes 60 and DefPt=-5 becomes 0.
        /// </summary>
        private const int INI_DEFAULT_DEFPT = 30;
        private const int INI_DEFAULT_DEFPT_MIN = 0;
        private const int INI_DEFAULT_DEFPT_MAX = 60;

        // Overlap
        private const string INI_KEY_OVERLAP = "OverlapWidth";
        private const int INI_DEFAULT_OVERLAPWIDTH = 200;
        private const int INI_DEFAULT_OVERLAPWIDTH_MIN = 1;
        private const int INI_DEFAULT_OVERLAPWIDTH_MAX = 1200;

        //リトライ回数
        private const string INI_KEY_RETRY_IOCTRL_COUNT = "IoControlRetryCount";
        private const int INI_DEFAULT_RETRY_IOCTRL_COUNT = 5;
        private const int INI_DEFAULT_RETRY_IOCTRL_COUNT_MIN = 1;
        private const int INI_DEFAULT_RETRY_IOCTRL_COUNT_MAX = 100;
    
        //リトライ間隔[ms]
        private const string INI_KEY_RETRY_IOCTRL_INTERVAL = "IoControlRetryInterval";
        private const int INI_DEFAULT_RETRY_IOCTRL_INTERVAL = 1000;
        private const int INI_DEFAULT_RETRY_IOCTRL_INTERVAL_MIN = 100;
        private const int INI_DEFAULT_RETRY_IOCTRL_INTERVAL_MAX = 100000;
 
        //TPManager path change リトライ回数
        private const string INI_KEY_REBOOT_TPMANAGER_COUNT = "TPManagerRebootCount";
        private const int INI_DEFAULT_REBOOT_TPMANAGER_COUNT = 5;
        private const int INI_DEFAULT_REBOOT_TPMANAGER_COUNT_MIN = 1;
        private const int INI_DEFAULT_REBOOT_TPMANAGER_COUNT_MAX = 100;
    
        //TPManager path change リトライ間隔[ms]
        private const string INI_KEY_REBOOT_TPMANAGER_INTERVAL = "TPManagerRebootInterval";
        private const int INI_DEFAULT_REBOOT_TPMANAGER_INTERVAL = 3000;
        private const int INI_DEFAULT_REBOOT_TPMANAGER_INTERVAL_MIN = 100;
        private const int INI_DEFAULT_REBOOT_TPMANAGER_INTERVAL_MAX = 100000;

        // WatchDog Count[min]
        private const string INI_KEY_WATCHDOG_COUNT = "WatchDogCount";
        /// <summary>
        /// The constructor never assigns TPMgrWatchDogCount; the int default of 0 equals this value
        /// until a read succeeds.
        /// </summary>
        private const int INI_DEFAULT_WATCHDOG_COUNT = 0;
        private const int INI_DEFAULT_WATCHDOG_COUNT_MIN = 0;
        private const int INI_DEFAULT_WATCHDOG_COUNT_MAX = 3600000;

        // COMオープンのリトライ回数
        private const string INI_KEY_OPEN_RETRY_COUNT = "ComOpenRetryCount";
        private const int INI_DEFAULT_OPEN_RETRY_COUNT = 0;
        private const int INI_DEFAULT_OPEN_RETRY_COUNT_MIN = 0;
        /// <summary>
        /// Because the upper bound is int.MaxValue, the MAX check can never change a value; only
        /// negative counts are raised to 0.
        /// </summary>
        private const int INI_DEFAULT_OPEN_RETRY_COUNT_MAX = int.MaxValue;

        // COMオープンのリトライ間隔[ms]
        private const string INI_KEY_OPEN_RETRY_INTERVAL = "ComOpenRetryInterval";
        private const int INI_DEFAULT_OPEN_RETRY_INTERVAL = 500;
        private const int INI_DEFAULT_OPEN_RETRY_INTERVAL_MIN = 100;
        private const int INI_DEFAULT_OPEN_RETRY_INTERVAL_MAX = 100000;

        // フロー制御
        private const string INI_KEY_FLOW_CTRL = "FlowControl";
        private const int INI_DEFAULT_FLOW_CTRL = 0;
        private const int INI_DEFAULT_FLOW_CTRL_MIN = 0;
        /// <summary>
        /// FlowControl is kept within 0 to 3, so a file value of 7 is stored as 3.
        /// </summary>
        private const int INI_DEFAULT_FLOW_CTRL_MAX = 3;

        // ディレイ[mS]
        private const string INI_KEY_DELAY_TIME = "DelayTime";
        private const int INI_DEFAULT_DELAY_TIME = 1500;
        private const int INI_DEFAULT_DELAY_TIME_MIN = 500;
        private const int INI_DEFAULT_DELAY_TIME_MAX = 60000;

        // 除去領域選択有無(-1の場合は無効)
        private const int INI_DEFAULT_RANGE = -1;
        private const int INI_DEFAULT_RANGE_MIN = 0;
        private const int INI_DEFAULT_RANGE_MAX = 1023;

        // 除去領域1の（x,y）
        private const string INI_KEY_RANGE_START_X_1 = "RangeStartX_1";
        private const string INI_KEY_RANGE_START_Y_1 = "RangeStartY_1";


        // 除去領域1の（x,y）
        private const string INI_KEY_RANGE_END_X_1 = "RangeEndX_1";
        private const string INI_KEY_RANGE_END_Y_1 = "RangeEndY_1";


        // 除去領域2の（x,y）
        private const string INI_KEY_RANGE_START_X_2 = "RangeStartX_2";
        private const string INI_KEY_RANGE_START_Y_2 = "RangeStartY_2";


        // 除去領域2の（x,y）
        private const string INI_KEY_RANGE_END_X_2 = "RangeEndX_2";
        private const string INI_KEY_RANGE_END_Y_2 = "RangeEndY_2";


        // 除去領域3の（x,y）
        private const string INI_KEY_RANGE_START_X_3 = "RangeStartX_3";
        private const string INI_KEY_RANGE_START_Y_3 = "RangeStartY_3";


        // 除去領域3の（x,y）
        private const string INI_KEY_RANGE_END_X_3 = "RangeEndX_3";
        private const string INI_KEY_RANGE_END_Y_3 = "RangeEndY_3";


        // 除去領域4の（x,y）
        private const string INI_KEY_RANGE_START_X_4 = "RangeStartX_4";
        private const string INI_KEY_RANGE_START_Y_4 = "RangeStartY_4";


        // 除去領域4の（x,y）
        private const string INI_KEY_RANGE_END_X_4 = "RangeEndX_4";
        private const string INI_KEY_RANGE_END_Y_4 = "RangeEndY_4";

        // スレッドを止めるのを遅らせる
        private const string INI_KEY_SERIAL_LOOPSTOP = "SerialPortLoopStop";
        /// <summary>
        /// The constructor does not assign SerialPortLoopStop; the bool default false matches this
        /// value, and ReloadIni overwrites it only when its read reports success.
        /// </summary>
        private const bool  INI_DEFAULT_SERIAL_LOOPSTOP = false;

        #endregion  // パラメータ初期値

        #region プロパティ本体

        /// <summary>
        /// Set once in the constructor. The parameterless ReloadIni and SaveIni, Available and
        /// ToString all use this path.
        /// </summary>
        public String IniFilePath
        {
            get;
            private set;
        }

        /// <summary>
        /// Each Enable flag holds the result of the last getIniString call for its key. When the
        /// flag is false, the paired value keeps its previous content and SaveIni skips that key.
        /// </summary>
        public bool PathRegistryUSBEnable
        {
            get;
            private set;
        }
        public string PathRegistryUSB
        { 
            get;
            private set;
        }

        public bool PathRegistrySERIALEnable
        {
            get;
            private set;
        }
        public string PathRegistrySERIAL
        {
            get;
            private set;
        }

        public bool LogLevelEnable
        {
            get;
            private set;
        }
        private string _logLevel;
        public string LogLevel
        {
            get
            {
                return _logLevel;
            }
            
            // A value is stored only if it is an exact, case-sensitive enum member name or the
            // lowercase "errl". Any other text, such as "Errl " with a trailing space or the
            // number "2", stores "ErrL". A null value makes Enum.IsDefined throw, and the catch
            // turns that into "ErrL" too.
            private set
            {
                try
                {
                    if (Enum.IsDefined(typeof(Utility.LogLevel), value) || value == Utility.LogLevel.ErrL.ToString().ToLower())
                        _logLevel = value;
                    else
                        _logLevel = Utility.LogLevel.ErrL.ToString();
                }
                catch
                {
                    _logLevel = Utility.LogLevel.ErrL.ToString();
                }
            }
        }
        /// <summary>
        /// The setter only stores enum member names in some casing, so this parse does not fail on
        /// any value it can hold.
        /// </summary>
        public Utility.LogLevel LogLevelToEnum
        {
            get
            {
                // Enum.Parse ignores case here, so the lowercase "errl" that the setter keeps is
                // read as ErrL.
                return (Utility.LogLevel)Enum.Parse(typeof(Utility.LogLevel), LogLevel, true);
            }
        }

        /// <summary>
        /// Holds whatever text the read leaves in the buffer, with no check.
        /// </summary>
        public string LogDir
        {
            get;
            private set;
        }

        // 接続チェックの有無
        public Boolean ComCheckEnabled
        {
            get;
            private set;
        }

        // 接続チェック間隔
        public int ComCheckInterval
        {
            get;
            private set;
        }

        // 再起動回数(再起動ありの場合)
        public int RestartCount
        {
            get;
            private set;
        }

        // ログ出力モード(file,eventlog,both)
        public string LogMode
        {
            get;
            private set;
        }

        // ログ最大保持数
        public int MaxLogCount
        {
            get;
            private set;
        }

        // Serialのスレッド止める前にシステム停止
        public bool SerialPortLoopStop
        {
            get;
            private set;
        }
        // 表示言語
        private string  _language;
        public string Language
        {
            get
            {
                return _language;
            }

            // "Default" in any casing is stored exactly as given. Any other value is kept only if
            // some culture's TwoLetterISOLanguageName matches it exactly, so "ja" is kept while
            // "JA" or "ja-JP" fall back to "Default". A null value throws at ToLower.
            private set
            {
                if (value.ToLower() == INI_DEFAULT_LANGUAGE.ToLower())
                    _language = value;
                else
                {
                    // Every assignment enumerates all cultures known to the runtime, so each
                    // ReloadIni pays for a full scan.
                    CultureInfo[] info = CultureInfo.GetCultures(CultureTypes.AllCultures);
                    bool isFind = false;
                    foreach (CultureInfo ci in info)
                    {
                        if (ci.TwoLetterISOLanguageName == value)
                        {
                            _language = value;
                            isFind = true;
                            break;
                        }
                    }
                    if (!isFind)
                        _language = INI_DEFAULT_LANGUAGE;
                }
            }
        }

        /// <summary>
        /// "Default" gives the calling thread's current culture at the time of the call. Any other
        /// stored value is a two-letter name that matched a culture and goes to GetCultureInfo; for
        /// example, "ja" yields the neutral Japanese culture.
        /// </summary>
        public CultureInfo LanguageToCulture
        {
            get
            {
                if (Language.ToLower() == INI_DEFAULT_LANGUAGE.ToLower())
                    return CultureInfo.CurrentCulture;
                else
                    return CultureInfo.GetCultureInfo(Language);
            }
        }

        // スレッド優先度
        public bool PriorityEnable
        {
            get;
            private set;
        }
        private string _priority;
        public string Priority
        {
            get
            {
                return _priority;
            }

            // Uses the same "Default" sentinel as Language. Any other value must be an exact,
            // case-sensitive ProcessPriorityClass name such as "AboveNormal"; "high" or a number
            // like "128" is stored as "High".
            private set
            {
                if (value.ToLower() == INI_DEFAULT_LANGUAGE.ToLower())
                    _priority = value;
                else
                {
                    if (Enum.IsDefined(typeof(System.Diagnostics.ProcessPriorityClass), value))
                        _priority = value;
                    else
                        _priority = INI_DEFAULT_PRIORITY.ToString();
                }
            }
        }

        /// <summary>
        /// "Default" resolves to High. The constructor stores "Default", so this returns High until
        /// the file supplies a valid name. Every other stored value passed the setter's exact-name
        /// check, so the case-sensitive Enum.Parse matches it.
        /// </summary>
        public ProcessPriorityClass PriorityToPPC
        {
            get
            {
                if (Priority.ToLower() == INI_DEFAULT_LANGUAGE.ToLower())
                    return INI_DEFAULT_PRIORITY;
                else
                    return (ProcessPriorityClass)Enum.Parse(typeof(System.Diagnostics.ProcessPriorityClass), Priority);
            }
        }

        // 中心光量設定の有無
        public bool CenterDefEnable
        {
            get;
            private set;
        }
        // 中心光量
        public int CenterDef
        {
            get;
            private set;
        }

        // Overlap設定の有無
        public bool OverlapEnable
        {
            get;
            private set;
        }
        // Overlap幅[um]
        public int OverlapWidth
        {
            get;
            private set;
        }

        // IOControllリトライ回数
        public int IoCtrlRetryCount
        {
            get;
            private set;
        }

        // IOControllリトライ間隔[ms]
        public int IoCtrlRetryInterval
        {
            get;
            private set;
        }

        // TPManagerリブートリトライ回数
        public int TPMgrRebootCount
        {
            get;
            private set;
        }

        // TPManagerリブートリトライ間隔[ms]
        public int TPMgrRebootInterval
        {
            get;
            private set;
        }

       // TPManagerWatchDogカウント
        public int TPMgrWatchDogCount
        {
            get;
            private set;
        }

        // COMオープンのリトライ回数
        public int ComOpenRetryCount
        {
            get;
            private set;
        }

        // COMオープンのリトライ間隔[ms]
        public int ComOpenRetryInterval
        {
            get;
            private set;
        }

        // フロー制御
        public int FlowControl
        {
            get;
            private set;
        }

        // DelayTime
        public int DelayTime
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns the internal array itself, not a copy, so a caller holding it sees the values
        /// change when ReloadIni runs again.
        /// </summary>
        public int[] GetRangeStartX()
        {
            return RangeStartX;
        }

        public int[] GetRangeStartY()
        {
            return RangeStartY;
        }

        public int[] GetRangeEndX()
        {
            return RangeEndX;
        }

        public int[] GetRangeEndY()
        {
            return RangeEndY;
        }

        /// <summary>
        /// A false slot means at least one of that region's four coordinates is -1. The array is
        /// recomputed at the end of every ReloadIni.
        /// </summary>
        public bool[] GetIsRange()
        {
            return IsRange;
        }

        // 除去領域(X、Yが-1はファイル未設定)
        private string[] IniKeyNameRangeStartX = new string[]
        {
            INI_KEY_RANGE_START_X_1,
            INI_KEY_RANGE_START_X_2,
            INI_KEY_RANGE_START_X_3,
            INI_KEY_RANGE_START_X_4,
        };
   
        /// <summary>
        /// Slot i of each of the four coordinate arrays holds region i+1, in the same order as the
        /// key-name arrays. The constructor fills every slot with -1, and ReloadIni overwrites only
        /// the slots whose reads report success.
        /// </summary>
        private int[] RangeStartX = new int[4];

        private string[] IniKeyNameRangeStartY = new string[]
        {
            INI_KEY_RANGE_START_Y_1,
            INI_KEY_RANGE_START_Y_2,
            INI_KEY_RANGE_START_Y_3,
            INI_KEY_RANGE_START_Y_4,
        };

        private int[] RangeStartY = new int[4];

        private string[] IniKeyNameRangeEndX = new string[]
        {
            INI_KEY_RANGE_END_X_1,
            INI_KEY_RANGE_END_X_2,
            INI_KEY_RANGE_END_X_3,
            INI_KEY_RANGE_END_X_4,
        };

        private int[] RangeEndX = new int[4];

        private string[] IniKeyNameRangeEndY = new string[]
        {
            INI_KEY_RANGE_END_Y_1,
            INI_KEY_RANGE_END_Y_2,
            INI_KEY_RANGE_END_Y_3,
            INI_KEY_RANGE_END_Y_4,
        };

        private int[] RangeEndY = new int[4];

        private bool[] IsRange = new bool[4];    // 有効ならtrue

        #endregion

        #region コンストラクタ・デストラクタ
        /// <summary>
        /// Defaults are assigned before ReloadIni because ReloadIni overwrites only the values
        /// whose reads succeed; without them, unread settings would stay zero or null. Priority
        /// starts as the "Default" sentinel rather than a priority name.
        /// </summary>
        private IniManager()
        {
            // Location is the path of this assembly's file, so the INI file is looked for in that
            // file's directory rather than the current working directory.
            IniFilePath = 
                Path.Combine(
                    Path.GetDirectoryName(
                        Assembly.GetExecutingAssembly().Location),
                    INI_KEY_FILENAME);

            PathRegistryUSBEnable = false;
            PathRegistryUSB = INI_DEFAULT_PATHREGISTRY_USB;

            PathRegistrySERIALEnable = false;
            PathRegistrySERIAL = INI_DEFAULT_PATHREGISTRY_SERIAL;

            LogLevelEnable = false;
            LogLevel = Utility.LogLevel.ErrL.ToString();

            Language = INI_DEFAULT_LANGUAGE;
            PriorityEnable = false;
            Priority = INI_DEFAULT_LANGUAGE;

            CenterDefEnable = false;
            CenterDef = INI_DEFAULT_DEFPT;

            OverlapEnable = false;
            OverlapWidth = INI_DEFAULT_OVERLAPWIDTH;

            IoCtrlRetryCount = INI_DEFAULT_RETRY_IOCTRL_COUNT;
            IoCtrlRetryInterval = INI_DEFAULT_RETRY_IOCTRL_INTERVAL;

            TPMgrRebootCount = INI_DEFAULT_REBOOT_TPMANAGER_COUNT;
            TPMgrRebootInterval = INI_DEFAULT_REBOOT_TPMANAGER_INTERVAL;

            ComOpenRetryCount = INI_DEFAULT_OPEN_RETRY_COUNT;
            ComOpenRetryInterval = INI_DEFAULT_OPEN_RETRY_INTERVAL;

            FlowControl     = INI_DEFAULT_FLOW_CTRL;
            DelayTime = INI_DEFAULT_DELAY_TIME;

            for (int i = 0; i < 4; i++)
            {
                RangeStartX[i] = INI_DEFAULT_RANGE;
                RangeStartY[i] = INI_DEFAULT_RANGE;
                RangeEndX[i] = INI_DEFAULT_RANGE;
                RangeEndY[i] = INI_DEFAULT_RANGE;
            }

            // Any exception thrown during this call leaves the constructor and is logged by
            // GetInstance. One example is Convert.ToInt32 failing on non-numeric RestartCount
            // text.
            ReloadIni();
        }

        #endregion

        #region スレッドセーフなシングルトン実装

        /// <summary>
        /// Marked volatile so that a thread seeing a non-null reference in the unlocked check also
        /// sees a fully constructed object.
        /// </summary>
        static private volatile IniManager _instance = null;
        static private System.Object syncRoot = new System.Object();
        
        /// <summary>
        /// Uses double-checked locking. The outer test skips the lock once the instance exists, and
        /// the inner test stops two threads that both passed the outer test from building two
        /// instances. If the constructor throws, the error is logged, null is returned, and the
        /// next call tries again.
        /// </summary>
        static public IniManager GetInstance()
        {
            if (_instance == null)
            {
                lock (syncRoot)
                {
                    if (_instance == null)
                    {
                        try
                        {
                            _instance = new IniManager();
                        }
                        catch (Exception ex)
                        {
                            Utility.ErrLogH(
                                "IniManager constactor exception({0})" + Environment.NewLine +
                                "{1}",
                                ex.Message,
                                ex.StackTrace);
                        }
                    }
                }
            }

            return _instance;
        }
        
        #endregion
        
        #region メソッド

        /// <summary>
        /// Checks the disk on every call. It returns the literal "Not Found." when the file is
        /// missing and the full path otherwise.
        /// </summary>
        public override string ToString()
        {
            if (!Available()) return "Not Found.";
            return IniFilePath;
        }

         // Iniが存在するか
        public bool Available()
        {
            // File.Exists itself returns false for a bad path or missing access instead of
            // throwing. Any other failure is swallowed here and also reported as absent.
            try
            {
                if (File.Exists(IniFilePath)) return true;
            }
            catch (Exception)
            {
                // 例外は出力負荷を避けるため、何もせずリターン
            }
            return false;
        }

        // Iniの読み込み(INIファイルが存在しない場合はファイル未定義扱いになり、ファイルを作成しない。)
        public bool ReloadIni()
        {
            // Reads the same file the constructor read, so calling it again refreshes every
            // setting in place.
            return ReloadIni(IniFilePath);
        }

        // Iniの読み込み(INIファイルが存在しない場合はファイル未定義扱いになり、ファイルを作成しない。)
        public bool ReloadIni(string filepath)
        {
            // Only the Language read changes isError, so the return value reports that one key
            // alone. Whether other keys were read can be seen only through the Enable flags.
            bool isError = false;
            // One buffer is reused for every read. Each value is taken out with ToString right
            // after its read, before the buffer is passed to the next call.
            StringBuilder sb = new StringBuilder(1024);

            // When the read reports success, the text replaces the current path. Otherwise the
            // previous path stays, which at first is the constant default.
            PathRegistryUSBEnable = Utility.getIniString(filepath, INI_KEY_SECTION, INI_KEY_PATHREGISTRY_USB, INI_DEFAULT_PATHREGISTRY_USB, sb, true);
            if (PathRegistryUSBEnable) PathRegistryUSB = sb.ToString();

            PathRegistrySERIALEnable = Utility.getIniString(filepath, INI_KEY_SECTION, INI_KEY_PATHREGISTRY_SERIAL, INI_DEFAULT_PATHREGISTRY_SERIAL, sb, true);
            if (PathRegistrySERIALEnable) PathRegistrySERIAL = sb.ToString();

            LogLevelEnable = Utility.getIniString(filepath, INI_KEY_SECTION, INI_KEY_LOGLEVEL, INI_DEFAULT_LOGLEVEL.ToString(), sb, true);
            // Stored through the LogLevel setter, so an unrecognised name becomes "ErrL" here.
            if (LogLevelEnable) LogLevel = sb.ToString();

            // For these five keys the read's result is ignored and the buffer text is used
            // directly. They have no Enable flag, so SaveIni never writes them.
            Utility.getIniString(filepath, INI_KEY_SECTION, INI_KEY_LOGDIR, INI_DEFAULT_LOGDIR, sb, false);
            LogDir = sb.ToString();

            Utility.getIniString(filepath, INI_KEY_SECTION, INI_KEY_COM_CHECK_ENABLED, INI_DEFAULT_COM_CHECK_ENABLED.ToString(), sb, false);
            // Convert.ToBoolean accepts only "True" or "False" in any casing; text such as "1" or
            // "yes" throws FormatException out of ReloadIni.
            ComCheckEnabled = Convert.ToBoolean(sb.ToString());

            Utility.getIniString(filepath, INI_KEY_SECTION, INI_KEY_COM_CHECK_INTERVAL, INI_DEFAULT_COM_CHECK_INTERVAL.ToString(), sb, false);
            // Convert.ToInt32 throws on non-numeric or out-of-range text. Unlike the settings
            // further down, this value is not clamped.
            ComCheckInterval = Convert.ToInt32(sb.ToString());

            Utility.getIniString(filepath,INI_KEY_SECTION,INI_KEY_RESTART_COUNT,INI_DEFAULT_RESTART_COUNT.ToString(),sb, false);
            RestartCount = Convert.ToInt32(sb.ToString());

            Utility.getIniString(filepath, INI_KEY_SECTION, INI_KEY_LOG_MODE, INI_DEFAULT_LOG_MODE, sb, false);
            LogMode = sb.ToString();

            Utility.getIniString(filepath, INI_KEY_SECTION, INI_KEY_MAX_LOG_COUNT, INI_DEFAULT_MAX_LOG_COUNT.ToString(), sb, false);
            MaxLogCount = Convert.ToInt32(sb.ToString());

            // Uses the five-argument overload and is the only read that feeds the method's return
            // value.
            isError |= !Utility.getIniString(filepath,INI_KEY_SECTION,INI_KEY_LANGUAGE, INI_DEFAULT_LANGUAGE, sb);
            Language = sb.ToString();

            // Priority stays "Default" unless this read reports success, and the setter then
            // checks the name.
            PriorityEnable = Utility.getIniString(filepath, INI_KEY_SECTION, INI_KEY_PRIORITY, INI_DEFAULT_PRIORITY.ToString(),sb,true);
            if (PriorityEnable) Priority = sb.ToString();
 
            CenterDefEnable = Utility.getIniString(filepath, INI_KEY_SECTION, INI_KEY_DEFPT, INI_DEFAULT_DEFPT.ToString(), sb, true);
            if (CenterDefEnable)
            {
                // ConvertStringToInt is given the default as its second argument, and the result
                // is then clamped to 0 to 60; for example, 45 stays 45 and 90 becomes 60.
                CenterDef = Utility.ConvertStringToInt(sb.ToString(), INI_DEFAULT_DEFPT);
                if (CenterDef < INI_DEFAULT_DEFPT_MIN) CenterDef = INI_DEFAULT_DEFPT_MIN;
                else if (INI_DEFAULT_DEFPT_MAX < CenterDef) CenterDef = INI_DEFAULT_DEFPT_MAX;
            }

            OverlapEnable = Utility.getIniString(filepath, INI_KEY_SECTION, INI_KEY_OVERLAP, INI_DEFAULT_OVERLAPWIDTH.ToString(), sb, true);
            if (OverlapEnable)
            {
                // Clamped to 1 to 1200, so an OverlapWidth of 0 is stored as 1.
                OverlapWidth = Utility.ConvertStringToInt(sb.ToString(), INI_DEFAULT_OVERLAPWIDTH);
                if (OverlapWidth < INI_DEFAULT_OVERLAPWIDTH_MIN) OverlapWidth = INI_DEFAULT_OVERLAPWIDTH_MIN;
                else if (INI_DEFAULT_OVERLAPWIDTH_MAX < OverlapWidth) OverlapWidth = INI_DEFAULT_OVERLAPWIDTH_MAX;
            }

            // isEnable is reused for every key below. None of these settings keeps an Enable flag,
            // so SaveIni never writes them back.
            bool isEnable = false;

            isEnable = Utility.getIniString(filepath, INI_KEY_SECTION, INI_KEY_RETRY_IOCTRL_COUNT, INI_DEFAULT_RETRY_IOCTRL_COUNT.ToString(), sb, true);
            if (isEnable)
            {
                // Clamped to 1 to 100, so a count of 0 is stored as 1.
                IoCtrlRetryCount = Utility.ConvertStringToInt(sb.ToString(), INI_DEFAULT_RETRY_IOCTRL_COUNT);
                if (IoCtrlRetryCount < INI_DEFAULT_RETRY_IOCTRL_COUNT_MIN) IoCtrlRetryCount = INI_DEFAULT_RETRY_IOCTRL_COUNT_MIN;
                else if (INI_DEFAULT_RETRY_IOCTRL_COUNT_MAX < IoCtrlRetryCount) IoCtrlRetryCount = INI_DEFAULT_RETRY_IOCTRL_COUNT_MAX;
            }

            isEnable = Utility.getIniString(filepath, INI_KEY_SECTION, INI_KEY_RETRY_IOCTRL_INTERVAL, INI_DEFAULT_RETRY_IOCTRL_INTERVAL.ToString(), sb, true);
            if (isEnable)
            {
                // Clamped to 100 to 100000 milliseconds, so 50 is stored as 100.
                IoCtrlRetryInterval = Utility.ConvertStringToInt(sb.ToString(), INI_DEFAULT_RETRY_IOCTRL_INTERVAL);
                if (IoCtrlRetryInterval < INI_DEFAULT_RETRY_IOCTRL_INTERVAL_MIN) IoCtrlRetryInterval = INI_DEFAULT_RETRY_IOCTRL_INTERVAL_MIN;
                else if (INI_DEFAULT_RETRY_IOCTRL_INTERVAL_MAX < IoCtrlRetryInterval) IoCtrlRetryInterval = INI_DEFAULT_RETRY_IOCTRL_INTERVAL_MAX;
            }

            isEnable = Utility.getIniString(filepath, INI_KEY_SECTION, INI_KEY_REBOOT_TPMANAGER_COUNT, INI_DEFAULT_REBOOT_TPMANAGER_COUNT.ToString(), sb, true);
            if (isEnable)
            {
                TPMgrRebootCount = Utility.ConvertStringToInt(sb.ToString(), INI_DEFAULT_REBOOT_TPMANAGER_COUNT);
                if (TPMgrRebootCount < INI_DEFAULT_REBOOT_TPMANAGER_COUNT_MIN) TPMgrRebootCount = INI_DEFAULT_REBOOT_TPMANAGER_COUNT_MIN;
                else if (INI_DEFAULT_REBOOT_TPMANAGER_COUNT_MAX < TPMgrRebootCount) TPMgrRebootCount = INI_DEFAULT_REBOOT_TPMANAGER_COUNT_MAX;
            }

            isEnable = Utility.getIniString(filepath, INI_KEY_SECTION, INI_KEY_REBOOT_TPMANAGER_INTERVAL, INI_DEFAULT_REBOOT_TPMANAGER_INTERVAL.ToString(), sb, true);
            if (isEnable)
            {
                TPMgrRebootInterval = Utility.ConvertStringToInt(sb.ToString(), INI_DEFAULT_REBOOT_TPMANAGER_INTERVAL);
                if (TPMgrRebootInterval < INI_DEFAULT_REBOOT_TPMANAGER_INTERVAL_MIN) TPMgrRebootInterval = INI_DEFAULT_REBOOT_TPMANAGER_INTERVAL_MIN;
                else if (INI_DEFAULT_REBOOT_TPMANAGER_INTERVAL_MAX < TPMgrRebootInterval) TPMgrRebootInterval = INI_DEFAULT_REBOOT_TPMANAGER_INTERVAL_MAX;
            }

            isEnable = Utility.getIniString(filepath, INI_KEY_SECTION, INI_KEY_WATCHDOG_COUNT, INI_DEFAULT_WATCHDOG_COUNT.ToString(), sb, true);
            if (isEnable)
            {
                // Clamped to 0 to 3600000; 0, the default, is allowed.
                TPMgrWatchDogCount = Utility.ConvertStringToInt(sb.ToString(), INI_DEFAULT_WATCHDOG_COUNT);
                if (TPMgrWatchDogCount < INI_DEFAULT_WATCHDOG_COUNT_MIN) TPMgrWatchDogCount = INI_DEFAULT_WATCHDOG_COUNT_MIN;
                else if (INI_DEFAULT_WATCHDOG_COUNT_MAX < TPMgrWatchDogCount) TPMgrWatchDogCount = INI_DEFAULT_WATCHDOG_COUNT_MAX;
            }

            isEnable = Utility.getIniString(filepath, INI_KEY_SECTION, INI_KEY_OPEN_RETRY_COUNT, INI_DEFAULT_OPEN_RETRY_COUNT.ToString(), sb, true);
            if (isEnable)
            {
                ComOpenRetryCount = Utility.ConvertStringToInt(sb.ToString(), INI_DEFAULT_OPEN_RETRY_COUNT);
                if (ComOpenRetryCount < INI_DEFAULT_OPEN_RETRY_COUNT_MIN) ComOpenRetryCount = INI_DEFAULT_OPEN_RETRY_COUNT_MIN;
                else if (INI_DEFAULT_OPEN_RETRY_COUNT_MAX < ComOpenRetryCount) ComOpenRetryCount = INI_DEFAULT_OPEN_RETRY_COUNT_MAX;
            }

            isEnable = Utility.getIniString(filepath, INI_KEY_SECTION, INI_KEY_OPEN_RETRY_INTERVAL, INI_DEFAULT_OPEN_RETRY_INTERVAL.ToString(), sb, true);
            if (isEnable)
            {
                ComOpenRetryInterval = Utility.ConvertStringToInt(sb.ToString(), INI_DEFAULT_OPEN_RETRY_INTERVAL);
                if (ComOpenRetryInterval < INI_DEFAULT_OPEN_RETRY_INTERVAL_MIN) ComOpenRetryInterval = INI_DEFAULT_OPEN_RETRY_INTERVAL_MIN;
                else if (INI_DEFAULT_OPEN_RETRY_INTERVAL_MAX < ComOpenRetryInterval) ComOpenRetryInterval = INI_DEFAULT_OPEN_RETRY_INTERVAL_MAX;
            }

            isEnable = Utility.getIniString(filepath, INI_KEY_SECTION, INI_KEY_FLOW_CTRL, INI_DEFAULT_FLOW_CTRL.ToString(), sb, true);
            if (isEnable)
            {
                // Clamped to 0 to 3, so -2 is stored as 0.
                FlowControl = Utility.ConvertStringToInt(sb.ToString(),INI_DEFAULT_FLOW_CTRL);
                if (FlowControl<INI_DEFAULT_FLOW_CTRL_MIN) FlowControl=INI_DEFAULT_FLOW_CTRL_MIN;
                else if(INI_DEFAULT_FLOW_CTRL_MAX<FlowControl) FlowControl=INI_DEFAULT_FLOW_CTRL_MAX;
            }
            isEnable = Utility.getIniString(filepath, INI_KEY_SECTION, INI_KEY_DELAY_TIME, INI_DEFAULT_DELAY_TIME.ToString(), sb, true);
            if (isEnable)
            {
                // Clamped to 500 to 60000, so a DelayTime of 200 is stored as 500.
                DelayTime = Utility.ConvertStringToInt(sb.ToString(), INI_DEFAULT_DELAY_TIME);
                if (DelayTime < INI_DEFAULT_DELAY_TIME_MIN) DelayTime = INI_DEFAULT_DELAY_TIME_MIN;
                else if (INI_DEFAULT_DELAY_TIME_MAX < DelayTime) DelayTime = INI_DEFAULT_DELAY_TIME_MAX;
            }

            // 除去領域の取得(X、Yが-1はファイル未設定)
            for (int i = 0; i < IniKeyNameRangeStartX.Length; i++)
            {
                // Each coordinate is read on its own. A coordinate whose read fails keeps its
                // value from the constructor or the previous reload, and one outside 0 to 1023
                // becomes -1.
                isEnable = Utility.getIniString(filepath, INI_KEY_SECTION, IniKeyNameRangeStartX[i], INI_DEFAULT_RANGE.ToString(), sb, true);
                if (isEnable)
                {
                    RangeStartX[i] = Utility.ConvertStringToInt(sb.ToString(), INI_DEFAULT_RANGE);
                    if (RangeStartX[i] < INI_DEFAULT_RANGE_MIN) RangeStartX[i] = INI_DEFAULT_RANGE;
                    else if (INI_DEFAULT_RANGE_MAX < RangeStartX[i]) RangeStartX[i] = INI_DEFAULT_RANGE;
                }
                isEnable = Utility.getIniString(filepath, INI_KEY_SECTION, IniKeyNameRangeStartY[i], INI_DEFAULT_RANGE.ToString(), sb, true);
                if (isEnable)
                {
                    RangeStartY[i] = Utility.ConvertStringToInt(sb.ToString(), INI_DEFAULT_RANGE);
                    if (RangeStartY[i] < INI_DEFAULT_RANGE_MIN) RangeStartY[i] = INI_DEFAULT_RANGE;
                    else if (INI_DEFAULT_RANGE_MAX < RangeStartY[i]) RangeStartY[i] = INI_DEFAULT_RANGE;
                }
                isEnable = Utility.getIniString(filepath, INI_KEY_SECTION, IniKeyNameRangeEndX[i], INI_DEFAULT_RANGE.ToString(), sb, true);
                if (isEnable)
                {
                    RangeEndX[i] = Utility.ConvertStringToInt(sb.ToString(), INI_DEFAULT_RANGE);
                    if (RangeEndX[i] < INI_DEFAULT_RANGE_MIN) RangeEndX[i] = INI_DEFAULT_RANGE;
                    else if (INI_DEFAULT_RANGE_MAX < RangeEndX[i]) RangeEndX[i] = INI_DEFAULT_RANGE;
                }
                isEnable = Utility.getIniString(filepath, INI_KEY_SECTION, IniKeyNameRangeEndY[i], INI_DEFAULT_RANGE.ToString(), sb, true);
                if (isEnable)
                {
                    RangeEndY[i] = Utility.ConvertStringToInt(sb.ToString(), INI_DEFAULT_RANGE);
                    if (RangeEndY[i] < INI_DEFAULT_RANGE_MIN) RangeEndY[i] = INI_DEFAULT_RANGE;
                    else if (INI_DEFAULT_RANGE_MAX < RangeEndY[i]) RangeEndY[i] = INI_DEFAULT_RANGE;
                }
            }

            // Runs only after all coordinates are read. A region counts only if none of its four
            // values is -1; for example, StartX=10, StartY=20, EndX=300, EndY=-1 leaves it false.
            // Start and end are not compared.
            for (int i = 0; i < IniKeyNameRangeStartX.Length; i++)
            {
                IsRange[i] = false;
                //有効無効は、X座標が-1は未設定、  X座標
                if ( ( RangeStartX[i] != INI_DEFAULT_RANGE ) && ( RangeStartY[i] != INI_DEFAULT_RANGE )
                    &&( RangeEndX[i] != INI_DEFAULT_RANGE ) && ( RangeEndY[i] != INI_DEFAULT_RANGE ) ) IsRange[i] = true;
            }

            isEnable = Utility.getIniString(filepath, INI_KEY_SECTION, INI_KEY_SERIAL_LOOPSTOP, INI_DEFAULT_SERIAL_LOOPSTOP.ToString(), sb, true);
            if (isEnable)
            {
                // Changed only when the read reports success; otherwise the previous value stays.
                SerialPortLoopStop = Utility.ConvertStringToBool(sb.ToString(), INI_DEFAULT_SERIAL_LOOPSTOP);
            }

            return !isError;
        }

        // Iniの保存（保存先はiniファイル自体のパスに保存する）
        public bool SaveIni()
        {
            // Writes to the same file the settings were loaded from.
            return SaveIni(IniFilePath);
        }

        // Iniの保存（保存先はiniファイルを指定する）
        public bool SaveIni(string filepath)
        {
            bool isError = false;

            // A throw from any write marks the result as an error and skips the remaining writes;
            // writes already made stay in the file.
            try
            {
                //変更があった項目のみ書き込む
                if (PathRegistryUSBEnable) isError |= !Utility.setIniString(filepath, INI_KEY_SECTION, INI_KEY_PATHREGISTRY_USB,   PathRegistryUSB);
                if (PathRegistrySERIALEnable) isError |= !Utility.setIniString(filepath, INI_KEY_SECTION, INI_KEY_PATHREGISTRY_SERIAL,   PathRegistrySERIAL);
                if (LogLevelEnable) isError |= !Utility.setIniString(filepath, INI_KEY_SECTION, INI_KEY_LOGLEVEL,   LogLevel);
                // Language is written every time, even when the file had no such key. Every other
                // key here is written only if its Enable flag is set, which depends on the last
                // read and not on whether the value changed.
                isError |= !Utility.setIniString(filepath, INI_KEY_SECTION, INI_KEY_LANGUAGE, Language);
                if (PriorityEnable) isError |= !Utility.setIniString(filepath, INI_KEY_SECTION, INI_KEY_PRIORITY, Priority);
                // Writes the clamped value, so a file that held DefPt=90 holds 60 after saving.
                if (CenterDefEnable) isError |= !Utility.setIniString(filepath, INI_KEY_SECTION, INI_KEY_DEFPT, CenterDef.ToString());
                if (OverlapEnable) isError |= !Utility.setIniString(filepath, INI_KEY_SECTION, INI_KEY_OVERLAP, OverlapWidth.ToString());
            }
            catch
            {
                isError = true;
            }

            return !isError;
        }

        /// <summary>
        /// Iniファイルのセクションを全て取得する。
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static List<string> GetSectionAll(string filePath) 
        {
            // Stays empty if the call or the decoding fails.
            List<string> sectionList = new List<string>();

            try
            {
                byte[] byteList = new byte[1024];
                // Null section and key ask for every section name. The reported length is cut by
                // one before splitting on zero bytes; for example, "A\0B\0" with length 4 becomes
                // "A\0B" and splits into A and B. A length of 0 makes the count -1, GetString
                // throws, and the catch leaves the list empty.
                uint dataLen = W32Function.GetPrivateProfileStringByByteArray(null, null, null, byteList, (uint)byteList.Length, filePath);
                sectionList.AddRange((Encoding.Default.GetString(byteList, 0, (int)dataLen - 1)).Split('\0'));
            }
            catch { }

            return sectionList;
        }

        /// <summary>
        /// Iniファイルのセクションに紐づく項目とその値をDictionaryで返します。
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="section"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetKeyValueAll(string filePath, string section)
        {
            Dictionary<string, string> keyAndValueTable = new Dictionary<string, string>();

            try
            {
                // The list of key names must fit in 8192 bytes and each value in 512 characters.
                byte[] byteList = new byte[8192];
                uint dataLen = W32Function.GetPrivateProfileStringByByteArray(section, null, null, byteList, (uint)byteList.Length, filePath);

                string[] keys = (Encoding.Default.GetString(byteList, 0, (int)dataLen - 1)).Split('\0');
                StringBuilder sb = new StringBuilder(512);


                foreach (string key in keys)
                {
                    // Cleared before each read so that text left from the previous key cannot
                    // remain in the buffer.
                    sb.Length = 0;
                    W32Function.GetPrivateProfileString(section, key, "", sb, (uint)sb.Capacity, filePath);
                    // Uses indexer assignment rather than Add, so a key name listed twice does not
                    // throw.
                    keyAndValueTable[key] = sb.ToString();
                }
            }
            catch { }

            return keyAndValueTable;
        }

        /// <summary>
        /// Iniファイルの情報をmergeする
        /// sourceFileの項目をdestFileに書き込む処理
        /// </summary>
        /// <param name="sourceFile"></param>
        /// <param name="destFile"></param>
        /// <returns></returns>
        public static bool MergeINI(string sourceFile, string destFile)
        {
            // Starts true, so a source with no sections, including a missing file that the helpers
            // turn into empty lists, returns true without writing anything.
            bool ret = true;

            try
            {
                List<string> sectionList = GetSectionAll(sourceFile);

                foreach (string section in sectionList)
                {
                    Dictionary<string, string> keyAndValue = GetKeyValueAll(sourceFile, section);
                    foreach (KeyValuePair<string, string> keyValue in keyAndValue)
                    {
                        // &= keeps going after a failed write. Every pair is attempted, and the
                        // result is false if any write failed.
                        ret &= W32Function.WritePrivateProfileString(section, keyValue.Key, keyValue.Value, destFile);
                    }
                }
            }
            catch { ret = false; }

            return ret;
        }

        #endregion
    }
}

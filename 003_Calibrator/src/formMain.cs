/*
 * Runs a full-screen touch calibration: it shows up to nine target markers one at a time on a
 * chosen display, records where each touch lands on a 0..1023 scale, and saves the result through
 * a registry wrapper. The constructor loads the current settings into regs and keeps a second
 * object, prevregs, for restoring them. Load then reads the images, builds a custom cursor, sizes
 * the form to the display, reads MSTP.ini and calls Calibration, which draws the first enabled
 * marker. Each accepted MouseUp stores a capture and calls Calibration again, until
 * CalibrationFinish derives intersection values and writes them. Timeout, Escape and Cancel write
 * prevregs back once a result exists and send a CalibrationOff request through IPC. SetDeviceList
 * and SetIPCConnection must be called before the form loads, because Load reads the target device
 * and the finish and restore paths send requests through the connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Security.Permissions;
using System.IO;
using GlobalCommon;
using GlobalCommon.GlobalFunction;
using GlobalCommon.DefaultValue;
using GlobalCommon.RegistryRap;
using GlobalCommon.ProcessConnection;
using GlobalCommon.Win32Rap;
using GlobalFunction = GlobalCommon.GlobalFunction;


namespace Calibrator
{
    /// <summary>
    /// タッチ補正処理
    /// </summary>
    public partial class formMain : Form
    {
        #region API APPSTARTING
        /// <summary>
        /// Win32 INI reader, used only by getIniString. It fills the StringBuilder with the value
        /// of lpKeyName from section lpAppName in lpFileName, or with lpDefault when the key is
        /// absent, writing at most nSize characters.
        /// </summary>
        [DllImport( "KERNEL32.DLL" )]
        public static extern UInt32 GetPrivateProfileString( string lpAppName, string
            lpKeyName, string lpDefault, StringBuilder lpReturnedString, UInt32 nSize,
            string lpFileName );
        #endregion
        #region カーソル名
        /// <summary>
        /// Ids of the sixteen system cursor slots. ChangeCursor replaces every one of them with the
        /// calibration cursor, and ChangeDefaultCursor puts the saved copies back in the same
        /// order.
        /// </summary>
        private const uint OCR_NORMAL = 32512;
        private const uint OCR_IBEAM = 32513;
        private const uint OCR_WAIT = 32514;
        private const uint OCR_CROSS = 32515;
        private const uint OCR_UP = 32516;
        private const uint OCR_SIZE = 32640;
        private const uint OCR_ICON = 32641;
        private const uint OCR_SIZENWSE = 32642;
        private const uint OCR_SIZENESW = 32643;
        private const uint OCR_SIZEWE = 32644;
        private const uint OCR_SIZENS = 32645;
        private const uint OCR_SIZEALL = 32646;
        private const uint OCR_ICOCUR = 32647;
        private const uint OCR_NO = 32648;
        private const uint OCR_HAND = 32649;
        private const uint OCR_APPSTARTING = 32650;
        #endregion カーソル名

        #region ini file
        /// <summary>
        /// Tick period of clickTimer in milliseconds. TimerCount adds exactly this much per tick,
        /// so press durations are measured in 100 ms steps.
        /// </summary>
        private const int CLICK_TIMER_INTERVAL = 100;

        /// <summary>
        /// Section name in MSTP.ini beside the entry assembly; every key below is looked up in it
        /// through getIniString.
        /// </summary>
        private const string INI_SECTION = "MSTP";
        private const string INI_KEY_CALIB_CLICK_TIMER = "CalibrationClickTimer";
        /// <summary>
        /// Minimum press time in ms before MouseUp accepts a touch. 0 turns the check off, and
        /// setIniParam clips other values into 0..5000.
        /// </summary>
        private const int INI_DEFAULT_CALIB_CLICK_TIMER = 0;
        private const int INI_DEFAULT_CALIB_CLICK_TIMER_MIN = 0;
        private const int INI_DEFAULT_CALIB_CLICK_TIMER_MAX = 5000;

        /// <summary>
        /// Press time in ms at which MouseUp closes the form instead of taking a point. 0 turns it
        /// off, and the value is clipped to 0..30000.
        /// </summary>
        private const string INI_KEY_CALIB_CLOSE_TIMER = "CalibrationCloseTimer";
        private const int INI_DEFAULT_CALIB_CLOSE_TIMER = 0;
        private const int INI_DEFAULT_CALIB_CLOSE_TIMER_MIN = 0;
        private const int INI_DEFAULT_CALIB_CLOSE_TIMER_MAX = 30000;	// 30秒

        /// <summary>
        /// Half-width of the accepted touch area around each point, in percent of the 0..1023 panel
        /// range, clipped to 0..50. 0 disables both the area checks and the first-touch rotation
        /// detection in MouseUp.
        /// </summary>
        private const string INI_KEY_CALIB_CLICK_AREA = "CalibrationClickArea";
        private const int INI_DEFAULT_CALIB_CLICK_AREA = 0;
        private const int INI_DEFAULT_CALIB_CLICK_AREA_MIN = 0;
        private const int INI_DEFAULT_CALIB_CLICK_AREA_MAX = 50;

        /// <summary>
        /// setIniParamMes joins the five lines into iniMessage, which is drawn above the markers.
        /// The four end keys form two two-line texts that are shown once a result exists.
        /// </summary>
        private const string INI_KEY_CALIB_MESSAGE1 = "CalibrationMessage1";
        private const string INI_KEY_CALIB_MESSAGE2 = "CalibrationMessage2";
        private const string INI_KEY_CALIB_MESSAGE3 = "CalibrationMessage3";
        private const string INI_KEY_CALIB_MESSAGE4 = "CalibrationMessage4";
        private const string INI_KEY_CALIB_MESSAGE5 = "CalibrationMessage5";
        private const string INI_KEY_CALIB_END_MESSAGE1 = "CalibrationEndMessage1";
        private const string INI_KEY_CALIB_END_MESSAGE2 = "CalibrationEndMessage2";
        private const string INI_KEY_CALIB_END_MESSAGE3 = "CalibrationEndMessage3";
        private const string INI_KEY_CALIB_END_MESSAGE4 = "CalibrationEndMessage4";
        private const string INI_DEFAULT_CALIB_MESSAGE = "";
        private const string INI_KEY_CALIB_FONT_SIZE = "CalibrationFontSize";
        /// <summary>
        /// Font size for every text drawn on the panel, clipped to 6..32.
        /// </summary>
        private const int INI_DEFAULT_CALIB_FONT_SIZE = 20;
        private const int INI_DEFAULT_CALIB_FONT_SIZE_MIN = 6;
        private const int INI_DEFAULT_CALIB_FONT_SIZE_MAX = 32;
        
        /// <summary>
        /// Beep frequencies are clipped to 37..20000 Hz, inside the range Console.Beep accepts.
        /// Durations are clipped to 10..1000 ms only when positive, so 0 or less silences that
        /// beep.
        /// </summary>
        private const string INI_KEY_CALIB_BEEP_HZ_OK = "CalibrationBeepOK_Hz";
        private const string INI_KEY_CALIB_BEEP_HZ_NG = "CalibrationBeepNG_Hz";
        private const string INI_KEY_CALIB_BEEP_HZ_CLOSE = "CalibrationBeepClose_Hz";

        private const string INI_KEY_CALIB_BEEP_TIME_OK = "CalibrationBeepOK_Time";
        private const string INI_KEY_CALIB_BEEP_TIME_NG = "CalibrationBeepNG_Time";
        private const string INI_KEY_CALIB_BEEP_TIME_CLOSE = "CalibrationBeepClose_Time";

        private const int INI_DEFAULT_CALIB_BEEP_OK_HZ = 440;
        private const int INI_DEFAULT_CALIB_BEEP_NG_HZ = 800;
        private const int INI_DEFAULT_CALIB_BEEP_CLOSE_HZ = 1600;
        private const int INI_DEFAULT_CALIB_BEEP_HZ_MIN = 37;
        private const int INI_DEFAULT_CALIB_BEEP_HZ_MAX = 20000;
        private const int INI_DEFAULT_CALIB_BEEP_OK_TIME = 100;
        private const int INI_DEFAULT_CALIB_BEEP_NG_TIME = 500;
        private const int INI_DEFAULT_CALIB_BEEP_CLOSE_TIME = 800;
        private const int INI_DEFAULT_CALIB_BEEP_TIME_MIN = 10;
        private const int INI_DEFAULT_CALIB_BEEP_TIME_MAX = 1000;

        /// <summary>
        /// Directory for the Cal*.txt logs. It defaults to the executable's folder and is filled in
        /// Load, which is why it is not a constant.
        /// </summary>
        private const string INI_KEY_CALIB_LOG_DIR = "CalibrationLogDir";
        private string INI_DEFAULT_CALIB_LOG_DIR = "";

        /// <summary>
        /// Number of log files kept in iniLogDir; 0 disables logging in both LogInit and Log.
        /// </summary>
        private const string INI_KEY_CALIB_LOG_FILE = "CalibrationLogFileMax";
        private const int INI_DEFAULT_CALIB_LOG_FILE = 256;
        private const int INI_DEFAULT_CALIB_LOG_FILE_MIN = 0;
        private const int INI_DEFAULT_CALIB_LOG_FILE_MAX = 4096;

        /// <summary>
        /// Each key gets the 1-based slot number appended, for example CalibrationPointX1 to
        /// CalibrationPointX9.
        /// </summary>
        private const string INI_KEY_CALIB_POINT_X = "CalibrationPointX";
        private const string INI_KEY_CALIB_POINT_Y = "CalibrationPointY";
        /// <summary>
        /// Default target positions on the 0..1023 scale, indexed column by column. Slots 0..2
        /// share X 165 and slots 0, 3 and 6 share Y 171, matching the order in which
        /// GetTargetPointer lays out the markers.
        /// </summary>
        private int[] INI_DEFAULT_CALIB_POINT_X = { 165, 165, 165, 500, 500, 500, 835, 835, 835 };
        private int[] INI_DEFAULT_CALIB_POINT_Y = { 171, 491, 811, 171, 491, 811, 171, 491, 811 };
        #endregion

        /// <summary>ログファイル最大サイズ</summary>
        private const uint FILE_SIZE_MAX = 524288;
        /// <summary>
        /// Prefix of the log file names. LogInit appends a timestamp and .txt, and also uses
        /// Cal*.txt to find the existing files.
        /// </summary>
        private const string FILE_NAME = "Cal";

        /// <summary>IPCManager</summary>
        private IPCManager connection;

        /// <summary>
        /// Set by SetDeviceList. Load reads its EEPROMEnable, and DeviceStateChange reads its type,
        /// ID and unique code, so it must be set before the form is shown.
        /// </summary>
        private DeviceStatusItem targetDevice;

        /// <summary>校正後の情報</summary>
        public RegistryRapper regs;

        /// <summary>校正前の情報</summary>
        private RegistryRapper prevregs;

        /// <summary>
        /// ログファイルパス
        /// </summary>
        private static string _logFilePath;
        /// <summary>
        /// LogInit,Log用同期オブジェクト
        /// </summary>
        private static readonly object syncObject = new object();

        /// <summary>
        /// Static because LogInit and Log are static. Load fills them from MSTP.ini before calling
        /// LogInit, and LogInit sets iniLogFileMax to 0 when it cannot prepare the folder.
        /// </summary>
        private static string iniLogDir;
        private static int iniLogFileMax;

        /// <summary>コンストラクタエラー判定用(キャリブレーション情報読み込み失敗)</summary>
        public bool ConstactInitialize = false;
        /// <summary>
        /// コマンド引数格納クラス
        /// </summary>
        public ArgumentParser args = new ArgumentParser();

        /// <summary>
        /// EEPROM校正かどうかを取得する
        /// </summary>
        public bool IsEEPROM = true;

        /// <summary>
        /// キャリブレーション結果
        /// </summary>
        public bool CalibrationResult = false;

        /// <summary>
        /// Tracks whether this form has hidden the cursor, so CursorShowAndHide issues at most one
        /// Cursor.Hide before each Cursor.Show and the Windows show counter stays balanced.
        /// </summary>
        private bool CursorIsHide = false;

        #region カーソル名

        /// <summary>
        /// Copies of the system cursors taken in field initializers, which run before the
        /// constructor body and before any ChangeCursor, so ChangeDefaultCursor has the originals
        /// to restore.
        /// </summary>
        private IntPtr Def_NORMAL = W32Function.CopyIcon(W32Function.LoadCursor(new IntPtr(0), OCR_NORMAL));

        private IntPtr Def_IBEAM = W32Function.CopyIcon(W32Function.LoadCursor(new IntPtr(0), OCR_IBEAM));

        private IntPtr Def_WAIT = W32Function.CopyIcon(W32Function.LoadCursor(new IntPtr(0), OCR_WAIT));

        private IntPtr Def_CROSS = W32Function.CopyIcon(W32Function.LoadCursor(new IntPtr(0), OCR_CROSS));

        private IntPtr Def_UP = W32Function.CopyIcon(W32Function.LoadCursor(new IntPtr(0), OCR_UP));

        private IntPtr Def_SIZE = W32Function.CopyIcon(W32Function.LoadCursor(new IntPtr(0), OCR_SIZE));

        private IntPtr Def_ICON = W32Function.CopyIcon(W32Function.LoadCursor(new IntPtr(0), OCR_ICON));

        private IntPtr Def_SIZENWSE = W32Function.CopyIcon(W32Function.LoadCursor(new IntPtr(0), OCR_SIZENWSE));

        private IntPtr Def_SIZENESW = W32Function.CopyIcon(W32Function.LoadCursor(new IntPtr(0), OCR_SIZENESW));

        private IntPtr Def_SIZEWE = W32Function.CopyIcon(W32Function.LoadCursor(new IntPtr(0), OCR_SIZEWE));

        private IntPtr Def_SIZENS = W32Function.CopyIcon(W32Function.LoadCursor(new IntPtr(0), OCR_SIZENS));

        private IntPtr Def_SIZEALL = W32Function.CopyIcon(W32Function.LoadCursor(new IntPtr(0), OCR_SIZEALL));

        private IntPtr Def_ICOCUR = W32Function.CopyIcon(W32Function.LoadCursor(new IntPtr(0), OCR_ICOCUR));

        private IntPtr Def_NO = W32Function.CopyIcon(W32Function.LoadCursor(new IntPtr(0), OCR_NO));

        private IntPtr Def_HAND = W32Function.CopyIcon(W32Function.LoadCursor(new IntPtr(0), OCR_HAND));

        private IntPtr Def_APPSTARTING = W32Function.CopyIcon(W32Function.LoadCursor(new IntPtr(0), OCR_APPSTARTING));
        #endregion カーソル名

        /// <summary>墨打ちしている数</summary>
        private int TargetDrawCount = 0;

        /// <summary>黒基調</summary>
        private Bitmap bmpBase = null;

        /// <summary>コーナーマーカー</summary>
        private Bitmap bmpMarker_Corner = null;

        /// <summary>サイドマーカー</summary>
        private Bitmap bmpMarker_Side = null;

        /// <summary>センターマーカー</summary>
        private Bitmap bmpMarker_Center = null;

        /// <summary>
        /// True from ChangeCursor until ChangeDefaultCursor. FormClosed checks it so the system
        /// cursors are restored even when the form closes while they are replaced.
        /// </summary>
        private bool _chgCursor = false;
        /// <summary>
        /// Native cursor handle created by CreateIconIndirect in Load and destroyed in FormClosed.
        /// </summary>
        private IntPtr _pcur = IntPtr.Zero;
        /// <summary>
        /// Managed wrapper around _pcur. ChangeCursor copies its Handle into each system slot.
        /// </summary>
        private Cursor _cursor = null;

        /// <summary>センターマーカーAfter</summary>
        private Bitmap bmpMarker_CenterAfter = null;
        /// <summary>エンドカーソル</summary>
        private Bitmap bmpMarker_EndCursor = null;

        /// <summary>墨打ちしている場所</summary>
        private List<int> oldTarget;

        /// <summary>墨打ちタイマー</summary>
        private System.Windows.Forms.Timer clickTimer;

        /// <summary>タイマー秒数</summary>
        private int timerCount = 0;

        /// <summary>
        /// クリック秒数
        /// </summary>
        private int iniClickTimer = 0;

        /// <summary>
        /// 終了秒数
        /// </summary>
        private int iniCloseTimer = 0;

        /// <summary>
        /// クリック範囲
        /// </summary>
        private int iniClickArea = 0;

        /// <summary>
        /// キャリブレーション時メッセージ
        /// </summary>
        private string iniMessage;
        /// <summary>
        /// キャリブレーション時終了メッセージ
        /// </summary>
        private string iniEndMessageTop;
        /// <summary>
        /// キャリブレーション時終了メッセージ
        /// </summary>
        private string iniEndMessageBottom;

        /// <summary>
        /// キャリブレーション時メッセージのフォントサイズ
        /// </summary>
        private int iniFontSize;

        /// <summary>
        /// 決定時のビープ音の周波数
        /// </summary>
        private int iniBeepOK_Hz;
        /// <summary>
        /// エラー時のビープ音の周波数
        /// </summary>
        private int iniBeepNG_Hz;
        /// <summary>
        /// 終了時のビープ音の周波数
        /// </summary>
        private int iniBeepClose_Hz;

        /// <summary>
        /// 決定時のビープ音の再生時間
        /// </summary>
        private int iniBeepOK_Time;
        /// <summary>
        /// エラー時のビープ音の再生時間
        /// </summary>
        private int iniBeepNG_Time;
        /// <summary>
        /// 終了時のビープ音の再生時間
        /// </summary>
        private int iniBeepClose_Time;

        /// <summary>
        /// キャリブレーションポイント
        /// </summary>
        private Point[] iniPoint;

        /// <summary>警告範囲</summary>
        private Rectangle[] enableArea;

        /// <summary>回転方向</summary>
        private const int CALIBRATION_TURN_0 = 0;
        /// <summary>
        /// The rotation values double as row indices into CALIBRATION_TURN; CheckEnableAreaFirst
        /// picks one of them from the corner touched first.
        /// </summary>
        private const int CALIBRATION_TURN_90 = 1;
        private const int CALIBRATION_TURN_180 = 2;
        private const int CALIBRATION_TURN_270 = 3;
        /// <summary>
        /// Row of CALIBRATION_TURN used for every point after the first. It holds -1 until
        /// CheckEnableAreaFirst accepts a corner.
        /// </summary>
        private int calibrationAngle;

        /// <summary>
        /// For each rotation, maps a point number to the slot whose tolerance area must contain the
        /// touch. Row 1 starts at slot 2, row 2 at slot 8 and row 3 at slot 6, the corners
        /// CheckEnableAreaFirst pairs with those rotations. For example, with angle 1, point 3 is
        /// checked against slot 1.
        /// </summary>
        private int[,] CALIBRATION_TURN =
        {
			{ 0, 1, 2, 3, 4, 5, 6, 7, 8 },	// 回転なし
			{ 2, 5, 8, 1, 4, 7, 0, 3, 6 },	// 右回転
			{ 8, 7, 6, 5, 4, 3, 2, 1, 0 },	// 180度回転
			{ 6, 3, 0, 7, 4, 1, 8, 5, 2 },	// 左回転
        };

        /// <summary>前回のダウン座標</summary>
        private Point _oldTouchPos = new Point(0, 0);

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public formMain()
        {
            //コマンドライン引数解析
			if( args.Initialize() <= 0 )
			{
                // Parsing failed, so the constructor returns before InitializeComponent. No
                // controls exist, and ConstactInitialize stays false for the caller to check.
                MessageBox.Show(ResourceTranslator.GetDialogMessageString( ResStrDiagMes.ArgumentParseFailed ),
                                ResourceTranslator.GetDialogCaptionString( ResStrDiagCap.ArgumentParseFailed ),
                                MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				return;
			}

            // The wrapper type follows the connection kind. Both objects are built for the same
            // DeviceNo so that prevregs can hold a copy of regs.
            if (args.TargetIsUSB)
            {
                regs = new USBRegistryRapper(args.DeviceNo);
                prevregs = new USBRegistryRapper(args.DeviceNo);
            }
            else
            {
                regs = new SerialRegistryRapper(args.DeviceNo);
                prevregs = new SerialRegistryRapper(args.DeviceNo);
            }

            //キャリブ情報の読み出し
			if( !regs.LoadRegistry() )
			{
                // Loading failed, giving the same early return as above and leaving
                // ConstactInitialize false.
                MessageBox.Show(ResourceTranslator.GetDialogMessageString(ResStrDiagMes.RegistryLoadFailed),
                                ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.RegistryLoadFailed),
                                MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				return;
			}
            ConstactInitialize = true;  //初期化完了
            // prevregs is the copy that Cancel, Escape and the timeout write back when the user
            // leaves after a result has been saved.
            regs.FullCopy( ref prevregs , false );
			
			InitializeComponent();
        }

        /// <summary>
        /// ロードイベント
        /// </summary>
        private void formMain_Load( object sender, EventArgs e )
        {
            // CalibrationTimeOut is in seconds and is multiplied by 1000 for the interval in ms,
            // so 30 gives 30000 ms. At 0 the designer interval stays but is never used.
            if( regs.CalibrationTimeOut != 0 )
            {
                timeTimeOut.Interval = regs.CalibrationTimeOut * 1000;
            }

			// The marker images are embedded resources under Calibrator.Images. Any exception
			// while loading them shows the image error and requests Close.
			try
			{
				// マーカー画像読み込み
				string resourcesNameSpace = "Calibrator.Images.";
				Assembly myAssembly = Assembly.GetExecutingAssembly();
				bmpMarker_Corner = new Bitmap( myAssembly.GetManifestResourceStream( resourcesNameSpace + "marker_corner.bmp" ) );
				bmpMarker_Center = new Bitmap( myAssembly.GetManifestResourceStream( resourcesNameSpace + "marker_center.bmp" ) );
				bmpMarker_Side = new Bitmap( myAssembly.GetManifestResourceStream( resourcesNameSpace + "marker_side.bmp" ) );
                bmpMarker_CenterAfter = new Bitmap(myAssembly.GetManifestResourceStream(resourcesNameSpace + "marker_center_after.bmp"));
                // pnlBase_MouseMove draws the end cursor image under the pointer once a result
                // exists.
                bmpMarker_EndCursor = new Bitmap(myAssembly.GetManifestResourceStream(resourcesNameSpace + "black.png"));
            }
            catch
            {
                MessageBox.Show(ResourceTranslator.GetDialogMessageString(ResStrDiagMes.MarkerImageLoadFailed),
                                ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.MarkerImageLoadFailed),
                                MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                Close();
            }

			// Builds the calibration cursor from Resource/CalibratorCursor.png next to the
			// executable, scaled to 64×64.
			try
			{
                _chgCursor = false;
				Bitmap myBitmap = new Bitmap( 64, 64 );
				Image myImage;
				Bitmap mask = new Bitmap( 64, 64 );
				string reqPath = Path.Combine( Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location ), "Resource", "CalibratorCursor.png" );
				myImage = Image.FromFile(reqPath, true);
				using( Graphics tmpGraphics = Graphics.FromImage( myBitmap ) )
				{
					tmpGraphics.DrawImage( myImage, 0, 0, 64, 64 );
				}
				// The hotspot 32,32 is the centre of the 64×64 image, so the click position is the
				// middle of the drawn cursor.
				W32Struct.ICONINFO ii = new W32Struct.ICONINFO();
				ii.fIcon = 0; //0:カーソル、1:アイコン
				ii.xHotspot = 32;//クリック位置X
				ii.yHotspot = 32;//クリック位置Y
				ii.hbmMask = mask.GetHbitmap();
				ii.hbmColor = myBitmap.GetHbitmap();
				this._pcur = W32Function.CreateIconIndirect( ii );
				// On failure the Win32 error code is logged and the three GDI+ objects are freed.
				if( this._pcur == IntPtr.Zero )
				{
					GlobalFunction.Utility.ErrLogL(@"CreateIconIndirect Err,Win32(0x{1,0:X})]", Marshal.GetLastWin32Error() );
					if( myBitmap != null )
						myBitmap.Dispose();
					if( myImage != null )
						myImage.Dispose();
					if( mask != null )
						mask.Dispose();
				}
				this._cursor = new Cursor( this._pcur );

				// The GDI+ objects are no longer needed once CreateIconIndirect has built the
				// native cursor.
				if( myBitmap != null )
					myBitmap.Dispose();
				if( myImage != null )
					myImage.Dispose();
				if( mask != null )
					mask.Dispose();
			}
			catch
			{
				MessageBox.Show(ResourceTranslator.GetDialogMessageString(ResStrDiagMes.MarkerImageLoadFailed),
                                ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.MarkerImageLoadFailed),
                                MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				Close();
			}
            
            // OperationArea is a 1-based display number. For example, with 2 and two screens,
            // screens[1] supplies the bounds that the borderless form takes.
            ScreenInfo[] screens = GlobalFunction.ScreenInfo.AllScreens;
            GlobalFunction.ScreenInfo PrimaryScreen = GlobalFunction.ScreenInfo.PrimaryScreen;

            byte OperationArea = (byte)regs.OperationArea;
			ScreenInfo scrInfo;

			if (OperationArea <= screens.Length)
			{
				scrInfo = screens[OperationArea - 1];
				this.Left = scrInfo.Bounds.Left;
				this.Top = scrInfo.Bounds.Top;
				this.Width = scrInfo.Bounds.Width;
				this.Height = scrInfo.Bounds.Height;
			}
            else
            {
                // A number past the last screen shows the display name from GetOperationAreaName
                // and asks the form to close.
                string mes = ResourceTranslator.GetDialogMessageString(ResStrDiagMes.DisplayNotFound,
                    RegistryRapper.GetOperationAreaName(regs.OperationArea));
                MessageBox.Show(mes,
                                ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.DisplayNotFound), 
                                MessageBoxButtons.OK, MessageBoxIcon.None);
                Close();
            }

            this.IsEEPROM = true;
            // Overwrites the line above with the device's own flag, so targetDevice must already
            // be set. The EEPROM path in CalibrationCore also needs regs.EEPROMEnable.
            this.IsEEPROM = this.targetDevice.EEPROMEnable;

            // Created after the form has been moved and sized, so the background bitmap covers the
            // whole display. pnlBase is anchored on all sides and grows with the form.
            bmpBase = new Bitmap(this.Width, this.Height);
            pnlBase.BackgroundImage = bmpBase;
            BaseDraw();
            #region iniファイル
            string key;
            // One 64-character buffer is reused for every key. GetPrivateProfileString rewrites
            // its contents each time, and its capacity caps the length of a value.
            StringBuilder sb = new StringBuilder(64);
            key = INI_KEY_CALIB_CLICK_TIMER;
			// Example: CalibrationClickTimer=7000 parses to 7000 and is clipped to 5000, while a
			// non-number falls back to the default 0.
			getIniString( key, INI_DEFAULT_CALIB_CLICK_TIMER.ToString(), sb );
			setIniParam( ref iniClickTimer, sb.ToString(), INI_DEFAULT_CALIB_CLICK_TIMER,
				INI_DEFAULT_CALIB_CLICK_TIMER_MIN, INI_DEFAULT_CALIB_CLICK_TIMER_MAX );

			key = INI_KEY_CALIB_CLOSE_TIMER;
			getIniString( key, INI_DEFAULT_CALIB_CLOSE_TIMER.ToString(), sb );
			setIniParam( ref iniCloseTimer, sb.ToString(), INI_DEFAULT_CALIB_CLOSE_TIMER,
				INI_DEFAULT_CALIB_CLOSE_TIMER_MIN, INI_DEFAULT_CALIB_CLOSE_TIMER_MAX );

			key = INI_KEY_CALIB_CLICK_AREA;
			getIniString( key, INI_DEFAULT_CALIB_CLICK_AREA.ToString(), sb );
			setIniParam( ref iniClickArea, sb.ToString(), INI_DEFAULT_CALIB_CLICK_AREA,
				INI_DEFAULT_CALIB_CLICK_AREA_MIN, INI_DEFAULT_CALIB_CLICK_AREA_MAX );

			// Each key adds its text plus a newline, so iniMessage always holds five lines, one
			// per key.
			iniMessage = INI_DEFAULT_CALIB_MESSAGE;
			getIniString( INI_KEY_CALIB_MESSAGE1, INI_DEFAULT_CALIB_MESSAGE, sb );
			setIniParamMes( ref iniMessage, sb.ToString(), INI_DEFAULT_CALIB_MESSAGE );
			getIniString( INI_KEY_CALIB_MESSAGE2, INI_DEFAULT_CALIB_MESSAGE, sb );
			setIniParamMes( ref iniMessage, sb.ToString(), INI_DEFAULT_CALIB_MESSAGE );
			getIniString( INI_KEY_CALIB_MESSAGE3, INI_DEFAULT_CALIB_MESSAGE, sb );
			setIniParamMes( ref iniMessage, sb.ToString(), INI_DEFAULT_CALIB_MESSAGE );
			getIniString( INI_KEY_CALIB_MESSAGE4, INI_DEFAULT_CALIB_MESSAGE, sb );
			setIniParamMes( ref iniMessage, sb.ToString(), INI_DEFAULT_CALIB_MESSAGE );
			getIniString( INI_KEY_CALIB_MESSAGE5, INI_DEFAULT_CALIB_MESSAGE, sb );
			setIniParamMes( ref iniMessage, sb.ToString(), INI_DEFAULT_CALIB_MESSAGE );

			// Keys 1 and 2 form the text drawn at a quarter of the height, and keys 3 and 4 the
			// text drawn at two thirds, once a result exists.
			iniEndMessageTop = INI_DEFAULT_CALIB_MESSAGE;
			getIniString( INI_KEY_CALIB_END_MESSAGE1, INI_DEFAULT_CALIB_MESSAGE, sb );
			setIniParamMes( ref iniEndMessageTop, sb.ToString(), INI_DEFAULT_CALIB_MESSAGE );
			getIniString( INI_KEY_CALIB_END_MESSAGE2, INI_DEFAULT_CALIB_MESSAGE, sb );
			setIniParamMes( ref iniEndMessageTop, sb.ToString(), INI_DEFAULT_CALIB_MESSAGE );
			iniEndMessageBottom = INI_DEFAULT_CALIB_MESSAGE;
			getIniString( INI_KEY_CALIB_END_MESSAGE3, INI_DEFAULT_CALIB_MESSAGE, sb );
			setIniParamMes( ref iniEndMessageBottom, sb.ToString(), INI_DEFAULT_CALIB_MESSAGE );
			getIniString( INI_KEY_CALIB_END_MESSAGE4, INI_DEFAULT_CALIB_MESSAGE, sb );
			setIniParamMes( ref iniEndMessageBottom, sb.ToString(), INI_DEFAULT_CALIB_MESSAGE );

			key = INI_KEY_CALIB_FONT_SIZE;
			getIniString( key, INI_DEFAULT_CALIB_FONT_SIZE.ToString(), sb );
			setIniParam( ref iniFontSize, sb.ToString(), INI_DEFAULT_CALIB_FONT_SIZE,
				INI_DEFAULT_CALIB_FONT_SIZE_MIN, INI_DEFAULT_CALIB_FONT_SIZE_MAX );

			key = INI_KEY_CALIB_BEEP_HZ_OK;
			getIniString( key, INI_DEFAULT_CALIB_BEEP_OK_HZ.ToString(), sb );
			setIniParam( ref iniBeepOK_Hz, sb.ToString(), INI_DEFAULT_CALIB_BEEP_OK_HZ,
				INI_DEFAULT_CALIB_BEEP_HZ_MIN, INI_DEFAULT_CALIB_BEEP_HZ_MAX );
			key = INI_KEY_CALIB_BEEP_HZ_NG;
			getIniString( key, INI_DEFAULT_CALIB_BEEP_NG_HZ.ToString(), sb );
			setIniParam( ref iniBeepNG_Hz, sb.ToString(), INI_DEFAULT_CALIB_BEEP_NG_HZ,
				INI_DEFAULT_CALIB_BEEP_HZ_MIN, INI_DEFAULT_CALIB_BEEP_HZ_MAX );
			key = INI_KEY_CALIB_BEEP_HZ_CLOSE;
			getIniString( key, INI_DEFAULT_CALIB_BEEP_CLOSE_HZ.ToString(), sb );
			setIniParam( ref iniBeepClose_Hz, sb.ToString(), INI_DEFAULT_CALIB_BEEP_CLOSE_HZ,
				INI_DEFAULT_CALIB_BEEP_HZ_MIN, INI_DEFAULT_CALIB_BEEP_HZ_MAX );

			// Durations are parsed without a range first, and only positive values are clipped.
			// For example, 5 becomes 10 and 2000 becomes 1000, while 0 keeps the beep off.
			key = INI_KEY_CALIB_BEEP_TIME_OK;
			getIniString( key, INI_DEFAULT_CALIB_BEEP_OK_TIME.ToString(), sb );
			setIniParam( ref iniBeepOK_Time, sb.ToString(), INI_DEFAULT_CALIB_BEEP_OK_TIME );
			if( iniBeepOK_Time > 0 )
			{
				clipping( ref iniBeepOK_Time, INI_DEFAULT_CALIB_BEEP_TIME_MIN,
					INI_DEFAULT_CALIB_BEEP_TIME_MAX );
			}
			key = INI_KEY_CALIB_BEEP_TIME_NG;
			getIniString( key, INI_DEFAULT_CALIB_BEEP_NG_TIME.ToString(), sb );
			setIniParam( ref iniBeepNG_Time, sb.ToString(), INI_DEFAULT_CALIB_BEEP_NG_TIME );
			if( iniBeepNG_Time > 0 )
			{
				clipping( ref iniBeepNG_Time, INI_DEFAULT_CALIB_BEEP_TIME_MIN,
					INI_DEFAULT_CALIB_BEEP_TIME_MAX );
			}
			key = INI_KEY_CALIB_BEEP_TIME_CLOSE;
			getIniString( key, INI_DEFAULT_CALIB_BEEP_CLOSE_TIME.ToString(), sb );
			setIniParam( ref iniBeepClose_Time, sb.ToString(), INI_DEFAULT_CALIB_BEEP_CLOSE_TIME );
			if( iniBeepClose_Time > 0 )
			{
				clipping( ref iniBeepClose_Time, INI_DEFAULT_CALIB_BEEP_TIME_MIN,
					INI_DEFAULT_CALIB_BEEP_TIME_MAX );
			}
			// Only values of 0 or less are clipped, which turns a negative count into 0 and so
			// disables logging. A positive count is kept as read.
			key = INI_KEY_CALIB_LOG_FILE;
			getIniString( key, INI_DEFAULT_CALIB_LOG_FILE.ToString(), sb );
			setIniParam( ref iniLogFileMax, sb.ToString(), INI_DEFAULT_CALIB_LOG_FILE );
			if( iniLogFileMax <= 0 )
			{
				clipping( ref iniLogFileMax, INI_DEFAULT_CALIB_LOG_FILE_MIN,
					INI_DEFAULT_CALIB_LOG_FILE_MAX );
			}
			// The default log directory is the executable's folder, and the value read from the
			// file is used as it stands.
			INI_DEFAULT_CALIB_LOG_DIR = Path.GetDirectoryName( Application.ExecutablePath );
			getIniString( INI_KEY_CALIB_LOG_DIR, INI_DEFAULT_CALIB_LOG_DIR.ToString(), sb );
			try
			{
				iniLogDir = sb.ToString();
			}
			catch
			{
				iniLogDir = INI_DEFAULT_CALIB_LOG_DIR;
			}

			// キャリブレーションポイント
			iniPoint = new Point[9];
			// Reads nine X,Y pairs into iniPoint without clipping. InitEnableArea treats them as
			// positions on the 0..1023 scale.
			for( int i = 0; i < 9; i++ )
			{
				int x = 0;
				int y = 0;
				getIniString( INI_KEY_CALIB_POINT_X + (i + 1).ToString(),
					INI_DEFAULT_CALIB_POINT_X[i].ToString(), sb );
				setIniParam( ref x, sb.ToString(), INI_DEFAULT_CALIB_POINT_X[i] );
				getIniString( INI_KEY_CALIB_POINT_Y + (i + 1).ToString(),
					INI_DEFAULT_CALIB_POINT_Y[i].ToString(), sb );
				setIniParam( ref y, sb.ToString(), INI_DEFAULT_CALIB_POINT_Y[i] );
				iniPoint[i] = new Point( x, y );
			}
			#endregion

			// Needs iniClickArea, iniPoint and the final form size, so it runs after all three are
			// known.
			InitEnableArea( this.Width, this.Height );
			calibrationAngle = -1;

			// Started on MouseDown and stopped on MouseUp. TimerCount adds 100 ms per tick to
			// measure how long the panel was pressed.
			clickTimer = new System.Windows.Forms.Timer();
			clickTimer.Interval = CLICK_TIMER_INTERVAL;
			clickTimer.Tick += new EventHandler( this.TimerCount );
			timerCount = 0;

			// Holds the slots that have already shown a marker, in drawing order; CalibrationCore
			// redraws them with the center-after image.
			oldTarget = new List<int>();

			oldMousePnt = new Point(0, 0);

            //前回タッチ座標初期化
			_oldTouchPos = new Point(0, 0);

			// Runs after the INI read because it needs iniLogDir and iniLogFileMax.
			LogInit();
			// Uses the same two-flag test as the EEPROM branch in CalibrationCore.
			if ( (this.IsEEPROM && regs.EEPROMEnable))
			{
				Log("EEPROM calibration start.");
			}
			else
			{
				Log("calibration start.");
			}

			// Logs the nine capture pairs saved before calibration. The format puts X at index i
			// and Y at i+9, so each bracket holds one point.
			Log("calibration before Cro=[{0}, {9}] [{1}, {10}] [{2}, {11}] [{3}, {12}] [{4}, {13}] [{5}, {14}] [{6}, {15}] [{7}, {16}] [{8}, {17}]",
			    prevregs.CalibPt_CaptureX[0], prevregs.CalibPt_CaptureX[1], prevregs.CalibPt_CaptureX[2],
				prevregs.CalibPt_CaptureX[3], prevregs.CalibPt_CaptureX[4], prevregs.CalibPt_CaptureX[5],
				prevregs.CalibPt_CaptureX[6], prevregs.CalibPt_CaptureX[7], prevregs.CalibPt_CaptureX[8],
				prevregs.CalibPt_CaptureY[0], prevregs.CalibPt_CaptureY[1], prevregs.CalibPt_CaptureY[2],
				prevregs.CalibPt_CaptureY[3], prevregs.CalibPt_CaptureY[4], prevregs.CalibPt_CaptureY[5],
				prevregs.CalibPt_CaptureY[6], prevregs.CalibPt_CaptureY[7], prevregs.CalibPt_CaptureY[8]
			);
			Log("calibration before Cal=[{0}, {9}] [{1}, {10}] [{2}, {11}] [{3}, {12}] [{4}, {13}] [{5}, {14}] [{6}, {15}] [{7}, {16}] [{8}, {17}]",
			    prevregs.CalibPt_ExpectX[0], prevregs.CalibPt_ExpectX[1], prevregs.CalibPt_ExpectX[2],
				prevregs.CalibPt_ExpectX[3], prevregs.CalibPt_ExpectX[4], prevregs.CalibPt_ExpectX[5],
				prevregs.CalibPt_ExpectX[6], prevregs.CalibPt_ExpectX[7], prevregs.CalibPt_ExpectX[8],
				prevregs.CalibPt_ExpectY[0], prevregs.CalibPt_ExpectY[1], prevregs.CalibPt_ExpectY[2],
				prevregs.CalibPt_ExpectY[3], prevregs.CalibPt_ExpectY[4], prevregs.CalibPt_ExpectY[5],
				prevregs.CalibPt_ExpectY[6], prevregs.CalibPt_ExpectY[7], prevregs.CalibPt_ExpectY[8]
			);

			//キャリブレーション開始
			Calibration();
        }

        #region マウスモード・ALTキー操作除外

        /// <summary>前回のマウスの座標</summary>
        private Point oldMousePnt;

        #endregion

        /// <summary>
        /// マウスカーソル表示・非表示操作
        /// </summary>
        /// <param name="Show">表示状態にするか真偽値</param>
        private void CursorShowAndHide(bool Show)
        {
            // Frame 1 is the caller, whose method name goes into each debug line.
            StackFrame sTrace = new StackTrace(1, false).GetFrame(0);		// 呼び出し元情報
            if (CursorIsHide)
            {
                if (Show)
                {
                    GlobalFunction.Utility.DbgLog( "CursorShowAndHide [Hide->Show, {0}]", sTrace.GetMethod().Name );

                    // Only a Hide->Show or Show->Hide change touches the real cursor. Repeated
                    // requests just log, which keeps one Hide per Show.
                    Cursor.Show();
                    CursorIsHide = false;
                }
                else
                {
                    GlobalFunction.Utility.DbgLog( "CursorShowAndHide [Hide->Hide, {0}]", sTrace.GetMethod().Name );
                }
            }
            else
            {
                if (Show)
                {
                    GlobalFunction.Utility.DbgLog( "CursorShowAndHide [Show->Show, {0}]", sTrace.GetMethod().Name );
                }
                else
                {
                    GlobalFunction.Utility.DbgLog( "CursorShowAndHide [Show->Hide, {0}]", sTrace.GetMethod().Name );
                    Cursor.Hide();
                    CursorIsHide = true;
                }
            }
        }

        /// <summary>
        /// 黒基調描画
        /// </summary>
        private void BaseDraw()
        {
            // Clears the shared bitmap to the panel colour. Callers draw on top and invalidate
            // pnlBase themselves.
            using (Graphics gx = Graphics.FromImage(bmpBase))
            {
                gx.Clear( pnlBase.BackColor );
            }
        }

        /// <summary>
        /// キャリブレーション
        /// </summary>
        private void Calibration()
        {
            bool Success = false;

            // CalibrationCore returns false for a slot it skipped, so the loop advances until a
            // marker is drawn or all nine slots are done.
            while ( Success == false )
            {
                Success = CalibrationCore();
            }
        }

        /// <summary>
        /// Draws the marker for slot TargetDrawCount and advances it, or finishes once nine slots
        /// are past. After a marker is drawn, TargetDrawCount is one past that slot, which is why
        /// MouseUp stores captures at TargetDrawCount - 1.
        /// </summary>
        private bool CalibrationCore()
        {
            // Stops the timeout and shows the cursor while drawing; the drawing branch turns both
            // back with TimeOutTimerChange(true).
            TimeOutTimerChange(false);

            // Logs the slot handled last, one below TargetDrawCount.
            GlobalFunction.Utility.DbgLog( "CalibrationCore called.[CalibNo={0}]",
                TargetDrawCount - 1 );

            // Entered on the call that follows the touch on the last slot, when TargetDrawCount
            // has reached 9.
            if ( 9 <= TargetDrawCount )
            {
                //回答を書き込む
                Graphics gx = Graphics.FromImage(bmpBase);
                try
                {
                    //十字の上に、バツを重ねて描写する
                    foreach (int MarkerPos in oldTarget)
                    {
                        // Every touched slot, including the last, gets the center-after image
                        // before the result is computed.
                        Bitmap MarkerB = (Bitmap)bmpMarker_CenterAfter.Clone();
                        Point Marker_P = GetTargetPointer( MarkerPos , MarkerB );
                        gx.DrawImage( MarkerB, Marker_P.X, Marker_P.Y );
                    }

                    pnlBase.Invalidate();
                    // DoEvents lets the panel paint these markers now, because CalibrationFinish
                    // clears the bitmap straight afterwards.
                    Application.DoEvents();
                }
                finally
                {
                    if (gx != null) gx.Dispose();
                }

                CalibrationFinish();
                // The EEPROM path needs both the device flag and the settings flag, and it closes
                // right after saving. In every other case CalibrationOnSW is requested and
                // OK/Cancel are shown.
                if (this.IsEEPROM == true && regs.EEPROMEnable == true)
                {
                    // EEPROM calibration ends here without OK/Cancel, since CalibrationFinish has
                    // already written the registry.
                    Close();
                }
                else
                {
                    //スタンドアロンモードOFF要求
                    try
                    {
                        // A failure or exception is only reported, and the OK/Cancel step still
                        // follows.
                        if (!DeviceStateChange(DriverRequestMode.CalibrationOnSW))
                        {
                            MessageBox.Show(ResourceTranslator.GetDialogMessageString(ResStrDiagMes.CalibrateSWOnModeChangeFailed),
                                            ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.CalibrateSWOnModeChangeFailed),
                                            MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        }
                    }
                    catch (Exception)
                    {
                        MessageBox.Show(ResourceTranslator.GetDialogMessageString(ResStrDiagMes.CalibrateSWOnModeChangeException),
                                        ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.CalibrateSWOnModeChangeException),
                                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }

                    //完了ボタン表示
                    btnFinish.Location = new Point(
                                          (this.pnlBase.Size.Width - this.btnFinish.Size.Width) / 2 - this.btnFinish.Width,
                                          (this.pnlBase.Size.Height - this.btnFinish.Size.Height) / 2);
                    // Example with a 1920-pixel panel and 150-pixel buttons: OK sits at X 735 and
                    // Cancel at X 1035, both at (height - 150) / 2, leaving a 150-pixel gap around
                    // the centre.
                    btnFinish.Enabled = true;
                    btnFinish.Visible = true;

                    btnCancel.Location = new Point(
                                          (this.pnlBase.Size.Width - this.btnFinish.Size.Width) / 2 + this.btnCancel.Width,
                                          (this.pnlBase.Size.Height - this.btnFinish.Size.Height) / 2);
                    btnCancel.Enabled = true;
                    btnCancel.Visible = true;

                    //描画回数を十分に大きい値に変えて、これ以上描画されないようにする。
                    this.TargetDrawCount = int.MaxValue;
                    // The timeout now guards the OK/Cancel choice, and the cursor stays hidden
                    // until the user touches again.
                    TimeOutTimerChange(true);
                }

                // Returning true stops the loop in Calibration, whichever branch ran.
                return true;
            }
            else
            {
                bool result = false;

                // RegDefault.CalibrationExec gives, for this point count, which of the nine slots
                // are used. Unused slots are skipped without drawing.
                int PointNum = regs.PointCount;

                if (RegDefault.CalibrationExec(PointNum)[TargetDrawCount])
                {
                    Graphics gx = Graphics.FromImage(bmpBase);
                    try
                    {
                        //真ん中の墨打ち
                        Bitmap bmpMarker = null;
                        RotateFlipType rType = RotateFlipType.RotateNoneFlipNone;
                        Point ImagePos = new Point();

                        //墨打ち画像を算出する
                        bmpMarker = (Bitmap)bmpMarker_Center.Clone();
                        rType = RotateFlipType.RotateNoneFlipNone;
                        // The position is taken from the unrotated clone; RotateNoneFlipNone
                        // leaves the image as it is.
                        ImagePos = GetTargetPointer( TargetDrawCount , bmpMarker );
                        bmpMarker.RotateFlip( rType );

                        //オリジナル画像
                        BaseDraw();

                        // iniMessage is drawn centred horizontally at a sixth of the height on the
                        // freshly cleared bitmap.
                        Font f = new Font("MS Gothic", iniFontSize);
                        StringFormat sf = new StringFormat();
                        sf.Alignment = StringAlignment.Center;
                        gx.DrawString(iniMessage, f, Brushes.Black, (float)(this.Width / 2), (float)(this.Height / 6), sf);
                        f.Dispose();
                        sf.Dispose();

                        //回答を書き込む
                        //十字の上に、バツを重ねて描写する
                        foreach (int MarkerPos in oldTarget)
                        {
                            // Earlier slots are redrawn with the center-after image because
                            // BaseDraw has just erased them.
                            Bitmap MarkerB = (Bitmap)bmpMarker_CenterAfter.Clone();
                            Point Marker_P = GetTargetPointer( MarkerPos , MarkerB );
                            gx.DrawImage( MarkerB, Marker_P.X, Marker_P.Y );
                            MarkerB.Dispose();
                        }

                        // The current slot is recorded before its touch, so the next call redraws
                        // it as touched.
                        oldTarget.Add( TargetDrawCount );

                        gx.DrawImage( bmpMarker, ImagePos.X, ImagePos.Y );
                        bmpMarker.Dispose();

                        pnlBase.Invalidate();
                        // Restarts the timeout and hides the cursor while waiting for this
                        // marker's touch.
                        TimeOutTimerChange( true );

                        result = true;
                    }
                    finally
                    {
                        if (gx != null) gx.Dispose();
                    }
                }
                // Advances for drawn and skipped slots alike.
                TargetDrawCount++;

                return result;
            }
        }

        /// <summary>
        /// キャリブレーション完了
        /// </summary>
        private void CalibrationFinish()
        {
            // Clears the panel and calls SetCoordinatesIdeal. It then computes the intersection
            // values from the captures and saves everything.
            BaseDraw();
            pnlBase.Invalidate();

            regs.SetCoordinatesIdeal( false, true );

            // With the global 4-point override and no EEPROM, only the four corner captures are
            // used, whatever PointCount says.
            if (GlobalFixValue.Calibration4ptOverride && !regs.EEPROMEnable)
            {
                RefPointDivergence(regs.CalibPt_CaptureX, regs.CalibPt_CaptureY, 4);
            }
            else
            {
                RefPointDivergence(regs.CalibPt_CaptureX, regs.CalibPt_CaptureY, regs.PointCount);
            }

            // On a failed write CalibrationResult stays false, so the Cancel, Escape and timeout
            // paths skip restoring prevregs.
            if (!regs.WriteRegistry(false))
            {
                MessageBox.Show(ResourceTranslator.GetDialogMessageString(ResStrDiagMes.RegistrySaveFailed),
                                    ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.RegistrySaveFailed),
                                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            CalibrationResult = true;
        }

        #region イベント

        #region タイマ

        /// <summary>
        /// タイムアウトタイマ
        /// </summary>
        private void timeTimeOut_Tick( object sender, EventArgs e )
        {
            // This fires only after TimeOutTimerChange(true). If new values were already saved,
            // the snapshot taken in the constructor is written back and CalibrationOff is
            // requested before the user chooses to retry or close.
            GlobalFunction.Utility.DbgLog( "Calibration timeout." );

            // Stops the timer and shows the cursor before the dialog. ChangeCursor swaps the
            // system cursors to the calibration cursor until ChangeDefaultCursor runs at the end.
            TimeOutTimerChange( false );
					ChangeCursor();
            if( CalibrationResult )
            {
                using( Graphics gx = Graphics.FromImage( bmpBase ) )
                {
                    gx.Clear( pnlBase.BackColor );

                    Font f = new Font( "MS Gothic", iniFontSize );
                    StringFormat sf = new StringFormat();
                    sf.Alignment = StringAlignment.Center;

                    gx.DrawString( iniEndMessageTop, f, Brushes.Black, (float)(this.Width / 2), (float)(this.Height / 4), sf );
                    gx.DrawString( iniEndMessageBottom, f, Brushes.Black, (float)(this.Width / 2), (float)(this.Height * 4 / 6), sf );

                    pnlBase.Invalidate();
                }

                prevregs.FullCopy( ref regs , false );
                prevregs.WriteRegistry( false );

                //スタンドアロンモードOFF要求
                try
                {
                    if( !DeviceStateChange( DriverRequestMode.CalibrationOff ) )
                    {
                        MessageBox.Show(ResourceTranslator.GetDialogMessageString(ResStrDiagMes.TimeoutCalibrateOffModeChangeFailed),
                                        ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.TimeoutCalibrateOffModeChangeFailed),
                                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                }
                catch( Exception )
                {
					MessageBox.Show(ResourceTranslator.GetDialogMessageString(ResStrDiagMes.TimeoutCalibrateOffModeChangeException),
                                    ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.TimeoutCalibrateOffModeChangeException),
                                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }

                // Cleared so that MouseDown and MouseUp treat touches as calibration input again
                // and a second restore is not attempted.
                CalibrationResult = false;
            }

			DialogResult ret = MessageBox.Show(ResourceTranslator.GetDialogMessageString(ResStrDiagMes.CalibratingTimeoutElapsed),
                                     ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.CalibratingTimeoutElapsed),
                                     MessageBoxButtons.OKCancel, MessageBoxIcon.None);

			// OK restarts from slot 0: the buttons are hidden, TargetDrawCount and oldTarget are
			// reset, and Calibration draws the first marker. calibrationAngle is set again when
			// the first point's area is checked.
			if (ret == DialogResult.OK)
			{
                //ボタンを非表示・非アクティブにする
                this.btnFinish.Visible = false;
                this.btnFinish.Enabled = false;
                this.btnFinish.Location = new Point(-1000, -1000);   //オフスクリーンに送る
                this.btnCancel.Visible = false;
                this.btnCancel.Enabled = false;
                this.btnCancel.Location = new Point(-1000, -1000);   //オフスクリーンに送る

                TargetDrawCount = 0;
				oldTarget.Clear();
				Calibration();
			}
			else
			{
				Close();
			}
            // Runs after either choice, including after Close.
            ChangeDefaultCursor();
        }

        /// <summary>
        /// タイムアウトタイマON/OFF
        /// </summary>
        private void TimeOutTimerChange( bool on )
        {
            // on=true hides the cursor and on=false shows it, whether or not a timeout is
            // configured.
            CursorShowAndHide( !on );

            // Returning here keeps the timer stopped for good, so timeTimeOut_Tick never fires.
            if( regs.CalibrationTimeOut == 0 )
            {
                return;
            }

            // A Stop followed by a Start, as MouseUp does, restarts the full interval.
            if( on )
            {
                timeTimeOut.Start();
            }
            else
            {
                timeTimeOut.Stop();
            }
        }

        #endregion

        private void pnlBase_MouseEnter( object sender, EventArgs e )
        {
        }

        private void pnlBase_MouseLeave( object sender, EventArgs e )
        {
        }

        #region 完了
        private void btnFinish_Click( object sender, EventArgs e )
        {
			// Logs the saved captures and expected values in the same bracket layout as the
			// "before" lines. The registry was written in CalibrationFinish, so OK only logs and
			// closes.
			Log( "calibration after Cro=[{0}, {9}] [{1}, {10}] [{2}, {11}] [{3}, {12}] [{4}, {13}] [{5}, {14}] [{6}, {15}] [{7}, {16}] [{8}, {17}]",
				regs.CalibPt_CaptureX[0], regs.CalibPt_CaptureX[1], regs.CalibPt_CaptureX[2],
				regs.CalibPt_CaptureX[3], regs.CalibPt_CaptureX[4], regs.CalibPt_CaptureX[5],
				regs.CalibPt_CaptureX[6], regs.CalibPt_CaptureX[7], regs.CalibPt_CaptureX[8],
				regs.CalibPt_CaptureY[0], regs.CalibPt_CaptureY[1], regs.CalibPt_CaptureY[2],
				regs.CalibPt_CaptureY[3], regs.CalibPt_CaptureY[4], regs.CalibPt_CaptureY[5],
				regs.CalibPt_CaptureY[6], regs.CalibPt_CaptureY[7], regs.CalibPt_CaptureY[8]
			);
			Log( "calibration after Cal=[{0}, {9}] [{1}, {10}] [{2}, {11}] [{3}, {12}] [{4}, {13}] [{5}, {14}] [{6}, {15}] [{7}, {16}] [{8}, {17}]",
				regs.CalibPt_ExpectX[0], regs.CalibPt_ExpectX[1], regs.CalibPt_ExpectX[2],
				regs.CalibPt_ExpectX[3], regs.CalibPt_ExpectX[4], regs.CalibPt_ExpectX[5],
				regs.CalibPt_ExpectX[6], regs.CalibPt_ExpectX[7], regs.CalibPt_ExpectX[8],
				regs.CalibPt_ExpectY[0], regs.CalibPt_ExpectY[1], regs.CalibPt_ExpectY[2],
				regs.CalibPt_ExpectY[3], regs.CalibPt_ExpectY[4], regs.CalibPt_ExpectY[5],
				regs.CalibPt_ExpectY[6], regs.CalibPt_ExpectY[7], regs.CalibPt_ExpectY[8]
			);
            Log( "calibration end.");
			Close();
        }
        #endregion

        #region 終了
        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Shows the cursor and stops the timeout before the restore.
            TimeOutTimerChange(false);

            // Only a saved result needs undoing. The snapshot is written back and CalibrationOff
            // requested, as in the timeout handler.
            if (CalibrationResult)
            {
                prevregs.FullCopy( ref regs , false );
                prevregs.WriteRegistry( false );

                //スタンドアロンモードOFF要求
                try
                {
                    if (!DeviceStateChange(DriverRequestMode.CalibrationOff))
                    {
                        MessageBox.Show(ResourceTranslator.GetDialogMessageString(ResStrDiagMes.EscapeCalibrateOffModeChangeFailed),
                                        ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.EscapeCalibrateOffModeChangeFailed),
                                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show(ResourceTranslator.GetDialogMessageString(ResStrDiagMes.EscapeCalibrateOffModeChangeException),
                                    ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.EscapeCalibrateOffModeChangeException),
                                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }

                CalibrationResult = false;
            }

            Log("calibration cancel.");

            TimeOutTimerChange(true);

            Close();
        }

        
        /// <summary>
        /// キャリブレーションの終了
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void formMain_KeyDown( object sender, KeyEventArgs e )
        {
            //キー押下で強制終了
            if ( e.KeyCode == Keys.Escape )
            {
				// Escape can arrive at any stage, so the system cursors are swapped and the
				// timeout stopped before the dialog.
				GlobalCommon.GlobalFunction.Utility.DbgLog( "Escape key down." );
				ChangeCursor();
            	TimeOutTimerChange( false );
	            // With a saved result, the panel shows the end texts and the snapshot is restored
	            // exactly as in the timeout handling.
	            if( CalibrationResult )
	            {
					using( Graphics gx = Graphics.FromImage( bmpBase ) )
					{
						gx.Clear( pnlBase.BackColor );

						Font f = new Font( "MS Gothic", iniFontSize );
						StringFormat sf = new StringFormat();
						sf.Alignment = StringAlignment.Center;

						gx.DrawString( iniEndMessageTop, f, Brushes.Black, (float)(this.Width / 2), (float)(this.Height / 4), sf );
						gx.DrawString( iniEndMessageBottom, f, Brushes.Black, (float)(this.Width / 2), (float)(this.Height * 4 / 6), sf );

						pnlBase.Invalidate();
					}

					prevregs.FullCopy( ref regs , false );
					prevregs.WriteRegistry( false );

					//スタンドアロンモードOFF要求
					try
					{
						if( !DeviceStateChange( DriverRequestMode.CalibrationOff ) )
	                    {
	                        MessageBox.Show(ResourceTranslator.GetDialogMessageString(ResStrDiagMes.EscapeCalibrateOffModeChangeFailed),
                                            ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.EscapeCalibrateOffModeChangeFailed),
                                            MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
	                    }
					}
					catch( Exception )
	                {
	                    MessageBox.Show(ResourceTranslator.GetDialogMessageString(ResStrDiagMes.EscapeCalibrateOffModeChangeException),
                                        ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.EscapeCalibrateOffModeChangeException),
                                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
	                }

					CalibrationResult = false;
	            }

				// Yes logs a cancel and closes. No leaves TargetDrawCount and the screen as they
				// were and restarts the timeout.
				DialogResult ret = MessageBox.Show(ResourceTranslator.GetDialogMessageString(ResStrDiagMes.CalibratingEscape),
                                        ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.CalibratingEscape),
                                        MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);

				if ( ret == DialogResult.Yes )
				{
					Log( "calibration cancel.");
					Close();
				}
				else
				{
					TimeOutTimerChange( true );
				}

				// Restores the system cursors after either answer.
				if( e.KeyCode == Keys.Escape )
                {
                    ChangeDefaultCursor();
                }
            }
        }

		/// <summary>
		/// 完了ボタン用
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnFinish_KeyDown( object sender, KeyEventArgs e )
		{
			// The designer does not set KeyPreview, so the form's KeyDown does not see keys while
			// the OK button has focus. Forwarding keeps Escape working.
			formMain_KeyDown( sender, e );
		}

		#endregion

		#endregion

		#region ターゲットデバイスの取得
		/// <summary>
		/// 対象デバイスを設定します。
		/// </summary>
		public void SetDeviceList( DeviceStatusItem TargetDevice )
		{
            // Must be called before Load, which reads EEPROMEnable from this object.
            this.targetDevice = TargetDevice;
		}
		#endregion

		#region IPCManagerのセット
		public void SetIPCConnection( IPCManager ipcmanager )
		{
			// Must be called before any DeviceStateChange, which sends every request through this
			// connection.
			this.connection = ipcmanager;
		}
		#endregion

		/// <summary>
		/// 画面状態変更要求
		/// </summary>
		/// <param name="RequestType">依頼種別</param>
		/// <returns>結果</returns>
		private bool DeviceStateChange( DriverRequestMode RequestType )
		{
			// Identifies the device by the type, ID and unique code from targetDevice. Exceptions
			// from ExecRequest reach the caller, which has its own catch.
			DriverRequest req = new DriverRequest( RequestType, targetDevice.DeviceType, targetDevice.ID, targetDevice.UniqueCode );

			DriverResponse res;

			res = connection.ExecRequest( req );

			// Only the response's Result flag is used.
			if( !res.Result )
			{
				return false;
			}

			return true;
		}

		#region 倍率計算

		#region 2D tupple for REF
		/// <summary>
		/// Holds an intersection in doubles, so VRefIntersection can return points that lie far
		/// outside the 0..1023 range before they are scaled.
		/// </summary>
		public class PointD
		{
			public double X;
			public double Y;

			public PointD()
			{
			}

			public PointD(double x, double y)
			{
				X = x;
				Y = y;
			}
		}
		#endregion 2D tupple for REF

		/// <summary>
		/// 拡大率、中心合わせ補正
		/// </summary>
		private void RefPointDivergence(int[] CaptureX, int[] CaptureY, int PointCount)
		{
			// Reused for every intersection. Each result is scaled by 10000 and truncated into one
			// pair of CalibPt_Cross entries.
			PointD ref_s = new PointD();

			int nPNum = PointCount;

			switch(nPNum)
			{
				case 4:		// 4点タッチ補正
					// Example: an intersection at X -1234.5678 passes the limit and is stored as
					// -12345678. The limit 214748 keeps the product within int, since 214748 ×
					// 10000 = 2147480000 is below int.MaxValue 2147483647. Lines that are
					// parallel, or so close to it that they meet beyond the limit, store 0.
					if ( VRefIntersection(new Point(CaptureX[0], CaptureY[0]), new Point(CaptureX[6], CaptureY[6]),
						   new Point(CaptureX[2], CaptureY[2]), new Point(CaptureX[8], CaptureY[8]), ref ref_s ) == true	//  結果処理
						&& Math.Abs( ref_s.X ) <= 214748	// nt.Max/10000.0=214748  ///10000.0
						&& Math.Abs( ref_s.Y ) <= 214748    // nt.Max/10000.0=214748  ///10000.0
							)
					{
						ref_s.X *= 10000.0;
						ref_s.Y *= 10000.0;
					}
					else
					{
						ref_s.X = 0;
						ref_s.Y = 0;
					}

					regs.CalibPt_CrossX[0] = (int)ref_s.X;
					regs.CalibPt_CrossY[0] = (int)ref_s.Y;
					if ( VRefIntersection(new Point(CaptureX[6], CaptureY[6]), new Point(CaptureX[8], CaptureY[8]),
						   new Point(CaptureX[0], CaptureY[0]), new Point(CaptureX[2], CaptureY[2]), ref ref_s ) == true	//  結果処理
						&& Math.Abs( ref_s.X ) <= 214748	// nt.Max/10000.0=214748  ///10000.0
						&& Math.Abs( ref_s.Y ) <= 214748    // nt.Max/10000.0=214748  ///10000.0
							)
					{
						ref_s.X *= 10000.0;
						ref_s.Y *= 10000.0;
					}
					else
					{
						ref_s.X = 0;
						ref_s.Y = 0;
					}

					regs.CalibPt_CrossX[1] = (int)ref_s.X;
					regs.CalibPt_CrossY[1] = (int)ref_s.Y;
					break;

				// Nine-point captures form a 2×2 grid of cells. For each cell, the two lines
				// across it and the two lines down it are intersected, giving eight Cross entries:
				// cell 0,1,3,4 fills 0 and 1, cell 1,2,4,5 fills 2 and 3, cell 3,4,6,7 fills 4 and
				// 5, and cell 4,5,7,8 fills 6 and 7.
				case 5:		// 4点タッチ補正 geosetのみ最大9点版で使用
				case 9:		// 9点タッチ補正
					// For five points, slots 1, 3, 5 and 7 are replaced by corner midpoints before
					// the nine-point formulas run.
					if ( nPNum == 5 )
					{
						// 仮想校正点補正
						VirtualCalPoint(ref CaptureX, ref CaptureY);
					}

					// Each of the eight results gets the same 214748 limit and ×10000 scaling as
					// in the 4-point case.
					if ( VRefIntersection(new Point(CaptureX[0], CaptureY[0]), new Point(CaptureX[3], CaptureY[3]),
						   new Point(CaptureX[1], CaptureY[1]), new Point(CaptureX[4], CaptureY[4]), ref ref_s ) == true	//  結果処理
						&& Math.Abs( ref_s.X ) <= 214748	// nt.Max/10000.0=214748  ///10000.0
						&& Math.Abs( ref_s.Y ) <= 214748    // nt.Max/10000.0=214748  ///10000.0
							)
					{
						ref_s.X *= 10000.0;
						ref_s.Y *= 10000.0;
					}
					else
					{
						ref_s.X = 0;
						ref_s.Y = 0;
					}

					regs.CalibPt_CrossX[0] = (int)ref_s.X;
					regs.CalibPt_CrossY[0] = (int)ref_s.Y;
					if ( VRefIntersection(new Point(CaptureX[3], CaptureY[3]), new Point(CaptureX[4], CaptureY[4]),
						   new Point(CaptureX[0], CaptureY[0]), new Point(CaptureX[1], CaptureY[1]), ref ref_s ) == true	//  結果処理
						&& Math.Abs( ref_s.X ) <= 214748	// nt.Max/10000.0=214748  ///10000.0
						&& Math.Abs( ref_s.Y ) <= 214748    // nt.Max/10000.0=214748  ///10000.0
							)
					{
						ref_s.X *= 10000.0;
						ref_s.Y *= 10000.0;
					}
					else
					{
						ref_s.X = 0;
						ref_s.Y = 0;
					}

					regs.CalibPt_CrossX[1] = (int)ref_s.X;
					regs.CalibPt_CrossY[1] = (int)ref_s.Y;

					if ( VRefIntersection(new Point(CaptureX[1], CaptureY[1]), new Point(CaptureX[4], CaptureY[4]),
						   new Point(CaptureX[2], CaptureY[2]), new Point(CaptureX[5], CaptureY[5]), ref ref_s ) == true	//  結果処理
						&& Math.Abs( ref_s.X ) <= 214748	// nt.Max/10000.0=214748  ///10000.0
						&& Math.Abs( ref_s.Y ) <= 214748    // nt.Max/10000.0=214748  ///10000.0
							)
					{
						ref_s.X *= 10000.0;
						ref_s.Y *= 10000.0;
					}
					else
					{
						ref_s.X = 0;
						ref_s.Y = 0;
					}

					regs.CalibPt_CrossX[2] = (int)ref_s.X;
					regs.CalibPt_CrossY[2] = (int)ref_s.Y;

					if ( VRefIntersection(new Point(CaptureX[4], CaptureY[4]), new Point(CaptureX[5], CaptureY[5]),
						   new Point(CaptureX[1], CaptureY[1]), new Point(CaptureX[2], CaptureY[2]), ref ref_s ) == true	//  結果処理
						&& Math.Abs( ref_s.X ) <= 214748	// nt.Max/10000.0=214748  ///10000.0
						&& Math.Abs( ref_s.Y ) <= 214748    // nt.Max/10000.0=214748  ///10000.0
							)
					{
						ref_s.X *= 10000.0;
						ref_s.Y *= 10000.0;
					}
					else
					{
						ref_s.X = 0;
						ref_s.Y = 0;
					}

					regs.CalibPt_CrossX[3] = (int)ref_s.X;
					regs.CalibPt_CrossY[3] = (int)ref_s.Y;

					if ( VRefIntersection(new Point(CaptureX[3], CaptureY[3]), new Point(CaptureX[6], CaptureY[6]),
						   new Point(CaptureX[4], CaptureY[4]), new Point(CaptureX[7], CaptureY[7]), ref ref_s ) == true	//  結果処理
						&& Math.Abs( ref_s.X ) <= 214748	// nt.Max/10000.0=214748  ///10000.0
						&& Math.Abs( ref_s.Y ) <= 214748    // nt.Max/10000.0=214748  ///10000.0
							)
					{
						ref_s.X *= 10000.0;
						ref_s.Y *= 10000.0;
					}
					else
					{
						ref_s.X = 0;
						ref_s.Y = 0;
					}

					regs.CalibPt_CrossX[4] = (int)ref_s.X;
					regs.CalibPt_CrossY[4] = (int)ref_s.Y;

					if ( VRefIntersection(new Point(CaptureX[6], CaptureY[6]), new Point(CaptureX[7], CaptureY[7]),
						   new Point(CaptureX[3], CaptureY[3]), new Point(CaptureX[4], CaptureY[4]), ref ref_s ) == true	//  結果処理
						&& Math.Abs( ref_s.X ) <= 214748	// nt.Max/10000.0=214748  ///10000.0
						&& Math.Abs( ref_s.Y ) <= 214748    // nt.Max/10000.0=214748  ///10000.0
							)
					{
						ref_s.X *= 10000.0;
						ref_s.Y *= 10000.0;
					}
					else
					{
						ref_s.X = 0;
						ref_s.Y = 0;
					}

					regs.CalibPt_CrossX[5] = (int)ref_s.X;
					regs.CalibPt_CrossY[5] = (int)ref_s.Y;

					if ( VRefIntersection(new Point(CaptureX[4], CaptureY[4]), new Point(CaptureX[7], CaptureY[7]),
						   new Point(CaptureX[5], CaptureY[5]), new Point(CaptureX[8], CaptureY[8]), ref ref_s ) == true	//  結果処理
						&& Math.Abs( ref_s.X ) <= 214748	// nt.Max/10000.0=214748  ///10000.0
						&& Math.Abs( ref_s.Y ) <= 214748    // nt.Max/10000.0=214748  ///10000.0
							)
					{
						ref_s.X *= 10000.0;
						ref_s.Y *= 10000.0;
					}
					else
					{
						ref_s.X = 0;
						ref_s.Y = 0;
					}

					regs.CalibPt_CrossX[6] = (int)ref_s.X;
					regs.CalibPt_CrossY[6] = (int)ref_s.Y;

					if ( VRefIntersection(new Point(CaptureX[7], CaptureY[7]), new Point(CaptureX[8], CaptureY[8]),
						   new Point(CaptureX[4], CaptureY[4]), new Point(CaptureX[5], CaptureY[5]), ref ref_s ) == true	//  結果処理
						&& Math.Abs( ref_s.X ) <= 214748	// nt.Max/10000.0=214748  ///10000.0
						&& Math.Abs( ref_s.Y ) <= 214748    // nt.Max/10000.0=214748  ///10000.0
							)
					{
						ref_s.X *= 10000.0;
						ref_s.Y *= 10000.0;
					}
					else
					{
						ref_s.X = 0;
						ref_s.Y = 0;
					}

					regs.CalibPt_CrossX[7] = (int)ref_s.X;
					regs.CalibPt_CrossY[7] = (int)ref_s.Y;
					break;
			}
		}

		/// <summary>
		/// 仮想校正点補正
		/// </summary>
		private void VirtualCalPoint(ref int[] CaptureX, ref int[] CaptureY)
		{
			// +---+---+---+
			// | 0 | ? | 2 |
			// +---+---+---+
			// | ? | 4 | ? |
			// +---+---+---+
			// | 6 | ? | 8 |
			// +---+---+---+
			CaptureX[1] = (CaptureX[0] + CaptureX[2]) / 2;
			// Each edge slot becomes the integer average of its two neighbouring corners; for
			// example, X 100 and 121 give 110. The centre slot 4 is kept as captured.
			CaptureY[1] = (CaptureY[0] + CaptureY[2]) / 2;
			CaptureX[3] = (CaptureX[0] + CaptureX[6]) / 2;
			CaptureY[3] = (CaptureY[0] + CaptureY[6]) / 2;
			CaptureX[5] = (CaptureX[2] + CaptureX[8]) / 2;
			CaptureY[5] = (CaptureY[2] + CaptureY[8]) / 2;
			CaptureX[7] = (CaptureX[6] + CaptureX[8]) / 2;
			CaptureY[7] = (CaptureY[6] + CaptureY[8]) / 2;
		}

		#region 交点で構成された線
		/// <summary>
		/// 交点で構成された線
		/// </summary>
		/// <param name="pPLine1S">１つ目の線の開始点</param>
		/// <param name="pPLine1E">１つ目の線の終了点</param>
		/// <param name="pPREFLine2S">２つ目の線の開始点（補正線の開始点）</param>
		/// <param name="pPLine2E">２つ目の線の終了点</param>
		/// <param name="pRetdbPoint">交点</param>
		/// <returns>true 交点に公差</returns>
		private bool VRefIntersection(Point pPLine1S, Point pPLine1E, Point pPREFLine2S, Point pPLine2E, ref PointD pRetdbPoint)
		{
			double			dbX = 0;                        // x座標
			double			dbVertX = 0;                    // 縦線のx座標
			double			a1 = 0;                         // 直線1の直線式 y=a1x+b1の a1
			double			b1 = 0;                         // 直線1の直線式 y=a1x+b1の b1
			double			a2 = 0;                         // 直線2の直線式 y=a2x+b2の a2
			double			b2 = 0;                         // 直線2の直線式 y=a2x+b2の b2
			double			dbTmp1 = 0;                     // 計算途中の作業用変数
			double			dbTmp2 = 0;                     // 計算途中の作業用変数
			double			dbX1 = 0;                       // 直線1の x1
			double			dbY1 = 0;                       // 直線1の y1
			double			dbX2 = 0;                       // 直線2の x2
			double			dbY2 = 0;                       // 直線2の y2
			int				nFlag = 0;                      // switch文の分岐フラグ
			double			dbTmpY = 0;                     // 計算途中の作業用変数

			// 仮想校正打点が0,0だと交点計算が成り立たないための処理。
			if (pPREFLine2S.X != 0 || pPREFLine2S.Y  != 0)
			{
				// Direction vectors. A zero vector means both points coincide and no line exists,
				// so the call fails.
				dbX1		=	pPLine1E.X	-	pPLine1S.X;
				dbY1		=	pPLine1E.Y	-	pPLine1S.Y;
				dbX2		=	pPLine2E.X	-	pPREFLine2S.X;
				dbY2		=	pPLine2E.Y	-	pPREFLine2S.Y;


				//  2つのベクトルのそれぞれの要素が0かどうかもここでチェック
				if ( dbX1 != 0 || dbY1 != 0 )
				{
					if ( dbX2 != 0 || dbY2 != 0 )
					{
						// 2つのベクトルに共通して平行かどうか
						if ( dbX1 != 0 || dbX2 != 0 || pPLine1S.X == pPREFLine2S.X )
						{
							// Together with the test above, this rejects two vertical lines at
							// different X and two horizontal lines at different Y. Identical axis
							// lines pass here and are rejected by the nFlag checks below.
							if ( dbY1 != 0 || dbY2 != 0 || pPLine1S.Y == pPREFLine2S.Y )
							{
								#region 直線式の生成
								if ( dbX1 != 0 && dbY1 != 0 )
								{
									// b1 = (E.X·S.Y − E.Y·S.X) / dx is the intercept of the line
									// through S and E. Example: S (0,0) and E (10,10) give a1 = 1
									// and b1 = 0.
									a1		=	dbY1 / dbX1;
									dbTmp1	=	pPLine1E.X / dbX1;
									dbTmp1	*=	pPLine1S.Y;
									dbTmp2	=	pPLine1E.Y / dbX1;
									dbTmp2	*=	pPLine1S.X;
									b1		=	dbTmp1 - dbTmp2;
								}
								else if ( dbX1 == 0 )		// 縦線
								{
									dbVertX			=	pPLine1E.X;
									nFlag			=	1;
								}
								else if ( dbY1 == 0 )		// 横線
								{
									dbTmpY			=	pPLine1E.Y;
									nFlag			=	2;
								}

								if ( dbX2 != 0 && dbY2 != 0 )
								{
									a2		=	dbY2 / dbX2;
									dbTmp1	=	pPREFLine2S.Y / dbX2;
									dbTmp1	*=	pPLine2E.X;
									dbTmp2	=	pPREFLine2S.X / dbX2;
									dbTmp2	*=	pPLine2E.Y;
									b2		=	dbTmp1 - dbTmp2;
								}
								else if ( dbX2 == 0 )		// 縦線
								{
									dbVertX			=	pPLine2E.X;    // 交点のx座標(縦線)

									if ( nFlag == 1 )       // 縦線と縦線の場合には明かに平行なので計算出来ない。この状態はフリーズアップになるのでフラグ調整
									{
										pRetdbPoint.X	=	0.0;
										pRetdbPoint.Y	=	0.0;
										return false;
									}
									else if ( nFlag == 2 )
									{
										pRetdbPoint.X	=	dbVertX;
										pRetdbPoint.Y	=	dbTmpY;
										return true;
									}

									nFlag			=	3;
								}
								else if ( dbY2 == 0 )		// 横線
								{     
									dbTmpY			=	pPLine2E.Y;    // 交点のy座標(横線)

									if ( nFlag == 2 )       // 横線と横線の場合には明かに平行なので計算出来ない。この状態はフリーズアップになるのでフラグ調整
									{
										pRetdbPoint.X	=	0.0;
										pRetdbPoint.Y	=	0.0;
										return false;
									}
									else if ( nFlag == 1 )
									{
										pRetdbPoint.X	=	dbVertX;
										pRetdbPoint.Y	=	dbTmpY;
										return true;
									}

									nFlag			=	4;
								}
								#endregion

								// 交点計算
								switch ( nFlag )
								{
									// When both lines are sloped, x = (b2 − b1) / (a1 − a2).
									// Continuing the examples, x = (10 − 0) / (1 − (−1)) = 5 and y
									// = 1·5 + 0 = 5. Equal slopes mean parallel lines, and the
									// call fails.
									case 0:
										// 2つの直線式が等しい場合には、交点が見つからないので処理を抜ける
										if ( a1 - a2 == 0 )
										{
											pRetdbPoint.X	=	0.0;
											pRetdbPoint.Y	=	0.0;
											return false;
										}
										else
										{
											dbTmp1		=	b2 - b1;

											dbTmp2		=	a1 - a2;
											dbX			=	dbTmp1 / dbTmp2;

											pRetdbPoint.X	=	dbX;
											pRetdbPoint.Y	=	a1 * dbX + b1;
										}
									   	break;

									case 1:
										// 垂直方向の交点の場合
										if ( a2 == 0 )
										{
											pRetdbPoint.X	=	0.0;
											pRetdbPoint.Y	=	0.0;
											return false;
										}
										else
										{
											pRetdbPoint.X	=	dbVertX;
											pRetdbPoint.Y	=	a2 * dbVertX + b2;
										}
										break;

									case 2:
										// 水平方向の交点の場合
										if ( a2 == 0 )
										{
											pRetdbPoint.X	=	0.0;
											pRetdbPoint.Y	=	0.0;
											return false;
										}
										else
										{
											pRetdbPoint.Y	=	dbTmpY;                                                                 // 水平方向で確定している場合には、その値で返す。
											pRetdbPoint.X	=	(b2 / -a2) + (dbTmpY / a2);
										}
										break;

									case 3:
										// 垂直方向の交点の場合
										if ( a1 == 0 )
										{
											pRetdbPoint.X	=	0.0;
											pRetdbPoint.Y	=	0.0;
											return false;
										}
										else
										{
											pRetdbPoint.X	=	dbVertX;                                                                // 垂直方向で確定している場合には、その値で返す。
											pRetdbPoint.Y	=	a1 * dbVertX + b1;
										}
										break;

									case 4:
										// 水平方向の交点の場合
										if ( a1 == 0 )
										{
											pRetdbPoint.X	=	0.0;
											pRetdbPoint.Y	=	0.0;
											return false;
										}
										else
										{
											pRetdbPoint.Y	=	dbTmpY;                                                                 // 水平方向で確定している場合には、その値で返す。
											pRetdbPoint.X	=	(b1 / -a1) + (-dbTmpY/ -a1);
										}
										break;
								}
								// Reached only after one of the cases has stored a point.
								return true;
							}
						}
					}
				}
			}

			//  計算失敗時は出力先に0を格納
			pRetdbPoint.X	=	0.0;
			pRetdbPoint.Y	=	0.0;
			return false;
		}
		#endregion 交点で構成された線

		#endregion

        /// <summary>
        /// 解放
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void formMain_FormClosed( object sender, FormClosedEventArgs e )
        {
            // Restores the system cursors if they are still replaced, then releases the native
            // cursor handle and its wrapper.
            if ( this._chgCursor )
                ChangeDefaultCursor();

            // DestroyIcon releases the handle from CreateIconIndirect; each system slot received
            // its own copy in ChangeCursor.
            if ( this._pcur != IntPtr.Zero )
            {
                W32Function.DestroyIcon( this._pcur );
                this._pcur = IntPtr.Zero;
            }
            if ( this._cursor != null && this._cursor != null )
            {
                this._cursor.Dispose();
                this._cursor = null;
            }
        }

        #region マウスカーソル
        /// <summary>
        /// マウスカーソル状態変更
        /// </summary>
        private void ChangeCursor()
        {
            // Each slot receives its own CopyIcon of the calibration cursor, so no two slots share
            // a handle. Failures are only combined into one logged result.
            GlobalFunction.Utility.DbgLog( "Changing cursor to CalibratorCursor" );

            bool bFail = false;
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( this._cursor.Handle ), OCR_NORMAL );            //00 D:標準矢印
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( this._cursor.Handle ), OCR_IBEAM );             //01 D:テキスト選択
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( this._cursor.Handle ), OCR_WAIT );              //02 D:砂時計
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( this._cursor.Handle ), OCR_CROSS );             //03 D:十字ｶｰｿﾙ
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( this._cursor.Handle ), OCR_UP );                //04 D:垂直方向の矢印
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( this._cursor.Handle ), OCR_SIZE );              //05 D:部分領域の選択時で使用しているらしい
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( this._cursor.Handle ), OCR_ICON );              //06 D:アイコンをドラッグアンドドロップしている状態
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( this._cursor.Handle ), OCR_SIZENWSE );          //07 D:ウィンドウとかをひし形指示ツールでドラッグ
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( this._cursor.Handle ), OCR_SIZENESW );          //08 D:ウィンドウとかをひし形指示ツールでドラッグ
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( this._cursor.Handle ), OCR_SIZEWE );            //09 D:ウィンドウの幅調整ツール
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( this._cursor.Handle ), OCR_SIZENS );            //10 D:ウィンドウの高さ調整ツール
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( this._cursor.Handle ), OCR_SIZEALL );           //11 D:アイコンオブジェクトを移動している状態
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( this._cursor.Handle ), OCR_ICOCUR );            //12 D:標準矢印 + ＡＭＥ
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( this._cursor.Handle ), OCR_NO );                //13 D:×
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( this._cursor.Handle ), OCR_HAND );              //14 D:ポインタ＋指
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( this._cursor.Handle ), OCR_APPSTARTING );       //15 D:標準矢印 + 砂時計小


            GlobalFunction.Utility.DbgLog( "Changing cursor to specity result.[{0}]", !bFail );
            // Set even when some slots failed, so FormClosed still runs the restore.
            this._chgCursor = true;
        }

        /// <summary>
        /// マウスカーソルをデフォルトに戻す処理
        /// </summary>
        private void ChangeDefaultCursor()
        {
            // Copies the handles saved at construction into each slot and keeps the Def_ originals
            // for later restores.
            GlobalFunction.Utility.DbgLog( "Changing cursor to default." );

            bool bFail = false;
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( Def_NORMAL ), OCR_NORMAL );            //00 D:標準矢印
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( Def_IBEAM ), OCR_IBEAM );              //01 D:テキスト選択
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( Def_WAIT ), OCR_WAIT );                //02 D:砂時計
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( Def_CROSS ), OCR_CROSS );              //03 D:十字ｶｰｿﾙ
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( Def_UP ), OCR_UP );                    //04 D:垂直方向の矢印
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( Def_SIZE ), OCR_SIZE );                //05 D:部分領域の選択時で使用しているらしい
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( Def_ICON ), OCR_ICON );                //06 D:アイコンをドラッグアンドドロップしている状態
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( Def_SIZENWSE ), OCR_SIZENWSE );        //07 D:ウィンドウとかをひし形指示ツールでドラッグ
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( Def_SIZENESW ), OCR_SIZENESW );        //08 D:ウィンドウとかをひし形指示ツールでドラッグ
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( Def_SIZEWE ), OCR_SIZEWE );           //09 D:ウィンドウの幅調整ツール
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( Def_SIZENS ), OCR_SIZENS );           //10 D:ウィンドウの高さ調整ツール
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( Def_SIZEALL ), OCR_SIZEALL );          //11 D:アイコンオブジェクトを移動している状態
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( Def_ICOCUR ), OCR_ICOCUR );           //12 D:標準矢印 + ＡＭＥ
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( Def_NO ), OCR_NO );                   //13 D:×
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( Def_HAND ), OCR_HAND );               //14 D:ポインタ＋指
            bFail |= !W32Function.SetSystemCursor( W32Function.CopyIcon( Def_APPSTARTING ), OCR_APPSTARTING ); //15 D:標準矢印 + 砂時計小


            GlobalFunction.Utility.DbgLog( "Changing cursor to default result.[{0}]", !bFail );
            this._chgCursor = false;
        }
        #endregion

        #region 例外ハンドラ
        /// <summary>
        /// ハンドルされていない例外
        /// </summary>
        public static void Application_ThreadException( object sender, ThreadExceptionEventArgs e )
        {
            // Shows one generic message for any unhandled UI-thread exception; the exception
            // itself is not logged or rethrown.
            MessageBox.Show(ResourceTranslator.GetDialogMessageString(ResStrDiagMes.UnknownCommunicateException),
                            ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.UnknownCommunicateException),
                            MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// ハンドルされていない例外(つかなそうだけど念のために)
        /// </summary>
        public static void Application_UnhandledException( object sender, UnhandledExceptionEventArgs e )
        {
            // ExceptionObject can be an object that is not an Exception, and only real exceptions
            // get the message.
            Exception exception = e.ExceptionObject as Exception;
            if ( exception != null )
            {
                MessageBox.Show(ResourceTranslator.GetDialogMessageString(ResStrDiagMes.UnknownCommunicateException),
                                ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.UnknownCommunicateException),
                                MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

		#endregion

		#region マウスイベント

		#region メッセージ

		/// <summary>
        /// White画面MouseDownで行う処理
        /// </summary>
        private void pnlBase_MouseDown( object sender, MouseEventArgs e )
        {
			// After a result exists, presses are no longer timed.
			if( CalibrationResult )
			{
				return;
			}
			// Resets and starts the press timer. MouseUp reads timerCount to decide whether the
			// press was long enough to count, or long enough to close the form.
			timerCount = 0;
            clickTimer.Start();
        }

        private void pnlBase_MouseMove( object sender, MouseEventArgs e )
        {
            // Only after a saved result: on every move, it redraws the end texts and the end
            // cursor image centred on the pointer.
            if ( CalibrationResult )
            {
                using ( Graphics gx = Graphics.FromImage( bmpBase ) )
                {
                    gx.Clear( pnlBase.BackColor );
                    gx.DrawImage( bmpMarker_EndCursor, e.X - bmpMarker_EndCursor.Width / 2, e.Y - bmpMarker_EndCursor.Height / 2 );

                    Font f = new Font( "MS Gothic", iniFontSize );
                    StringFormat sf = new StringFormat();
                    sf.Alignment = StringAlignment.Center;
                    gx.DrawString( iniEndMessageTop, f, Brushes.Black, (float)( this.Width / 2 ), (float)( this.Height / 4 ), sf );
                    gx.DrawString( iniEndMessageBottom, f, Brushes.Black, (float)( this.Width / 2 ), (float)( this.Height * 4 / 6 ), sf );
                    f.Dispose();
                    sf.Dispose();

                    pnlBase.Invalidate();
                }
            }
        }

        /// <summary>
        /// White画面MouseUpで行う処理
        /// </summary>
        private void pnlBase_MouseUp( object sender, MouseEventArgs e )
        {
            //タイムアウトタイマのリセット
            TimeOutTimerChange( false );
            
            // Stopping and then starting restarts the timeout from its full interval on every
            // release, including on the OK/Cancel screen, and leaves the cursor hidden.
            TimeOutTimerChange( true );
            
            if ( CalibrationResult )
            {
                return;
            }
            // The press has ended, so timerCount now holds its length in 100 ms steps.
            clickTimer.Stop();

            // Example with CalibrationClickTimer 500: a release after 400 ms is ignored, and the
            // same marker stays up.
            if ((0 < iniClickTimer) && (timerCount < iniClickTimer))
            {
                return;
            }

            // Example with CalibrationCloseTimer 3000: holding for 3000 ms or more logs a forced
            // cancel and closes instead of taking the point.
            if ((0 < iniCloseTimer) && (timerCount >= iniCloseTimer))
            {
                Log("calibration compulsion cancel.");
                Close();
                return;
            }

            // TargetDrawCount is int.MaxValue once the OK/Cancel buttons appear, so later touches
            // stop here. This matters when the registry write failed and CalibrationResult is
            // still false.
            if (9 < TargetDrawCount)
            {
                return;
            }

            if (0 < iniClickArea)
            {
                #region タッチ座標
                int x = e.X;
                int y = e.Y;
                #endregion

                // Runs only when iniClickArea is positive. The touch on slot 0 fixes the rotation:
                // the corner area it lands in decides which row of CALIBRATION_TURN checks the
                // later points.
                if (TargetDrawCount - 1 == 0)
                {
                    if (!CheckEnableAreaFirst(x, y, ref calibrationAngle))
                    {
                        if (iniBeepNG_Time > 0)
                            Console.Beep(iniBeepNG_Hz, iniBeepNG_Time);
                        return;
                    }
                }
                else if (!CheckEnableArea(x, y,
                    (TargetDrawCount - 1), calibrationAngle))
                {
                    // An out-of-area touch plays the NG tone and leaves the same marker waiting.
                    if (iniBeepNG_Time > 0)
                        Console.Beep(iniBeepNG_Hz, iniBeepNG_Time);
                    return;
                }
            }

            //前回タッチ座標と同じ場合は採用しない
            if (_oldTouchPos.X == e.X && _oldTouchPos.Y == e.Y)
            {
                // A release at exactly the pixel of the previous accepted touch is ignored. A
                // first touch at 0,0 is ignored too, because the stored position starts there.
                return;
            }

            _oldTouchPos.X = e.X;
            _oldTouchPos.Y = e.Y;

            // Captures are stored on a 0..1023 scale. Example: e.X 960 on a 1920-pixel form gives
            // 960 × 1023 / 1920 = 511 after integer division.
            regs.CalibPt_CaptureX[TargetDrawCount - 1] = e.X * 1023 / this.Width;
            regs.CalibPt_CaptureY[TargetDrawCount - 1] = e.Y * 1023 / this.Height;

            if (GlobalFunction.Utility.IsDebug())
            {
                GlobalFunction.Utility.DbgLog("Point:{0} DirectX:{1} DirectY:{2} CalibX:{3} CalibY:{4} Width:{5} Height:{6}",
                        TargetDrawCount, e.X, e.Y,
                        regs.CalibPt_CaptureX[TargetDrawCount - 1], regs.CalibPt_CaptureY[TargetDrawCount - 1],
                        this.Width, this.Height
                    );
            }

            // Draws the next enabled marker, or finishes after the last slot.
            Calibration();
        }

        public void TimerCount(object sender, EventArgs e)
        {
            // timerCount counts milliseconds held, 100 per tick.
            timerCount += CLICK_TIMER_INTERVAL;

            if (0 < iniClickTimer)
            {
                // An equality test, so the OK beep sounds once, on the tick where the count equals
                // the setting. Example: 500 beeps on the fifth tick, while 250 never equals a
                // multiple of 100, so no beep sounds even though MouseUp still accepts a 300 ms
                // press.
                if (timerCount == iniClickTimer)
                {
                    if (iniBeepOK_Time > 0)
                        Console.Beep(iniBeepOK_Hz, iniBeepOK_Time);
                }
            }
            if (0 < iniCloseTimer)
            {
                // The same exact-match test applies to the close tone, which sounds when holding
                // any longer would make MouseUp close the form.
                if (timerCount == iniCloseTimer)
                {
                    if (iniBeepClose_Time > 0)
                        Console.Beep(iniBeepClose_Hz, iniBeepClose_Time);
                }
            }
        }
        #endregion

		#endregion

		#region ダミーのAPI

		#region INI情報関係
		/// <summary>
		/// 文字列の取得
		/// </summary>
		/// <param name="key">キー</param>
		/// <param name="def">デフォルト値</param>
		/// <param name="sb">文字列を格納するバッファ</param>
		/// <returns>true 成功 false 失敗</returns>
		private bool getIniString( string key, string def, StringBuilder sb )
		{
			// The INI path is MSTP.ini beside the entry assembly. A missing key yields def, and a
			// result of length zero is replaced by def as well.
			try
			{
				string iniPath = Path.Combine( Path.GetDirectoryName( Assembly.GetEntryAssembly().Location ), "MSTP.ini" );
				GetPrivateProfileString( INI_SECTION, key, def, sb, (uint)sb.Capacity, iniPath );
				if( sb.ToString().Length == 0 ) sb.Append( def );
				return true;
			}
			catch
			{
				// On an exception, def is appended to whatever the buffer holds and false is
				// returned.
				sb.Append( def );
				return false;
			}
		}

		/// <summary>
		/// 文字列をint型に変換する(指定した範囲外の場合は範囲内に納める)
		/// </summary>
		/// <param name="para">変換後の値</param>
		/// <param name="str">文字列</param>
		/// <param name="def">初期値</param>
		/// <param name="min">最小値</param>
		/// <param name="max">最大値</param>
		private void setIniParam( ref int para, string str, int def, int min, int max )
		{
			// Parses first, then clips. Example: "-5" with range 0..50 becomes 0, and "abc"
			// becomes def before clipping.
			setIniParam( ref para, str, def );
			clipping( ref para, min, max );
		}

		/// <summary>
		/// 文字列をint型に変換する(変換できない場合はdefに設定する)
		/// </summary>
		/// <param name="para">変換後の値</param>
		/// <param name="str">文字列</param>
		/// <param name="def">初期値</param>
		private void setIniParam( ref int para, string str, int def )
		{
			try
			{
				// int.Parse throws on empty, non-numeric or out-of-range text, and each such case
				// yields def.
				para = int.Parse( str );
			}
			catch
			{
				para = def;
			}
		}

		/// <summary>
		/// 範囲内に納める
		/// </summary>
		/// <param name="para"></param>
		/// <param name="min"></param>
		/// <param name="max"></param>
		private void clipping( ref int para, int min, int max )
		{
			// Bounds are inclusive. min is applied first, so min must not exceed max.
			if( para < min ) para = min;
			if( para > max ) para = max;
		}

		/// <summary>
		/// 文字列を文字列型に変換する
		/// </summary>
		/// <param name="para">変換後の値</param>
		/// <param name="str">文字列</param>
		/// <param name="def">初期値</param>
		private void setIniParamMes( ref string para, string str, string def )
		{
			try
			{
				// Appends str and a newline to the existing text, so repeated calls build a
				// multi-line message.
				para = para + str + Environment.NewLine;
			}
			catch
			{
				para = para + def + Environment.NewLine;
			}
		}
		#endregion

		#region キャリブレーション

		/// <summary>
		/// 警告範囲初期化
		/// </summary>
		/// <param name="screenX"></param>
		/// <param name="screenY"></param>
		/// <returns></returns>
		private bool InitEnableArea( int screenX, int screenY )
		{
			Point p = new Point( 0, 0 );

			// One rectangle per slot in panel pixels, which equal form pixels because pnlBase sits
			// at 0,0 and fills the form; these are the coordinates MouseUp receives.
			enableArea = new Rectangle[9];

			if( 0 < iniClickArea )
			{
				// p is the tolerance as a percentage of the 0..1023 panel range, which the loop
				// below scales to the screen. Example: CalibrationClickArea 5 gives p.X = 51.
				p.X = (int)(1023 * (iniClickArea / 100f));
				p.Y = (int)(1023 * (iniClickArea / 100f));
			}

			for( int i = 0; i < 9; i++ )
			{
				// Continuing the example on a screen 1920 wide, slot 0 with X 165 gives x =
				// (165 − 51) × 1920 / 1023 = 213 and width = 102 × 1920 / 1023 = 191, 5 % of the
				// screen on each side of the point. With CalibrationClickArea 0 every
				// rectangle is empty, and MouseUp then skips the area checks.
				int x = (iniPoint[i].X - p.X) * screenX / 1023;
				int y = (iniPoint[i].Y - p.Y) * screenY / 1023;
				int width = p.X * 2 * screenX / 1023;
				int height = p.Y * 2 * screenY / 1023;
				enableArea[i] = new Rectangle( x, y, width, height );
			}
			return true;
		}
		
		/// <summary>
		/// エリアないか検査(基準位置を探る為、９点座標いずれかの判定を行う)
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <returns></returns>
		private bool CheckEnableAreaFirst(int x, int y, ref int angle)
		{
			// Tries corner slots 0, 2, 6 and 8 in that order and takes the first whose area
			// contains the touch: 0 gives rotation 0, 2 gives 1, 6 gives 3, and 8 gives 2. Every
			// miss is logged before the next test, and the logged numbers are the slot plus one.
			if (enableArea[0].Contains(x, y)) // TOP LEFT ?
			{
				angle = CALIBRATION_TURN_0;
				LogCheckEnableArea(true, 1, enableArea[0], x, y);
				return true;
			}
			LogCheckEnableArea(false, 1, enableArea[0], x, y);
			if (enableArea[2].Contains(x, y)) // TOP RIGHT ?
			{
				angle = CALIBRATION_TURN_90;
				LogCheckEnableArea(true, 3, enableArea[2], x, y);
				return true;
			}
			LogCheckEnableArea(false, 3, enableArea[2], x, y);
			if (enableArea[6].Contains(x, y)) // BOTTOM LEFT ?
			{
				angle = CALIBRATION_TURN_270;
				LogCheckEnableArea(true, 7, enableArea[6], x, y);
				return true;
			}
			LogCheckEnableArea(false, 7, enableArea[6], x, y);
			if (enableArea[8].Contains(x, y)) // BOTTOM RIGHT ?
			{
				angle = CALIBRATION_TURN_180;
				LogCheckEnableArea(true, 9, enableArea[8], x, y);
				return true;
			}
			LogCheckEnableArea(false, 9, enableArea[8], x, y);

			// No corner matched, so angle keeps its previous value.
			return false;
		}

		/// <summary>
		/// point is the 0-based marker number, and angle must be 0..3, which means
		/// CheckEnableAreaFirst must already have accepted the first touch. Example: angle 3 and
		/// point 1 check slot 3.
		/// </summary>
		private bool CheckEnableArea(int x, int y, int point, int angle)
		{
			if (enableArea[CALIBRATION_TURN[angle, point]].Contains(x, y))
			{
				LogCheckEnableArea(true, CALIBRATION_TURN[angle, point] + 1, enableArea[CALIBRATION_TURN[angle, point]], x, y);
				return true;
			}
			LogCheckEnableArea(false, CALIBRATION_TURN[angle, point] + 1, enableArea[CALIBRATION_TURN[angle, point]], x, y);

			return false;
		}

		/// <summary>
		/// タッチエリア確認ログ
		/// </summary>
		/// <param name="result">確認結果</param>
		/// <param name="tgtPoint">確認対象の校正ポイント</param>
		/// <param name="rect">タッチエリア</param>
		/// <param name="x">タッチ座標X</param>
		/// <param name="y">タッチ座標Y</param>
		private void LogCheckEnableArea(bool result, int tgtPoint, Rectangle rect, int x, int y)
		{
            string Ret = "";
			if ( result == true)
            {
                Ret = "OK";
            }
			else
            {
                Ret = "NG";
            }

			// oldTarget.Count is the number of markers drawn so far and is formatted as {8}. The
			// rectangle is logged as left, top, right, bottom.
			Log("check number[{8}] area[{0}] {1}. rect[{2}, {3}, {4}, {5}] point[{6}, {7}]",
				tgtPoint, Ret, rect.Left, rect.Top, rect.Right, rect.Bottom, x, y,
				oldTarget.Count);
		}

		/// <summary>
		/// 校正画像時のポインタを取得
		/// </summary>
		/// <param name="point">場所</param>
		/// <returns>ポインタ</returns>
		private Point GetTargetPointer( int point, Bitmap Marker)
		{
			// Returns the top-left corner at which Marker must be drawn so that its centre sits on
			// the slot's grid position. X depends on the group (slots 0-2, 3-5, 6-8) and Y on the
			// position within it, with AreaDivideNum setting the outer lines.
			Point RetP;

			switch ( point )
			{
				case 0: // 左上
					RetP = new Point(
						(this.Width / AreaDivideNum.Horizontal) - (Marker.Width / 2),
						(this.Height / AreaDivideNum.Vertical) - (Marker.Height / 2));
					break;
				case 1: // 上中央
					RetP = new Point(
						(this.Width / AreaDivideNum.Horizontal) - (Marker.Width / 2),
						(this.Height - Marker.Height) / 2);
					break;
				case 2: // 右上
					RetP = new Point(
						(this.Width / AreaDivideNum.Horizontal) - (Marker.Width / 2),
						(this.Height * (AreaDivideNum.Vertical - 1)) / AreaDivideNum.Vertical - (Marker.Height / 2));
					break;
				case 3: // 左中央
					RetP = new Point(
						(this.Width - Marker.Width) / 2,
						(this.Height / AreaDivideNum.Vertical) - (Marker.Height / 2));
					break;
				// Example: the centre slot on a 1920 × 1080 form with a 40 × 40 marker gives (940,
				// 520), centring the marker at 960, 540.
				case 4: // 中央
					RetP = new Point(
						(this.Width - Marker.Width) / 2,
						(this.Height - Marker.Height) / 2);
					break;
				case 5: // 右中央
					RetP = new Point(
						(this.Width - Marker.Width) / 2,
						(this.Height * (AreaDivideNum.Vertical - 1)) / AreaDivideNum.Vertical - (Marker.Height / 2));
					break;
				case 6: // 左下
					RetP = new Point(
						(this.Width * (AreaDivideNum.Horizontal - 1)) / AreaDivideNum.Horizontal - (Marker.Width / 2),
						(this.Height / AreaDivideNum.Vertical) - (Marker.Height / 2));
					break;
				case 7: // 下中央
					RetP = new Point(
						(this.Width * (AreaDivideNum.Horizontal - 1)) / AreaDivideNum.Horizontal - (Marker.Width / 2),
						(this.Height - Marker.Height) / 2);
					break;
				case 8: // 右下
					RetP = new Point(
						(this.Width * (AreaDivideNum.Horizontal - 1)) / AreaDivideNum.Horizontal - (Marker.Width / 2),
						(this.Height * (AreaDivideNum.Vertical - 1)) / AreaDivideNum.Vertical - (Marker.Height / 2));
					break;
				// Any slot outside 0..8 throws. The message shows the TargetDrawCount field, not
				// the point argument.
				default:
					throw new Exception( "内部エラー(TargetDrawCount:" + TargetDrawCount.ToString() + ")" );
			}
			return RetP;
		}

		#endregion

		#region ログ処理

		/// <summary>
		/// ログファイル名を生成して、オープンする
		/// </summary>
		private static void LogInit()
		{
			// A count of 0 means logging is off; Log checks the same value.
			if( iniLogFileMax == 0 )
			{
				return;
			}

			try
			{
				// ログフォルダがない場合は作る
				Directory.CreateDirectory( iniLogDir );

				// ファイル名に「CalYYYYMMDDHHMMSS.txt」形式で指定
				string filename = FILE_NAME + DateTime.Now.ToString( "yyyyMMddHHmmss" ) + ".txt";
				// Only the path is built here. The first Log call creates the file through
				// File.AppendAllText.
				_logFilePath = System.IO.Path.Combine( iniLogDir, filename );

				// フォルダ内のファイルリストを取得する
				string[] files = Directory.GetFiles( iniLogDir, "Cal*.txt" );

				// 制限個数を超えているファイルの数
				int i = files.Length - iniLogFileMax;

				// 制限個数を超えていたら
				if ( i >= 0 )
				{
					// Deletes enough of the listed files to leave room for the new one. Example: a
					// limit of 256 with 256 files gives i = 0, so one file is deleted and 255
					// remain before the new log appears; with fewer files than the limit, i is
					// negative and nothing is deleted.
					for ( int j = 0; j < i + 1; j++ )
					{
						File.Delete( files[j] );
					}
				}
			}
			catch
			{
				MessageBox.Show( "ログファイルの初期化に失敗しました。\r\nログファイルは作成されません。" );
				iniLogFileMax = 0;	// ログ出力の処理が行われる度に下を実行しないために
			}
		}

		/// <summary>
		/// ログを取る
		/// </summary>
		/// <param name="mes">内容</param>
		/// <param name="args">置換する数値</param>
		private static void Log( string mes, params object[] args )
		{
			// Returns at once when logging is off, before taking the lock.
			if( iniLogFileMax == 0 )
			{
				return;
			}
			try
			{
				try
				{
					// The static lock serialises writes from any thread to the single log file.
					System.Threading.Monitor.Enter( syncObject );
					StackTrace sTrace = new StackTrace(2, true);		// 呼び出し元情報

					sTrace.GetFrame(0);
					// Each line begins with a millisecond timestamp in brackets, followed by mes
					// formatted with args.
					StringBuilder sb = new StringBuilder( DateTime.Now.ToString( "[yyyy/MM/dd HH:mm:ss.fff] " ) );
					sb.Append( string.Format( mes, args ) );
					// Opens, appends and closes the file on each call, using the encoding for code
					// page 932. A format or I/O error is swallowed, and that line is lost.
					File.AppendAllText( _logFilePath, sb.ToString() + Environment.NewLine, System.Text.Encoding.GetEncoding(932) );
				}
				catch ( Exception )
				{
					// ログ出力エラーは無視する
				}
			}
			finally
			{
				try
				{
					System.Threading.Monitor.Exit( syncObject );
				}
				catch ( Exception )
				{
					// ログ出力エラーは無視する
				}
			}
		}
		#endregion

		#endregion
	}
}

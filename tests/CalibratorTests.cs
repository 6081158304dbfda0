using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Calibrator;
using GlobalCommon.DefaultValue;
using GlobalCommon.ProcessConnection;
using Microsoft.Win32;
using Xunit;

// The Calibrator runs here in the test process: the command line it parses is set through Mono's
// own main-args call, its message boxes are answered by a timer, and taps go to its panel handlers.
// The screen is the 1024x768 Xvfb screen of test.sh. It calibrates the serial panel of
// ServiceFixture (registry slot 0) through the service, as Program.Main connects it.
[Collection("service")]
public class CalibratorTests : IDisposable {
    const string Key = @"SYSTEM\CurrentControlSet\Services\SELBELIO\0";
    static readonly BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    [DllImport("__Internal")]
    static extern int mono_runtime_set_main_args(int argc, string[] argv);

    readonly ServiceFixture svc;
    readonly string[] testArgs = Environment.GetCommandLineArgs();
    readonly Dictionary<string, object> saved = new Dictionary<string, object>();
    IPCManager connection;
    readonly List<string> boxes = new List<string>();
    readonly System.Windows.Forms.Timer answerer = new System.Windows.Forms.Timer { Interval = 50 };
    DialogResult reply = DialogResult.OK;

    public CalibratorTests(ServiceFixture svc) {
        this.svc = svc;
        // A box is answered with `reply`; its caption is kept in `boxes`.
        answerer.Tick += (s, e) => {
            foreach (Form f in Application.OpenForms)
                if (f.Modal && !(f is formMain)) { boxes.Add(f.Text); f.DialogResult = reply; break; }
        };
        answerer.Start();
    }

    // The fixture's settings and mode come back for the tests after this one.
    public void Dispose() {
        answerer.Dispose();
        mono_runtime_set_main_args(testArgs.Length, testArgs);
        if (connection != null) ((IDisposable)connection).Dispose();
        if (saved.Count == 0) return;
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Key))
            foreach (KeyValuePair<string, object> v in saved) k.SetValue(v.Key, v.Value);
        svc.Exec(DriverRequestMode.CalibrationOnDefault, DeviceTypes.SERIAL, 0, ServiceFixture.SerialPort);
    }

    static void Args(params string[] a) {
        string[] argv = new string[a.Length + 1];
        argv[0] = "Calibrator.exe";
        a.CopyTo(argv, 1);
        mono_runtime_set_main_args(argv.Length, argv);
    }

    // Old settings of the serial panel: every capture 500, expect 100, cross 7. The fixture's
    // settings are kept for Dispose.
    void Device(int points, bool eeprom, int timeOut = 0) {
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Key)) {
            foreach (string name in k.GetValueNames()) saved[name] = k.GetValue(name);
            k.SetValue("EEPROMEnable", eeprom ? 1 : 0); k.SetValue("PointCnt", points); k.SetValue("TimeOut", timeOut);
            for (int i = 0; i < 9; i++) {
                k.SetValue("CroX_" + i, 500); k.SetValue("CroY_" + i, 500); k.SetValue("CalX_" + i, 100); k.SetValue("CalY_" + i, 100);
            }
            for (int i = 0; i < 8; i++) { k.SetValue("CrsX_" + i, 7); k.SetValue("CrsY_" + i, 7); }
        }
    }

    static int[] Values(string name, int n) {
        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Key)) {
            int[] v = new int[n];
            for (int i = 0; i < n; i++) v[i] = (int)k.GetValue(name + i);
            return v;
        }
    }

    static object Get(object o, string name) { return typeof(formMain).GetField(name, Any).GetValue(o); }

    static void Call(formMain f, string name, params object[] a) { typeof(formMain).GetMethod(name, Any).Invoke(f, a); }

    // The form gets the panel and the connection as Program.Main gives them: the serial panel
    // of ID 0 as the service lists it, switched to calibrating.
    formMain Start() {
        Args("/DEV:SERIAL", "/ID:0");
        formMain f = new formMain();
        Assert.True(f.ConstactInitialize);
        connection = new IPCManager(false);
        DeviceStatusItem dev = connection.ExecRequest(new DriverRequest(DriverRequestMode.ListGet, DeviceTypes.SERIAL, 0, "")).Value.Single(d => d.ID == 0);
        Assert.True(connection.ExecRequest(new DriverRequest(DriverRequestMode.CalibrationStart, dev.DeviceType, dev.ID, dev.UniqueCode)).Result);
        f.SetIPCConnection(connection);
        f.SetDeviceList(dev);
        f.Show();
        return f;
    }

    // The pointer output of the service for a touch of the serial panel at (x, y).
    string[] Touch(int x, int y) { return ServiceTests.Hid(svc.Touch(svc.SerialFeed, "down " + x + " " + y, "up")); }

    // Centre of target slot s (slot / 3 = column, slot % 3 = row).
    static Point Target(formMain f, int s) {
        int[] c = { 1, 3, 5 };
        return new Point(f.Width * c[s / 3] / 6, f.Height * c[s % 3] / 6);
    }

    static void Tap(formMain f, Point p, int ticks = 0) {
        Call(f, "pnlBase_MouseDown", null, new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
        for (int i = 0; i < ticks; i++) f.TimerCount(null, EventArgs.Empty);
        Call(f, "pnlBase_MouseUp", null, new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
    }

    static Color Pixel(formMain f, Point p) { return ((Bitmap)((Panel)Get(f, "pnlBase")).BackgroundImage).GetPixel(p.X, p.Y); }

    // Taps the shown targets in order; each target must be drawn (black) before its tap.
    static void TapAll(formMain f, int[] slots, Point[] taps) {
        for (int i = 0; i < slots.Length; i++) {
            Assert.Equal(Color.Black.ToArgb(), Pixel(f, Target(f, slots[i])).ToArgb());
            Tap(f, taps[i]);
        }
    }

    static readonly int[] Four = { 0, 2, 6, 8 };
    static readonly int[] Nine = { 0, 1, 2, 3, 4, 5, 6, 7, 8 };
    // 4 points, a keystone on the 1024x768 screen: captures (99,106) (99,919) (919,133) (919,892).
    static readonly Point[] Keystone = { new Point(100, 80), new Point(100, 690), new Point(920, 100), new Point(920, 670) };

    [Theory]
    [InlineData(4)]
    [InlineData(9)]
    public void SerialPanelWithEepromOffIsCalibratedAndOkKeepsIt(int points) {
        Device(points, false);
        formMain f = Start();
        if (points == 4) {
            TapAll(f, Four, Keystone);
            // Driver order 0,6,2,8 (row-major), unused slots -1; the top and bottom edges meet at
            // (12444.5, 512.5), the left and right edges are parallel.
            Assert.Equal(new[] { 99, 919, 99, 919, -1, -1, -1, -1, -1 }, Values("CroX_", 9));
            Assert.Equal(new[] { 106, 133, 919, 892, -1, -1, -1, -1, -1 }, Values("CroY_", 9));
            Assert.Equal(new[] { 170, 852, 170, 852, -1, -1, -1, -1, -1 }, Values("CalX_", 9));
            Assert.Equal(new[] { 170, 170, 852, 852, -1, -1, -1, -1, -1 }, Values("CalY_", 9));
            Assert.Equal(new[] { 124445555, 0, 0, 0, 0, 0, 0, 0 }, Values("CrsX_", 8));
            Assert.Equal(new[] { 5125000, 0, 0, 0, 0, 0, 0, 0 }, Values("CrsY_", 8));
            // The service runs the new points in software: a capture point gives its target.
            Assert.Equal(RequestTests.Click(852, 852, 1), Touch(919, 892));
        } else {
            Point[] taps = new Point[9];
            for (int s = 0; s < 9; s++) taps[s] = Target(f, s);
            TapAll(f, Nine, taps);
            // A square grid: row-major captures, no vanishing points.
            Assert.Equal(new[] { 169, 511, 852, 169, 511, 852, 169, 511, 852 }, Values("CroX_", 9));
            Assert.Equal(new[] { 170, 170, 170, 511, 511, 511, 852, 852, 852 }, Values("CroY_", 9));
            Assert.Equal(new[] { 170, 511, 852, 170, 511, 852, 170, 511, 852 }, Values("CalX_", 9));
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0, 0, 0 }, Values("CrsX_", 8));
        }
        // The check screen: OK closes with the new values kept.
        Button ok = (Button)Get(f, "btnFinish");
        Assert.True(ok.Visible && f.CalibrationResult && !f.IsDisposed);
        int[] saved = Values("CroX_", 9);
        ok.PerformClick();
        Assert.True(f.IsDisposed && f.CalibrationResult);
        Assert.Equal(saved, Values("CroX_", 9));
        Assert.Empty(boxes);
    }

    [Fact]
    public void EepromDeviceClosesRightAfterSaving() {
        Device(4, true);
        formMain f = Start();
        TapAll(f, Four, Keystone);
        Assert.True(f.IsDisposed && f.CalibrationResult);
        Assert.Equal(new[] { 99, 919, 99, 919, -1, -1, -1, -1, -1 }, Values("CroX_", 9));
        Assert.Empty(boxes);
    }

    // After a save, Cancel, ESC->Yes and timeout->Cancel write the old values back, switch the
    // service's calibration off and end without a result (NormalCancel); ESC and the timeout ask
    // first.
    [Theory]
    [InlineData("cancel", 0)]
    [InlineData("escape", 1)]
    [InlineData("timeout", 1)]
    public void LeavingTheCheckScreenRestoresTheOldValues(string way, int asked) {
        Device(4, false, 15);
        formMain f = Start();
        TapAll(f, Four, Keystone);
        Assert.Equal(99, Values("CroX_", 9)[0]);
        if (way == "cancel") ((Button)Get(f, "btnCancel")).PerformClick();
        if (way == "escape") { reply = DialogResult.Yes; Call(f, "formMain_KeyDown", f, new KeyEventArgs(Keys.Escape)); }
        if (way == "timeout") { reply = DialogResult.Cancel; Call(f, "timeTimeOut_Tick", null, EventArgs.Empty); }
        Assert.True(f.IsDisposed);
        Assert.False(f.CalibrationResult);
        Assert.Equal(new[] { 500, 500, 500, 500, -1, -1, -1, -1, -1 }, Values("CroX_", 9));
        Assert.Equal(new[] { 7, 7, 7, 7, 7, 7, 7, 7 }, Values("CrsX_", 8));
        Assert.Equal(asked, boxes.Count);
        Assert.Equal(RequestTests.Click(919, 892, 1), Touch(919, 892));
    }

    // Before a save: ESC->No goes on, timeout->OK starts again at the first target, ESC->Yes
    // closes without a result; the registry keeps its values.
    [Fact]
    public void EscapeAndTimeoutBeforeSaving() {
        Device(4, false, 15);
        formMain f = Start();
        Tap(f, Keystone[0]);
        reply = DialogResult.No;
        Call(f, "formMain_KeyDown", f, new KeyEventArgs(Keys.Escape));
        Assert.False(f.IsDisposed);
        Tap(f, Keystone[1]);
        reply = DialogResult.OK;
        Call(f, "timeTimeOut_Tick", null, EventArgs.Empty);
        Assert.Equal(Color.Black.ToArgb(), Pixel(f, Target(f, 0)).ToArgb());
        Assert.NotEqual(Color.Black.ToArgb(), Pixel(f, Target(f, 2)).ToArgb());
        reply = DialogResult.Yes;
        Call(f, "formMain_KeyDown", f, new KeyEventArgs(Keys.Escape));
        Assert.True(f.IsDisposed);
        Assert.False(f.CalibrationResult);
        Assert.Equal(500, Values("CroX_", 9)[0]);
        Assert.Equal(3, boxes.Count);
    }

    // The MSTP.ini values (set here as formMain_Load reads them): a hold shorter than
    // CalibrationClickTimer is ignored, a hold of CalibrationCloseTimer closes the form, and with
    // CalibrationClickArea the first tap must hit a corner area.
    [Fact]
    public void ClickTimerCloseTimerAndClickArea() {
        Device(4, false);
        formMain f = Start();
        typeof(formMain).GetField("iniClickTimer", Any).SetValue(f, 300);
        typeof(formMain).GetField("iniCloseTimer", Any).SetValue(f, 3000);
        typeof(formMain).GetField("iniClickArea", Any).SetValue(f, 20);
        Call(f, "InitEnableArea", f.Width, f.Height);
        Tap(f, Target(f, 0), 2);
        Tap(f, new Point(f.Width / 2, f.Height / 2), 3);
        Assert.NotEqual(Color.Black.ToArgb(), Pixel(f, Target(f, 2)).ToArgb());
        Tap(f, Target(f, 0), 3);
        Assert.Equal(Color.Black.ToArgb(), Pixel(f, Target(f, 2)).ToArgb());
        Tap(f, Target(f, 2), 30);
        Assert.True(f.IsDisposed);
        Assert.False(f.CalibrationResult);
        Assert.Equal(500, Values("CroX_", 9)[0]);
        Assert.Empty(boxes);
    }

    [Theory]
    [InlineData(2, "/DEV:SERIAL", "/ID:3")]
    [InlineData(3, "/id:0", "/dev:usb", "/UID:abc")]
    [InlineData((int)Results.NoArgument)]
    [InlineData((int)Results.ArgumentNotFound, "/DEV:PCI", "/ID:0")]
    [InlineData((int)Results.UnknownArgument, "/DEV:USB", "/X:12")]
    [InlineData((int)Results.InvalidArgumentFormat, "/DEV:USB", "/ID:one")]
    [InlineData((int)Results.OutOfRangeArgument, "/DEV:USB", "/ID:")]
    [InlineData((int)Results.SafetyCheckFailed, "/DEV:USB", "/ID:4")]
    [InlineData((int)Results.SafetyCheckFailed, "/ID:1")]
    public void ArgumentsAreParsed(int expected, params string[] args) {
        Args(args);
        Assert.Equal(expected, new ArgumentParser().Initialize());
    }

    // A second instance ends MultiInvoke; without its language table (here the test host, not
    // Calibrator.exe, is the entry assembly it is looked for beside) it shows the plain error box
    // and ends FileNotFound.
    [Fact]
    public void ProgramExitCodes() {
        Type program = typeof(formMain).Assembly.GetType("Calibrator.Program");
        ManualResetEvent held = new ManualResetEvent(false), done = new ManualResetEvent(false);
        Thread other = new Thread(() => {
            using (Mutex m = new Mutex(false, @"Global\RENVARELTouchPanelCalibrationUtility")) {
                m.WaitOne(5000); held.Set(); done.WaitOne(); m.ReleaseMutex();
            }
        });
        other.Start();
        held.WaitOne();
        Args("/DEV:SERIAL", "/ID:3");
        Assert.Equal((int)Results.MultiInvoke, program.GetMethod("Main", Any).Invoke(null, null));
        done.Set();
        other.Join();

        Assert.Equal((int)Results.FileNotFound, program.GetMethod("Main", Any).Invoke(null, null));
        Assert.Equal("Error", Assert.Single(boxes));
        // The instance lock (Mono) is let go, so a Calibrator started later by this process runs.
        ((IDisposable)program.GetField("instanceLock", Any).GetValue(null)).Dispose();
    }
}

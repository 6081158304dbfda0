/*
 * Tests the GlobalCommon and SELBELIO libraries directly, with no running service: per-device
 * settings written through the registry wrappers and read back, also by SELBELIO's own serial
 * wrapper, an EEPROM load from a serialpanel process, an MSTP.ini merge and reload, the CSV
 * language table, and an IPC round trip. Code that needs a different entry assembly or its own
 * remoting server runs inside a fresh AppDomain from NewDomain, reached through DoCallBack, with
 * results handed back as domain data. Each test first clears the registry slot it uses, or
 * restores the files and domains it changes in a finally block.
 */
using System;
using System.IO;
using System.Text;
using GlobalCommon.DefaultValue;
using GlobalCommon.IniData;
using GlobalCommon.ProcessConnection;
using GlobalCommon.RegistryRap;
using GlobalCommon.ResourceStrings;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// GlobalCommon and SELBELIO jobs: per-device settings, MSTP.ini, the language table and IPC.
/// </summary>
public class LibraryTests
{
    /// <summary>
    /// Folder of the test assembly. It is the base for new domains, for the Resource folder and
    /// TPManager.exe, and for the relative path to the serialpanel program.
    /// </summary>
    internal static readonly string TestDir = Path.GetDirectoryName(typeof(LibraryTests).Assembly.Location);

    /// <summary>
    /// The domain's ApplicationBase is the test folder, so the assemblies beside the tests resolve
    /// inside it.
    /// </summary>
    internal static AppDomain NewDomain(string name)
    {
        AppDomainSetup setup = new AppDomainSetup();
        setup.ApplicationBase = TestDir;
        return AppDomain.CreateDomain(name, null, setup);
    }

    [Fact]
    public void UsbSettingsRoundTripInDriverOrderAndRecoverBadPoints()
    {
        USBRegistryRapper w = new USBRegistryRapper(1);
        // Clearing slot 1 first keeps values from earlier runs out of the round trip.
        w.RegistryKeyClear(false);
        w.PointCount = 9;
        w.OperationArea = OperationAreaCollection.Disp2;
        w.Rotate = RotateCollection.Rotate90;
        w.LockControlUser = LockControlAuthorityCollection.Local;
        // Each slot's value carries its own index, so the stored order shows the reordering:
        // internal slot 3 holds 103.
        for (int i = 0; i < 9; i++)
        {
            w.CalibPt_CaptureX[i] = 100 + i;
            w.CalibPt_CaptureY[i] = 200 + i;
        }
        // A large negative cross value, to see that signed values survive the round trip.
        w.CalibPt_CrossX[7] = -161000;
        Assert.True(w.WriteRegistry(false));

        // Opened writable to check the stored form and then to plant an out-of-range value behind
        // the wrapper's back.
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\MES_2X\1", true))
        {
            // Driver order is row-major: driver slot 1 holds internal slot 3.
            Assert.Equal(103, (int)key.GetValue("CroX_1"));
            Assert.Equal(90, (int)key.GetValue("Rotate"));
            // Slot 8 has the same position in driver and internal order, so this value lands in
            // CalibPt_ExpectY[8].
            key.SetValue("CalY_8", 5000, RegistryValueKind.DWord);
        }

        USBRegistryRapper r = new USBRegistryRapper(1);
        Assert.True(r.LoadRegistry());
        // Loading puts the values back into internal order: 100..108 again, with no gaps.
        Assert.Equal(new[] { 100, 101, 102, 103, 104, 105, 106, 107, 108 }, r.CalibPt_CaptureX);
        Assert.Equal(OperationAreaCollection.Disp2, r.OperationArea);
        Assert.Equal(RotateCollection.Rotate90, r.Rotate);
        Assert.Equal(LockControlAuthorityCollection.Local, r.LockControlUser);
        Assert.Equal(-161000, r.CalibPt_CrossX[7]);
        // A freshly loaded wrapper counts as unchanged.
        Assert.False(r.IsChanged());

        // The first check replaces the planted 5000 with the default and returns true. The second
        // finds nothing to recover and returns false.
        Assert.True(r.CoordinatesCheckAndRecovery());
        Assert.Equal(RegDefault.CalibrationPointExpect[8].Y, r.CalibPt_ExpectY[8]);
        Assert.False(r.CoordinatesCheckAndRecovery());

        // With 4 points only slots 0, 2, 6 and 8 are used, so -1 in slot 4 is not recovered.
        r.PointCount = 4;
        r.CalibPt_CaptureX[4] = -1;
        Assert.False(r.CoordinatesCheckAndRecovery());
    }

    [Fact]
    public void SerialSettingsWrittenByGlobalCommonAreReadBySelbelio()
    {
        SerialRegistryRapper w = new SerialRegistryRapper(2);
        w.RegistryKeyClear(false);
        w.UsefulFlag = true;
        w.SerialPortName = "/dev/ttyUSB42";
        w.PowerSupply = true;
        w.PointCount = 4;
        // Internal slot 6 is the top-right corner and slot 2 the bottom-left one, so in driver
        // order they are slots 1 and 2.
        w.CalibPt_CaptureX[6] = 900;
        w.CalibPt_CaptureY[2] = 910;
        Assert.True(w.WriteRegistry(false));

        SerialRegistryRapper r = new SerialRegistryRapper(2);
        Assert.True(r.LoadRegistry());
        Assert.Equal("/dev/ttyUSB42", r.SerialPortName);
        Assert.True(r.UsefulFlag && r.PowerSupply);

        // SELBELIO's own wrapper type reads the key that the GlobalCommon wrapper wrote.
        SELBELIO.RegistryRap.SerialRegistryRapper driver = new SELBELIO.RegistryRap.SerialRegistryRapper(2);
        Assert.True(driver.LoadRegistry());
        Assert.Equal("/dev/ttyUSB42", driver.SerialPortName);
        // 4-point driver order: top-left, top-right, bottom-left, bottom-right.
        Assert.Equal(900, driver.CalibPt_CaptureX[1]);
        Assert.Equal(910, driver.CalibPt_CaptureY[2]);
        // Driver slot 4 is unused with 4 points and reads -1.
        Assert.Equal(-1, driver.CalibPt_CaptureX[4]);
    }

    /// <summary>
    /// SELBELIO reads the EEPROM's calibration; once the panel stops answering, every reset
    /// fails and the load fails instead of handing on empty points.
    /// </summary>
    [Fact]
    public void SerialEepromCalibrationLoadedAndRefusedWhenThePanelIsGone()
    {
        const string port = "/dev/ttyUSB71";
        SerialRegistryRapper w = new SerialRegistryRapper(3);
        w.RegistryKeyClear(false);
        w.UsefulFlag = true;
        w.SerialPortName = port;
        Assert.True(w.WriteRegistry(false));
        // The serialpanel program serves the port, reading its input from gone.feed. Its stderr is
        // redirected and drained by an empty handler.
        System.Diagnostics.Process panel = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            Path.Combine(TestDir, "../../../../stubs/serialpanel"), port + " " + Path.Combine(Environment.GetEnvironmentVariable("TP_RUN_DIR"), "gone.feed")) { UseShellExecute = false, RedirectStandardError = true });
        panel.ErrorDataReceived += (s, e) => { };
        panel.BeginErrorReadLine();
        // Waits up to 100 × 20 ms for the program to create the port file before opening it.
        for (int i = 0; i < 100 && !File.Exists(port); i++)
            System.Threading.Thread.Sleep(20);
        SELBELIO.SerialTouchPanel stp = new SELBELIO.SerialTouchPanel();
        try
        {
            Assert.True(stp.Open(port, false));
            object arg = null, result;
            // The load asks the panel for its EEPROM data. 921 is the value the panel program
            // returns for CAL_X[3].
            Assert.True(stp.ExecCommand(SELBELIO.TPDIOCMD.CALIBRATION_LOAD, ref arg, out result));
            Assert.Equal(921, ((GlobalCommon.Win32Rap.W32Struct.TPD_EEPROM_LOAD_DATA)result).CAL_X[3]);

            // WaitForExit makes sure the port is gone before the second load.
            panel.Kill();
            panel.WaitForExit();
            Assert.False(stp.ExecCommand(SELBELIO.TPDIOCMD.CALIBRATION_LOAD, ref arg, out result));
            Assert.Null(result);
        }
        finally
        {
            // Runs even when an assertion fails, so the port is closed and the program never
            // outlives the test.
            stp.Close();
            if (!panel.HasExited)
                panel.Kill();
        }
    }

    [Fact]
    public void MstpIniMergedAndReloadedWithRangeClamps()
    {
        IniManager ini = IniManager.GetInstance();
        string update = Path.Combine(Environment.GetEnvironmentVariable("TP_RUN_DIR"), "update.ini");
        // Reloading clamps out-of-range values: DefPt 75 reads back as CenterDef 60, and
        // ComOpenRetryInterval 20 as 100. The lower-case errl still maps to LogLevel.ErrL.
        File.WriteAllText(update, "[MSTP]\nDefPt=75\nFlowControl=2\nComOpenRetryInterval=20\nRangeStartX_1=10\nRangeStartY_1=20\nRangeEndX_1=1000\nRangeEndY_1=900\nPriority=high\nLogLevel=errl\n");
        // The live MSTP.ini is saved so the finally block can write it back.
        string saved = File.ReadAllText(ini.IniFilePath);
        try
        {
            Assert.True(IniManager.MergeINI(update, ini.IniFilePath));
            Assert.True(ini.ReloadIni());
            Assert.Equal(60, ini.CenterDef);
            Assert.Equal(2, ini.FlowControl);
            Assert.Equal(100, ini.ComOpenRetryInterval);
            // Index 0 is area 1. Only area 1 was given bounds, so it alone is marked as a range.
            Assert.Equal(10, ini.GetRangeStartX()[0]);
            Assert.Equal(900, ini.GetRangeEndY()[0]);
            Assert.Equal(new[] { true, false, false, false }, ini.GetIsRange());
            Assert.Equal(GlobalCommon.GlobalFunction.Utility.LogLevel.ErrL, ini.LogLevelToEnum);
            // A priority that is not a member name falls back to High, and is saved so.
            Assert.Equal("High", ini.Priority);
            Assert.Equal(System.Diagnostics.ProcessPriorityClass.High, ini.PriorityToPPC);
            Assert.Equal(200, GlobalCommon.GlobalFunction.Utility.ConvertStringToByte("200", 0));
        }
        finally
        {
            // Writing the file back and reloading gives later tests the original values.
            File.WriteAllText(ini.IniFilePath, saved);
            ini.ReloadIni();
        }
    }

    /// <summary>
    /// The table is read beside the entry assembly, so it is loaded in a domain whose entry is
    /// TPManager.exe in the test folder.
    /// </summary>
    [Fact]
    public void LanguageTableLoadedFromCsv()
    {
        string dir = Path.Combine(TestDir, "Resource");
        Directory.CreateDirectory(dir);
        string csv = Path.Combine(dir, "Language_fr.csv");
        // Four lines: a comment line that is skipped, a quoted key whose quoted value contains a
        // comma, a line without a comma, and a value that uses {1} but is given only one argument.
        File.WriteAllText(csv,
            "// comment\nGlobResTopHalf,Top half\n\"GlobResOperationAreaPrefix\",\"Display {0}, area\"\nbroken\nGlobResLeftHalf,Left {1}\n", Encoding.UTF8);
        AppDomain domain = NewDomain("language");
        try
        {
            // Running TPManager.exe first makes it the entry assembly of the domain before
            // MessageTable is created there.
            domain.ExecuteAssembly(Path.Combine(TestDir, "TPManager.exe"));
            // DoCallBack runs LoadLanguageTable in the other domain, and its joined messages come
            // back through SetData and GetData.
            domain.DoCallBack(LoadLanguageTable);
            Assert.Equal("Top half|Display 3, area|Resource was not found.(ID:broken)|Resource parameter is unjust.(ID:GlobResLeftHalf)",
                domain.GetData("result"));
        }
        finally
        {
            // Unloading drops that domain's MessageTable instance, and the CSV is removed.
            AppDomain.Unload(domain);
            File.Delete(csv);
        }
    }

    private static void LoadLanguageTable()
    {
        // The fr-FR culture makes the table read the Language_fr.csv written by the test.
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fr-FR");
        MessageTable table = MessageTable.GetInstance();
        AppDomain.CurrentDomain.SetData("result", string.Join("|",
            table.GetMessage("GlobResTopHalf"),
            table.GetMessage("GlobResOperationAreaPrefix", "3"),
            table.GetMessage("broken"),
            table.GetMessage("GlobResLeftHalf", "x")));
    }

    /// <summary>
    /// Static fields are per domain. StartServer and StopServer both run in the server domain, so
    /// they share this server while the test domain's copy stays null.
    /// </summary>
    private static IDisposable _server;

    /// <summary>
    /// Answers true only for SERIAL, and echoes the request's type, number and unique code back in
    /// one status item so the client can see what arrived.
    /// </summary>
    private static DriverResponse Handler(DriverRequest request)
    {
        DriverResponse response = new DriverResponse();
        response.Result = request.DeviceType == DeviceTypes.SERIAL;
        response.Value = new[] { new DeviceStatusItem(request.DeviceType, request.DeviceNo, request.UniqueCode, "0", true, false, true) };
        return response;
    }

    private static void StartServer() { _server = new IPCManager(true, Handler); }

    private static void StopServer() { _server.Dispose(); }

    /// <summary>
    /// Mono refuses a server and a client channel in one domain, so the server gets its own.
    /// </summary>
    [Fact]
    public void IpcRequestAnsweredByServerAndInvalidRequestRefused()
    {
        // The client lives in the test domain and the server in the new one.
        AppDomain domain = NewDomain("server");
        IPCManager client = new IPCManager(false);
        try
        {
            domain.DoCallBack(StartServer);
            // The echoed unique code proves that the request crossed to the server.
            DriverResponse res = client.ExecRequest(new DriverRequest(DriverRequestMode.ListGet, DeviceTypes.SERIAL, 2, "/dev/ttyUSB1"));
            Assert.True(res.Result);
            Assert.Equal("/dev/ttyUSB1", res.Value[0].UniqueCode);
            Assert.True(res.Value[0].EEPROMEnable);

            // A mode outside the enum and a null unique code are each refused with
            // InvalidRequestException instead of an answer.
            Assert.Throws<InvalidRequestException>(() =>
                client.ExecRequest(new DriverRequest((DriverRequestMode)99, DeviceTypes.USB, 0, "")));
            Assert.Throws<InvalidRequestException>(() =>
                client.ExecRequest(new DriverRequest(DriverRequestMode.ListGet, DeviceTypes.USB, 0, null)));

            // Once the server is disposed, nothing answers, and the request fails with a
            // RemotingException.
            domain.DoCallBack(StopServer);
            Assert.Throws<System.Runtime.Remoting.RemotingException>(() =>
                client.ExecRequest(new DriverRequest(DriverRequestMode.ListGet, DeviceTypes.SERIAL, 0, "")));
        }
        finally
        {
            ((IDisposable)client).Dispose();
            AppDomain.Unload(domain);
        }
    }
}

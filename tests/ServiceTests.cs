using System;
using System.IO;
using System.Linq;
using System.Threading;
using GlobalCommon.DefaultValue;
using GlobalCommon.ProcessConnection;
using GlobalCommon.RegistryRap;
using Xunit;

[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

/// <summary>
/// TPManager's jobs, run from the service's start against the serial and USB stand-ins.
/// </summary>
[Collection("service")]
public class ServiceTests
{
    private readonly ServiceFixture _svc;

    public ServiceTests(ServiceFixture svc)
    {
        _svc = svc;
    }

    internal static string[] Hid(string[] journal)
    {
        return journal.Where(l => l.StartsWith("HidD_SetFeature report=2 code=3 ")).Select(l => l.Substring(32)).ToArray();
    }

    [Fact]
    public void StartFindsSerialAndUsbPanels()
    {
        DriverResponse serial = _svc.Exec(DriverRequestMode.ListGet, DeviceTypes.SERIAL, 0, "");
        Assert.True(serial.Result);
        DeviceStatusItem item = Assert.Single(serial.Value);
        Assert.Equal(ServiceFixture.SerialPort, item.UniqueCode);
        Assert.Equal(0, item.ID);
        Assert.True(item.EEPROMEnable);

        DriverResponse usb = _svc.Exec(DriverRequestMode.ListGet, DeviceTypes.USB, 0, "");
        Assert.Equal(new[] { 0, 1 }, usb.Value.Select(d => d.ID).OrderBy(i => i));
        Assert.Equal(new[] { true, false }, usb.Value.OrderBy(d => d.ID).Select(d => d.EEPROMEnable));
    }

    [Fact]
    public void SerialTouchesBecomePointerInput()
    {
        // A press is a move to the point, then the button; a release moves and lets go.
        Assert.Equal(new[] { "button=0 x=512 y=512", "button=1 x=0 y=0", "button=1 x=600 y=300", "button=1 x=600 y=300", "button=0 x=0 y=0" },
            Hid(_svc.Touch(_svc.SerialFeed, "down 512 512", "down 600 300", "up")));
    }

    [Fact]
    public void UsbTouchesFollowTheDeviceCalibration()
    {
        USBRegistryRapper reg = new USBRegistryRapper(0);
        Assert.True(reg.LoadRegistry());
        // Panel 170..852 of the capture points are expected at 0..1023 wide target points.
        reg.CalibPt_ExpectX[0] = reg.CalibPt_ExpectX[2] = 0;
        reg.CalibPt_ExpectX[6] = reg.CalibPt_ExpectX[8] = 1023;
        Assert.True(reg.WriteRegistry(false));
        try
        {
            string path = _svc.UsbPath(0);
            Assert.True(_svc.Exec(DriverRequestMode.CalibrationOnSW, DeviceTypes.USB, 0, path).Result);
            Assert.Equal(new[] { "button=0 x=1023 y=512", "button=1 x=0 y=0", "button=1 x=1023 y=512", "button=0 x=0 y=0" },
                Hid(_svc.Touch(_svc.UsbFeed, "down 852 512", "up")));
        }
        finally
        {
            reg.SetCoordinatesIdeal(true, true);
            reg.WriteRegistry(false);
            _svc.Exec(DriverRequestMode.CalibrationOnDefault, DeviceTypes.USB, 0, _svc.UsbPath(0));
        }
    }

    [Fact]
    public void HoldingStillAnimatesTheCursorThenRightClicks()
    {
        ServiceFixture.Root("SELBELIO", "RightClickEnable", 1);
        ServiceFixture.Root("SELBELIO", "RightClickThreshold", 300);
        ServiceFixture.Root("SELBELIO", "RightClickTime", 500);
        Assert.True(_svc.Exec(DriverRequestMode.RegistryReload, DeviceTypes.SERIAL, 0, ServiceFixture.SerialPort).Result);
        try
        {
            // Moving out of the box before the threshold is an ordinary left click.
            string[] left = _svc.Touch(_svc.SerialFeed, "down 300 300", "down 400 300", "up");
            Assert.Contains("button=1 x=0 y=0", Hid(left));
            Assert.DoesNotContain("button=2 x=0 y=0", Hid(left));

            string[] journal = _svc.Touch(_svc.SerialFeed, "down 512 512", "down 512 512", "wait 400", "down 513 512", "wait 700", "down 513 513", "up");
            // While it waits the pointer only moves; the press that follows is a right press.
            Assert.Equal(new[] { "button=0 x=513 y=512", "button=2 x=0 y=0", "button=2 x=513 y=512", "button=0 x=0 y=0" }, Hid(journal).Skip(3));
            Assert.DoesNotContain("button=1 x=0 y=0", Hid(journal));
            // The 13 system cursors change with each step of the animation and are restored after.
            Assert.True(journal.Count(l => l.StartsWith("SetSystemCursor")) > 13 * 2);
        }
        finally
        {
            ServiceFixture.Root("SELBELIO", "RightClickEnable", 0);
            _svc.Exec(DriverRequestMode.RegistryReload, DeviceTypes.SERIAL, 0, ServiceFixture.SerialPort);
        }
    }

    [Fact]
    public void LiftOffDelayKeepsABriefLiftInsideTheDrag()
    {
        USBRegistryRapper reg = new USBRegistryRapper(0);
        Assert.True(reg.LoadRegistry());
        reg.LiftEnable = true;
        reg.LiftTime = 500;
        Assert.True(reg.WriteRegistry(false));
        string path = _svc.UsbPath(0);
        try
        {
            Assert.True(_svc.Exec(DriverRequestMode.RegistryReload, DeviceTypes.USB, 0, path).Result);
            string[] hid = Hid(_svc.Touch(_svc.UsbFeed, "down 512 512", "up", "down 600 300", "up", "wait 600"));
            Assert.Equal(1, hid.Count(l => l == "button=0 x=0 y=0"));
            Assert.Equal("button=0 x=0 y=0", hid.Last());
        }
        finally
        {
            reg.LiftEnable = false;
            reg.WriteRegistry(false);
            _svc.Exec(DriverRequestMode.RegistryReload, DeviceTypes.USB, 0, path);
        }
    }

    private bool FirmwareCalibration(int id)
    {
        return _svc.Exec(DriverRequestMode.ListGet, DeviceTypes.USB, 0, "").Value.Single(d => d.ID == id).FirmwareCalibration;
    }

    /// <summary>
    /// A reboot restarts a panel in its registry mode, so the calibrated mode set by a request
    /// shows whether the managers were rebooted.
    /// </summary>
    [Fact]
    public void DeviceChangeRebootsOnlyWhenUsbPanelsChangeDisplayChangeAlways()
    {
        Assert.True(_svc.Exec(DriverRequestMode.CalibrationOnHW, DeviceTypes.USB, 0, _svc.UsbPath(0)).Result);
        Assert.True(FirmwareCalibration(0));
        _svc.Runner.DeviceChange();
        Assert.True(FirmwareCalibration(0));

        Environment.SetEnvironmentVariable("TP_USB_PANELS", _svc.UsbFeed + ",0,1");
        try
        {
            _svc.Runner.DeviceChange();
            DeviceStatusItem item = Assert.Single(_svc.Exec(DriverRequestMode.ListGet, DeviceTypes.USB, 0, "").Value);
            Assert.False(item.FirmwareCalibration);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TP_USB_PANELS", _svc.UsbPanels);
            _svc.Runner.DeviceChange();
        }

        // A new monitor: WM_DISPLAYCHANGE, then WM_DEVICECHANGE within the 100 ms wait.
        Assert.True(_svc.Exec(DriverRequestMode.CalibrationOnHW, DeviceTypes.USB, 0, _svc.UsbPath(0)).Result);
        _svc.Runner.Messages(0x007E, 0x0219);
        Thread.Sleep(500);
        Assert.Equal(2, _svc.Exec(DriverRequestMode.ListGet, DeviceTypes.USB, 0, "").Value.Length);
        Assert.False(FirmwareCalibration(0));
    }
}

/// <summary>
/// Service starts of their own: the start arguments, the stop and the logon watch.
/// </summary>
[Collection("start")]
public class ServiceStartTests
{
    [Fact]
    public void HibernationRepairOnStartAndStopEndsTheDeviceThreads()
    {
        using (ServiceFixture svc = new ServiceFixture("VHIDMode HibernationRepairWork"))
        {
            // The pointer goes to the centre offset by DefPt (30), then back to the centre.
            Assert.Equal(new[] { "button=0 x=541 y=541", "button=0 x=511 y=511" }, ServiceTests.Hid(File.ReadAllLines(svc.Journal)));
            Assert.Equal(1, svc.Runner.RunningThreads(DeviceTypes.SERIAL));
            Assert.Equal(2, svc.Runner.RunningThreads(DeviceTypes.USB));

            svc.Runner.Stop();
            Assert.Equal(0, svc.Runner.RunningThreads(DeviceTypes.SERIAL));
            Assert.Equal(0, svc.Runner.RunningThreads(DeviceTypes.USB));
        }
    }

    [Fact]
    public void LogonEndsVhidModeSoInputGoesThroughSendInput()
    {
        using (ServiceFixture svc = new ServiceFixture())
        {
            // USB panel 1 drives the second monitor, which only VHID mode sends through VHID.
            Assert.NotEmpty(ServiceTests.Hid(svc.Touch(svc.Usb1Feed, "down 512 512", "up")));

            string explorer = Path.Combine(svc.Dir, "explorer");
            File.Copy("/bin/sleep", explorer, true);
            System.Diagnostics.Process desktop = System.Diagnostics.Process.Start(explorer, "30");
            try
            {
                Thread.Sleep(2500);
                string[] journal = svc.Touch(svc.Usb1Feed, "down 512 512", "up");
                Assert.Empty(ServiceTests.Hid(journal));
                Assert.Contains(journal, l => l.StartsWith("SendInput type=0 "));
            }
            finally
            {
                desktop.Kill();
            }
        }
    }
}

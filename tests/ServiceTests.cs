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
        // Panel 102..921 of the capture points are expected at 0..1023 wide target points.
        reg.CalibPt_ExpectX[0] = reg.CalibPt_ExpectX[2] = 0;
        reg.CalibPt_ExpectX[6] = reg.CalibPt_ExpectX[8] = 1023;
        Assert.True(reg.WriteRegistry(false));
        try
        {
            string path = _svc.UsbPath(0);
            Assert.True(_svc.Exec(DriverRequestMode.CalibrationOnSW, DeviceTypes.USB, 0, path).Result);
            Assert.Equal(new[] { "button=0 x=1023 y=512", "button=1 x=0 y=0", "button=1 x=1023 y=512", "button=0 x=0 y=0" },
                Hid(_svc.Touch(_svc.UsbFeed, "down 921 512", "up")));
        }
        finally
        {
            reg.SetCoordinatesIdeal(true, true);
            reg.WriteRegistry(false);
            _svc.Exec(DriverRequestMode.CalibrationOnDefault, DeviceTypes.USB, 0, _svc.UsbPath(0));
        }
    }
}

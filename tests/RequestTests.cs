/*
 * Sends requests through ServiceFixture.Exec to the running service and checks both the
 * DriverResponse and its effects: registry settings, EEPROM contents, and the journal of pointer
 * or window output that ServiceFixture.Touch returns for fed touches. Most tests run once for the
 * serial panel and once for USB panel 0, change settings through the registry wrappers, and put
 * them back in finally blocks. Those blocks switch rotation off, set ideal coordinates with EEPROM
 * off, and apply CalibrationOnDefault or a reload, so the next test in the "service" collection
 * starts from the same state. Click builds the four journal lines that one tap is expected to
 * give.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GlobalCommon.DefaultValue;
using GlobalCommon.GlobalFunction;
using GlobalCommon.IniData;
using GlobalCommon.ProcessConnection;
using GlobalCommon.RegistryRap;
using GlobalCommon.Win32Rap;
using Xunit;

/// <summary>
/// The requests a client sends to TPManager through IPCManager, for the serial panel and USB
/// panel 0 (with EEPROM); USB panel 1 has none.
/// </summary>
[Collection("service")]
public class RequestTests
{
    private readonly ServiceFixture _svc;

    public RequestTests(ServiceFixture svc)
    {
        _svc = svc;
    }

    private static readonly DeviceTypes[] Types = { DeviceTypes.SERIAL, DeviceTypes.USB };

    /// <summary>
    /// The unique code a request must carry: the port for the serial panel, the device path of USB
    /// panel 0 otherwise.
    /// </summary>
    private string Unique(DeviceTypes type)
    {
        return type == DeviceTypes.SERIAL ? ServiceFixture.SerialPort : _svc.UsbPath(0);
    }

    /// <summary>
    /// Where fed touches go for that panel type.
    /// </summary>
    private string Feed(DeviceTypes type)
    {
        return type == DeviceTypes.SERIAL ? _svc.SerialFeed : _svc.UsbFeed;
    }

    /// <summary>
    /// Loads slot `no` of either panel type behind the common RegistryRapper. A failed load fails
    /// the test, so later writes start from the stored values.
    /// </summary>
    private static RegistryRapper Registry(DeviceTypes type, int no)
    {
        RegistryRapper reg = type == DeviceTypes.SERIAL ? (RegistryRapper)new SerialRegistryRapper(no) : new USBRegistryRapper(no);
        Assert.True(reg.LoadRegistry());
        return reg;
    }

    /// <summary>
    /// The list entry with ID 0, as the service reports it after a ListGet.
    /// </summary>
    private DeviceStatusItem Listed(DeviceTypes type)
    {
        return _svc.Exec(DriverRequestMode.ListGet, type, 0, "").Value.Single(d => d.ID == 0);
    }

    /// <summary>
    /// One tap in the journal: a move to the point with no button, a press at 0,0, the press at the
    /// point, then the release at 0,0.
    /// </summary>
    internal static string[] Click(int x, int y, int button)
    {
        return new[] { "button=0 x=" + x + " y=" + y, "button=" + button + " x=0 y=0", "button=" + button + " x=" + x + " y=" + y, "button=0 x=0 y=0" };
    }

    [Fact]
    public void ListStatusAndRegistryReload()
    {
        foreach (DeviceTypes type in Types)
        {
            string unique = Unique(type);
            DriverResponse status = _svc.Exec(DriverRequestMode.StatusGet, type, 0, unique);
            Assert.True(status.Result);
            Assert.Equal(DeviceActivation.ONLINE, status.DeviceAct);

            RegistryRapper reg = Registry(type, 0);
            // The rotation is written only to the registry. The service sees it after
            // RegistryReload.
            reg.RotateEnable = true;
            reg.Rotate = RotateCollection.Rotate180;
            Assert.True(reg.WriteRegistry(false));
            try
            {
                DriverResponse reload = _svc.Exec(DriverRequestMode.RegistryReload, type, 0, unique);
                Assert.True(reload.Result);
                Assert.Equal(unique, Assert.Single(reload.Value).UniqueCode);
                // Rotation 180 maps each coordinate to 1024 minus itself: x 300 becomes 724 and y
                // 200 becomes 824.
                Assert.Equal(Click(724, 824, 1), ServiceTests.Hid(_svc.Touch(Feed(type), "down 300 200", "up")));
            }
            finally
            {
                // Restores rotation none and reloads, so the later panels and tests see unrotated
                // input.
                reg.RotateEnable = false;
                reg.Rotate = RotateCollection.RotateNone;
                reg.WriteRegistry(false);
                _svc.Exec(DriverRequestMode.RegistryReload, type, 0, unique);
            }
        }

        // A USB panel that is gone stays listed until a list request asks for a rescan.
        Environment.SetEnvironmentVariable("TP_USB_PANELS", _svc.UsbFeed + ",0,1");
        try
        {
            Assert.Equal(2, _svc.Exec(DriverRequestMode.ListGet, DeviceTypes.USB, 0, "").Value.Length);
            // The fifth argument, true, asks for the rescan that drops the panel that is gone.
            Assert.Equal(0, Assert.Single(_svc.Exec(DriverRequestMode.ListGet, DeviceTypes.USB, 0, "", true).Value).ID);
        }
        finally
        {
            // Restoring the fixture's panel list and rescanning brings the second panel back, as
            // checked below.
            Environment.SetEnvironmentVariable("TP_USB_PANELS", _svc.UsbPanels);
            _svc.Exec(DriverRequestMode.ListGet, DeviceTypes.USB, 0, "", true);
        }
        Assert.Equal(2, _svc.Exec(DriverRequestMode.ListGet, DeviceTypes.USB, 0, "").Value.Length);
    }

    /// <summary>
    /// Software calibration maps x 200..800 to 100..900 and the INI area of device 0 ends at x
    /// 850, so a touch at x 800 shows which of raw, device calibrated, software calibrated and area
    /// filtered input each mode gives.
    /// </summary>
    [Fact]
    public void CalibrationModesSwitchThePanelAndThePointerPath()
    {
        string ini = IniManager.GetInstance().IniFilePath;
        // Key and value pairs for area 1, the area of device 0.
        string[] range = { "RangeStartX_1", "0", "RangeStartY_1", "0", "RangeEndX_1", "850", "RangeEndY_1", "1023" };
        // Each row holds the mode, the expected FirmwareCalibration flag, and the expected output
        // x for a touch at x 800. A value of -1 means no click, only the release line.
        object[][] modes =
        {
            new object[] { DriverRequestMode.CalibrationOnHW, true, 800 },
            new object[] { DriverRequestMode.CalibrationOnSW, false, -1 },
            new object[] { DriverRequestMode.CalibrationOnDefault, true, 800 },
            new object[] { DriverRequestMode.CalibrationOff, false, 800 },
            new object[] { DriverRequestMode.CalibrationStart, false, 800 },
            new object[] { DriverRequestMode.CalibrationBeforeEnd, false, 900 },
        };
        try
        {
            // The range keys are written into the live MSTP.ini.
            for (int i = 0; i < range.Length; i += 2)
                Assert.True(Utility.setIniString(ini, "MSTP", range[i], range[i + 1]));
            // The serial panel's reopen reloads the INI.
            Assert.True(_svc.Exec(DriverRequestMode.DeviceReset, DeviceTypes.SERIAL, 0, ServiceFixture.SerialPort).Result);
            foreach (DeviceTypes type in Types)
            {
                RegistryRapper reg = Registry(type, 0);
                reg.EEPROMEnable = true;
                // Corner slots 0, 2, 6, 8: slots below 6 map x 200 to 100, slots 6 and 8 map x 800
                // to 900. Capture y equals expect y, so y 500 comes out unchanged. In software x
                // 800 becomes 900, past the area end 850.
                foreach (int i in new[] { 0, 2, 6, 8 })
                {
                    reg.CalibPt_CaptureX[i] = i < 6 ? 200 : 800;
                    reg.CalibPt_ExpectX[i] = i < 6 ? 100 : 900;
                    reg.CalibPt_CaptureY[i] = reg.CalibPt_ExpectY[i] = i % 3 == 0 ? 200 : 800;
                }
                Assert.True(reg.WriteRegistry(false));
                foreach (object[] m in modes)
                {
                    // Each mode is switched on, then the list flag and a touch at (800, 500) show
                    // its effect.
                    Assert.True(_svc.Exec((DriverRequestMode)m[0], type, 0, Unique(type)).Result);
                    Assert.Equal((bool)m[1], Listed(type).FirmwareCalibration);
                    string[] hid = ServiceTests.Hid(_svc.Touch(Feed(type), "down 800 500", "up"));
                    // Rows with -1 expect only the release line, because the point was filtered
                    // out.
                    Assert.Equal((int)m[2] < 0 ? new[] { "button=0 x=0 y=0" } : Click((int)m[2], 500, 1), hid);
                }
            }
        }
        finally
        {
            // The range keys are set back to -1 and the serial panel is reset so it rereads the
            // INI.
            for (int i = 0; i < range.Length; i += 2)
                Utility.setIniString(ini, "MSTP", range[i], "-1");
            _svc.Exec(DriverRequestMode.DeviceReset, DeviceTypes.SERIAL, 0, ServiceFixture.SerialPort);
            foreach (DeviceTypes type in Types)
            {
                RegistryRapper reg = Registry(type, 0);
                reg.EEPROMEnable = false;
                // Ideal coordinates, EEPROM off and CalibrationOnDefault restore the calibration
                // the fixture uses.
                reg.SetCoordinatesIdeal(true, true);
                reg.WriteRegistry(false);
                _svc.Exec(DriverRequestMode.CalibrationOnDefault, type, 0, Unique(type));
            }
        }
    }

    /// <summary>
    /// A successful CalibrationLoad carries exactly one EEPROM data struct in ExValue.
    /// </summary>
    private W32Struct.TPD_EEPROM_LOAD_DATA Load(DeviceTypes type, string unique)
    {
        DriverResponse load = _svc.Exec(DriverRequestMode.CalibrationLoad, type, 0, unique);
        Assert.True(load.Result);
        return (W32Struct.TPD_EEPROM_LOAD_DATA)Assert.Single(load.ExValue);
    }

    [Fact]
    public void CalibrationPointsReachTheEepromAndComeBack()
    {
        // A 2x2 grid with raw x alternating 100 and 900 and raw y 100 for the first two points.
        // Calibrated values are raw plus (20, 10), so no calibrated value equals its raw one.
        W32Struct.TPD_EEPROM_LOAD_DATA points = new W32Struct.TPD_EEPROM_LOAD_DATA();
        points.PointNum_X = points.PointNum_Y = 2;
        points.PointNum = 4;
        points.XMax = points.YMax = 1023;
        for (int i = 0; i < 4; i++)
        {
            points.RAW_X[i] = (ushort)(i % 2 == 0 ? 100 : 900);
            points.RAW_Y[i] = (ushort)(i < 2 ? 100 : 900);
            points.CAL_X[i] = (ushort)(points.RAW_X[i] + 20);
            points.CAL_Y[i] = (ushort)(points.RAW_Y[i] + 10);
        }
        foreach (DeviceTypes type in Types)
        {
            string unique = Unique(type);
            // The panel's own EEPROM data is saved first so the finally block can write it back.
            W32Struct.TPD_EEPROM_LOAD_DATA old = Load(type, unique);
            RegistryRapper reg = Registry(type, 0);
            try
            {
                // CalibrationManual writes the struct, and the load must return all four arrays
                // unchanged.
                Assert.True(_svc.Exec(DriverRequestMode.CalibrationManual, type, 0, unique, points).Result);
                W32Struct.TPD_EEPROM_LOAD_DATA loaded = Load(type, unique);
                Assert.Equal(new[] { 2, 2 }, new int[] { loaded.PointNum_X, loaded.PointNum_Y });
                Assert.Equal(points.RAW_X.Concat(points.RAW_Y).Concat(points.CAL_X).Concat(points.CAL_Y),
                    loaded.RAW_X.Concat(loaded.RAW_Y).Concat(loaded.CAL_X).Concat(loaded.CAL_Y));

                // Setup writes the registry's points.
                reg.EEPROMEnable = true;
                reg.CalibPt_CaptureX[0] = 150;
                reg.CalibPt_CaptureY[0] = 130;
                Assert.True(reg.WriteRegistry(false));
                // RegistryReload comes before CalibrationSetup so the service writes the new slot
                // 0 values (150, 130) and not the ones it already held.
                Assert.True(_svc.Exec(DriverRequestMode.RegistryReload, type, 0, unique).Result);
                Assert.True(_svc.Exec(DriverRequestMode.CalibrationSetup, type, 0, unique).Result);
                loaded = Load(type, unique);
                Assert.Equal(new[] { 150, 130, reg.CalibPt_ExpectX[0], reg.CalibPt_ExpectY[0] },
                    new int[] { loaded.RAW_X[0], loaded.RAW_Y[0], loaded.CAL_X[0], loaded.CAL_Y[0] });
            }
            finally
            {
                // The serial panel's dump has the grid but not the point count.
                old.PointNum = (ushort)(old.PointNum_X * old.PointNum_Y);
                // Writing the saved data back restores the panel's EEPROM before the registry and
                // mode are reset.
                _svc.Exec(DriverRequestMode.CalibrationManual, type, 0, unique, old);
                reg.EEPROMEnable = false;
                reg.SetCoordinatesIdeal(true, true);
                reg.WriteRegistry(false);
                _svc.Exec(DriverRequestMode.CalibrationOnDefault, type, 0, unique);
            }
        }

        // Without EEPROM there is nothing to write or read; setup only reloads the registry.
        string usb1 = _svc.UsbPath(1);
        // USB panel 1 has no EEPROM: manual write and load are refused, while setup still answers
        // true.
        Assert.False(_svc.Exec(DriverRequestMode.CalibrationManual, DeviceTypes.USB, 1, usb1, points).Result);
        Assert.False(_svc.Exec(DriverRequestMode.CalibrationLoad, DeviceTypes.USB, 1, usb1).Result);
        Assert.True(_svc.Exec(DriverRequestMode.CalibrationSetup, DeviceTypes.USB, 1, usb1).Result);
    }

    [Fact]
    public void ResetRestartsAStoppedPanelAndIdChangeMovesAUsbPanel()
    {
        foreach (DeviceTypes type in Types)
        {
            string unique = Unique(type);
            // The panel's own stop command.
            Assert.True(_svc.Exec(DriverRequestMode.TPSendCommand, type, 0, unique, new byte[] { 0x0F }).Result);
            // After the stop command the panel reports OFFLINE, and DeviceReset must bring it back
            // ONLINE.
            Assert.Equal(DeviceActivation.OFFLINE, _svc.Exec(DriverRequestMode.StatusGet, type, 0, unique).DeviceAct);
            Assert.True(_svc.Exec(DriverRequestMode.DeviceReset, type, 0, unique).Result);
            Assert.Equal(DeviceActivation.ONLINE, _svc.Exec(DriverRequestMode.StatusGet, type, 0, unique).DeviceAct);
        }

        string path = _svc.UsbPath(0);
        // Slot 2 gets rotation 180, so after the ID change the rotated output shows that the panel
        // follows slot 2's settings.
        RegistryRapper reg2 = Registry(DeviceTypes.USB, 2);
        reg2.RotateEnable = true;
        reg2.Rotate = RotateCollection.Rotate180;
        Assert.True(reg2.WriteRegistry(false));
        try
        {
            // The new ID goes as a string argument, and the answer lists the moved panel under ID
            // 2.
            DriverResponse change = _svc.Exec(DriverRequestMode.IDChange, DeviceTypes.USB, 0, path, "2");
            Assert.True(change.Result);
            Assert.Equal(2, Assert.Single(change.Value).ID);
            Assert.Equal(new[] { 1, 2 }, _svc.Exec(DriverRequestMode.ListGet, DeviceTypes.USB, 0, "").Value.Select(d => d.ID).OrderBy(i => i));
            // The panel now runs on the settings of ID 2.
            Assert.Equal(Click(724, 824, 1), ServiceTests.Hid(_svc.Touch(_svc.UsbFeed, "down 300 200", "up")));
            // Moving the panel on from ID 2 to 4 is refused.
            Assert.False(_svc.Exec(DriverRequestMode.IDChange, DeviceTypes.USB, 2, path, "4").Result);
        }
        finally
        {
            // Moves the panel back to ID 0 and clears slot 2's rotation, as checked after the
            // block.
            _svc.Exec(DriverRequestMode.IDChange, DeviceTypes.USB, 2, path, "0");
            reg2.RotateEnable = false;
            reg2.Rotate = RotateCollection.RotateNone;
            reg2.WriteRegistry(false);
        }
        Assert.Equal(0, Listed(DeviceTypes.USB).ID);
        // USB panel 1 cannot take ID 2, and the serial panel refuses an ID change.
        Assert.False(_svc.Exec(DriverRequestMode.IDChange, DeviceTypes.USB, 1, _svc.UsbPath(1), "2").Result);
        Assert.False(_svc.Exec(DriverRequestMode.IDChange, DeviceTypes.SERIAL, 0, ServiceFixture.SerialPort, "1").Result);
    }

    [Fact]
    public void TouchEventSwitchWindowRightClickRawCommandAndApiErrorWindow()
    {
        foreach (DeviceTypes type in Types)
        {
            string unique = Unique(type);
            Assert.True(_svc.Exec(DriverRequestMode.TPEventEnableGet, type, 0, unique).Value[0].TPEventEnable);
            // Pointer events are switched off and window 0x1234 is registered for touch
            // notifications.
            Assert.True(_svc.Exec(DriverRequestMode.TPEventEnableSet, type, 0, unique, false).Result);
            Assert.True(_svc.Exec(DriverRequestMode.TPEventNotifyOn, type, 0, unique, new IntPtr(0x1234)).Result);
            try
            {
                DriverResponse get = _svc.Exec(DriverRequestMode.TPEventEnableGet, type, 0, unique);
                Assert.True(get.Result);
                Assert.False(get.Value[0].TPEventEnable);
                // No pointer input, but each touch goes to the window: raw and calibrated point,
                // pressed bit, device type and number.
                string post = "PostMessage hwnd=0x1234 msg=0x83e8 wParam=0x1f40190 lParam=0x7d190";
                string[] up = { post + "0" + (int)type + "0", post + "1" + (int)type + "0" };
                // The window gets one message for each journal line of a tap, mirroring Click:
                // released, pressed, pressed, released.
                Assert.Equal(new[] { up[0], up[1], up[1], up[0] }, _svc.Touch(Feed(type), "down 500 400", "up"));
            }
            finally
            {
                // Pointer events back on and notifications off, before the right-click part uses
                // pointer output again.
                _svc.Exec(DriverRequestMode.TPEventEnableSet, type, 0, unique, true);
                _svc.Exec(DriverRequestMode.TPEventNotifyOff, type, 0, unique);
            }

            Assert.True(_svc.Exec(DriverRequestMode.TPSetRightClickMode, type, 0, unique).Result);
            string[] journal = _svc.Touch(Feed(type), "down 500 400", "up", "down 500 400", "up");
            // Only the next tap becomes a right click (button 2). The one after is a left click
            // again. Lines that carry the HidD_SetFeature prefix have it stripped so both panel
            // types compare against Click.
            Assert.Equal(Click(500, 400, 2).Concat(Click(500, 400, 1)), journal.Select(l => l.Replace("HidD_SetFeature report=2 code=3 ", "")));

            // GETINFO answers the raw run mode (serial 31, USB 01), 8 bytes from the serial panel.
            DriverResponse info = _svc.Exec(DriverRequestMode.TPSendCommand, type, 0, unique, new byte[] { 0x15 });
            Assert.True(info.Result);
            // The serial panel answers 8 bytes and the USB panel 2.
            Assert.Equal(type == DeviceTypes.SERIAL ? new byte[] { 0x31, 0, 0, 0, 0, 0, 0, 0 } : new byte[] { 0x01, 0 }, (byte[])info.ExValue[0]);

            Assert.True(_svc.Exec(DriverRequestMode.TPRegisterApiError, type, 0, unique, new IntPtr(0x5678)).Result);
            Assert.True(_svc.Exec(DriverRequestMode.TPUnregisterApiError, type, 0, unique).Result);
            // A plain int in place of an IntPtr window handle is refused.
            Assert.False(_svc.Exec(DriverRequestMode.TPRegisterApiError, type, 0, unique, 0x5678).Result);
        }
    }

    [Fact]
    public void UnknownModesAbsentPanelsAndInvalidRequestsAreRefused()
    {
        // DeviceStart and DeviceStop are refused even for panels that are present.
        Assert.False(_svc.Exec(DriverRequestMode.DeviceStart, DeviceTypes.SERIAL, 0, ServiceFixture.SerialPort).Result);
        Assert.False(_svc.Exec(DriverRequestMode.DeviceStop, DeviceTypes.USB, 0, _svc.UsbPath(0)).Result);

        // A point count of 4 and per-mode arguments of the right type mean an absent panel is the
        // only cause left for a false answer.
        W32Struct.TPD_EEPROM_LOAD_DATA points = new W32Struct.TPD_EEPROM_LOAD_DATA();
        points.PointNum = 4;
        Dictionary<DriverRequestMode, object> args = new Dictionary<DriverRequestMode, object>
        {
            { DriverRequestMode.IDChange, "1" }, { DriverRequestMode.TPEventEnableSet, true },
            { DriverRequestMode.TPEventNotifyOn, new IntPtr(0x1234) }, { DriverRequestMode.TPSendCommand, new byte[] { 0x15 } },
            { DriverRequestMode.CalibrationManual, points },
        };
        // ID 3 with an empty or unknown unique code. Every mode but the three excluded ones must
        // answer false, and the assertion message names the failing case.
        foreach (DeviceTypes type in Types)
            foreach (string absent in new[] { "", "/dev/ttyUSB99" })
                foreach (DriverRequestMode mode in Enum.GetValues(typeof(DriverRequestMode)))
                {
                    // Api error windows are stored nowhere, so those two requests answer true
                    // for any panel.
                    if (mode != DriverRequestMode.ListGet && mode != DriverRequestMode.TPRegisterApiError && mode != DriverRequestMode.TPUnregisterApiError)
                        Assert.False(_svc.Exec(mode, type, 3, absent, args.ContainsKey(mode) ? new[] { args[mode] } : new object[0]).Result,
                            type + " " + mode + " '" + absent + "'");
                }

        // A null unique code and a mode outside the enum throw instead of answering.
        Assert.Throws<InvalidRequestException>(() => _svc.Exec(DriverRequestMode.StatusGet, DeviceTypes.USB, 0, null));
        Assert.Throws<InvalidRequestException>(() => _svc.Exec((DriverRequestMode)99, DeviceTypes.SERIAL, 0, ServiceFixture.SerialPort));
    }
}

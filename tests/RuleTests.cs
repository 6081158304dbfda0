/*
 * Checks three parts of TPManager in this process, with no service running: the line
 * Mouse.SendEvent writes to the TP_JOURNAL file for rotated and off-primary presses, the order in
 * which the LockController singleton grants its lock, and the DevMode that ExtractDevState reads
 * from a state word. The "start" collection keeps these tests from running alongside
 * ServiceStartTests.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using GlobalCommon.DefaultValue;
using GlobalCommon.RegistryRap;
using TPManager;
using Xunit;

/// <summary>
/// The rules TPManager's jobs rest on: pointer mapping, the input lock and the device state word.
/// </summary>
[Collection("start")]
public class RuleTests
{
    /// <summary>
    /// The expected points are the press point (100, 200) turned within a 1024-step range, so
    /// Rotate90 gives (1024-200, 100) = (824, 100). In the SendInput case, (100+1024)*65535/1024
    /// truncates to 71934 and 200*65535/1024 truncates to 12799.
    /// </summary>
    [Theory]
    [InlineData(true, RotateCollection.Rotate90, 0, "HidD_SetFeature report=2 code=3 button=0 x=824 y=100")]
    [InlineData(true, RotateCollection.Rotate180, 0, "HidD_SetFeature report=2 code=3 button=0 x=924 y=824")]
    [InlineData(true, RotateCollection.Rotate270, 0, "HidD_SetFeature report=2 code=3 button=0 x=200 y=924")]
    // Off the primary monitor: absolute 0..65535 over the primary's width, on the target monitor.
    [InlineData(false, RotateCollection.RotateNone, 1024, "SendInput type=0 dx=71934 dy=12799 flags=0x8001 data=0")]
    public void MousePressIsRotatedCalibratedAndMappedToTheTarget(bool vhid, RotateCollection rotate, int targetX, string expected)
    {
        string journal = Path.Combine(Environment.GetEnvironmentVariable("TP_RUN_DIR"), "mouse.txt");
        Environment.SetEnvironmentVariable("TP_JOURNAL", journal);
        ServiceFixture.Root("MES_2X", "DoubleTouchEnable", 0);
        USBRegistryRapper reg = new USBRegistryRapper(3);
        // Clearing slot 3 first drops values left by earlier tests. Rotation is enabled only when
        // an angle is chosen, so RotateNone sends the point unrotated.
        reg.RegistryKeyClear(false);
        reg.RotateEnable = rotate != RotateCollection.RotateNone;
        reg.Rotate = rotate;
        Assert.True(reg.WriteRegistry(false));

        Mouse mouse = new Mouse(true, new HandleRef(null, IntPtr.Zero));
        mouse.reg = reg;
        mouse.PrimaryBounds = new Rectangle(0, 0, 1024, 768);
        mouse.TargetBounds = new Rectangle(targetX, 0, 1024, 768);
        // Emptying the journal makes its first line the one this press writes.
        File.WriteAllText(journal, "");
        Assert.True(mouse.SendEvent(vhid, false, 2, MouseButtonState.Press, 100, 200));
        Assert.Equal(expected, File.ReadAllLines(journal).First());
    }

    [Fact]
    public void LockIsHeldByOneRequesterUntilItExpiresExceptForLocal()
    {
        LockController lc = LockController.GetInstance();
        Assert.True(lc.GetPermit(DeviceTypes.SERIAL, 2, LockControlAuthorityCollection.Local, 1));
        Assert.False(lc.GetPermit(DeviceTypes.USB, 0, LockControlAuthorityCollection.Normal, 1));
        // Waiting 1.1 s lets the Local grant made with 1 lapse, which the next call shows by
        // succeeding.
        Thread.Sleep(1100);
        Assert.True(lc.GetPermit(DeviceTypes.USB, 0, LockControlAuthorityCollection.Normal, 1));
        Assert.True(lc.GetPermit(DeviceTypes.USB, 0, LockControlAuthorityCollection.Normal, 1));
        // Neither another device nor a User request for the same device gets past the Normal
        // holder, while the Local request below still succeeds.
        Assert.False(lc.GetPermit(DeviceTypes.USB, 1, LockControlAuthorityCollection.Normal, 1));
        Assert.False(lc.GetPermit(DeviceTypes.USB, 0, LockControlAuthorityCollection.User, 1));
        Assert.True(lc.GetPermit(DeviceTypes.SERIAL, 2, LockControlAuthorityCollection.Local, 0));
        Assert.True(lc.GetPermit(DeviceTypes.USB, 0, LockControlAuthorityCollection.Normal, 0));
    }

    private class StateWord : TouchPanelDevice
    {
        public StateWord() : base("") { }

        /// <summary>
        /// A word that ExtractDevState rejects gives null, so it can be told apart from any mode.
        /// </summary>
        public DevMode? Mode(ushort word)
        {
            TPData data = new TPData();
            return ExtractDevState(ref data, word) ? data.mode : (DevMode?)null;
        }
    }

    /// <summary>
    /// The low byte is zero in every case, so only the high byte decides the mode, and 0xFF00 is
    /// the one word rejected.
    /// </summary>
    [Theory]
    [InlineData(0x0A00, DevMode.OPERATION)]
    [InlineData(0x3A00, DevMode.OPERATION)]
    [InlineData(0x2100, DevMode.SETUP_RAW)]
    [InlineData(0x0200, DevMode.CONTINUE_RAW)]
    [InlineData(0x0B00, DevMode.CONTINUE_CAL)]
    [InlineData(0x0500, DevMode.OFF)]
    [InlineData(0x0F00, DevMode.OFF)]
    [InlineData(0xFF00, null)]
    public void DeviceModeByteGivesTheDevMode(int word, DevMode? mode)
    {
        Assert.Equal(mode, new StateWord().Mode((ushort)word));
    }
}

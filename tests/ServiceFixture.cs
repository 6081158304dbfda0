/*
 * Runs the service's OnStart in an application domain of its own, after preparing everything it
 * reads: an empty journal and empty feed files, environment variables naming the journal, the USB
 * panel feeds and two monitors side by side, a serial panel stub process, and registry values for
 * four serial slots, four USB slots and two driver roots. Tests then drive the service through
 * Exec, which sends IPC requests, and through Touch, which appends feed lines and returns the new
 * journal lines. Dispose stops the service if serial threads are still running, unloads the domain
 * and kills the stub.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GlobalCommon.DefaultValue;
using GlobalCommon.ProcessConnection;
using GlobalCommon.RegistryRap;
using Microsoft.Win32;
using TPManager;
using Xunit;

/// <summary>
/// Runs TPManager as its service start does, in a domain of its own (Mono refuses an IPC server
/// and client in one domain), with a serial panel stand-in on SerialPort and two USB panels: ID 0
/// with EEPROM and ID 1 without.
/// </summary>
public sealed class ServiceFixture : IDisposable
{
    public const string SerialPort = "/dev/ttyUSB70";
    public readonly string Dir = Path.Combine(Environment.GetEnvironmentVariable("TP_RUN_DIR"), "service");
    public string Journal { get { return Path.Combine(Dir, "journal.txt"); } }
    public string SerialFeed { get { return Path.Combine(Dir, "serial.feed"); } }
    public string UsbFeed { get { return Path.Combine(Dir, "usb0.feed"); } }
    public string Usb1Feed { get { return Path.Combine(Dir, "usb1.feed"); } }
    /// <summary>
    /// Each entry gives a feed path, a panel ID and an EEPROM flag, and entries are separated by
    /// semicolons.
    /// </summary>
    public string UsbPanels { get { return UsbFeed + ",0,1;" + Usb1Feed + ",1,0"; } }

    private Process _panel;
    private AppDomain _domain;
    public ServiceRunner Runner;

    public ServiceFixture() : this("") { }

    internal ServiceFixture(string args)
    {
        // The files are emptied before the stub and the service start, so no line from an earlier
        // fixture is read as new input or output.
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Journal, "");
        File.WriteAllText(SerialFeed, "");
        File.WriteAllText(UsbFeed, "");
        File.WriteAllText(Usb1Feed, "");
        Environment.SetEnvironmentVariable("TP_JOURNAL", Journal);
        Environment.SetEnvironmentVariable("TP_USB_PANELS", UsbPanels);
        Environment.SetEnvironmentVariable("TP_MONITORS", "0,0,1024,768;1024,0,1024,768");
        // The stub's error output is redirected and drained by an empty handler, so its pipe
        // cannot fill and block the stub.
        _panel = Process.Start(new ProcessStartInfo(Path.Combine(LibraryTests.TestDir, "../../../../stubs/serialpanel"),
            SerialPort + " " + SerialFeed) { UseShellExecute = false, RedirectStandardError = true });
        _panel.ErrorDataReceived += (s, e) => { };
        _panel.BeginErrorReadLine();
        // Waits up to 100 × 20 ms = 2 s for the port to appear, then continues whether it has
        // appeared or not.
        for (int i = 0; i < 100 && !File.Exists(SerialPort); i++)
            Thread.Sleep(20);

        Registry.CurrentUser.CreateSubKey(@"Control Panel\Mouse").Close();
        for (int i = 0; i < 4; i++)
        {
            SerialRegistryRapper serial = new SerialRegistryRapper(i);
            serial.RegistryKeyClear(false);
            // Only serial slot 0 is marked useful and given the stub's port, and every slot is
            // cleared first, so values from earlier runs are dropped.
            serial.UsefulFlag = i == 0;
            serial.SerialPortName = i == 0 ? SerialPort : "";
            serial.WriteRegistry(false);
            USBRegistryRapper usb = new USBRegistryRapper(i);
            usb.RegistryKeyClear(false);
            // USB panel 1 drives the second monitor.
            usb.OperationArea = i == 1 ? OperationAreaCollection.Disp2 : OperationAreaCollection.Disp1;
            usb.WriteRegistry(false);
        }
        foreach (string root in new[] { "MES_2X", "SELBELIO" })
        {
            Root(root, "HibernationRepairWork", 1);
            Root(root, "RightClickEnable", 0);
            Root(root, "RightClickEffect", 1);
        }

        _domain = LibraryTests.NewDomain("service");
        // ServiceRunner derives from MarshalByRefObject, so Runner is a proxy and each call on it
        // runs inside the new domain.
        Runner = (ServiceRunner)_domain.CreateInstanceAndUnwrap(typeof(ServiceRunner).Assembly.FullName, typeof(ServiceRunner).FullName);
        // Splitting with RemoveEmptyEntries turns the default empty argument string into an empty
        // array.
        Runner.Start(args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
    }

    public static void Root(string driver, string name, int value)
    {
        // CreateSubKey opens the key or creates it, so the driver root does not need to exist
        // beforehand.
        using (RegistryKey root = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + driver))
        {
            root.SetValue(name, value, RegistryValueKind.DWord);
        }
    }

    public DriverResponse Exec(DriverRequestMode mode, DeviceTypes type, int no, string unique, params object[] ex)
    {
        DriverRequest request = new DriverRequest(mode, type, no, unique);
        // When no extra values are given, ExValue is sent as null rather than as an empty array.
        request.ExValue = ex.Length > 0 ? ex : null;
        // A new client is created and disposed for every request.
        IPCManager client = new IPCManager(false);
        try
        {
            return client.ExecRequest(request);
        }
        finally
        {
            ((IDisposable)client).Dispose();
        }
    }

    public string UsbPath(int id)
    {
        // Single throws unless exactly one listed USB panel has this ID.
        return Exec(DriverRequestMode.ListGet, DeviceTypes.USB, 0, "").Value.Single(d => d.ID == id).UniqueCode;
    }

    /// <summary>
    /// Appends the feed lines one by one ("wait N" pauses N ms) and returns the journal lines they
    /// caused.
    /// </summary>
    public string[] Touch(string feed, params string[] lines)
    {
        // The journal's line count is taken before anything is appended, so only the lines these
        // feed lines cause are returned.
        int start = File.Exists(Journal) ? File.ReadAllLines(Journal).Length : 0;
        foreach (string line in lines)
        {
            if (line.StartsWith("wait "))
                Thread.Sleep(int.Parse(line.Substring(5)));
            else
                File.AppendAllText(feed, line + "\n");
            // Every line, a wait included, is followed by 150 ms, so "wait 400" sleeps 550 ms in
            // all. A final 900 ms for the serial feed, or 300 ms otherwise, comes before the
            // journal is read.
            Thread.Sleep(150);
        }
        Thread.Sleep(feed == SerialFeed ? 900 : 300);
        return File.Exists(Journal) ? File.ReadAllLines(Journal).Skip(start).ToArray() : new string[0];
    }

    public void Dispose()
    {
        // A test may already have stopped the service, so Stop is called only while serial threads
        // remain.
        if (Runner.RunningThreads(DeviceTypes.SERIAL) > 0)
            Runner.Stop();
        AppDomain.Unload(_domain);
        _panel.Kill();
        _panel.WaitForExit();
    }
}

/// <summary>
/// The service in its domain: TPManagerService started and stopped as the service host does.
/// </summary>
public class ServiceRunner : MarshalByRefObject
{
    private readonly TPManagerService _service = new TPManagerService();

    public void Start(string[] args)
    {
        // OnStart and OnStop are non-public instance methods, so they are reached by reflection,
        // as a service host would call them.
        typeof(TPManagerService).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_service, new object[] { args });
    }

    public void Stop()
    {
        typeof(TPManagerService).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_service, null);
    }

    public ServiceFunc Func
    {
        // Reads the service's private _func field each time it is accessed.
        get { return (ServiceFunc)typeof(TPManagerService).GetField("_func", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_service); }
    }

    public void DeviceChange() { Func.CallbackDeviceChange(); }

    /// <summary>
    /// Hands the messages to the service's hidden window on its own thread, as Windows posts them.
    /// </summary>
    public void Messages(params int[] msgs)
    {
        // Control.Invoke runs each call on the form's thread and waits for it to finish, so the
        // messages are handled one at a time in the given order.
        System.Windows.Forms.Form trap = (System.Windows.Forms.Form)typeof(ServiceFunc).GetField("wpt", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Func);
        MethodInfo wndProc = typeof(WndProcTrap).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
        foreach (int msg in msgs)
            trap.Invoke((Action)(() => wndProc.Invoke(trap, new object[] { System.Windows.Forms.Message.Create(trap.Handle, msg, IntPtr.Zero, IntPtr.Zero) })));
    }

    public int RunningThreads(DeviceTypes type)
    {
        // Counts the thread keys whose DeviceNo is not -1.
        return ServiceThreadsManager.GetInstance(type).GetDeviceKeyList(false).Count(k => k.DeviceNo != -1);
    }
}

// Setup step for a run with the stand-ins (run by start.sh through Mono's csharp): what the
// installer and the desktop leave on a Windows machine. Uses the project's own registry code:
// default settings for the USB and serial panels, the serial panel of slot 0 on $TP_SERIAL_PORT,
// and LogDir in MSTP.ini pointed at $TP_LOG_DIR.
using Microsoft.Win32;
using GlobalCommon.GlobalFunction;
using GlobalCommon.IniData;
using GlobalCommon.RegistryRap;

Registry.CurrentUser.CreateSubKey(@"Control Panel\Mouse").Close();
SerialRegistryRapper.InitializeRegistry(true, false);
USBRegistryRapper.InitializeRegistry(true, false);
SerialRegistryRapper serial = new SerialRegistryRapper(0);
serial.LoadRegistry();
serial.UsefulFlag = true;
serial.SerialPortName = Environment.GetEnvironmentVariable("TP_SERIAL_PORT");
if (!serial.WriteRegistry(false) || !Utility.setIniString(IniManager.GetInstance().IniFilePath, "MSTP", "LogDir", Environment.GetEnvironmentVariable("TP_LOG_DIR")))
    Environment.Exit(1);

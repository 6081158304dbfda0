using System;
using System.Windows.Forms;
using GlobalCommon;
using DefaultValue = GlobalCommon.DefaultValue;
using GlobalCommon.ResourceStrings;
using GlobalCommon.ProcessConnection;
using System.Runtime.Remoting;
using System.Threading;
#if MONO
using System.IO;
#endif

namespace Calibrator {
    /// <summary>
    /// コマンドラインツール
    /// </summary>
    static class Program {
#if MONO
        /// <summary>
        /// Mono's named mutex is seen by its own process only, so a lock on this file keeps a
        /// second process out instead. It is held until the process ends.
        /// </summary>
        private static FileStream instanceLock;
#endif

        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static int Main() {
            Mutex m;
            try {
                // The Global\ prefix makes the mutex visible across all sessions, so one instance
                // per machine. A failure to create it is also reported as a second instance.
                m = new Mutex(false, "Global\\RENVARELTouchPanelCalibrationUtility");
            } catch (ApplicationException) {
                return (int)DefaultValue.Results.MultiInvoke;
            }
            using (m) {
                try {
                    // A timeout of 0 tests the mutex without blocking. False means another process
                    // holds it.
                    if (!m.WaitOne(0, false)) {
                        return (int)DefaultValue.Results.MultiInvoke;
                    }
#if MONO
                    instanceLock = new FileStream(Path.Combine(Path.GetTempPath(), "RENVARELTouchPanelCalibrationUtility.lock"),
                        FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                    instanceLock.Lock(0, 1);
#endif
                } catch (Exception e) {
                    Console.WriteLine(e.Message);
                    // Any exception while acquiring, including an abandoned mutex, is also
                    // reported as a second instance.
                    return (int)DefaultValue.Results.MultiInvoke;
                }

                // Load translate message file (lang_***.res)
                if (MessageTable.GetInstance().IsAvailable() == false) {
                    System.Windows.Forms.MessageBox.Show("Language file was not found or load failed.", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                    return (int)DefaultValue.Results.FileNotFound;
                }

                // These calls must run before any form is created, so they stay ahead of the
                // formMain construction.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                formMain main = new formMain();
                if (!main.ConstactInitialize) {
                    // Call MessageBox method if have details.
                    return (int)DefaultValue.Results.FileNotFound;
                }

                // process communication
                try {
                    IPCManager man = new IPCManager(false);
                    DeviceStatusItem currentDevice = null;
                    DriverRequest request = null;
                    DriverResponse res = null;
                    DeviceStatusItem[] devices = null;

                    // search devices
                    request = new DriverRequest(DriverRequestMode.ListGet, main.regs.DeviceType, 0, "");
                    res = man.ExecRequest(request);
                    // Value is read only when Result is true. A failed search and an empty list
                    // both return NoDeviceFound.
                    if ((!(res.Result))||(res.Value.Length == 0)) {
                        System.Windows.Forms.MessageBox.Show(
                            ResourceTranslator.GetDialogMessageString(ResStrDiagMes.GetDeviceListFailed),
                            ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.GetDeviceListFailed), 
                            MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        return (int)DefaultValue.Results.NoDeviceFound;
                    }

                    devices = res.Value;

                    // get connected device information
                    foreach (DeviceStatusItem dev in devices) {
                        if (dev.ID == main.regs.DeviceNo) {
                            if (main.args.UniqueID != "") {
                                if (dev.UniqueCode.ToLower() != main.args.UniqueID.ToLower()
                                    || dev.ID == (int)DefaultValue.DeviceIDTypes.MulchDevice) {
                                    continue;
                                }

                                currentDevice = dev;
                                break;
                            }
                            currentDevice = dev;
                            break;
                        }
                    }

                    // No mode change has been sent yet, so returning here leaves the driver as it
                    // was.
                    if (currentDevice == null) {
                        System.Windows.Forms.MessageBox.Show(ResourceTranslator.GetDialogMessageString(ResStrDiagMes.GetDeviceListCount0),
                            ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.GetDeviceListCount0),
                            MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        return (int)DefaultValue.Results.DeviceUnavailable;
                    }

                    // change mode to calibrating
                    request = new DriverRequest(DriverRequestMode.CalibrationStart, currentDevice.DeviceType, currentDevice.ID, currentDevice.UniqueCode);
                    res = man.ExecRequest(request);
                    if (!(res.Result)) {
                        System.Windows.Forms.MessageBox.Show(
                            ResourceTranslator.GetDialogMessageString(ResStrDiagMes.CalibratingModeChangeFailed), 
                            ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.CalibratingModeChangeFailed), 
                            MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        return (int)DefaultValue.Results.ModeChangeFailed;
                    }

                    // calibrate touch panel
                    main.SetIPCConnection(man);
                    main.SetDeviceList(currentDevice);
                    // Run blocks until the form closes, so CalibrationResult is only read
                    // afterwards.
                    Application.Run(main);

                    // return normal mode or calibrated mode
                    if (main.CalibrationResult) {
                        // calibrated mode change
                        request = new DriverRequest(DriverRequestMode.CalibrationSetup, currentDevice.DeviceType, currentDevice.ID, currentDevice.UniqueCode);
                        res = man.ExecRequest(request);
                        if (!(res.Result)) {
                            // Only SERIAL and USB show a dialog. Any other type still returns
                            // ModifyFailed, silently.
                            switch (main.regs.DeviceType) {
                                case DefaultValue.DeviceTypes.SERIAL:
                                    System.Windows.Forms.MessageBox.Show(
                                        ResourceTranslator.GetDialogMessageString(ResStrDiagMes.SerialCalibratedModeChangeFailed),
                                        ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.SerialCalibratedModeChangeFailed), 
                                        MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                    break;
                                case DefaultValue.DeviceTypes.USB:
                                    System.Windows.Forms.MessageBox.Show(
                                        ResourceTranslator.GetDialogMessageString(ResStrDiagMes.USBCalibratedModeChangeFailed),
                                        ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.USBCalibratedModeChangeFailed), 
                                        MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                    break;
                                default:
                                    break;
                            }
                            return (int)DefaultValue.Results.ModifyFailed;
                        }
                        // Normal means the calibration was saved. NormalCancel below means it was
                        // not saved and normal mode was restored.
                        return (int)DefaultValue.Results.Normal;
                    } else {
                        // normal mode change
                        request = new DriverRequest(DriverRequestMode.CalibrationOnDefault, currentDevice.DeviceType, currentDevice.ID, currentDevice.UniqueCode);
                        res = man.ExecRequest(request);
                        if (!(res.Result)) {
                            System.Windows.Forms.MessageBox.Show(
                                ResourceTranslator.GetDialogMessageString(ResStrDiagMes.NormalModeChangeFailed), 
                                ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.NormalModeChangeFailed), 
                                MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            return (int)DefaultValue.Results.ModeChangeFailed;
                        }
                        return (int)DefaultValue.Results.NormalCancel;
                    }
                } catch (RemotingException e) {
                    Console.WriteLine(e.Message);
                    System.Windows.Forms.MessageBox.Show(
                        ResourceTranslator.GetDialogMessageString(ResStrDiagMes.CommunicatingException), 
                        ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.CommunicatingException),
                        MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return (int)DefaultValue.Results.RemotingFailed;
                } catch (Exception e) {
                    Console.WriteLine(e.Message);
                    System.Windows.Forms.MessageBox.Show(
                        ResourceTranslator.GetDialogMessageString(ResStrDiagMes.UnknownCommunicateException),
                        ResourceTranslator.GetDialogCaptionString(ResStrDiagCap.UnknownCommunicateException),
                        MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return (int)DefaultValue.Results.OtherException;
                }
            }
        }

    }
}

using System.Windows.Forms;
using System.Timers;
using System.Runtime.CompilerServices;

namespace TPManager
{
    public partial class WndProcTrap : Form
    {
        private System.Timers.Timer timDispChange = new System.Timers.Timer();
        private System.Timers.Timer timDevChange = new System.Timers.Timer();
        private int DelayTime = 100;  //100ms

        public WndProcTrap(DisplayChange displayChange, DeviceChange deviceChange)
        {
            InitializeComponent();

            if (displayChange != null)
                evtDisplayChange += displayChange.Invoke;

            if (deviceChange != null)
                evtDeviceChange += deviceChange.Invoke;

            // 100ms timer initial            
            timDispChange.Stop();
            // With AutoReset false, each Start yields a single Elapsed call.
            timDispChange.AutoReset = false;
            timDispChange.Interval = DelayTime;
            timDispChange.Elapsed += timDispChange_Elapsed;

            timDevChange.Stop();
            timDevChange.AutoReset = false;
            timDevChange.Interval = DelayTime;
            timDevChange.Elapsed += timDevChange_Elapsed;
        }

        private void timDevChange_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (evtDeviceChange != null)
            {
                GlobalCommon.GlobalFunction.Utility.DbgLog("Call on device change.");
                // Elapsed runs on a thread-pool thread, not the form's thread, so handlers must
                // marshal before touching controls.
                evtDeviceChange();
            }
        }

        private void timDispChange_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (evtDisplayChange != null)
            {
                GlobalCommon.GlobalFunction.Utility.DbgLog("Call on display change.");
                evtDisplayChange();
            }
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            switch (m.Msg)
            {
                case GlobalCommon.Win32Rap.W32FixedValue.WM_DISPLAYCHANGE:
                {
                    GlobalCommon.GlobalFunction.Utility.DbgLog("Catch event at display change.");
                    // Stopping both timers drops any pending device notice, since the display
                    // handler restarts every panel, and restarting this one resets its 100ms
                    // wait, so a burst of messages gives one call 100ms after the last.
                    timDispChange.Stop();
                    timDevChange.Stop();
                    timDispChange.Start();
                }
                break;
                case GlobalCommon.Win32Rap.W32FixedValue.WM_DEVICECHANGE:
                {
                    GlobalCommon.GlobalFunction.Utility.DbgLog("Catch event at device change.");
                    // A pending display notice is kept: a new monitor sends both messages, and only
                    // the display handler remaps the panels.
                    timDevChange.Stop();
                    timDevChange.Start();
                }
                break;
            }
            return;
        }

        public delegate void DisplayChange();
        public delegate void DeviceChange();

        public event DisplayChange evtDisplayChange;
        public event DeviceChange evtDeviceChange;
    }
}

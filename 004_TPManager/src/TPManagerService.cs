/*
 * Service entry: OnStart builds ServiceFunc on a dedicated STA thread and waits until its Start
 * returns or throws, then leaves that thread running a message loop. OnStop stops ServiceFunc and
 * ends the loop through the synchronization context captured on that thread.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using GlobalCommon.GlobalFunction;
using GlobalCommon.IniData;

namespace TPManager
{
    /// <summary>
    /// The Windows service. ServiceFunc lives on its own STA thread, which pumps the messages its
    /// hidden window needs. Start arguments: "VHIDMode" keeps VHID delivery (no logon watch),
    /// "HibernationRepairWork" runs the hibernation repair when the registry asks for it.
    /// </summary>
    public class TPManagerService : ServiceBase
    {
        private Thread _thread;
        private ServiceFunc _func;
        private SynchronizationContext _loop;

        public TPManagerService()
        {
            ServiceName = "TPManager";
        }

        public static void Main()
        {
            ServiceBase.Run(new TPManagerService());
        }

        protected override void OnStart(string[] args)
        {
            // Arguments must match exactly, including case; any other text is ignored.
            bool vhidMode = Array.IndexOf(args, "VHIDMode") >= 0;
            bool hibernationRepairWork = Array.IndexOf(args, "HibernationRepairWork") >= 0;
            Exception error = null;
            ManualResetEvent started = new ManualResetEvent(false);

            Utility.loglevel = IniManager.GetInstance().LogLevelToEnum;
            _thread = new Thread(() =>
            {
                try
                {
                    _func = new ServiceFunc();
                    // Captured on the loop thread after ServiceFunc is built, so that OnStop can
                    // post work back to that thread.
                    _loop = SynchronizationContext.Current;
                    _func.Start(vhidMode, hibernationRepairWork);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                // Signalled before Application.Run, which does not return until the loop exits, so
                // OnStart is released as soon as startup finishes.
                started.Set();
                if (error == null)
                    Application.Run();
            });
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            started.WaitOne();
            if (error != null)
            {
                Utility.ErrLogH("start failed[{0}][{1}]", error.Message, error.StackTrace);
                // Rethrowing makes the service start fail; the worker thread has already ended
                // because the loop was skipped.
                throw error;
            }
        }

        protected override void OnStop()
        {
            _func.Stop();
            _loop.Post(state => Application.ExitThread(), null);
            // Waits at most ten seconds for the loop thread; OnStop returns after that even if the
            // thread is still running.
            _thread.Join(TimeSpan.FromSeconds(10));
        }
    }
}

/*
 * Singleton manager for serial panels: each slot's thread pairs with the registry key of the same
 * number. A slot starts only when its key loads, is marked in use and names a port. Requests
 * addressed by registry number are refused when the port on that slot's thread differs from the
 * unique code given.
 */
using System;
using GlobalCommon.RegistryRap;

namespace TPManager
{
    /// <summary>
    /// Serial touch panels: slot n runs the panel on the port of registry key n while that key is
    /// in use (_Filter).
    /// </summary>
    public sealed class ServiceThreadsManagerSerial : ServiceThreadsManager
    {
        private static ServiceThreadsManagerSerial _instance = null;
        private static object syncRoot = new object();

        /// <summary>
        /// Double-checked locking creates the single instance on the first call; later calls skip
        /// the lock.
        /// </summary>
        public static ServiceThreadsManagerSerial GetInstance()
        {
            if (_instance == null)
            {
                lock (syncRoot)
                {
                    if (_instance == null)
                    {
                        _instance = new ServiceThreadsManagerSerial();
                    }
                }
            }
            return _instance;
        }

        private ServiceThreadsManagerSerial()
        {
            for (int i = 0; i < mythread.Length; i++)
            {
                mythread[i] = new MyThreadSerial(i, TouchEventEnable[i], TouchEventTargetHandle[i]);
            }
        }

        public override bool Reboot()
        {
            Stop();
            // ret stays true when no slot qualifies and turns false once any attempted Start
            // fails; the later slots are still tried.
            bool ret = true;
            for (int i = 0; i < mythread.Length; i++)
            {
                SerialRegistryRapper reg = new SerialRegistryRapper(i);
                if (reg.LoadRegistry() && reg.UsefulFlag && !String.IsNullOrEmpty(reg.SerialPortName))
                {
                    ret &= Start(reg.SerialPortName, i);
                }
            }
            return ret;
        }

        public override bool Start(string unique, int regno)
        {
            MyThread thread = GetDeviceThread(regno);
            return thread != null && thread.Start(new TouchPanelDeviceSerial(unique));
        }

        /// <summary>
        /// The slot of a serial panel is its registry number.
        /// </summary>
        public override bool GetDeviceKey(string unique, int regno, ref DeviceKeys keys)
        {
            MyThread thread = GetDeviceThread(regno);
            // Slot and port must both agree, so a request that names COM3 for a slot running
            // another port returns false.
            return thread != null && thread.GetUniqueCode() == unique && thread.GetDeviceKeys(ref keys);
        }

        public override bool ReloadRegistry(string unique, int regno)
        {
            MyThread thread = GetDeviceThread(regno);
            return thread != null && thread.GetUniqueCode() == unique && thread.ReloadRegistry();
        }
    }
}

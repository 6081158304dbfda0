/*
 * Grants one exclusive lock to one owner at a time, through a lazily created singleton. An owner
 * is a device type, a device number and a requesting authority. Callers get the instance from
 * GetInstance and then call GetPermit. GetPermit renews the lock for the current owner, hands it
 * to any Local request at once, and otherwise lets a new owner take it only after the current hold
 * time has run out.
 */
using System;

using GlobalCommon.GlobalFunction;
using GlobalCommon.DefaultValue;

namespace TPManager
{
    public sealed class LockController
    {
        /// <summary>
        /// Guards both the singleton creation and every read or change of the static owner state in
        /// GetPermit.
        /// </summary>
        private static Object syncRoot = new Object();
        private static LockController _instance = null;

        private static DeviceTypes DeviceType;
        private static int DeviceNo;
        private static LockControlAuthorityCollection RequestUser;
        private static int LockedTime;
        private static int LockTimeMilsec;

        public static LockController GetInstance()
        {
            if (_instance == null)
            {
                lock (syncRoot)
                {
                    if (_instance == null)
                    {
                        _instance = new LockController();
                    }
                }
            }
            return _instance;
        }

        /// <summary>
        /// Starts with the Maintenance owner and a zero hold time, so another owner's request
        /// succeeds once the elapsed tick count is at least 0.
        /// </summary>
        private LockController()
        {
            DeviceType = DeviceTypes.MES_tpMICU;
            DeviceNo = 0;
            RequestUser = LockControlAuthorityCollection.Maintenance;
            LockedTime = Utility.GetTickCount_UnsignedHalfCycle();
            LockTimeMilsec = 0;
        }

        public bool GetPermit(DeviceTypes deviceType, int deviceNo, LockControlAuthorityCollection requestUser, int lockSec)
        {
            try
            {
                lock (syncRoot)
                {
                    if (DeviceType == deviceType && DeviceNo == deviceNo && RequestUser == requestUser)
                    {
                        LockedTime = Utility.GetTickCount_UnsignedHalfCycle();
                        // Renewing restarts the hold from now, with the hold time kept in
                        // milliseconds; for example, lockSec 5 gives 5000.
                        LockTimeMilsec = lockSec * 1000;
                        return true;
                    }
                    // A Local request takes the lock even while another owner's hold time is still
                    // running.
                    if (requestUser == LockControlAuthorityCollection.Local)
                    {
                        DeviceType = deviceType;
                        DeviceNo = deviceNo;
                        RequestUser = requestUser;
                        LockedTime = Utility.GetTickCount_UnsignedHalfCycle();
                        LockTimeMilsec = lockSec * 1000;
                        return true;
                    }
                    // Any other owner takes over only when the time elapsed since LockedTime has
                    // reached the current hold time.
                    if (LockTimeMilsec <= Utility.ElapseGetTickCountUHC(LockedTime))
                    {
                        DeviceType = deviceType;
                        DeviceNo = deviceNo;
                        RequestUser = requestUser;
                        LockedTime = Utility.GetTickCount_UnsignedHalfCycle();
                        LockTimeMilsec = lockSec * 1000;
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and treated as a refusal.
                Utility.ErrLogL("Exception:GetPermit [{0}]", ex.Message);
                return false;
            }
        }
    }
}

/*
 * Holds the identifying values and feature flags of one device, as a value type with sequential
 * layout packed to 1 byte. Its constructor fills all seven fields from its arguments in order,
 * with no checks or defaults.
 */
using System;

namespace TPManager
{
#region Array list

    /// <summary>
    /// Device key definition structure
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct DeviceKeys
    {
        #region Public Propaties
        public GlobalCommon.DefaultValue.DeviceTypes DeviceType;    // USB/Serial
        public string   UniqueCode;
        public int      DeviceNo;
        public string   DeviceID;
        public bool     SerialEnabled;
        public bool     IsEEPROM;
        public bool     FirmwareCalibration;
        #endregion

        #region Constructer
        /// <summary>
        /// Every argument is stored as given. Null strings and any DeviceNo value are accepted.
        /// </summary>
        public DeviceKeys(GlobalCommon.DefaultValue.DeviceTypes type, string unique, int no, string id, bool enable, bool iseeprom, bool firmcalib)
        {
            DeviceType          = type;
            UniqueCode          = unique;
            DeviceNo            = no;
            DeviceID            = id;
            SerialEnabled       = enable;
            IsEEPROM            = iseeprom;
            FirmwareCalibration = firmcalib;
        }
        #endregion

    }
#endregion
}

/*
 * Turns calibrator dialog caption and message identifiers into lookup keys for the shared
 * MessageTable and returns the text it gives back. Each key joins the assembly prefix, a caption
 * or message prefix and the enum member's name, so both enums go through the same lookup.
 */
using GlobalCommon.ResourceStrings;
using System;

namespace Calibrator
{
    public static class ResourceTranslator
    {
        #region 定数・Enum
        /// <summary>
        /// The prefixes are joined with no separator, so ResStrDiagCap.DisplayNotFound gives the
        /// key "CalbDCapDisplayNotFound".
        /// </summary>
        private const string AssemblyHeader = "Calb";
        private const string DialogCaptionHeader = "DCap";
        private const string DialogMessageHeader = "DMes";
        #endregion

        /// <summary>
        /// Captions take no format arguments, so an empty array is passed to GetMessage.
        /// </summary>
        public static string GetDialogCaptionString(ResStrDiagCap id)
        {
            return MessageTable.GetInstance().GetMessage(AssemblyHeader + DialogCaptionHeader + id, new string[0]);
        }

        /// <summary>
        /// Any args are passed unchanged to GetMessage along with the key.
        /// </summary>
        public static string GetDialogMessageString(ResStrDiagMes id, params string[] args)
        {
            return MessageTable.GetInstance().GetMessage(AssemblyHeader + DialogMessageHeader + id, args);
        }
    }

    /// <summary>
    /// Member names become part of the lookup key, so renaming a member changes which table entry
    /// is read.
    /// </summary>
    public enum ResStrDiagCap
    {
        ArgumentParseFailed,
        CalibrateSWOnModeChangeException,
        CalibrateSWOnModeChangeFailed,
        CalibratingEscape,
        CalibratingModeChangeFailed,
        CalibratingTimeoutElapsed,
        CommunicatingException,
        DisplayNotFound,
        EscapeCalibrateOffModeChangeException,
        EscapeCalibrateOffModeChangeFailed,
        GetDeviceListCount0,
        GetDeviceListFailed,
        MarkerImageLoadFailed,
        NormalModeChangeFailed,
        RegistryLoadFailed,
        RegistrySaveFailed,
        SerialCalibratedModeChangeFailed,
        TimeoutCalibrateOffModeChangeException,
        TimeoutCalibrateOffModeChangeFailed,
        UnknownCommunicateException,
        USBCalibratedModeChangeFailed,
    }
    public enum ResStrDiagMes
    {
        ArgumentParseFailed,
        CalibrateSWOnModeChangeException,
        CalibrateSWOnModeChangeFailed,
        CalibratingEscape,
        CalibratingModeChangeFailed,
        CalibratingTimeoutElapsed,
        CommunicatingException,
        DisplayNotFound,
        EscapeCalibrateOffModeChangeException,
        EscapeCalibrateOffModeChangeFailed,
        GetDeviceListCount0,
        GetDeviceListFailed,
        MarkerImageLoadFailed,
        NormalModeChangeFailed,
        RegistryLoadFailed,
        RegistrySaveFailed,
        SerialCalibratedModeChangeFailed,
        TimeoutCalibrateOffModeChangeException,
        TimeoutCalibrateOffModeChangeFailed,
        /// <summary>
        /// This member has no counterpart in ResStrDiagCap, so this message has no matching caption
        /// identifier.
        /// </summary>
        TotalInternalException,
        UnknownCommunicateException,
        USBCalibratedModeChangeFailed,
    }


}

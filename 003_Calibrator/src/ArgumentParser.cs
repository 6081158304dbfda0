using System;
using Calibrator.Properties;

namespace Calibrator {

    /// <summary>
    /// Command parser class.
    /// </summary>
    public class ArgumentParser {

        /// <summary>
        /// Parsed option values. Clear() fills every field with -1 (UniqueID with ""), so any
        /// option never given keeps that value and can be told apart from a real one.
        /// </summary>
        private struct CalibrationSettings {

            public int X;
            public int Y;
            public int Width;
            public int Height;
            public int DeviceType;
            public int DeviceNo;
            public string UniqueID;

            /// <summary>
            /// Set fail safe value.
            /// </summary>
            public void Clear() {
                X = -1;
                Y = -1;
                Width = -1;
                Height = -1;
                DeviceType = -1;
                DeviceNo = -1;
                UniqueID = "";
            }

            /// <summary>
            /// Check argument values.
            /// </summary>
            /// <returns>If values are set flag as true, not is false.</returns>
            public bool ValueSafety() {
                // init value check
                if ((DeviceType != (int)GlobalCommon.DefaultValue.DeviceTypes.USB)
                    && (DeviceType != (int)GlobalCommon.DefaultValue.DeviceTypes.SERIAL)) {
                    // A missing or unrecognised /DEV: option leaves -1 here and fails.
                    return false;
                }

                // range check(no primaty)
                if (DeviceNo < 0 
                    || 4 <= DeviceNo) {
                    // Accepted device numbers are 0 to 3. The -1 left by a missing /ID: fails too,
                    // so /ID: is required.
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Calibrator setting value.
        /// </summary>
        private ArgumentParser.CalibrationSettings Settings;
        
        #region Public Methods

        /// <summary>
        /// X coordinate.
        /// </summary>
        public int X { get { return Settings.X; } }

        /// <summary>
        /// Y coordinate.
        /// </summary>
        public int Y { get { return Settings.Y; } }

        /// <summary>
        /// Width.
        /// </summary>
        public int Width { get { return Settings.Width; } }

        /// <summary>
        /// Height.
        /// </summary>
        public int Height { get { return Settings.Height; } }

        /// <summary>
        /// Check USB device or serial device.
        /// </summary>
        public bool TargetIsUSB { get { return Settings.DeviceType == (int)GlobalCommon.DefaultValue.DeviceTypes.USB; } }

        /// <summary>
        /// Target touch panel number.
        /// </summary>
        public int DeviceNo { get { return Settings.DeviceNo; } }

        /// <summary>
        /// Target touch panel Unique Identifer, no primary(variable length).
        /// </summary>
        public string UniqueID { get { return Settings.UniqueID; } }

        /// <summary>
        /// Initialize method.
        /// </summary>
        /// <returns>Used argument count.</returns>
        public int Initialize() {
            // Index 0 is the program path, so a length of 1 means no options were given and the
            // loop starts at 1.
            string[] cmdline = System.Environment.GetCommandLineArgs();
            int argIndex;

            // argument initialize
            Settings.Clear();
            if (cmdline.Length == 1) {
                return (int)GlobalCommon.DefaultValue.Results.NoArgument;
            }

            // assign value to item
            for (argIndex = 1; argIndex < cmdline.Length; argIndex++) {
                // Options may come in any order. A repeated option overwrites the earlier value.
                string arg = cmdline[argIndex];
                
                try {
                    // The five-character /DEV: test runs first, so an argument shorter than five
                    // characters, such as "/ID:" with no number, throws here and returns
                    // OutOfRangeArgument.
                    if (arg.Substring(0, 5).ToUpper() == "/DEV:") {
                        // Both prefix and value are compared case-insensitively, e.g. "/dev:usb"
                        // selects USB.
                        switch (arg.Substring(5).ToUpper()) {

                            // USB or Serial
                            case "USB":
                                Settings.DeviceType = (int)GlobalCommon.DefaultValue.DeviceTypes.USB;
                                break;
                            case "SERIAL":
                                Settings.DeviceType = (int)GlobalCommon.DefaultValue.DeviceTypes.SERIAL;
                                break;
                            default:
                                return (int)GlobalCommon.DefaultValue.Results.ArgumentNotFound;
                        }
                    } else if (arg.Substring(0, 4).ToUpper() == "/ID:") {

                        // device number
                        Settings.DeviceNo = int.Parse(arg.Substring(4));
                    } else if (arg.Substring(0, 5).ToUpper() == "/UID:") {

                        // unique indentification code
                        Settings.UniqueID = arg.Substring(5);
                    } else {
                        // Parsing stops at the first unrecognised argument and the remaining
                        // arguments are never read.
                        return (int)GlobalCommon.DefaultValue.Results.UnknownArgument;
                    }
                } catch(FormatException) {
                    // A non-numeric /ID: value lands here. A number outside int range raises
                    // OverflowException and returns OtherException instead.
                    return (int)GlobalCommon.DefaultValue.Results.InvalidArgumentFormat;
                } catch(ArgumentOutOfRangeException) {
                    return (int)GlobalCommon.DefaultValue.Results.OutOfRangeArgument;
                } catch(Exception) {
                    return (int)GlobalCommon.DefaultValue.Results.OtherException;
                }
            }

            // check fail safe
            if (!Settings.ValueSafety()) {
                return (int)GlobalCommon.DefaultValue.Results.SafetyCheckFailed;
            }

            // This is the number of options parsed. For example, "/DEV:USB /ID:0" gives a length
            // of 3, so the loop ends at 3 and this returns 2.
            return (argIndex - 1);
        }
        #endregion
    }

}

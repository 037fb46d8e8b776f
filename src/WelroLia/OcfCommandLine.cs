using SureCheck.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace WelroLia {
    using ValidationItemParameter = String[]; // [ValueType, ParameterName]

    /// <summary>
    /// Handle Run-time and Custom Protocol parameters
    /// </summary>
    public static class OcfCommandLine {
        #region Private Members
        /// <summary>
        /// Static field initializers run top to bottom, so args, processName and
        /// customProtocolParameters must stay above Valid and the option fields that read them.
        /// </summary>
        private static string[] args = Environment.GetCommandLineArgs();
        private static string processName = Process.GetCurrentProcess().ProcessName;
        private static string[] customProtocolParameters = GetCustomProtocolParameters();
        #endregion

        #region Valid Parameters
        /// <summary>
        /// Each entry pairs a value type with a parameter name. CustomProtocolParameterIsValid uses
        /// only the name, and GetUsageData prints both. This list must stay above Valid because
        /// computing Valid reads it.
        /// </summary>
        private static List<ValidationItemParameter> validParameters = new List<ValidationItemParameter>() {
            new [] {"bool",    "BatteryTest" },
            new [] {"bool",    "ShortDst" },
            new [] {"bool",    "FastSystemTests" },
            new [] {"bool",    "VideoMemoryFastCheckTest" },
            new [] {"bool",    "VideoExtendedMemoryCheckTest" },
            new [] {"bool",    "CpuStressComponentTest" },
            new [] {"bool",    "CpuStressComponentFastTest" },
            new [] {"bool",    "IrqWiredTest" },
            new [] {"bool",    "RomWiredTest" },
            new [] {"bool",    "IrqWifiTest" },
            new [] {"bool",    "RomWifiTest" },
            new [] {"bool",    "AcAdapterTest" },
            new [] {"bool",    "DiskReadVerifyTest" },
            new [] {"bool",    "EnableStateData" },
            new [] {"bool",    "SilentMode" },
            new [] {"bool",    "VerboseMode" },
            new [] {"int",     "LaunchPoint" },
            new [] {"string",  "Context" },
            new [] {"string",  "CountryCode" },
            new [] {"string",  "LanguageCode" },
            new [] {"string",  "SessionID" },
            new [] {"string",  "Source" }
        };
        #endregion

        #region Public Members
        /// <summary>
        /// Must be initialized before the option fields below, since each of them returns its
        /// default while Valid is false; declared after them, it would still be false when they
        /// run.
        /// </summary>
        public static bool Valid = IsValid();
        public static bool BatteryTest = GetBoolParameterValue("BatteryTest");
        public static bool EnableStateData = GetBoolParameterValue("EnableStateData");
        public static bool FastSystemTests = GetBoolParameterValue("FastSystemTests");
        public static bool ShortDst = GetBoolParameterValue("ShortDst");
        public static bool SilentMode = GetBoolParameterValue("SilentMode");
        public static bool VerboseMode = GetBoolParameterValue("VerboseMode");
        public static bool VideoMemoryFastCheckTest = GetBoolParameterValue("VideoMemoryFastCheckTest");
        public static bool VideoExtendedMemoryCheckTest = GetBoolParameterValue("VideoExtendedMemoryCheckTest");
        public static bool CpuStressComponentTest = GetBoolParameterValue("CpuStressComponentTest");
        public static bool CpuStressComponentFastTest = GetBoolParameterValue("CpuStressComponentFastTest");
        public static bool IrqWiredTest = GetBoolParameterValue("IrqWiredTest");
        public static bool RomWiredTest = GetBoolParameterValue("RomWiredTest");
        public static bool IrqWifiTest = GetBoolParameterValue("IrqWifiTest");
        public static bool RomWifiTest = GetBoolParameterValue("RomWifiTest");
        public static bool AcAdapterTest = GetBoolParameterValue("AcAdapterTest");
        public static bool DiskReadVerifyTest = GetBoolParameterValue("DiskReadVerifyTest");
        public static int LaunchPoint = GetIntegerParameterValue("LaunchPoint");
        public static string Context = GetStringParameterValue("Context");
        public static string CountryCode = GetStringParameterValue("CountryCode");
        public static string LanguageCode = GetStringParameterValue("LanguageCode");
        public static string SessionID = GetStringParameterValue("SessionID");
        public static string Source = GetStringParameterValue("Source");
        /// <summary>
        /// True when at least one test option is on; SilentMode, VerboseMode, EnableStateData and
        /// the int and string options do not count.
        /// </summary>
        public static bool TestsToRun = FastSystemTests ||
                                        BatteryTest ||
                                        ShortDst ||
                                        VideoMemoryFastCheckTest ||
                                        VideoExtendedMemoryCheckTest ||
                                        CpuStressComponentTest ||
                                        CpuStressComponentFastTest ||
                                        IrqWiredTest ||
                                        RomWiredTest ||
                                        IrqWifiTest ||
                                        RomWifiTest ||
                                        AcAdapterTest ||
                                        DiskReadVerifyTest;
        #endregion

        #region Private Methods
        /// <summary>
        /// Skips any argument containing the running process name, then judges the first argument
        /// that starts with the link prefix, with or without a slash before the question mark. With
        /// no such argument the result is false.
        /// </summary>
        private static bool IsValid() {
            // the OCF was started via Custom Protocol
            foreach (string arg in args) {
                if (arg.Contains(processName, StringComparison.OrdinalIgnoreCase)) {
                    // our executable file name is not used in the check
                    continue;
                }

                if (arg.StartsWith("dorlabex://ocf?", StringComparison.OrdinalIgnoreCase) ||
                    arg.StartsWith("dorlabex://ocf/?", StringComparison.OrdinalIgnoreCase)) {
                    return CustomProtocolParameterIsValid(arg);
                }
            }

            return false;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Builds help text: a header line, one "type : name" line per allowed parameter, then two
        /// example links.
        /// </summary>
        public static string[] GetUsageData() {
            List<string> usage = new List<string>();

            usage.Add("DORLABEX://OCF URL ---------------------------------");
            
            foreach (ValidationItemParameter param in validParameters) {
                usage.Add(string.Format(". {0} : {1}", param[0], param[1]));
            }

            usage.Add("Examples:");
            usage.Add("dorlabex://ocf?ShortDst=true&SilentMode=true&EnableStateData=true&VerboseMode=true&LaunchPoint=1&Context=IxtaRix&Source=IxtaRix&SessionID=1234");
            usage.Add("dorlabex://ocf?BatteryTest=true&SilentMode=false&EnableStateData=true&VerboseMode=false&LaunchPoint=1&Context=IxtaRix&Source=IxtaRix&SessionID=1234");

            return usage.ToArray();
        }

        private static bool GetBoolParameterValue(string param) {
            if (!Valid) {
                return false;
            }

            // A name=value piece wins. Its value is parsed as true or false in any case, and
            // anything else, such as BatteryTest=yes, gives false.
            string parameter = customProtocolParameters.FirstOrDefault(a => a.StartsWith($"{param}=", StringComparison.OrdinalIgnoreCase));

            if (parameter != null) {
                if (bool.TryParse(parameter.Substring(param.Length + 1), out bool value)) {
                    return value;
                } else {
                    return false;
                }
            }

            // Without a name=value piece, a piece that is the bare name, such as SilentMode,
            // counts as true.
            parameter = customProtocolParameters.FirstOrDefault(a => a.Equals(param, StringComparison.OrdinalIgnoreCase));

            if (parameter != null) {
                return true;
            }

            return false;
        }

        private static int GetIntegerParameterValue(string param) {
            if (!Valid) {
                return 0;
            }

            // A missing value and an unparseable one both give 0, so LaunchPoint=abc reads the
            // same as no LaunchPoint.
            string parameter = customProtocolParameters.FirstOrDefault(a => a.StartsWith(param + "=", StringComparison.OrdinalIgnoreCase));

            if (parameter != null) {
                if (int.TryParse(parameter.Substring(param.Length + 1), out int value)) {
                    return value;
                } else {
                    return 0;
                }
            }

            return 0;
        }

        private static string GetStringParameterValue(string param) {
            if (!Valid) {
                return string.Empty;
            }

            string parameter = customProtocolParameters.FirstOrDefault(a => a.StartsWith(param + "=", StringComparison.OrdinalIgnoreCase));

            if (parameter != null) {
                // Everything after the first equals sign is returned unchanged, so Source=a=b
                // yields a=b.
                return parameter.Substring(param.Length + 1);
            }

            return string.Empty;
        }

        /// <summary>
        /// Strips the prefix, one leading ? or /?, and one trailing slash, then splits on &amp;.
        /// For example ?ShortDst=true&amp;SilentMode=true/ becomes the pieces ShortDst=true and
        /// SilentMode=true. Without a link argument it returns an empty array.
        /// </summary>
        private static string[] GetCustomProtocolParameters() {
            string arg = args.FirstOrDefault(a => a.StartsWith("dorlabex://ocf", StringComparison.OrdinalIgnoreCase));

            if (string.IsNullOrEmpty(arg)) {
                return new string[0];
            }

            string ocf = arg.Substring("dorlabex://ocf".Length);

            if (ocf.StartsWith("?", StringComparison.OrdinalIgnoreCase)) {
                ocf = ocf.Substring(1);
            }

            if (ocf.StartsWith("/?", StringComparison.OrdinalIgnoreCase)) {
                ocf = ocf.Substring(2);
            }

            if (ocf.EndsWith("/")) {
                ocf = ocf.Remove(ocf.Length - 1);
            }

            // ^& is how we handle ampersand in the characters
            // remove the ^ so that it's not an issue
            ocf = ocf.Replace("^&", "&");
            
            // Escaped separators have just become plain ones, so ^& splits pieces exactly like &.
            return ocf.Split(new char[] { '&' });
        }

        /// <summary>
        /// Every piece must equal an allowed name or start with name=, ignoring case. A single
        /// unknown piece such as Foo=1 makes the whole link invalid. So does an empty piece, as
        /// from a doubled &amp; or a link with nothing after the question mark.
        /// </summary>
        private static bool CustomProtocolParameterIsValid(string arg) {
            if (!arg.StartsWith("dorlabex://ocf", StringComparison.OrdinalIgnoreCase)) {
                return false;
            }

            foreach (string p in customProtocolParameters) {
                if (!validParameters.Any(s => p.Equals(s[1], StringComparison.OrdinalIgnoreCase)) &&
                    !validParameters.Any(s => p.StartsWith(string.Format("{0}=", s[1]), StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }
            }

            return true;
        }
        #endregion
    }
}

/*
 * Sorts saved test history records by test id and, for battery and storage-check results, writes
 * informational entries to the event log source named by recordLogname. ProcessRecord is the
 * single entry point. It passes each record to a per-test method, which turns the record's
 * metadata back into compact JSON, checks that the text holds the expected metadata type name, and
 * deserializes it into a model. Both the JSON and the model then go on to the checks, so every
 * warning carries the raw result text. All members are static and each log write creates its own
 * EventLogger, so calls share no state.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SureCheck.Common;
using SureCheck.Models;
using System;
using System.Globalization;
using System.Linq;
using ToolFrameworkPackage;

namespace WelroLia {
    /// <summary>
    /// singleton processing class
    /// </summary>
    public class MonitoringProcessor {
        #region Static Members
        /// <summary>
        /// Event log source used for every entry written here, both the warnings and the exception
        /// message in ProcessRecord.
        /// </summary>
        private static string recordLogname = "HP Diagnostics";
        /// <summary>
        /// ProcessRecord ignores records whose Id matches neither of these two ids.
        /// </summary>
        private static Guid batteryStatusTestId = new Guid("B088469F-B159-4D7E-B4F9-0F1ED77A95AA");
        private static Guid smartCheckTestId = new Guid("94B6E0D7-9193-4478-95EE-63C68953E262");
        #endregion

        public MonitoringProcessor() { }

        #region Static Methods
        /// <summary>
        /// Processes the given history record and creates event log entries for "bad" records
        /// </summary>
        /// <param name="record">history record from no platform UI</param>
        public static void ProcessRecord(HistoryRecord record) {
            try {
                if (record.Id == batteryStatusTestId) {
                    // battery status test
                    ProcessBatteryStatus(record);
                } else if (record.Id == smartCheckTestId) {
                    // smart storage check
                    ProcessSmartCheck(record);
                }
            } catch (Exception ex) {
                // An exception reaching this point is logged as an error with event id 418 instead
                // of being rethrown.
                var logger = new EventLogger(recordLogname);

                logger.Error("Notification", 418L, string.Format("Monitoring Exception: {0}", ex.Message));
            }
        }

        private static void ProcessBatteryStatus(HistoryRecord record) {
            // Any failure in here, such as malformed JSON or a null detail list hit during the
            // checks, is passed on to ProcessRecord's handler, which logs it.
            JObject jRecord = record?.MetaData;

            if (jRecord == null) {
                return;
            }

            string json = jRecord.ToString(Formatting.None);

            if (string.IsNullOrEmpty(json)) {
                return;
            }

            // A cheap text check before deserializing, so metadata from another kind of result
            // is skipped rather than mapped onto the battery model.
            if (!json.Contains("WelroLia.BatteryDumpMetaData")) {
                return;
            }

            BatteryDumpMetaDataModel model = FromJson<BatteryDumpMetaDataModel>(json);

            if (model == null) {
                return;
            }

            // The compact JSON is passed along so that each log entry includes the full
            // metadata.
            ProcessBatteryDumpMetaDataModel(json, model);
        }

        private static void ProcessSmartCheck(HistoryRecord record) {
            JObject jRecord = record?.MetaData;

            if (jRecord == null) {
                return;
            }

            string json = jRecord.ToString(Formatting.None);

            if (string.IsNullOrEmpty(json)) {
                return;
            }

            // The same text check as the battery path, here for the storage-check metadata
            // type name.
            if (!json.Contains("WelroLia.WinDSTMetaData")) {
                return;
            }

            WinDSTMetaDataModel model = FromJson<WinDSTMetaDataModel>(json);

            if (model == null) {
                return;
            }

            ProcessWinDSTMetaData(json, model);
        }

        private static void ProcessBatteryDumpMetaDataModel(string json, BatteryDumpMetaDataModel batteryDump) {
            // Integer percentage of remaining capacity. A last full charge of 2400 against a
            // design of 5000 gives 240000 / 5000 = 48, below 50, so a warning is logged; 2500
            // gives exactly 50 and does not. DesignCapacity must be positive to avoid dividing by
            // zero, and one qualifying battery is enough.
            bool hasLowCapacity = batteryDump.BatteryDumpDetailsList.Any(d => {
                return d.data != null && d.data.DesignCapacity > 0 && d.data.LastFullChargeCapacity >= 0 && ((d.data.LastFullChargeCapacity * 100) / d.data.DesignCapacity) < 50;
            });

            if (hasLowCapacity) {
                NotifyBatteryIssue(json, EventLoggerInstanceId.BatteryStatusError, "Charge < 50%");
            }

            // Commercial notebooks are checked for the charge-management value from GetBHM, and
            // other families for the ABO and BCF settings, so one record never gets warnings from
            // both groups.
            if (SystemIsCommercialNoteBook()) {
                // battery health manager test
                bool hasBHM1 = batteryDump.BatteryDumpDetailsList.Any(d => GetBHM(d.data) == 1);

                if (hasBHM1) {
                    NotifyBatteryIssue(json, EventLoggerInstanceId.BHM1, "Let HP Manage My Battery Charging");
                }

                // maximize battery health test
                bool hasBHM2 = batteryDump.BatteryDumpDetailsList.Any(d => GetBHM(d.data) == 2);

                if (hasBHM2) {
                    NotifyBatteryIssue(json, EventLoggerInstanceId.BHM2, "Maximize my battery health");

                    return;
                }
            } else {
                // abo - adaptive battery optimizer
                bool hasABO = batteryDump.BatteryDumpDetailsList.Any(d => {
                    // Only the text Disabled, in any case, raises this warning; a missing or empty
                    // ABO value does not.
                    return d.data != null && !string.IsNullOrEmpty(d.data.ABO) && d.data.ABO.Equals("Disabled", StringComparison.CurrentCultureIgnoreCase);
                });

                if (hasABO) {
                    NotifyBatteryIssue(json, EventLoggerInstanceId.ABO, "User has disabled Adaptive Battery Optimizer feature in BIOS");
                }

                // battery charge factor
                bool hasBCF = batteryDump.BatteryDumpDetailsList.Any(d => {
                    // BCF is compared as text, so only the exact string 100 triggers the warning.
                    return d.data != null && !string.IsNullOrEmpty(d.data.BCF) && d.data.BCF.Equals("100", StringComparison.CurrentCultureIgnoreCase);
                });

                if (hasBCF) {
                    NotifyBatteryIssue(json, EventLoggerInstanceId.BCF, "The battery charges up to 100%");
                }
            }
        }

        private static bool SystemIsCommercialNoteBook() {
            return SystemInfo.Instance.SystemInformation.FamilyType == FamilyTypeEnumerator.CommercialNoteBook;
        }

        /// <summary>
        /// Returns -1 unless BHM trims to exactly 0 and the serial number splits on a single space
        /// into exactly two parts, the second a year/month/day date. Otherwise the age of that date
        /// selects 1 or 2.
        /// </summary>
        private static int GetBHM(BatteryDataModel bdm) {
            int bhm_notChanged = -1;

            if (bdm == null || string.IsNullOrEmpty(bdm.BHM) || string.IsNullOrEmpty(bdm.SerialNumber)) return bhm_notChanged;

            if (!bdm.BHM.Trim().Equals("0", StringComparison.OrdinalIgnoreCase)) return bhm_notChanged;

            string[] serialNumberParts = bdm.SerialNumber.Trim().Split(new char[] { ' ' });

            if (serialNumberParts.Length != 2) return bhm_notChanged;

            DateTime result;

            if (!DateTime.TryParseExact(serialNumberParts[1], "yyyy'/'MM'/'dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out result)) return bhm_notChanged;

            const int daysForBHM2 = 365;

            // Whole days from the parsed date to the local clock. 200 days gives 1, while 365 or
            // 400 days gives 2. A date after today gives a negative count, which also yields 2.
            int days = (DateTime.Now - result).Days;

            return (days < 0) || (days >= daysForBHM2) ? 2 : 1; // less than 365 -> 1, 365 or more -> 2
        }

        private static void ProcessWinDSTMetaData(string json, WinDSTMetaDataModel metadataObj) {
            // Only an explicit Failed result is logged; every other outcome writes nothing.
            if (metadataObj.Result == ResultMetaDataModel.ETestResultModel.Failed) {
                NotifyStorageIssue(json);
            }
        }

        private static void NotifyBatteryIssue(string json, EventLoggerInstanceId eventId, string reason) {
            var logger = new EventLogger(recordLogname);

            // The enum value becomes the numeric event id, so each battery condition is logged
            // under its own id, with the reason text and JSON passed alongside.
            logger.Information("BatteryStatusTest", (long)eventId, "BatteryStatusError", reason, json);
        }

        private static void NotifyStorageIssue(string json) {
            var logger = new EventLogger(recordLogname);

            // Storage failures use the fixed event id SmartCheckError, beside the 418 used for
            // processing errors.
            logger.Information("SmartCheckTest", (long)EventLoggerInstanceId.SmartCheckError, "SmartCheckError", json);
        }

        private static string AsJson(object o) {
            return JsonConvert.SerializeObject(o);
        }

        private static T FromJson<T>(string json) {
            return JsonConvert.DeserializeObject<T>(json);
        }
        #endregion
    }
}

/*
 * Feeds MonitoringProcessor.ProcessRecord battery and storage history records built as JSON
 * metadata, then reads the HP Diagnostics log back to see which event ids it wrote. Process counts
 * the log before and after each call, so entries left by earlier tests in the shared store don't
 * matter. xUnit disposes each test's instance after it runs, so Dispose puts the family type back
 * to Other after the commercial notebook test.
 */
using Newtonsoft.Json.Linq;
using SureCheck.Common;
using SureCheck.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using WelroLia;
using Xunit;

namespace SureCheck.Tests
{
    public class MonitoringProcessorTests : IDisposable
    {
        private static readonly Guid batteryStatusTestId = new Guid("B088469F-B159-4D7E-B4F9-0F1ED77A95AA");
        private static readonly Guid smartCheckTestId = new Guid("94B6E0D7-9193-4478-95EE-63C68953E262");

        public void Dispose()
        {
            SystemInfo.Instance.SystemInformation.FamilyType = FamilyTypeEnumerator.Other;
        }

        /// <summary>
        /// The query "*" carries no EventData filter, so every entry of the log comes back, in the
        /// order written.
        /// </summary>
        private static List<EventRecord> ReadLog()
        {
            var records = new List<EventRecord>();
            var reader = new EventLogReader(new EventLogQuery("HP Diagnostics", PathType.LogName, "*"));
            for (var record = reader.ReadEvent(); record != null; record = reader.ReadEvent())
            {
                records.Add(record);
            }
            return records;
        }

        /// <summary>Processes the record and returns the ids of the entries it logged.</summary>
        private static List<int> Process(HistoryRecord record)
        {
            // The new entries are the ones past this count. Tests run one at a time, so nothing
            // else writes between the two reads.
            var before = ReadLog().Count;
            MonitoringProcessor.ProcessRecord(record);
            return ReadLog().GetRange(before, ReadLog().Count - before).ConvertAll(r => r.Id);
        }

        private static HistoryRecord Battery(int lastFullCharge, string abo, string bcf, string bhm, string serialNumber)
        {
            return new HistoryRecord
            {
                Id = batteryStatusTestId,
                MetaData = JObject.FromObject(new Dictionary<string, object>
                {
                    ["$type"] = "WelroLia.BatteryDumpMetaData, WelroLia",
                    ["BatteryDumpDetailsList"] = new[]
                    {
                        new { data = new { DesignCapacity = 5000, LastFullChargeCapacity = lastFullCharge, ABO = abo, BCF = bcf, BHM = bhm, SerialNumber = serialNumber } }
                    }
                })
            };
        }

        private static HistoryRecord Storage(Guid id, string result)
        {
            return new HistoryRecord
            {
                Id = id,
                MetaData = JObject.FromObject(new Dictionary<string, object> { ["$type"] = "WelroLia.WinDSTMetaData, WelroLia", ["Result"] = result })
            };
        }

        [Fact]
        public void ABatteryUnderHalfItsDesignCapacityIsLogged()
        {
            // 2400 is under half of 5000 (2500) and logs 410. Exactly 2500 logs nothing.
            Assert.Equal(new List<int> { 410 }, Process(Battery(2400, "Enabled", "80", "1", "X 2026/10/01")));
            Assert.Empty(Process(Battery(2500, "Enabled", "80", "1", "X 2026/10/01")));
        }

        [Fact]
        public void BatteryHealthManagerByTheBatteryAgeOnCommercialNotebooks()
        {
            SystemInfo.Instance.SystemInformation.FamilyType = FamilyTypeEnumerator.CommercialNoteBook;
            // One date is 200 days old and one is 400 days old, so the battery is under a year old
            // in one case and over a year old in the other.
            var recent = DateTime.Now.AddDays(-200).ToString("yyyy'/'MM'/'dd");
            var old = DateTime.Now.AddDays(-400).ToString("yyyy'/'MM'/'dd");

            // On a commercial notebook, the disabled ABO and the BCF of 100 add no entries. Only
            // the BHM entry appears, and a padded " 0 " counts like "0".
            Assert.Equal(new List<int> { 411 }, Process(Battery(5000, "Disabled", "100", "0", "X " + recent)));
            Assert.Equal(new List<int> { 412 }, Process(Battery(5000, "Disabled", "100", " 0 ", "X " + old)));
            // This serial has a hyphen instead of a space before the date, and this record logs
            // nothing.
            Assert.Empty(Process(Battery(5000, null, null, "0", "X-" + old)));
        }

        [Fact]
        public void AdaptiveOptimizerAndChargeFactorOnOtherFamilies()
        {
            // On the Other family, a lower-case "disabled" ABO and a BCF of 100 log 413 and then
            // 414. BHM 0 adds nothing here.
            Assert.Equal(new List<int> { 413, 414 }, Process(Battery(5000, "disabled", "100", "0", "X 2020/01/01")));
        }

        [Fact]
        public void OnlyAFailedStorageCheckIsLogged()
        {
            // A Failed result logs 419 only under the storage test's id. A Passed result, or a
            // Failed one under a new id, logs nothing.
            Assert.Equal(new List<int> { 419 }, Process(Storage(smartCheckTestId, "Failed")));
            Assert.Empty(Process(Storage(smartCheckTestId, "Passed")));
            Assert.Empty(Process(Storage(Guid.NewGuid(), "Failed")));
        }

        [Fact]
        public void AFailureInProcessRecordIsLoggedAsAnError()
        {
            var before = ReadLog().Count;
            // A null record makes ProcessRecord fail internally, and it logs the failure instead
            // of throwing. Level 2 is the level the event logger's Error writes.
            MonitoringProcessor.ProcessRecord(null);

            var error = Assert.Single(ReadLog().GetRange(before, ReadLog().Count - before));
            Assert.Equal((418, "Notification", (byte?)2), (error.Id, error.ProviderName, error.Level));
        }
    }
}

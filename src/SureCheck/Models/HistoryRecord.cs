/*
 * A saved test result and the metadata models that MonitoringProcessor reads from it.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace SureCheck.Models
{
    public class HistoryRecord
    {
        /// <summary>The id of the test that produced the record.</summary>
        public Guid Id { get; set; }
        public JObject MetaData { get; set; }
    }

    public class BatteryDumpMetaDataModel
    {
        public List<BatteryDumpDetailsModel> BatteryDumpDetailsList { get; set; }
    }

    public class BatteryDumpDetailsModel
    {
        public BatteryDataModel data { get; set; }
    }

    public class BatteryDataModel
    {
        public int DesignCapacity { get; set; }
        public int LastFullChargeCapacity { get; set; }
        /// <summary>Adaptive Battery Optimizer state, such as Enabled or Disabled.</summary>
        public string ABO { get; set; }
        /// <summary>Battery charge factor, the percentage the battery charges up to.</summary>
        public string BCF { get; set; }
        /// <summary>Battery health manager setting.</summary>
        public string BHM { get; set; }
        /// <summary>The serial number, then a space and the yyyy/MM/dd manufacturing date.</summary>
        public string SerialNumber { get; set; }
    }

    public class WinDSTMetaDataModel
    {
        public ResultMetaDataModel.ETestResultModel Result { get; set; }
    }

    public class ResultMetaDataModel
    {
        public enum ETestResultModel
        {
            NotRun,
            Passed,
            Failed
        }
    }
}

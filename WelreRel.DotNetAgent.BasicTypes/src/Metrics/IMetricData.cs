using System;
using WelreRel.DotNetAgent.BasicTypes.JSON;


namespace WelreRel.DotNetAgent.BasicTypes.Metrics
{
    /// <summary>
    /// The common contract for metric data. Check HasData before sending, and call ResetData after
    /// each report.
    /// </summary>
    public interface IMetricData : IJSONWriter
    {
        /// <summary>
        /// Returns or set the name which is to be used during creation of Json's
        /// while sending to the server
        /// </summary>
        string DisplayName { get; set; }

        /// <summary>
        /// Flag to determine whether the metric data is empty or not
        /// </summary>
        bool HasData { get; }

        /// <summary>
        /// Records a value in the metric data
        /// </summary>
        void RecordData(Int64 value);

        /// <summary>
        /// Resets all the data within the MetricData
        /// </summary>
        void ResetData();
    }
}

/*
 * Response-time data with total, minimum, maximum and count. RecordResponseTime takes one sample,
 * while UpdateMetricData takes precomputed values or another instance.
 */
using System;
using WelreRel.DotNetAgent.BasicTypes.JSON;

namespace WelreRel.DotNetAgent.BasicTypes.Metrics
{
    public interface IResponseTimeMetricData : IMetricData , IJSONWriter
    {
        Int64 ResponseTime { get; }
        Int64 MinResponseTime { get; }
        Int64 MaxResponseTime { get; }
        Int64 Count { get; }
        void RecordResponseTime(Int64 responseTime);
        void UpdateMetricData(Int64 responseTime, Int64 min , Int64 max , Int64 count);
        void UpdateMetricData(IResponseTimeMetricData metricData);
    }
}

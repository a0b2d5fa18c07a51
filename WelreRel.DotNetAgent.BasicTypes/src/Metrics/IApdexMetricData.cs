/*
 * Apdex data layered on response-time data: satisfied, tolerating and frustrated counts plus an
 * apdex score. UpdateMetricData takes every value at once, or another instance.
 */
using System;
using WelreRel.DotNetAgent.BasicTypes.JSON;

namespace WelreRel.DotNetAgent.BasicTypes.Metrics
{
    public interface IApdexMetricData : IResponseTimeMetricData, IMetricData , IJSONWriter
    {
        Int32 Satisfied { get; }
        Int32 Toleration { get; }
        Int32 Frustrated { get; }
        float Apdex { get; }
        void UpdateMetricData(Int32 s, Int32 t, Int32 f, float a, Int64 responseTime, Int64 min, Int64 max, Int64 count);
        void UpdateMetricData(IApdexMetricData metricData);
    }
}

/*
 * Creates apdex or response-time metric data under a display name.
 */
using System;

namespace WelreRel.DotNetAgent.BasicTypes.Metrics
{
    public interface IMetricDataFactory
    {
        IMetricData CreateApdexMetricData(String displayName);
        IMetricData CreateResponseTimeMetricData(String displayName);
    }
}

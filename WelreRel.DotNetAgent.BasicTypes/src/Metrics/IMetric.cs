/*
 * A metric pairs a name holder with its data and writes itself as JSON.
 */
using WelreRel.DotNetAgent.BasicTypes.JSON;

namespace WelreRel.DotNetAgent.BasicTypes.Metrics
{
    public interface IMetric : IJSONWriter
    {
        IMetricNameHolder MetricName { get; }
        IMetricData MetricData { get; }
    }
}

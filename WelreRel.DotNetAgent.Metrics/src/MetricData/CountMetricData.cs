/*
 * Declares an empty metric data type with no state or behavior.
 */
namespace WelreRel.DotNetAgent.Metrics.MetricData
{
    public class CountMetricData
    {
        public CountMetricData()
        {
        }
    }
}

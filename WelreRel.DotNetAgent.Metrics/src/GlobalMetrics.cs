/*
 * Holds one process-wide apdex metric and one response-time metric, each created on the first read
 * of its property. Creation goes through Interlocked.CompareExchange against null, so the field is
 * written only while it is still null, and every caller then returns whatever the field holds.
 * These metrics are built directly with Metric and never pass through MetricsManager, so they sit
 * outside its stores and its size limit.
 */
using System.Threading;
using WelreRel.DotNetAgent.BasicTypes.Metrics;
using WelreRel.DotNetAgent.Metrics.MetricData;

namespace WelreRel.DotNetAgent.Metrics
{
    /// <summary>
    /// Lazily built process-wide metrics in the namespace I_METRIC_NAMESPACE. Racing threads may
    /// each build one, but only the first stored is kept and returned to all of them.
    /// </summary>
    public class GlobalMetrics
    {
        static GlobalMetrics globalMetric;
        IMetric i_apdexMetric;
        IMetric i_response_time;
        GlobalMetrics()
        {

        }

        public static GlobalMetrics Instance
        {
            get
            {
                if (globalMetric == null)
                {
                    Interlocked.CompareExchange(ref globalMetric, new GlobalMetrics(), null);
                }
                return globalMetric;
            }
        }

        public IMetric I_APDEX
        {
            get
            {
                if (i_apdexMetric == null)
                {
                    // The apdex data starts with the threshold of 3000 that ApdexMetricData's
                    // constructor sets.
                    Interlocked.CompareExchange(ref i_apdexMetric, new Metric(new MetricNameHolder(MetricConstants.I_METRIC_NAMESPACE, MetricConstants.APDEX), new ApdexMetricData()), null);
                }
                return i_apdexMetric;
            }
        }


        public IMetric I_RESPONSE_TIME
        {
            get
            {
                if (i_response_time == null)
                {
                    Interlocked.CompareExchange(ref i_response_time, new Metric(new MetricNameHolder(MetricConstants.I_METRIC_NAMESPACE,MetricConstants.TIME),new ResponseTimeMetricData()), null);
                }
                return i_response_time;
            }
        }
    }
}

using WelreRel.DotNetAgent.BasicTypes.Metrics;
using WelreRel.DotNetAgent.Metrics.MetricData;

namespace WelreRel.DotNetAgent.Metrics
{
    /// <summary>
    /// Lazily built process-wide metrics in the namespace I_METRIC_NAMESPACE. Creation is not
    /// locked, so racing threads may build separate instances.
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
                    globalMetric = new GlobalMetrics();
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
                    // The object is created directly, not through the factory, so DisplayName
                    // stays unset.
                    i_apdexMetric = new Metric(new MetricNameHolder(MetricConstants.I_METRIC_NAMESPACE, MetricConstants.APDEX), new ApdexMetricData());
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
                    i_response_time = new Metric(new MetricNameHolder(MetricConstants.I_METRIC_NAMESPACE,MetricConstants.TIME),new ResponseTimeMetricData());
                }
                return i_response_time;
            }
        }
    }
}

/*
 * Metric store that is also an IAgentCommunicator, so its contents can be turned into protocol
 * writers for sending. It keeps general metrics and a separate apdex list with their counts, and
 * builds data through a metric data factory.
 */
using System;
using System.Collections.Generic;
using WelreRel.DotNetAgent.BasicTypes.Metrics;
using WelreRel.DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.BasicTypes.Communication;
using System.Collections;
using WelreRel.DotNetAgent.BasicTypes.Protocol;

namespace WelreRel.DotNetAgent.BasicTypes.Managers
{
    public interface IMetricManager : IAgentCommunicator
    {
        IList<IMetric> Metrics { get; }
        IList<IMetric> MetricsForApdex { get; }
        IMetricDataFactory MetricDataFactory { get; }
        Int32 MetricsCount { get; }
        Int32 MetricsForApdexCount { get; }
        /// <summary>
        /// Three lookups: by namespace and name, by name holder, or from an existing metric. Each
        /// also receives the agent configuration.
        /// </summary>
        IMetric GetMetric(string nameSpace, string name, IMetricData metricData, IAgentConfig config);
        IMetric GetMetric(IMetricNameHolder metricName, IMetricData metricData, IAgentConfig config);
        IMetric GetMetric(IMetric metric, IAgentConfig config);
        IMetric UpdateMetric(IMetricNameHolder metricName, IMetricData metricData , IAgentConfig config);
        /// <summary>
        /// Returns protocol writers for output, alongside the Communicate method inherited from
        /// IAgentCommunicator.
        /// </summary>
        List<IProtocolWriter> GetMetricsToSend();
    }
}

/*
 * Builds empty response-time or apdex data and stamps it with the given display name, which
 * objects built directly, as in GlobalMetrics, lack; the JSON converter and the overflow marker
 * use it.
 */
using System;
using WelreRel.DotNetAgent.BasicTypes.Metrics;
using WelreRel.DotNetAgent.Metrics.MetricData;

namespace WelreRel.DotNetAgent.Metrics.MetricData
{
	/// <summary>
	/// Sets the display name that distinguishes data kinds at creation time.
	/// </summary>
	public class MetricDataFactory : IMetricDataFactory
	{
		public IMetricData CreateResponseTimeMetricData (String displayName)
		{
			IResponseTimeMetricData metricData = new ResponseTimeMetricData ();
			metricData.DisplayName = displayName;
			return metricData;
		}

		public IMetricData CreateApdexMetricData (String displayName)
		{
			// The new data starts with the constructor's default threshold of 3000.
			IApdexMetricData metricData = new ApdexMetricData ();
			metricData.DisplayName = displayName;
			return metricData;
		}
	}
}

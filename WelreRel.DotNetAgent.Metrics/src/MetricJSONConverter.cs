/*
 * Rebuilds metrics from a JSON payload and merges them into whichever metrics manager is active at
 * the time of the call. Each entry yields a name holder and a freshly created data object filled
 * from the parsed values. UpdateMetric on the manager then either stores that object as a new
 * metric or adds its figures to the existing one.
 */
using System;
using System.Collections;
using WelreRel.DotNetAgent.BasicTypes.Managers;
using WelreRel.DotNetAgent.BasicTypes.Metrics;
using WelreRel.DotNetAgent.JSONAdaptor;
using WelreRel.DotNetAgent.Metrics.MetricData;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.BasicTypes.Config;

namespace WelreRel.DotNetAgent.Metrics
{
	public class MetricJSONConverter
	{
		/**
		* Converts the received JSON into metric data.
    	* Create a metric, get data from Metric Data Factory, update and add the metric to manager
    	* */
		public void ConvertToMetric (String json, IAgentConfig config)
		{
			AgentLogger.Instance.Log.DebugFormat ("json data to convert {0}", json);
			// Expects an array whose third element is a list of [ {ns, name}, values ] pairs. If
			// the payload or an element has another shape, the as casts give null and the indexing
			// throws, since this method has no catch.
			var payload = JSONFormatter.Instance.ToObject (json) as ArrayList;
			var metricDataWithType = payload [2] as ArrayList;
			var metricManager = MetricsController.ActiveMetricManager;
			AgentLogger.Instance.Log.DebugFormat ("BEFORE update Metric count: {0}, metric for apdex count: {1}", metricManager.MetricsCount.ToString (), metricManager.MetricsForApdexCount.ToString ());
			foreach (var entry in metricDataWithType) {
				var nameAndValues = entry as ArrayList;
				var nameDict = nameAndValues [0] as Hashtable;
				var values = nameAndValues [1] as ArrayList;

				var metricName = new MetricNameHolder ((string)nameDict ["ns"], (string)nameDict ["name"]);

				IMetricData mdata = null;
				// Only the name decides the branch. An apdex entry must carry eight values and any
				// other entry four, read in the order the data classes write them.
				if (metricName.Name == MetricConstants.APDEX) {
					mdata = metricManager.MetricDataFactory.CreateApdexMetricData (MetricConstants.APDEX);
					((IApdexMetricData)mdata).UpdateMetricData (
						//values: rt, minrt, maxrt, count, apdex, s, t, f
						Convert.ToInt32 (values [5]),
						Convert.ToInt32 (values [6]),
						Convert.ToInt32 (values [7]),
						(float)Convert.ToDouble (values [4]),
						Convert.ToInt64 (values [0]),
						Convert.ToInt64 (values [1]),
						Convert.ToInt64 (values [2]),
						Convert.ToInt64 (values [3]));
				} else {
					mdata = metricManager.MetricDataFactory.CreateResponseTimeMetricData (MetricConstants.TIME);
					((IResponseTimeMetricData)mdata).UpdateMetricData (
						Convert.ToInt64 (values [0]),
						Convert.ToInt64 (values [1]),
						Convert.ToInt64 (values [2]),
						Convert.ToInt64 (values [3]));
				}
				AgentLogger.Instance.Log.DebugFormat ("MetricData after conversion {0}", mdata.ToString ());
				metricManager.UpdateMetric (metricName, mdata, config);
				AgentLogger.Instance.Log.DebugFormat ("AFTER update Metric count: {0}, metric for apdex count: {1}", metricManager.MetricsCount.ToString (), metricManager.MetricsForApdexCount.ToString ());
			}
		}
	}
}

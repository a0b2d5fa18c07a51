/*
 * Pairs a metric's name holder with its data object and emits the pair as a two-item unit, name
 * first and data second. Write serializes each half into its own string and passes the two strings
 * to JSONFormatter as one list. AddJSONObject instead appends the pair as a nested list of raw
 * objects to a list the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.IO;

using WelreRel.DotNetAgent.Metrics.MetricData;
using WelreRel.DotNetAgent.BasicTypes.Metrics;
using WelreRel.DotNetAgent.BasicTypes.JSON;
using WelreRel.DotNetAgent.BasicTypes.Protocol;
using WelreRel.DotNetAgent.JSONAdaptor;
using WelreRel.DotNetAgent.Logging;

namespace WelreRel.DotNetAgent.Metrics
{
	public class Metric : IMetric
	{
		public Metric (IMetricNameHolder metricName, IMetricData metricData)
		{
			MetricName = metricName;
			MetricData = metricData;
		}

		public IMetricNameHolder MetricName {
			get;
			protected set;
		}

		public IMetricData MetricData {
			get; 
			protected set;
		}

		/**
		 * write name and value as a JSON array of their serialized forms.
		 * 
		 * */
		public void Write (System.IO.TextWriter writer)
		{
			// Any failure from the name, the data or the formatter is logged by message and
			// swallowed, so the writer may receive nothing for this metric.
			try {
            StringWriter metricNamewriterString = new StringWriter ();
            MetricName.Write (metricNamewriterString);
            StringWriter metricWriterString = new StringWriter ();
            MetricData.Write (metricWriterString);
            List<string> dict = new List<string> ();
            dict.Add (metricNamewriterString.ToString ());
            dict.Add (metricWriterString.ToString ());
            writer.Write (JSONFormatter.Instance.ToJSON (dict));
			} catch (Exception e) {
				AgentLogger.Instance.Log.Error (e.Message);
			}
		}

		public void AddJSONObject (IList<object> jsonList)
		{
			List<object> array = new List<object> ();
			MetricName.AddJSONObject (array);
			MetricData.AddJSONObject (array);
			jsonList.Add (array);
		}
	}
}

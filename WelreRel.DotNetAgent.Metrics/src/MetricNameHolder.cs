/*
 * Identifies a metric by namespace and name, and writes it as a JSON object with keys "ns" and
 * "name", the same keys MetricJSONConverter reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;

using WelreRel.DotNetAgent.JSONAdaptor;
using WelreRel.DotNetAgent.BasicTypes.Metrics;
using WelreRel.DotNetAgent.BasicTypes.JSON;
using WelreRel.DotNetAgent.BasicTypes.Protocol;
using WelreRel.DotNetAgent.Logging;

namespace WelreRel.DotNetAgent.Metrics
{
	public class MetricNameHolder : IMetricNameHolder
	{
		public MetricNameHolder (string nameSpace, string name)
		{
			NameSpace = nameSpace;
			Name = name;
		}

		public string NameSpace { get; set; }

		public string Name { get; set; }

		public void Write (System.IO.TextWriter writer)
		{
			Dictionary<string, string> dict = new Dictionary<string, string> ();
			dict ["ns"] = NameSpace;
			dict ["name"] = Name;
			try {
				writer.Write (JSONFormatter.Instance.ToJSON (dict));
			} catch (Exception e) {
				AgentLogger.Instance.Log.Error (e.Message);
			}
		}

		public override string  ToString ()
		{
			// MetricsManager uses this text as the key of its non-apdex store, so holders with
			// equal name and namespace share one entry; name db and namespace x give "db,x".
			return Name + "," + NameSpace;
		}

		public void AddJSONObject (IList<object> jsonList)
		{
			Dictionary<string, object> dict = new Dictionary<string, object> ();

			dict ["ns"] = NameSpace;
			dict ["name"] = Name;

			jsonList.Add (dict);
		}

		public override int GetHashCode ()
		{
			return NameSpace.GetHashCode () ^ Name.GetHashCode ();
		}
		
		public void ReadJSON (string json)
		{
			JSONFormatter.Instance.ToObject (json);
		}
	}
}

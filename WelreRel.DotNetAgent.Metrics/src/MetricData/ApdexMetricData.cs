/*
 * Extends response-time aggregation with apdex buckets. Each recorded time is also classed as
 * satisfied, tolerating or frustrated against ApdexT. The score is derived from these counts on
 * every read rather than stored. Merging through UpdateMetricData adds both the base aggregates
 * and the three counts, so a stored entry can absorb data parsed from JSON or built elsewhere.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using WelreRel.DotNetAgent.BasicTypes.JSON;
using WelreRel.DotNetAgent.BasicTypes.Metrics;
using WelreRel.DotNetAgent.JSONAdaptor;
using WelreRel.DotNetAgent.Logging;

namespace WelreRel.DotNetAgent.Metrics.MetricData
{
	public class ApdexMetricData : ResponseTimeMetricData, IApdexMetricData
	{	
        public ApdexMetricData() : base()
        {
			ApdexT = 3000;
        }
		public float ApdexT {
			get;
			set;
		}

		public int Satisfied {
			get;
			protected set;
		}

		public int Toleration {
			get;
			protected set;
		}

		public int Frustrated {
			get;
			protected set;
		}

		public float Apdex {
			get {
				// Worked case: S=3, T=2, F=1 and Count=6 give (3 + 2/2)/6 ≈ 0.667. The divisor 2f
				// keeps an odd tolerating count from being truncated. With Count 0 the division is
				// 0/0 and yields NaN, which is why HasData requires a positive Count.
				return (Satisfied + Toleration / 2f) / Count;
			}
		}
		public override bool HasData {
			get {
				return Count > 0;
			}
		} 
		
		public override void RecordData (long value)
		{
			base.RecordData (value);
			// With ApdexT 3000, a value of 3000 is satisfied, 3001 to 12000 is tolerating, and
			// 12001 is frustrated.
			if (value <= ApdexT) {
				Satisfied += 1;
			} else if (value > 4 * ApdexT) {
				Frustrated += 1;
			} else {
				Toleration += 1;
			}
			AgentLogger.Instance.Log.DebugFormat ("Apdex = {0}, Satisfied = {1}, Frustrated {2}, Toleration {3}", Apdex, Satisfied, Frustrated, Toleration);
		}

		public override void ResetData ()
		{
			base.ResetData ();
			Count = Satisfied = Toleration = Frustrated = 0;
		}

		public override void Write (TextWriter writer)
		{
			List<object> list = new List<object> ();

			// The field order here matches AddJSONObject and the indices MetricJSONConverter reads
			// back: rt, min, max, count, apdex, S, T, F.
			list.Add (ResponseTime);
			list.Add (MinResponseTime);
			list.Add (MaxResponseTime);
			list.Add (Count);
			list.Add (Apdex);
			list.Add (Satisfied);
			list.Add (Toleration);
			list.Add (Frustrated);

			writer.Write (JSONFormatter.Instance.ToJSON(list));
		}

		public override string ToString ()
		{
			var sb = new StringBuilder ();
			sb.AppendFormat ("rt: {0}, minrt:{1}, maxrt:{2}, cnt:{3}, apdex:{4},S:{5}, T:{6}, F:{7}",
				ResponseTime, MinResponseTime, MaxResponseTime,
				Count, Apdex,
				Satisfied, Toleration, Frustrated
			);
			return sb.ToString ();
		}

		public override void AddJSONObject (IList<object> jsonList)
		{

			List<object> values = new List<object> ();

			values.Add (ResponseTime);
			values.Add (MinResponseTime);
			values.Add (MaxResponseTime);
			values.Add (Count);
			values.Add (Apdex);
			values.Add (Satisfied);
			values.Add (Toleration);
			values.Add (Frustrated);

			jsonList.Add (values);
		}

		public void UpdateMetricData (int s, int t, int f, float a, long responseTime, long min, long max, long count)
		{
			UpdateMetricData (responseTime, min, max, count);
			Satisfied += s;
			Toleration += t;
			Frustrated += f;
		}

		public void UpdateMetricData (IApdexMetricData metricData)
		{
			base.UpdateMetricData (metricData);
			Satisfied += metricData.Satisfied;
			Toleration += metricData.Toleration;
			Frustrated += metricData.Frustrated;
		}
	}
}

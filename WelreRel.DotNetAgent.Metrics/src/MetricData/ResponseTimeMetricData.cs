/*
 * Aggregates timings as a running total, minimum, maximum and sample count. Values arrive one at a
 * time through RecordData, or as already aggregated figures folded in through UpdateMetricData.
 * ResponseTime holds the sum of all timings, not their mean.
 */
using System;
using System.Collections.Generic;
using System.IO;

using WelreRel.DotNetAgent.BasicTypes.Metrics;
using WelreRel.DotNetAgent.BasicTypes.JSON;
using WelreRel.DotNetAgent.JSONAdaptor;
using WelreRel.DotNetAgent.Logging;

namespace WelreRel.DotNetAgent.Metrics.MetricData
{
	public class ResponseTimeMetricData : MetricDataBase, IResponseTimeMetricData
	{
		public long ResponseTime {
			get;
			protected set;
		}

		public long MinResponseTime {
			get;
			protected set;
		}

		public long MaxResponseTime {
			get;
			protected set;
		}

		public long Count {
			get;
			protected set;
		}

		public override bool HasData {
			get {
				// Reports data even when nothing was recorded; ApdexMetricData overrides this to
				// require a positive Count.
				return true;
			}
		}

		public override void RecordData (long value)
		{
			// Count still holds the old value here, so the first sample sets the minimum outright
			// instead of being compared with the reset value 0. Example: recording 120 then 80
			// leaves min 80, max 120, Count 2 and ResponseTime 200.
			MinResponseTime = Count > 0 ? Math.Min (value, MinResponseTime) : value;
			MaxResponseTime = Math.Max (value, MaxResponseTime);
			Count += 1;
			AgentLogger.Instance.Log.Debug ("----------RecordData in ResponseTimeMetricData end----------");
            RecordResponseTime (value);
		}

		public override void ResetData ()
		{
			base.ResetData ();
			ResponseTime = 0;
			MinResponseTime = 0;
			MaxResponseTime = 0;
			Count = 0;
		}
        public void RecordResponseTime(long responseTime)
        {
            this.ResponseTime += responseTime;
            AgentLogger.Instance.Log.DebugFormat("Response time= {0}", this.ResponseTime);
        }

        private void IncrementCount(long count)
        {
            this.Count += count;
        }

		public override void Write (TextWriter writer)
		{
			List<object> list = new List<object> ();

			list.Add (ResponseTime);
			list.Add (MinResponseTime);
			list.Add (MaxResponseTime);
			list.Add (Count);

			writer.Write (JSONFormatter.Instance.ToJSON(list));
		}

		public override string ToString ()
		{
			return base.ToString ();
		}

		public override void AddJSONObject (IList<object> jsonList)
		{
			List<object> values = new List<object> ();

			values.Add (ResponseTime);
			values.Add (MinResponseTime);
			values.Add (MaxResponseTime);
			values.Add (Count);

			jsonList.Add (values);
		}

		public void UpdateMetricData (long responseTime, long min, long max, long count)
		{
			// Follows the same first-sample rule as RecordData: an empty instance takes the
			// incoming minimum as is. This is how MetricJSONConverter fills a fresh object from
			// parsed values.
			MinResponseTime = Count > 0 ? Math.Min (min, MinResponseTime) : min;
			MaxResponseTime = Math.Max (max, MaxResponseTime);
			IncrementCount (count);
			RecordResponseTime (responseTime);
		}

		public void UpdateMetricData (IResponseTimeMetricData metricData)
		{
			MinResponseTime = Count > 0 ? Math.Min (metricData.MinResponseTime, MinResponseTime) : metricData.MinResponseTime;
			MaxResponseTime = Math.Max (metricData.MaxResponseTime, MaxResponseTime);
			IncrementCount (metricData.Count);
			RecordResponseTime (metricData.ResponseTime);
		}
	}
}

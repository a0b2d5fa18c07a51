/*
 * Stores metrics so that callers can either fetch or create one with GetMetric, or merge new
 * figures into one with UpdateMetric. GetMetricsToSend and Communicate hand out every stored
 * metric. Apdex entries have no size limit. Other entries are capped by the config's
 * MetricStoreBucketSize; at that cap, one overflow marker metric is added and further new names
 * get null. Clear empties both stores and re-arms the marker.
 */
using System;
using System.Collections.Generic;

using WelreRel.DotNetAgent.BasicTypes.Metrics;
using WelreRel.DotNetAgent.BasicTypes.Managers;
using WelreRel.DotNetAgent.BasicTypes.JSON;
using WelreRel.DotNetAgent.BasicTypes.Protocol;
using WelreRel.DotNetAgent.JSONAdaptor;
using WelreRel.DotNetAgent.Metrics.MetricData;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.BasicTypes.Config;

namespace WelreRel.DotNetAgent.Metrics
{
	/// <summary>
	/// Holds two stores: apdex metrics keyed by namespace, and all others keyed by
	/// "Name,NameSpace". Both maps are read and changed under one lock, since request threads
	/// may still add to a store that the sender is enumerating.
	/// </summary>
	public class MetricsManager : IMetricManager, IAgentCommunicator
	{
		/// <summary>
		/// Set once the overflow marker has been added, so the warning and the marker happen only
		/// once until Clear resets the flag.
		/// </summary>
		private volatile bool isMetricStoreLimitReached;
		private volatile Dictionary <string, IMetric> metricDictionary = new Dictionary<string, IMetric> (100);
		private volatile Dictionary <string, IMetric> metricDictionaryForApdex = new Dictionary<string, IMetric> (100);
		private readonly object storeLock = new object ();

		public MetricsManager ()
		{
			MetricDataFactory = new MetricDataFactory ();
		}

		public IList<IMetric> Metrics {
			get {
				lock (storeLock) {
					// Returns a copy taken under the lock, so callers can enumerate it while other
					// threads keep adding.
					return new List<IMetric> (metricDictionary.Values);
				}
			}
		}

		public IList<IMetric> MetricsForApdex {
			get {
				lock (storeLock) {
					return new List<IMetric> (metricDictionaryForApdex.Values);
				}
			}
		}

		public int MetricsCount {
			get {
				return metricDictionary.Count;
			}
		}

		public int MetricsForApdexCount {
			get {
				return metricDictionaryForApdex.Count;
			}
		}

		public IMetricDataFactory MetricDataFactory {
			get;
			private set;
		}

		public IMetric GetMetric (IMetric metric, IAgentConfig config)
		{
			return GetMetric (metric.MetricName, metric.MetricData, config);
		}

		/**
		 * Generate and provide the metric corresponsing to the metric name. 
		 * If there is no metric corresponding to this metric name, we create one.
		 * Else, we return the existing metric.
		 * 
		 * */
		public IMetric GetMetric (IMetricNameHolder metricName, IMetricData metricData, IAgentConfig config)
		{
			IMetric metric = null;
			try {
				lock (storeLock) {
					if (metricName.Name == MetricConstants.APDEX) {
						// Apdex entries are keyed by namespace alone, so all apdex metrics in one
						// namespace share a single entry.
						metricDictionaryForApdex.TryGetValue (metricName.NameSpace, out metric);
						if (metric == null) {
							// On a miss, the passed metricData object itself becomes the stored
							// data, so later records through the returned metric change the store.
							metric = CreateApdexMetric (metricName, metricData);
						}
					} else {
						metricDictionary.TryGetValue (metricName.ToString(), out metric);
						if (metric == null) {
							// Passing false makes a new name at the exact limit count as
							// store-full; the result is null when there is no room.
							metric = CreateMetric (metricName, metricData, false, config);
						}
					}
				}
			} catch (Exception e) {
				AgentLogger.Instance.Log.ErrorFormat ("Exception in GetMetric. {0}", e.Message);
				AgentLogger.Instance.Log.ErrorFormat ("st: {0}", e.StackTrace.ToString ());
			}
			return metric;
		}

		// One more overload which accepts namespace and name seperately beacuse most of the times, we have namespace and name seperate
		public IMetric GetMetric (string nameSpace, string name, IMetricData metricData, IAgentConfig config)
		{
			return GetMetric (new MetricNameHolder (nameSpace, name), metricData, config);
		}

		/**
		 * Recording response time for the specific metric. Update if exists else create a new one.
		 * */
		public IMetric UpdateMetric (IMetricNameHolder metricName, IMetricData metricData, IAgentConfig config)
		{
			IMetric metric = null;
			try {
				lock (storeLock) {
					if (metricName.Name == MetricConstants.APDEX) {
						metricDictionaryForApdex.TryGetValue (metricName.NameSpace, out metric);
						// On a miss, the incoming object is stored as is; on a hit, its counts are
						// added into the stored data and the caller's object is not kept.
						if (metric == null) {
							metric = CreateApdexMetric (metricName, metricData);
						} else {
							((IApdexMetricData)metric.MetricData).UpdateMetricData ((IApdexMetricData)metricData);
						}
					} else {
						metricDictionary.TryGetValue (metricName.ToString (), out metric);
						if (metric == null) {
							metric = CreateMetric (metricName, metricData, true, config);
						} else {
							((IResponseTimeMetricData)metric.MetricData).UpdateMetricData ((IResponseTimeMetricData)metricData);
						}
					}
				}
			} catch (Exception e) {
				AgentLogger.Instance.Log.ErrorFormat ("Exception in UpdateMetric. {0}", e.Message);
				AgentLogger.Instance.Log.ErrorFormat ("st: {0}", e.StackTrace.ToString ());
			}

			return metric;
		}

		/**
		 * Supporting method to create a new Apdex metric.
		 * Uses Metric Namespace as its key.
		 * */
		private IMetric CreateApdexMetric (IMetricNameHolder metricName, IMetricData metricData)
		{
			IMetric apdexMetric = new Metric (metricName, metricData);
			metricDictionaryForApdex [metricName.NameSpace] = apdexMetric;
			return apdexMetric;
		}

		private IMetric CreateMetric (IMetricNameHolder metricName, IMetricData metricData, bool update, IAgentConfig config)
		{
			// Worked case with MetricStoreBucketSize 2: at Count 2, a GetMetric call adds the
			// overflow marker (Count 3) and returns null. An UpdateMetric call at Count 2 passes
			// both checks and stores, reaching 3. Any call at Count 3 fails the check below.
			if (IsMetricStoreSizeFull (update, config)) {
				return null;
			}
			if (metricDictionary.Count > config.MetricStoreBucketSize) {
				return null;
			}
			IMetric metric = new Metric (metricName, metricData);
			metricDictionary [metricName.ToString ()] = metric;
			return metric;
		}

		private bool IsMetricStoreSizeFull (bool update, IAgentConfig config)
		{
			bool retValue = false;
			// The test is equality, so the marker is only tried at exactly the limit. Once the
			// marker pushes Count above the limit, this branch stops firing and the check in
			// CreateMetric refuses instead.
			if (metricDictionary.Count == config.MetricStoreBucketSize && !update) {
				if (!isMetricStoreLimitReached) {
					AgentLogger.Instance.Log.WarnFormat ("Metrics not created..! metric store capacity Reached. {0}", metricDictionary.Count.ToString ());
					isMetricStoreLimitReached = true;
					string name = "db/0verf10w//";
					string nameSpace = BasicTypesConstants.OVERFLOW;
					// The marker is an ordinary response-time metric under its own key, so it is
					// sent along with the rest.
					IMetric metric = new Metric (new MetricNameHolder (nameSpace, name), MetricDataFactory.CreateResponseTimeMetricData (MetricConstants.TIME));
					metricDictionary[metric.MetricName.ToString()] = metric;
				}
				retValue = true;
			}
			return retValue;
		}

		public List<IProtocolWriter> GetMetricsToSend ()
		{
			lock (storeLock) {
				// Apdex metrics come first. The list is new, but it holds the stored metric
				// objects, so their data can still change after the lock is released.
				List<IProtocolWriter> retArray = new List<IProtocolWriter> (metricDictionary.Count + metricDictionaryForApdex.Count);
                foreach (KeyValuePair<string, IMetric> entry in metricDictionaryForApdex)
                {
                    retArray.Add(entry.Value);
                }
                foreach (KeyValuePair<string, IMetric> entry in metricDictionary)
                {
                    retArray.Add(entry.Value);
                }
                return retArray;
			}
		}

		public List<IProtocolWriter> Communicate ()
		{
			return GetMetricsToSend ();
		}

		public void Clear ()
		{
			if (metricDictionary.Count > 0 || metricDictionaryForApdex.Count > 0) {
				AgentLogger.Instance.Log.DebugFormat ("Clearing metrics. metric {0}, metricApdex {1}", metricDictionary.Count, metricDictionaryForApdex.Count);
			}

			lock (storeLock) {
				metricDictionary.Clear ();
				metricDictionaryForApdex.Clear ();
			}
			// Re-arming the flag lets the overflow warning and marker appear again once the store
			// refills to the limit.
			isMetricStoreLimitReached = false;
		}
		#region IAgentCommunicator implementation

		public bool CanCommunicate {
			get {
				return metricDictionary.Count > 0 || metricDictionaryForApdex.Count > 0;
			}
		}

		public string Operation {
			get {
				return BasicTypesConstants.DATA;
			}
		}
		#endregion
	}

    internal class AlphaMetricManager : MetricsManager
    {
        /// <summary>
        /// Created by the static initializer, so Instance never returns null and needs no lock.
        /// </summary>
        private static volatile AlphaMetricManager instance = new AlphaMetricManager();
        private AlphaMetricManager() { }
        public static IMetricManager Instance
        {
            get
            {
                return instance;
            }
        }
    } 
}

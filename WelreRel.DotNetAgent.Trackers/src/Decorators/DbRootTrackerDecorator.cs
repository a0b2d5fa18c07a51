/*
 * Wraps a database command tracker so it can act as the root of a sequence. SetSequenceName builds
 * a lowercased name from the config's background-transaction flag and the wrapped tracker's method
 * name, and it also sets hasMetricToReport, which gates all reporting, so it must run before
 * TrackMetric. TrackMetric records the elapsed duration into a global apdex metric and a
 * per-sequence apdex metric, then hands metric tracking to the wrapped tracker with this decorator
 * as its root.
 */
namespace WelreRel.DotNetAgent.Trackers.Decorators
{
    using System;
    using WelreRel.DotNetAgent.BasicTypes.Config;
    using WelreRel.DotNetAgent.BasicTypes.Managers;
    using WelreRel.DotNetAgent.BasicTypes.Trackers;
    using WelreRel.DotNetAgent.BasicTypes.Sequences;
    using WelreRel.DotNetAgent.Logging;
    using WelreRel.DotNetAgent.Metrics;
    using WelreRel.DotNetAgent.BasicTypes.Trackers.db;

    public class DbRootTrackerDecorator : TrackerDecorator, IRootTracker
    {
        protected const string dummyDB = "dummy-db";

        public DbRootTrackerDecorator(IDbCommandTracker rootTracker)
            : base(rootTracker)
        {
            AgentLogger.Instance.Log.Debug("DbRootTrackerDecorator created");
        }

        public string SequenceName { get; protected set; }

        public ITracker Tracker
        {
            // Exposes the decorated tracker through the base class's rootTracker field.
            get { return rootTracker; }
        }

        public override bool HasMetricToReport
        {
            get { return hasMetricToReport; }
            set { hasMetricToReport = value; }
        }

        private bool hasMetricToReport;

        public void SetSequenceName(IAgentConfig config)
        {
            try
            {
                // The assignment inside the condition stores the flag in hasMetricToReport. With
                // MethodName "ExecuteReader", true gives "transaction/http/executereader" and
                // false gives "transaction/non-http/executereader".
                SequenceName = "transaction" + ((hasMetricToReport = config.BackgroundTransaction) ? "/" : "/non-") + "http";
                string sequence = rootTracker.Signature.MethodName;
                if (!sequence.StartsWith("/")) sequence = "/" + sequence;

                SequenceName += sequence;

                SequenceName = SequenceName.ToLower();
            }
            catch (Exception e)
            {
                // On failure, for example a null method name, SequenceName keeps the prefix
                // already assigned and hasMetricToReport keeps the flag value.
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception while creating sequence name in dbcommand decorator. {0}", e.Message);
            }
        }

        public override void TrackMetric(IRootTracker rootTracker, IAgentConfig config)
        {
            if (hasMetricToReport)
            {
                TrackApdexMetric(rootTracker, config);
                // this.rootTracker is the wrapped tracker, not the parameter. Passing this makes
                // the decorator its root, so it reports under the decorator's SequenceName.
                this.rootTracker.TrackMetric(this, config);
            }
        }

        private void TrackApdexMetric(IRootTracker rootTracker, IAgentConfig config)
        {
            var metricMgr = MetricsController.ActiveMetricManager;
            var metricToUpdate = metricMgr.GetMetric(GlobalMetrics.Instance.I_APDEX, config).MetricData;
            // The cast truncates to whole milliseconds, so 12.9 ms is recorded as 12.
            metricToUpdate.RecordData((long)Duration.TotalMilliseconds);
            var metricData = metricMgr.MetricDataFactory.CreateApdexMetricData(MetricConstants.APDEX);
            // Looks up an apdex metric keyed by the root's sequence name, seeded with the new
            // apdex data. A null result skips the per-sequence record.
            var normalizedMetric = metricMgr.GetMetric(rootTracker.SequenceName, MetricConstants.APDEX, metricData, config);
            if (normalizedMetric != null)
            {
                var normalizedMetricData = normalizedMetric.MetricData;
                normalizedMetricData.RecordData((long)Duration.TotalMilliseconds);
                AgentLogger.Instance.Log.DebugFormat("MetricData recorded... {0}", normalizedMetricData.ToString());
                // Passes the updated data back to the manager under the metric's own name.
                metricMgr.GetMetric(normalizedMetric.MetricName, normalizedMetric.MetricData, config);
            }
            AgentLogger.Instance.Log.Debug("Track apdex metric in db decorator ended");
        }
    }
}

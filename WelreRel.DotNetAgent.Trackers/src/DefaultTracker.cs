using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.BasicTypes.Managers;
using WelreRel.DotNetAgent.BasicTypes.Metrics;
using WelreRel.DotNetAgent.BasicTypes.Sequences;
using WelreRel.DotNetAgent.BasicTypes.Trackers;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.Metrics;

namespace WelreRel.DotNetAgent.Trackers
{
	/// <summary>
	/// Description of Tracker.
	/// </summary>
	public class DefaultTracker : BaseTracker
	{
		/// <summary>
		/// Stack frames captured for slow SQL; each entry is a four-item list: method text, then
		/// three empty strings.
		/// </summary>
		protected List<object> stTraces = new List<object>();
		
		public DefaultTracker(ISequence sequence, IJointPointSignature signature, IMetricManager metricManager):base(sequence, signature,metricManager)
		{
			// UTC start time, so Duration is unaffected by local clock changes.
			this.StartTime = DateTime.UtcNow;
		}
		
		#region IAgentTracker member methods and properties
		/// <summary>
		/// A unique id for this tracker.Since a tracker object can belong to different tracker types this is different.
		/// </summary>
		public override object UniqueId
		{
			// Trackers on the same object share this id.
			get { return this.ThisObjectForTracker;	}
		}
		
		public override bool HasMetricToReport { get { return true; } }
	
		/// <summary>
		/// Notified by child tracker on exit
		/// </summary>
		public override void ChildTrackerFinished(ITracker childTracker)
		{
			// Durations add up, so overlapping children can exceed this tracker's own duration.
			this.ChildDuration += childTracker.Duration;
			if(this.Children == null)
				Children = new List<ITracker>();
			Children.Add(childTracker);
		}
		
		/// <summary>
		/// Called to notify the tracker to exit.
		/// </summary>
		public override void Exit()
		{
			this.Finish();
		}
		
		/// <summary>
		/// Called to notify the tracker to exit with an exception.
		/// </summary>
		public override void Exit(Exception e)
		{
			this.Exception = e;
			this.Finish();
		}
		
		/// <summary>
		/// Called by the tracker on exit.Just finish it and do nothing but summarize what was tracked;
		/// </summary>
		public override void Finish()
		{
			AgentLogger.Instance.Log.DebugFormat("Finish tracker: {0}",this.Signature.MethodName);
			this.EndTime  = DateTime.UtcNow;
			this.Duration = this.EndTime - this.StartTime;
			// Clamped at zero to avoid a negative exclusive time: parent 100 ms with children
			// 120 ms gives 0, not -20.
			if (this.ChildDuration > this.Duration)
				this.ExclusiveDuration = TimeSpan.Zero;
			else
				this.ExclusiveDuration = this.Duration - this.ChildDuration;
		}
		
		/// <summary>
		/// Track metric
		/// </summary>
		public  override void TrackMetric(IRootTracker rootTracker, IAgentConfig config)
		{
			AgentLogger.Instance.Log.DebugFormat("Track metric started {0}",this.GetType());
			AgentLogger.Instance.Log.DebugFormat("----------Track metric for global metric BEGIN ----------{0}" ,(long)Duration.TotalMilliseconds);
			IMetricManager metricManager = MetricsController.ActiveMetricManager;
			//use the centralized metric.. 
			IMetricData mdglobal = metricManager.GetMetric(GlobalMetrics.Instance.I_APDEX, config).MetricData;
			mdglobal.RecordData ((long)Duration.TotalMilliseconds);
			AgentLogger.Instance.Log.DebugFormat("Global Data recorded... {0}",mdglobal.ToString());
			
			IMetric sequenceMetric;
			// Atomic metric tracking
			IMetricData apdexMetricData = metricManager.MetricDataFactory.CreateApdexMetricData(Metrics.MetricConstants.APDEX);
			sequenceMetric =  metricManager.GetMetric(rootTracker.SequenceName,Metrics.MetricConstants.APDEX ,apdexMetricData, config);
			IMetricData mdata  = sequenceMetric.MetricData;
			mdata.RecordData((long)Duration.TotalMilliseconds);
			AgentLogger.Instance.Log.DebugFormat("MetricData recorded... {0}",mdata.ToString());
			// Registers the updated data back under the metric's name.
			metricManager.GetMetric(sequenceMetric.MetricName,sequenceMetric.MetricData,config);
			AgentLogger.Instance.Log.Debug("CHECK END...");
			AgentLogger.Instance.Log.Debug("----------Track metric for SEQUNCE metric END ----------");
			AgentLogger.Instance.Log.DebugFormat("Track metric ended {0}",this.GetType());
		}
		
		/// <summary>
		/// No caller info for the default tracker.
		/// </summary>
		public override void CallerInfo()
		{
			base.CallerInfo();
		}

		/// <summary>
		/// Clearing the list before dropping it leaves an empty list for any other holder of it.
		/// </summary>
		public override void Release()
		{
			if (this.stTraces != null) {
				this.stTraces.Clear();
				this.stTraces = null;
			}
			base.Release();
		}
		
		#endregion
	}
}

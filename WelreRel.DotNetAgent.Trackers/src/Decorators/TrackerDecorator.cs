/*
 * Passes its tracker properties and calls through to a wrapped tracker, so a subclass can change
 * one behaviour while everything else reads the wrapped tracker's state. The decorator keeps no
 * timing or child state of its own. TrackMetric is left abstract so each subclass decides which
 * root tracker the wrapped tracker reports against.
 */
using System;
using System.Collections.Generic;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.BasicTypes.Logging;
using WelreRel.DotNetAgent.BasicTypes.Trackers;
using WelreRel.DotNetAgent.Logging;

namespace WelreRel.DotNetAgent.Trackers.Decorators
{
	public  abstract class TrackerDecorator : ITracker
	{
		/// <summary>
		/// The wrapped tracker; the members below read or call it, so it must be set before any of
		/// them is used.
		/// </summary>
		protected ITracker rootTracker;

		public TrackerDecorator(ITracker rootTracker)
		{
			this.rootTracker = rootTracker;
		}

		public string ThisObjectForTracker { get { return this.rootTracker.ThisObjectForTracker; } }

		public string FormattedName { get { return this.rootTracker.FormattedName; } }

		public DateTime StartTime { get { return rootTracker.StartTime; } }

		public DateTime EndTime { get { return rootTracker.EndTime; } }

		public TimeSpan Duration { get { return rootTracker.Duration; } }

		public TimeSpan ExclusiveDuration { get { return rootTracker.ExclusiveDuration; } }
		
		public TimeSpan ChildDuration { get { return rootTracker.ChildDuration; } }

		/// <summary>
		/// This is the only property that writes through, so setting it on the decorator records
		/// the exception on the wrapped tracker.
		/// </summary>
		public Exception Exception { get { return rootTracker.Exception; } set { rootTracker.Exception = value; } }

		public ITracker ParentTracker { get { return rootTracker.ParentTracker; } }

		public virtual bool HasMetricToReport
		{
			get { return rootTracker.HasMetricToReport;   }
			// The setter discards the value, so the result always comes from the wrapped tracker.
			set { }
		}

		public bool IsRootTracker { get { return rootTracker.IsRootTracker; } }

		public IJointPointSignature Signature { get { return rootTracker.Signature; } }

		public IList<ITracker> Children { get { return rootTracker.Children; } }

		public object DataContext { get { return rootTracker.DataContext; } }

		public bool CanGenerateStackTrace { get { return rootTracker.CanGenerateStackTrace; } }

		#region Implementing tracker interface as decorator
		
		public void ChildTrackerFinished(ITracker tracer)
		{
			rootTracker.ChildTrackerFinished(tracer);
		}
		
		public void Exit(Exception e)
		{
			rootTracker.Exit(e);
		}
		
		public void Exit()
		{
			rootTracker.Exit();
		}
		
		public void CallerInfo()
		{
			rootTracker.CallerInfo();
		}
		
		public virtual string GetFormattedMethodName()
		{
			return rootTracker.GetFormattedMethodName();
		}
		
		public void Release()
		{
			rootTracker.Release();
		}
		
		public void Clear()
		{
			rootTracker.Clear();
		}
		
		#endregion
		
		public  abstract void TrackMetric(IRootTracker rootTracker, IAgentConfig config);
	}

}

using System;
using System.Collections.Generic;
using System.Text;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.BasicTypes.Managers;
using WelreRel.DotNetAgent.BasicTypes.Sequences;
using WelreRel.DotNetAgent.BasicTypes.Trackers;

namespace WelreRel.DotNetAgent.Trackers
{
	/// <summary>
	/// Maintains some base time that is used for generating logging querys for slow queries. 
	/// ITracker - base interface for tracking objects.
	/// Different types of trackers will extend this class.
	/// </summary>
	public abstract class BaseTracker: ITracker
	{
		/// <summary>
		/// Only its TimeOfDay, which is zero, is used, so subtracting it from a duration leaves the
		/// duration unchanged.
		/// </summary>
		protected readonly DateTime baseTime = new DateTime(1970,1,1,0,0,0);

		/// <summary>
		/// Must run before this tracker becomes the sequence's current tracker, since the current
		/// one is taken as the parent.
		/// </summary>
		public BaseTracker(ISequence sequence, IJointPointSignature signature,IMetricManager metricManager)
		{
			this.ParentTracker = sequence.CurrentTracker;
			// Root only when the sequence has neither a current tracker nor a root yet.
			this.IsRootTracker = (this.ParentTracker == null && sequence.RootTracker == null);
			this.Signature = signature;
			// The receiver's ToString() text identifies the tracker; static calls get "NULL".
			this.ThisObjectForTracker = signature.ThisObject != null ? signature.ThisObject.ToString() : "NULL";
			this.DataContext = null;
			this.CanGenerateStackTrace = false;
		}

		public string ThisObjectForTracker { get; protected set; }

		public string FormattedName { get; protected set; }

		/// <summary>
		/// The time at which the tracker started tracking.
		/// </summary>
		public DateTime StartTime { get; protected set; }

		/// <summary>
		/// The time at which the tracker stoped tracking.
		/// </summary>
		public DateTime EndTime { get; protected set; }

		/// <summary>
		/// The inclusive duration of the tracking.
		/// </summary>
		public TimeSpan Duration { get; protected set; }

		/// <summary>
		/// The exclusive duration of the tracking.
		/// </summary>
		public TimeSpan ExclusiveDuration { get; protected set; }

		/// <summary>
		/// The parent of the tracker. Sometimes non-root tracker can be the first tracker.
		/// In those cases we cannot find the parent as parent is outside the sequence.
		/// </summary>
		public ITracker ParentTracker  { get; protected set; }
		
		/// <summary>
		/// Identifies whether if the tracker is a root tracker.
		/// </summary>
		public virtual bool IsRootTracker { get; protected set; }

		/// <summary>
		/// Signature of the method that is represented by the tracker.
		/// </summary>
		public IJointPointSignature Signature { get; private set; }

		/// <summary>
		/// The child tracker of this tracker.
		/// </summary>
		public virtual IList<ITracker> Children { get; protected set; }

		/// <summary>
		/// Exception occured.
		/// </summary>
		public Exception Exception { get; set; }

		/// <summary>
		/// Custom data, trackers may choose to have their own. 
		/// </summary>
		public virtual object DataContext { get; protected set; }
		
		public abstract bool HasMetricToReport { get; }

		/// <summary>
		/// Duration of all the child trackers.
		/// </summary>
		public TimeSpan ChildDuration { get; protected set; }

		public abstract object UniqueId { get; }

		//stacktrace info 
		public virtual bool CanGenerateStackTrace { get;  protected set;}

		#region ITracker interface methods
		public abstract void ChildTrackerFinished(ITracker tracer);

		public virtual void Exit(Exception e)
		{
			Finish();
			Exception = e;
		}
		
		public virtual void Exit()
		{
			Finish();
		}
		
		public abstract void Finish();
		
		public virtual void CallerInfo()
		{
		}
		
		#region Tracker related
		public virtual void TrackMetric(IRootTracker rootTracker, IAgentConfig config)
		{
		}
		#endregion
		
		/// <summary>
		/// Produces "&lt;this object&gt; : Method()", always with empty parentheses.
		/// </summary>
		public virtual string GetFormattedMethodName()
		{
			StringBuilder methodSig = new StringBuilder(ThisObjectForTracker);
			methodSig.Append(" : ");
			methodSig.Append(Signature.MethodName);
			methodSig.Append("(");
			methodSig.Append(")");
			return methodSig.ToString();
		}
		
		public virtual void Release()
		{
			if (this.Signature != null)
				this.Signature =  null;
		}
		
		/// <summary>
		/// Releases this tracker, then clears the whole child subtree recursively.
		/// </summary>
		public virtual void Clear()
		{
			Release();
			if (Children != null) {
				foreach(ITracker tracker in Children) {
					tracker.Clear();
				}
			}
		}
		#endregion ITracker interface methods
	}
}

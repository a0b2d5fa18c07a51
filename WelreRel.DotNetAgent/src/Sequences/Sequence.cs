/*
 * Tracks, per thread, a stack of nested trackers that makes up one sequence, from the root tracker
 * down to the innermost running one. CurSequence lazily gives each thread its own Sequence.
 * StartTracker pushes trackers, turning the first one into a root tracker built by the factory,
 * and FinishTracker pops them in reverse order. When the root comes off an otherwise empty stack,
 * the root tracker is handed to the metric service and, if slow enough, to the sequence-track
 * service before the sequence is cleared. A mismatch between the tracker being finished and the
 * top of the stack discards the whole sequence, and once cleared the sequence reports Finished.
 */
using System;
using System.Collections.Generic;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Trackers;
using WelreRel.DotNetAgent.BasicTypes.Sequences;
using WelreRel.DotNetAgent.BasicTypes.Config;

namespace WelreRel.DotNetAgent.Sequences {
	public class Sequence : ISequence, IDisposable {
		/// <summary>
		/// One slot per thread, so each thread sees only its own sequence; ClearSequence resets it
		/// only when called on that thread for this same instance.
		/// </summary>
		[ThreadStatic]
		private static Sequence currentSequence;
		/// <summary>
		/// Counts live sequences across all threads; incremented and decremented atomically.
		/// </summary>
		public static int SequenceCounter;

		/// <summary>
		/// 200 is only the initial stack capacity, while StartTracker enforces the depth limit
		/// against CALLSTACK_SIZE; the counter increment here is paired with the decrement in
		/// ClearSequence.
		/// </summary>
		public Sequence ()
		{
			CallStack = new Stack<ITracker>(200);
			AgentLogger.Instance.Log.Debug("SEQUENCE STARTED.");
			System.Threading.Interlocked.Increment(ref SequenceCounter);
		}
		
		public Stack<ITracker> CallStack {
			get;
			set;
		}
		
		public IRootTracker RootTracker {
			get;
			private set;
		}
		
		/// <summary>
		/// Innermost tracker still running, or null when nothing has been pushed.
		/// </summary>
		public ITracker CurrentTracker {
			get {
				if (CallStack.Count == 0) {
					return null;
				}
				return CallStack.Peek();
			}
		}
		
		public ITracker TrackerAtStart {
			get;
			protected set;
		}
		
		/// <summary>
		/// Returns the calling thread's sequence, creating and registering a new one when the
		/// thread has none; CurrentSequence below never creates.
		/// </summary>
		public static ISequence CurSequence {
			get {
				if (currentSequence == null) {
					currentSequence = new Sequence();
				}
				return currentSequence;
			}
		}

		public static ISequence CurrentSequence {
			get {
				return currentSequence;
			}
		}

		/// <summary>
		/// Debug dump of the calling thread's sequence; ToArray lists the stack from the top
		/// (innermost) down to the bottom (root).
		/// </summary>
		public static void PrintObjects ()
		{
			if (currentSequence != null) {
				if (currentSequence.RootTracker != null) {
					AgentLogger.Instance.Log.DebugFormat("Sequence is still alive. Root tracker seqname is {0}", CurrentSequence.RootTracker.SequenceName);
				} else {
					AgentLogger.Instance.Log.Debug("current sequence is not null but its root tracker is null.");
				}

				if (currentSequence.TrackerAtStart != null) {
					AgentLogger.Instance.Log.DebugFormat("Sequence is still alive. TrackerAtStart is {0}", currentSequence.TrackerAtStart.Signature.MethodName);
				} else {
					AgentLogger.Instance.Log.Debug("current sequence is not null but its trackerAtStart is null.");
				}

				if (currentSequence.CallStack != null && currentSequence.CallStack.Count > 0) {
					AgentLogger.Instance.Log.Debug("Call stack is available");
					ITracker[] stackItems = currentSequence.CallStack.ToArray();
					for (int i = 0; i < stackItems.Length; i++) {
						AgentLogger.Instance.Log.DebugFormat("tracker {0} {1}", stackItems[i].Signature.MethodName, stackItems[i].GetType().FullName);
					}
				}
			}
		}

		/// <summary>
		/// True once ClearSequence has set CallStack to null; a new, empty sequence is not
		/// Finished.
		/// </summary>
		public bool Finished
		{
			get
			{
				return CallStack == null;
			}
		}

		/// <summary>
		/// Reads the thread making the call, not a thread recorded with the sequence.
		/// </summary>
		public int CurrentSeqThreadId
		{
			get
			{
				return System.Threading.Thread.CurrentThread.ManagedThreadId;
			}
		}
		
		/// <summary>
		/// Returns true when the tracker was pushed, or when it was skipped because the stack is
		/// deeper than CALLSTACK_SIZE; returns false only when no root tracker could be created,
		/// and in that case nothing is pushed.
		/// </summary>
		public bool StartTracker (ITracker tracker, ITrackerFactory trackerFactory, IAgent agent)
		{
			bool isRootCreated = false;
			if (CallStack.Count > BasicTypesConstants.CALLSTACK_SIZE)
			{
				AgentLogger.Instance.Log.Warn("Callstack size exceeded.. Tracker will not be added to sequence..");
				return true;
			}
			// On an empty stack the entry pushed is the root tracker the factory builds from the
			// incoming tracker, not the tracker itself.
			if (CallStack.Count == 0) {
				try {
						RootTracker = trackerFactory.CreateRootTracker (tracker, agent.AgentConfig);
						if (RootTracker == null) {
							AgentLogger.Instance.Log.Debug ("Root tracker is null while create root tracker.");
							return isRootCreated;
						}
						RootTracker.SetSequenceName (agent.AgentConfig);
						isRootCreated = true;
				} catch (Exception e) {
					AgentLogger.Instance.Log.CriticalErrorFormat ("Error while creating roottracker. {0}", e.Message);
					AgentLogger.Instance.Log.CriticalErrorFormat ("st: {0}", e.StackTrace.ToString ());
				} finally {
					if (isRootCreated) {
						CallStack.Push (RootTracker);
						AgentLogger.Instance.Log.DebugFormat ("Root tracker for the transaction {0} is {1}", this.GetType ().ToString (), tracker.Signature.MethodName);
					}
				}
				if (!isRootCreated) {
					AgentLogger.Instance.Log.Warn ("Root tracker could not be created.");
					return isRootCreated;
				}
			} else {
				CallStack.Push (tracker);
			}
			AgentLogger.Instance.Log.DebugFormat ("Call stack count: {0}", CallStack.Count);
			// Records whichever object was pushed, so after a root start it is RootTracker rather
			// than the argument.
			TrackerAtStart = isRootCreated ? RootTracker : tracker;
			return true;
		}

		/// <summary>
		/// Stores the exception on the tracker, then runs the normal finish path.
		/// </summary>
		public void FinishTracker(ITracker tracker, Exception e, IAgent agent) 
		{
			tracker.Exception = e;
			FinishTracker(tracker, agent);
		}

		/// <summary>
		/// Expects tracker to be the top of the stack. Example: with stack [root, A], finishing A
		/// pops A and makes root TrackerAtStart, and finishing root then empties the stack and
		/// triggers FinishSequence. Finishing root while A is still on top pops A instead, finds a
		/// mismatch and clears the whole sequence.
		/// </summary>
		public void FinishTracker (ITracker tracker, IAgent agent)
		{
			if (tracker == null) {
				return;
			}
			// CallStack is null after ClearSequence, so later finishes for a discarded sequence
			// stop here.
			if (CallStack == null) {
				AgentLogger.Instance.Log.Error("Finish tracker called for a sequence that is already finished. callstack is null");
				return;
			}
			
			// Exit and the parent notification happen before popping, even when the stack turns
			// out to be inconsistent.
			tracker.Exit ();

			if (tracker.ParentTracker != null) {
				tracker.ParentTracker.ChildTrackerFinished(tracker);
			} 
      
			// An empty stack yields null instead of popping, and null never equals the non-null
			// tracker, so that case ends in ClearSequence.
			ITracker lastTracker = CallStack.Count == 0 ? null : CallStack.Pop ();
			if (CallStack.Count > 0) {
				TrackerAtStart = CallStack.Peek();
			} else {
				TrackerAtStart = null;
			}
			AgentLogger.Instance.Log.DebugFormat("TrackerAtStart is {0}, methodname: {1}", TrackerAtStart != null ? TrackerAtStart.GetType().ToString() : "null", TrackerAtStart != null ? TrackerAtStart.Signature.MethodName : "null");
			
			// A match with entries still below needs nothing more, because the caller's tracker is
			// now on top.
			if (tracker == lastTracker) {
				if (CallStack.Count == 0) {
					FinishSequence(tracker, agent);
					return;
				}
			} else {
				if (lastTracker != null) {
					AgentLogger.Instance.Log.DebugFormat ("Inconsistant stack. Top of stack: {0}: {1}, expected {2}, {3}", tracker.Signature.MethodName, tracker.GetType().FullName, lastTracker.Signature.MethodName, lastTracker.GetType().FullName);
				}
				ClearSequence();
			}
		}

		private void CheckFinishSequence (ITracker tracker, IAgent agent, ITracker lastTracker)
		{
			if (lastTracker is IRootTracker && CallStack.Count == 0) {
				if (lastTracker != RootTracker) {
					AgentLogger.Instance.Log.ErrorFormat ("Root tracker expected. {0}, {1}, {2}, {3}. {4}", lastTracker.GetType ().ToString (), lastTracker.Signature.MethodName, RootTracker.GetType ().ToString (), RootTracker.SequenceName, RootTracker.Signature.MethodName);
				}
				AgentLogger.Instance.Log.DebugFormat ("Finish sequence. This is the root tracker. No more trackers to finish.");
				FinishSequence (tracker, agent);
			} else if (lastTracker is IRootTracker && CallStack.Count > 0) {
				AgentLogger.Instance.Log.ErrorFormat ("Root tracker reached but call stack is not 0. Call stack count: {0}", CallStack.Count.ToString ());
				ITracker peekedTracker;
				do {
					peekedTracker = CallStack.Pop ();
					AgentLogger.Instance.Log.DebugFormat ("Call stack tracker {0}, {1}", peekedTracker != null ? (peekedTracker.GetType ().ToString () + ":" + peekedTracker.Signature.MethodName) : "last tracker is null");
				} while (peekedTracker != null);
			} else if (lastTracker == null) {
				ClearSequence ();
			}
		}

		/// <summary>
		/// Only the calling thread's current instance is detached and uncounted; any other instance
		/// still has its state wiped, which leaves Finished true.
		/// </summary>
		public void ClearSequence()
		{
			if (currentSequence == this) {
				AgentLogger.Instance.Log.Debug("Releasing sequence..");
				AgentLogger.Instance.Log.DebugFormat("Sequence Cleared for {0}", RootTracker != null ? RootTracker.SequenceName : "RootTracker is null");
				currentSequence = null;
				System.Threading.Interlocked.Decrement(ref SequenceCounter);
			} else {
				AgentLogger.Instance.Log.DebugFormat ("Clear sequence called but current sequence and this are not the same. sT: {0}", new System.Diagnostics.StackTrace().ToString());
			}
			CallStack.Clear ();
			CallStack = null;
			RootTracker = null;
			TrackerAtStart = null;
		}

		/// <summary>
		/// Both reports must run before ClearSequence, which nulls the RootTracker that the
		/// services and IsSlowSequence read.
		/// </summary>
		private void FinishSequence(ITracker tracker, IAgent agent)
		{
			AgentLogger.Instance.Log.DebugFormat ("Finish sequence called. This is the root tracker.");
			if (!agent.AgentConfig.DisableFinishSequence) {
				agent.TrackMetricDataService.FinishSequence(RootTracker);
			}
			if (IsSlowSequence(agent.AgentConfig)) {
				agent.SequenceTrackService.FinishSequence(RootTracker);
			}
			ClearSequence();
		}

		/// <summary>
		/// Slow means the root's duration, truncated to whole milliseconds, is at least STT.
		/// Example: with STT 500, a 750.4 ms root gives 750 &gt;= 500, so true, while a 499.9 ms
		/// root gives 499, so false.
		/// </summary>
		public bool IsSlowSequence(ISequenceTrackConfig config)
		{
			if (config == null) {
				return false;
			}
			if (!config.IsSTEnabled) {
				return false;
			}
			AgentLogger.Instance.Log.DebugFormat("ISequenceTrackConfig STT {0} <= {1}", config.STT, RootTracker.Duration.TotalMilliseconds);
			return config.STT <= (long) RootTracker.Duration.TotalMilliseconds;
		}
		
		public bool IsHttpTracker {
			get;
			private set;
		}

		public void Dispose ()
		{
		}
		
		#region ISequence implementation
		/// <summary>
		/// Same as ClearSequence, and it always reports success.
		/// </summary>
		public bool Release ()
		{
			ClearSequence();
			return true;
		}
		#endregion
	}
}

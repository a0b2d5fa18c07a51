/*
 * Tracks one request's or one thread's chain of nested trackers as a stack. The sequence is stored
 * either in the HttpContext items under a fixed key or in a thread-static field. StartTracker
 * pushes trackers, and the first push onto an empty stack stores a factory-built root tracker in
 * place of the given one. FinishTracker exits a tracker, notifies its parent and pops the stack.
 * When the root is popped, it reports the root to the metric service, and also to the sequence
 * track service if the request was slow, then clears itself. A null CallStack marks the sequence
 * as finished; Release only detaches the sequence and leaves the stack in place.
 */
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.BasicTypes.Logging;
using WelreRel.DotNetAgent.BasicTypes.Managers;
using WelreRel.DotNetAgent.BasicTypes.Metrics;
using WelreRel.DotNetAgent.BasicTypes.Sequences;
using WelreRel.DotNetAgent.BasicTypes.Trackers;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web;

namespace WelreRel.DotNetAgent.Sequences
{
    public class ModuleSequence : ISequence, IDisposable
    {
        /// <summary>
        /// Each thread has its own copy, starting out null; it is used only when no HttpContext is
        /// given.
        /// </summary>
        [ThreadStatic]
        private static ModuleSequence currentSequence;
        private bool disposed;

        public ModuleSequence()
        {
            CallStack = new Stack<ITracker>();
            TransactionDetails = new Dictionary<string, object>();
        }

        public Stack<ITracker> CallStack
        {
            get;
            set;
        }

        public Dictionary<string, object> TransactionDetails
        {
            get;
            set;
        }

        public IRootTracker RootTracker { get; private set; }

        public ITracker CurrentTracker
        {
            get
            {
                if (CallStack.Count == 0)
                {
                    return null;
                }
                return CallStack.Peek();
            }
        }

        public ITracker TrackerAtStart { get; protected set; }

        /// <summary>
        /// True only after ClearSequence has set CallStack to null; an empty stack alone does not
        /// count as finished.
        /// </summary>
        public bool Finished
        {
            get
            {
                return CallStack == null;
            }
        }

        /// <summary>
        /// With a context, a missing or finished sequence is replaced only when create is true;
        /// with create false, a finished sequence found in the context is returned as it is.
        /// Without a context, the thread-static sequence is used instead.
        /// </summary>
        public static ISequence GetCurSequence(bool create, HttpContext httpContext)
        {
            ISequence sequence = null;
            if (httpContext != null)
            {
                sequence = httpContext.Items["apminsight.sequence"] as ISequence;
                // A finished sequence left in the context has no call stack, so it is replaced.
                if (sequence == null || sequence.Finished)
                {
                    if (create)
                    {
                        sequence = new ModuleSequence();
                        httpContext.Items["apminsight.sequence"] = sequence;
                    }
                }
            }
            else
            {
                // A thread-static sequence whose stack is null has already been cleared, so it is
                // dropped before deciding whether to create a new one or return null.
                if (currentSequence != null && currentSequence.CallStack == null)
                {
                    AgentLogger.Instance.Log.Debug("Noticed a stale thread static transaction.");
                    currentSequence = null;
                }
                if (currentSequence == null)
                {
                    if (create)
                    {
                        currentSequence = new ModuleSequence();
                    }
                }
                sequence = currentSequence;
            }
            return sequence;
        }

        /// To be used only for async work hand off.
        public static ISequence ResetHttpContextTransaction(HttpContext httpContext)
        {
            currentSequence = null;
            ISequence transaction = httpContext.Items["apminsight.sequence"] as ISequence;
            if (transaction != null)
            {
                if (!transaction.Finished)
                {
                    transaction.Release();
                }
                httpContext.Items.Remove("apminsight.sequence");
            }
            return transaction;
        }

        /// <summary>
        /// Returns false once ClearSequence has run. Otherwise it detaches the sequence from the
        /// thread-static field and the context but keeps its stack, so Finished stays false.
        /// </summary>
        public bool Release()
        {
            if (CallStack == null)
            {
                AgentLogger.Instance.Log.Debug("Transaction has already been released");
                return false;
            }
            if (currentSequence == this)
            {
                AgentLogger.Instance.Log.Debug("Releasing transaction as a thread local variable");
                currentSequence = null;
            }
            ClearHttpContextItem();

            return true;
        }

        /// <summary>
        /// Looks at HttpContext.Current rather than any context passed elsewhere, and removes the
        /// item only when it is this very instance.
        /// </summary>
        private void ClearHttpContextItem()
        {
            var context = HttpContext.Current;
            if (context != null)
            {
                var transaction = context.Items["apminsight.sequence"] as ISequence;
                if (Equals(transaction))
                {
                    context.Items.Remove("apminsight.sequence");
                }
            }
        }

        /// <summary>
        /// Reads the calling thread's id at each access, so the value depends on whichever thread
        /// reads it.
        /// </summary>
        public int CurrentSeqThreadId
        {
            get
            {
                return Thread.CurrentThread.ManagedThreadId;
            }
        }

        /// <summary>
        /// On an empty stack, the root tracker created from the given tracker is pushed in its
        /// place. If creation throws, the error is logged and whatever RootTracker then holds is
        /// pushed anyway. TrackerAtStart is always the given tracker, and the method always returns
        /// true.
        /// </summary>
        public bool StartTracker(ITracker tracker, ITrackerFactory trackerFactory, IAgent agent)
        {
            if (CallStack.Count == 0)
            {
                try
                {
                    AgentLogger.Instance.Log.Debug("Call stack is 0. Creating roottracker.");
                    RootTracker = trackerFactory.CreateRootTracker(tracker, agent.AgentConfig);
                    if (RootTracker == null)
                    {
                        AgentLogger.Instance.Log.CriticalError("Root tracker is null while create root tracker.");
                    }
                    RootTracker.SetSequenceName(agent.AgentConfig);
                } catch (Exception ex)
                {
                    AgentLogger.Instance.Log.CriticalErrorFormat("Error while creating roottracker. {0}", ex.Message);
                    AgentLogger.Instance.Log.CriticalErrorFormat("st: {0}", ex.StackTrace.ToString());
                }
                
                CallStack.Push(RootTracker);
                AgentLogger.Instance.Log.DebugFormat("Root tracker for the transaction {0} is {1}", GetType().ToString(), tracker.Signature.MethodName);
            }
            else
            {
                CallStack.Push(tracker);
            }
            AgentLogger.Instance.Log.DebugFormat("Call stack count: {0}, Is root tracker: {1}", CallStack.Count, tracker.IsRootTracker);
            TrackerAtStart = tracker;
            return true;
        }

        public void FinishTracker(ITracker tracker, Exception e, IAgent agent)
        {
            tracker.Exception = e;
            FinishTracker(tracker, agent);
        }

        /// <summary>
        /// The top of the stack is popped whether or not it is the given tracker. For example, with
        /// stack [root, A], finishing A leaves [root] and makes root the TrackerAtStart; finishing
        /// the first tracker then pops the root, the stack count is 0, and the sequence is reported
        /// and cleared.
        /// </summary>
        public void FinishTracker(ITracker tracker, IAgent agent)
        {
            if (tracker == null)
            {
                return;
            }
            tracker.Exit();

            if (tracker.ParentTracker != null)
            {
                AgentLogger.Instance.Log.DebugFormat("Parent tracker {0} for tracker {1} ", tracker.ParentTracker.Signature.MethodName, tracker.Signature.MethodName);
                tracker.ParentTracker.ChildTrackerFinished(tracker);
            }

            // Popping an empty stack yields null here instead of throwing.
            ITracker lastTracker = CallStack.Count == 0 ? null : CallStack.Pop();
            if (CallStack.Count > 0)
            {
                TrackerAtStart = CallStack.Peek();
            }
            else
            {
                TrackerAtStart = null;
            }
            AgentLogger.Instance.Log.DebugFormat("TrackerAtStart is {0}, methodname: {1}", TrackerAtStart != null ? TrackerAtStart.GetType().ToString() : "null", TrackerAtStart != null ? TrackerAtStart.Signature.MethodName : "null");
            AgentLogger.Instance.Log.DebugFormat("Call stack count in finish tracker: {0}, tracker: {1} - lasttracker: {2}", CallStack.Count, tracker.Signature.MethodName, lastTracker != null ? lastTracker.Signature.MethodName : "null");
            // A root-type tracker that is not this sequence's own RootTracker, or one popped while
            // others remain, does not end the sequence.
            if (lastTracker is IRootTracker && CallStack.Count == 0 && lastTracker == RootTracker)
            {
                AgentLogger.Instance.Log.DebugFormat("Finish sequence. This is the root tracker. No more trackers to finish.");
                this.FinishSequence(tracker, agent);
            }
            else if (lastTracker == null)
            {
                // The stack was already empty, so the sequence is ended without reporting
                // anything.
                ResetSequence();
                ClearSequence();
            }
        }

        private void ResetSequence()
        {
            CallStack.Clear();
            AgentLogger.Instance.Log.Debug("Reseting sequence. Call stack cleared");
        }

        /// <summary>
        /// Setting CallStack to null is what makes Finished true. The HttpContext item is left in
        /// place; GetCurSequence replaces it on the next create.
        /// </summary>
        public void ClearSequence()
        {
            if (currentSequence == this)
            {
                AgentLogger.Instance.Log.Debug("Releasing sequence..");
                AgentLogger.Instance.Log.DebugFormat("Sequence Cleared for {0}", RootTracker != null ? RootTracker.SequenceName : "RootTracker is null");
                currentSequence = null;
            }
            CallStack.Clear();
            CallStack = null;
        }

        /// <summary>
        /// Metrics are always reported. The slow-trace report is sent only when IsSlowSequence
        /// holds, and clearing comes last, after both reports.
        /// </summary>
        private void FinishSequence(ITracker tracker, IAgent agent)
        {
            TransactionDetails["thread_name"] = Thread.CurrentThread.Name;
            TransactionDetails["thread_id"] = Thread.CurrentThread.ManagedThreadId;

            agent.TrackMetricDataService.FinishSequence(RootTracker);

            if (IsSlowSequence(agent.AgentConfig))
            {
                agent.SequenceTrackService.FinishSequence(RootTracker);
            }

            ClearSequence();
        
        }

        /// <summary>
        /// Returns false if the config is null or tracing is disabled. Otherwise it compares the
        /// threshold against the duration truncated to whole milliseconds: with STT 2000, 2000.9 ms
        /// becomes 2000 and counts as slow, while 1999.9 ms becomes 1999 and does not.
        /// </summary>
        public bool IsSlowSequence(ISequenceTrackConfig config)
        {
            if (config == null)
            {
                return false;
            }

            if (!config.IsSTEnabled)
            {
                return false;
            }
            
            AgentLogger.Instance.Log.DebugFormat("ISequenceTrackConfig STT {0} <= {1}", config.STT, RootTracker.Duration.TotalMilliseconds);
            return config.STT <= (long)RootTracker.Duration.TotalMilliseconds;
        
        }

        /// <summary>
        /// The setter is private and nothing in this class assigns it, so it stays false.
        /// </summary>
        public bool IsHttpTracker { get; private set; }

        public void Dispose()
        {
            
        }
    }
}

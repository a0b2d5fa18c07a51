/*
 * Routes intercepted calls into per-request sequences of trackers and creates the agent's HTTP
 * module. Every entry point first wraps its raw argument in a JointPointSignature. CreateModule
 * acts only on HttpApplication.InitModulesCommon. InvokeTracker asks the TrackerFactory for a
 * tracker, releases the sequence when the request URL is on the skip list, and otherwise starts
 * the tracker on the current sequence. FinishTracker later closes the tracker the sequence started
 * with.
 */
using System;
using WelreRel.DotNetAgent.BasicTypes.Managers;
using WelreRel.DotNetAgent.BasicTypes.Trackers;
using WelreRel.DotNetAgent.BasicTypes.Trackers.http;
using WelreRel.DotNetAgent.Trackers;
using WelreRel.DotNetAgent.BasicTypes.Sequences;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.Util;
using WelreRel.DotNetAgent.Communication;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.Sequences;
using WelreRel.DotNetAgent.Trackers.http;
using System.Web;
using System.Reflection;

namespace WelreRel.DotNetAgent
{
    public class DotNetAgentManager : IAgentManager
    {

        private DotNetAgent dotNetAgent;

        public DotNetAgentManager(DotNetAgent dotNetAgent)
        {
            this.dotNetAgent = dotNetAgent;
            this.SequenceTrackManager = new SequenceTrackManager();
            TrackerFactory = new TrackerFactory();
            // The skip list comes from TransactionSkipListening, and DropSequence checks it for
            // each HTTP tracker. ReInitializeFilters replaces it while the manager runs.
            UrlFilter.Initialize(dotNetAgent.AgentConfig.TransactionSkipListening);
        }

        public ISequenceTrackManager SequenceTrackManager { get; private set; }

        public ITrackerFactory TrackerFactory { get; private set; }

        public void ReInitializeFilters(string filters)
        {
            UrlFilter.ReInitialize(filters);
        }

        /// <summary>
        /// There is one factory per manager, so each matching CreateModule call overwrites the
        /// module that factory holds.
        /// </summary>
        ApmInsightHttpModuleFactory factory = new ApmInsightHttpModuleFactory();

        private bool CanCreateModule(IJointPointSignature jps)
        {
            if (jps.MethodName == "System.Web.HttpApplication.InitModulesCommon")
            {
                return true;
            }
            return false;
        }
        public void FinishTracker()
        {
            // When no sequence is current, nothing happens. Otherwise the sequence finishes its
            // TrackerAtStart, not whichever tracker is innermost.
            ISequence seq = Sequence.CurrentSequence;
            if (seq != null)
            {
                seq.FinishTracker(seq.TrackerAtStart, dotNetAgent);
            }
        }
        public void InvokeTracker(object p)
        {
            // Each failure below is logged and ends the call. Any exception from these steps is
            // logged with its stack trace and swallowed, so none reaches the caller.
            try
            {
                IJointPointSignature jps = new JointPointSignature(p);
                ISequence curSeq = Sequence.CurSequence;
                if (curSeq == null)
                {
                    AgentLogger.Instance.Log.Error("Sequence not created. Sequence is null");
                    return;
                }
                ITracker tracker = TrackerFactory.CreateTracker(curSeq, jps, dotNetAgent.AgentConfig);
                if (tracker == null)
                {
                    AgentLogger.Instance.Log.Error("tracker is not created. tracker is null");
                    return;
                }

                // A skipped URL releases the sequence before any tracker is started on it.
                if (DropSequence(tracker))
                {
                    curSeq.Release();
                    return;
                }

                // An HTTP tracker for CallHandlerExecutionStep should find no current tracker. If
                // one is left, the old sequence is released and CurSequence is read again, so the
                // new tracker starts on whatever sequence is current after the release.
                if (tracker is IHttpTracker && tracker.Signature.MethodName.Contains("CallHandlerExecutionStep") && curSeq.CurrentTracker != null)
                {
                    AgentLogger.Instance.Log.DebugFormat("Inconsistant callstack. When ExecutionStep is called call stack should be null. {0}", curSeq.CurrentTracker.ToString());
                    curSeq.Release();
                    curSeq = Sequence.CurSequence;
                }

                bool isTrackerStarted = curSeq.StartTracker(tracker, TrackerFactory, this.dotNetAgent);
                
                // When StartTracker returns false, the sequence is released instead of being kept.
                if (isTrackerStarted)
                {
                    AgentLogger.Instance.Log.DebugFormat("TRACKER STARTED. {0}",tracker.GetType().ToString());
                }
                else
                {
                    curSeq.Release();
                }

            }
           
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Failed to invoke tracker. Error: {0}", ex.Message);
                AgentLogger.Instance.Log.ErrorFormat("ST: {0}",ex.StackTrace);
            }
        }

        /// <summary>
        /// Matching uses the parsed Url's path when there is one and RawUrl otherwise. For example,
        /// /app/health?x=1 is matched as /app/health, so a query string does not change the
        /// outcome. Non-HTTP trackers and trackers without a request are never dropped.
        /// </summary>
        private bool DropSequence(ITracker tracker)
        {
            IHttpTracker httpTracker = tracker as IHttpTracker;
            if (httpTracker != null && httpTracker.HttpRequest != null)
            {
                return UrlFilter.SkipUrl(httpTracker.HttpRequest.Url != null ? 
                                                httpTracker.HttpRequest.Url.AbsolutePath :
                                                httpTracker.HttpRequest.RawUrl);
            }
            return false;
        }

        

        public void CreateModule(Object data)
        {
            IJointPointSignature jps = new JointPointSignature(data);
            if (CanCreateModule(jps))
            {
                factory.CreateModule(jps);
                AgentLogger.Instance.Log.InfoFormat("Module created.");
            }
        }
    }
}

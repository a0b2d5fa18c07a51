/*
 * Turns finished root trackers into stored sequence tracks on a background queue. FinishSequence
 * hands each root tracker to a ProcessingQueue, whose DoWork handler calls Process on the queue's
 * thread. For each sequence name, Process keeps the track of the slowest run seen so far. Start
 * must run before FinishSequence: until then, and after Stop, there is no queue, and finished
 * trackers are discarded. When trace-collection optimisation is on, the worker pauses after every
 * configured number of items.
 */
using System;
using System.Collections.Generic;
using WelreRel.DotNetAgent.BasicTypes.Managers;
using WelreRel.DotNetAgent.BasicTypes.Services;
using WelreRel.DotNetAgent.Sequences;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.BasicTypes;
using System.Threading;
using WelreRel.DotNetAgent.BasicTypes.Listeners;
using WelreRel.DotNetAgent.BasicTypes.Trackers;
using WelreRel.DotNetAgent.Util;
using Clifton.Threading;
using WelreRel.DotNetAgent.BasicTypes.Config;

namespace WelreRel.DotNetAgent.Services
{
    public class SequenceTrackService : ISequenceTrackService, IPrepareListener
    {
        ProcessingQueue<IRootTracker> sequenceProcessorQueue;  
        /// <summary>
        /// Counts the items handled since the last pause. Only the DoWork handler reads or changes
        /// it.
        /// </summary>
        int workerCount; 
        public SequenceTrackService(IAgent agent, ISequenceTrackManager seqTrackManager)
        {
            this.SequenceTrackManager = seqTrackManager;
            agent.AddService(this);
        }

        public ISequenceTrackManager SequenceTrackManager { get; private set; }

        public void FinishSequence(IRootTracker seqProcessor)
        {
            if (seqProcessor != null)
            {
                if (sequenceProcessorQueue != null)
                {
                    sequenceProcessorQueue.QueueForWork(seqProcessor);
                }                
            }
            else
            {
                AgentLogger.Instance.Log.Error("Finish sequence is null.");
            }
        }

        public void Start(object param)
        {
            IAgent agent = param as IAgent;
            if (agent != null)
            {
                // This runs on every Start that is given an agent, so repeated starts add this
                // listener again.
                agent.AgentService.AddPrepareListener(this);

                // The queue and its handlers are set up once; Stop drops the queue, so a later
                // Start makes a new one.
                if (sequenceProcessorQueue == null)
                {
                    // The second argument names the queue's worker thread.
                    sequenceProcessorQueue = new ProcessingQueue<IRootTracker>(AgentLogger.Instance.Log, "sequenceProcessThread");
                    sequenceProcessorQueue.DoWork += sequenceProcessorQueue_DoWork;
                    sequenceProcessorQueue.WorkException += sequenceProcessorQueue_WorkException;
                }
            }
            AgentLogger.Instance.Log.DebugFormat("SequenceTrackService started");
        }

        void sequenceProcessorQueue_WorkException(object sender, ProcessingQueueExceptionEventArgs args)
        {
            AgentLogger.Instance.Log.ErrorFormat("Exception occured while working with sequenceProcessor. {0}", args.Exception.Message);
            AgentLogger.Instance.Log.ErrorFormat("st: {0}", args.Exception.StackTrace.ToString());
        }

        private void sequenceProcessorQueue_DoWork(object sender, ProcessingQueueEventArgs<IRootTracker> args)
        {
            if (args != null && args.Work != null)
            {
                Process(args.Work, DotNetAgent.Instance.AgentConfig);
                if(DotNetAgent.Instance.AgentConfig.EnableMetricTraceCollectionOptimisation)
                {
                    int maxCount = DotNetAgent.Instance.AgentConfig.TraceCollectionThreshold;
                    AgentLogger.Instance.Log.DebugFormat("worker count: {0}, threshold {1}", workerCount.ToString(), maxCount.ToString());
                    // With a threshold of 3, the third item resets the count to 0 and sleeps for
                    // TraceCollectionRestInterval, so the queue pauses after every three
                    // sequences. A threshold of 0 or less sleeps after every item.
                    if(++workerCount>=maxCount)
                    {
                        workerCount = 0;
                        Thread.Sleep(DotNetAgent.Instance.AgentConfig.TraceCollectionRestInterval);
                        AgentLogger.Instance.Log.Debug("Sequence processer is processing.");
                    }
                }
            }
        }

        private void Process(IRootTracker rootTracker, IAgentConfig config)
        {
            try
            {
                var curSeqTrack = SequenceTrackManager.GetSequenceTrack(rootTracker.SequenceName);

                // A new sequence name is refused once STCount reaches TRACK_COUNT. The exception
                // is only logged by the catch below. Names that are already stored can still be
                // replaced.
                if(curSeqTrack == null && SequenceTrackManager.STCount>=BasicTypesConstants.TRACK_COUNT)
                {
                    throw new Exception("Sequence track limit exceeded");
                }

                AgentLogger.Instance.Log.DebugFormat("curSeqTrack - {0}, curSeqTrack.Duration < RootTracker.Duration.TotalMilliseconds {1}",
                    (curSeqTrack != null), curSeqTrack != null ? (curSeqTrack.Duration < rootTracker.Duration.TotalMilliseconds).ToString() : "null");

                // A stored track is replaced only by a strictly slower run. With a stored Duration
                // of 120, a 150 ms run replaces it and a 120 ms run does not.
                if (curSeqTrack == null || (curSeqTrack.Duration < rootTracker.Duration.TotalMilliseconds))
                {
                    curSeqTrack = new SequenceTrack(rootTracker.SequenceName, rootTracker, new Dictionary<string, object>());
                    curSeqTrack.CreateCompleteSequenceTrack();
                    SequenceTrackManager.StoreSequenceTrack(rootTracker.SequenceName, curSeqTrack, config);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.Error(ex.Message);
                AgentLogger.Instance.Log.Error(ex.StackTrace);
            }
        }

        public void Stop(object param)
        {
            sequenceProcessorQueue.Stop();
            // Nulling the field makes FinishSequence discard further trackers and lets the next
            // Start build a new queue.
            sequenceProcessorQueue = null;
            AgentLogger.Instance.Log.DebugFormat("SequenceTrackService sequences stopped");
        }


        /// <summary>
        /// The service is registered as a prepare listener but has nothing to prepare or clear, and
        /// the queue is left as it is.
        /// </summary>
        public bool CanPrepareData
        {
            get { return true; }
        }


        public void PrepareData()
        {
        }


        public void Clear()
        {
        }
    }
}

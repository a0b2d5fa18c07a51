/*
 * Moves metric recording off the thread that ends a transaction. FinishSequence wraps the finished
 * sequence in a TrackMetricProcessor and queues it. The queue's worker raises DoWork, which
 * records the metrics with the agent configuration and can pause after a configured number of
 * items. Start must run first: while the queue is null, whether before Start or after Stop,
 * finished sequences are dropped without a log line.
 */
using System.Threading;
using System.Web;
using Clifton.Threading;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Metrics;
using WelreRel.DotNetAgent.BasicTypes.Sequences;
using WelreRel.DotNetAgent.BasicTypes.Services;
using WelreRel.DotNetAgent.BasicTypes.Trackers;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.Sequences;

namespace WelreRel.DotNetAgent.Services
{
    /// <summary>
    /// Queues the finished transactions and records their metrics on a worker thread.
    /// </summary>
    public class MetricDataService : IMetricDataService
    {
        /// <summary>
        /// Null means not running; Start creates it and Stop clears it.
        /// </summary>
        ProcessingQueue<ITrackMetricProcessor> metricProcessorQueue;
        /// <summary>
        /// Only the queue's single worker thread changes it, which is why it has no lock.
        /// </summary>
        int workerCount;

        public MetricDataService(IAgent agent)
        {
            agent.AddService(this);
        }

        /// <summary>
        /// Runs on the thread that finishes the sequence, before the sequence is cleared.
        /// </summary>
        public void FinishSequence(IRootTracker rootTracker)
        {
            if (rootTracker != null)
            {
                if (metricProcessorQueue != null)
                {
                    ISequence sequence = Sequence.CurrentSequence;
                    // If the thread has no current sequence, or a different sequence owns this
                    // root tracker, the sequence is looked up through HttpContext.Current, which
                    // is null off a request thread.
                    if (sequence == null || sequence.RootTracker != rootTracker)
                    {
                        sequence = ModuleSequence.GetCurSequence(false, HttpContext.Current);
                    }
                    metricProcessorQueue.QueueForWork(new TrackMetricProcessor(sequence));
                }
            }
            else
            {
                AgentLogger.Instance.Log.Error("Finish sequence is null.");
            }
        }

        public void Start(object param)
        {
            // The check keeps a second Start from creating another queue and subscribing the
            // handlers twice.
            if (metricProcessorQueue == null)
            {
                metricProcessorQueue = new ProcessingQueue<ITrackMetricProcessor>(AgentLogger.Instance.Log, "metricProcessThread");
                metricProcessorQueue.DoWork += metricProcessorQueue_DoWork;
                metricProcessorQueue.WorkException += metricProcessorQueue_WorkException;
            }
            AgentLogger.Instance.Log.DebugFormat("MetricDataService started");
        }

        void metricProcessorQueue_WorkException(object sender, ProcessingQueueExceptionEventArgs args)
        {
            AgentLogger.Instance.Log.ErrorFormat("Exception occured while recording metrics. {0}", args.Exception.Message);
            AgentLogger.Instance.Log.ErrorFormat("st: {0}", args.Exception.StackTrace.ToString());
        }

        private void metricProcessorQueue_DoWork(object sender, ProcessingQueueEventArgs<ITrackMetricProcessor> args)
        {
            if (args != null && args.Work != null)
            {
                args.Work.TrackMetric(args.Work.RootTracker, DotNetAgent.Instance.AgentConfig);
                AgentLogger.Instance.Log.InfoFormat("Metrics recorded for {0}", args.Work.RootTracker.SequenceName);
                if (DotNetAgent.Instance.AgentConfig.EnableMetricTraceCollectionOptimisation)
                {
                    // With a threshold of 3, the first two items pass; the third resets the count
                    // and sleeps for the rest interval while queued items wait. A threshold of 0
                    // or less makes the worker sleep after every item.
                    if (++workerCount >= DotNetAgent.Instance.AgentConfig.MetricCollectionThreshold)
                    {
                        workerCount = 0;
                        Thread.Sleep(DotNetAgent.Instance.AgentConfig.MetricCollectionRestInterval);
                    }
                }
            }
        }

        public void Stop(object param)
        {
            metricProcessorQueue.Stop();
            // Cleared so that later FinishSequence calls drop their work and a new Start builds a
            // fresh queue.
            metricProcessorQueue = null;
            AgentLogger.Instance.Log.DebugFormat("MetricDataService stopped");
        }
    }
}

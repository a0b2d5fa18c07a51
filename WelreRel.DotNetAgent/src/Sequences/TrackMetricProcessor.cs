/*
 * Walks the tracker tree under the sequence's root depth first, in child order, calling
 * TrackMetric on each node with the passed root and the config so that each tracker records its
 * metrics. An exception anywhere in the walk is logged and stops the remaining nodes from being
 * visited. Process only logs an error, and ClearTrackers hands off to the root's Clear.
 */
using System;
using System.Linq;
using WelreRel.DotNetAgent.BasicTypes.Logging;
using WelreRel.DotNetAgent.BasicTypes.Sequences;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.BasicTypes.Trackers;
using WelreRel.DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.BasicTypes.Metrics;

namespace WelreRel.DotNetAgent.Sequences
{
    public class TrackMetricProcessor : ITrackMetricProcessor
    {
        public TrackMetricProcessor(ISequence sequence)
        {
            RootTracker = sequence.RootTracker;
        }

        public IRootTracker RootTracker
        {
            get;
            private set;
        }

        /// <summary>
        /// The stored root is visited first, then each child subtree. The rootTracker argument is
        /// passed through to every node and need not be the stored root.
        /// </summary>
        public void TrackMetric(IRootTracker rootTracker, IAgentConfig config)
        {
            try
            {
                if (RootTracker != null)
                {
                    RootTracker.TrackMetric(rootTracker, config);
                }
                if (RootTracker.Children != null)
                {
                    // The count is read once before the loop, so children added during the walk
                    // are not visited.
                    var childCount = RootTracker.Children.Count;
                    AgentLogger.Instance.Log.DebugFormat("trackMetric root from ITrackMetricProcessor childred count {0}", childCount.ToString());
                    
                    for (int i = 0; i < childCount; i++)
                    {
                        TrackMetric(rootTracker, RootTracker.Children[i], config);
                    }
                }
                
                AgentLogger.Instance.Log.DebugFormat("trackMetric from ITrackMetricProcessor ended {0}", RootTracker.GetType());
            }
            catch(Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in track metic {0}", ex.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Recursive helper that skips null trackers; the recursion goes as deep as the tracker
        /// tree.
        /// </summary>
        private void TrackMetric(IRootTracker rootTracker, ITracker tracker, IAgentConfig config)
        {
            if (tracker != null)
            {
                tracker.TrackMetric(rootTracker, config);
                if (tracker.Children != null)
                {
                    var childCount = tracker.Children.Count;
                    AgentLogger.Instance.Log.DebugFormat("trackMetric from ITrackMetricProcessor childred count {0}", childCount.ToString());

                    for (int i = 0; i < childCount; i++)
                    {
                        TrackMetric(rootTracker, tracker.Children[i], config);
                    }
                }
            }
        }

        /// <summary>
        /// Does no processing; the metric work happens in TrackMetric.
        /// </summary>
        public void Process(IAgentConfig config)
        {
            AgentLogger.Instance.Log.Error("Process not implemented in trackmetric processor.");
        }
        
        public void ClearTrackers()
        {
            RootTracker.Clear();
        }
        
        /// <summary>
        /// Nothing in this class sets or reads it; callers set it themselves.
        /// </summary>
        public bool ProcessFinished
        {
            get;
            set;
        }
    }
}

/*
 * Keeps one stored trace per sequence name, namely the slowest seen so far. The name and root
 * tracker are captured from the sequence at construction. Process looks up the track stored under
 * that name and stores a new one when none exists or the new root took longer. New names are
 * refused once the manager's count reaches the limit, but existing names can still be replaced.
 */
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.BasicTypes.Logging;
using WelreRel.DotNetAgent.BasicTypes.Managers;
using WelreRel.DotNetAgent.BasicTypes.Sequences;
using WelreRel.DotNetAgent.BasicTypes.Trackers;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections.Generic;

namespace WelreRel.DotNetAgent.Sequences
{
    public class SequenceProcessor : ISequenceProcessor
    {
        /// <summary>
        /// Reads SequenceName through sequence.RootTracker, so the root must already exist.
        /// TransactionDetails starts as a fresh empty dictionary, not the sequence's own.
        /// </summary>
        public SequenceProcessor(ISequence sequence, ISequenceTrackManager seqTrackManager)
        {
            RootTracker = sequence.RootTracker;
            SequenceName = sequence.RootTracker.SequenceName;
            TransactionDetails = new Dictionary<string, object>();
            SequenceTrackManager = seqTrackManager;
        }

        public string SequenceName { get; private set; }

        public IRootTracker RootTracker { get; private set; }

        public object TransactionDetails { get; private set; }

        public void Process(IAgentConfig config)
        {
            try
            {
                var curSeqTrack = SequenceTrackManager.GetSequenceTrack(SequenceName);

                // The limit applies only to names with no stored track yet; the exception is
                // caught below and only logged.
                if (curSeqTrack == null && SequenceTrackManager.STCount >= BasicTypesConstants.TRACK_COUNT)
                {
                    throw new Exception("Sequence track limit exceeded");
                }
                
                AgentLogger.Instance.Log.DebugFormat("curSeqTrack - {0}, curSeqTrack.Duration < RootTracker.Duration.TotalMilliseconds {1}", (curSeqTrack != null), curSeqTrack != null ? (curSeqTrack.Duration < RootTracker.Duration.TotalMilliseconds).ToString() : "null");

                // The comparison is strict: with 800 ms stored, a new 1200 ms run replaces it,
                // while a new 800 ms run keeps the old track.
                if (curSeqTrack == null || curSeqTrack.Duration < RootTracker.Duration.TotalMilliseconds)
                {
                    curSeqTrack = new SequenceTrack(SequenceName, RootTracker, TransactionDetails as Dictionary<string, object>);
                    SequenceTrackManager.StoreSequenceTrack(SequenceName, curSeqTrack, config);
                }
            }
            catch(Exception ex)
            {
                AgentLogger.Instance.Log.Error(ex.Message);
                AgentLogger.Instance.Log.Error(ex.StackTrace);
            }
        }
        
        public ISequenceTrackManager SequenceTrackManager
        {
            get;
            private set;
        }
        
        public bool ProcessFinished
        {
            get;
            set;
        }
    }
}

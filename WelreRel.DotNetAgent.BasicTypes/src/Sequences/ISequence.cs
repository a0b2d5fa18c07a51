/*
 * A sequence of trackers with its current, root and starting tracker, HTTP and finished flags, and
 * thread id. StartTracker and FinishTracker each take a tracker and the agent. Release returns a
 * Boolean.
 */
using System;
using WelreRel.DotNetAgent.BasicTypes.Trackers;

namespace WelreRel.DotNetAgent.BasicTypes.Sequences
{
    public interface ISequence
    {
        ITracker CurrentTracker { get; }
        IRootTracker RootTracker { get; }
        ITracker TrackerAtStart { get; }
        Boolean IsHttpTracker { get; }
        Boolean Finished { get; }
        Int32 CurrentSeqThreadId { get; }

        Boolean Release();
        Boolean StartTracker(ITracker tracer, ITrackerFactory trackerFactory, IAgent agent);
        void FinishTracker(ITracker tracer, IAgent agent);
    }
}

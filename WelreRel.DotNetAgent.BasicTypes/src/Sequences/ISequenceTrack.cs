/*
 * A recorded sequence with a duration and root tracker that writes itself as JSON. It can be built
 * in full or cleared.
 */
using WelreRel.DotNetAgent.BasicTypes.JSON;
using WelreRel.DotNetAgent.BasicTypes.Trackers;

namespace WelreRel.DotNetAgent.BasicTypes.Sequences
{
    public interface ISequenceTrack : IJSONWriter
    {
        long Duration { get; }
        ITracker RootTracker { get; }
        void Clear();
        void CreateCompleteSequenceTrack();
    }
}

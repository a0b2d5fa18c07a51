/*
 * A processor given a root tracker and configuration through TrackMetric. RootTracker exposes a
 * root tracker.
 */
using WelreRel.DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.BasicTypes.Trackers;

namespace WelreRel.DotNetAgent.BasicTypes.Metrics
{
    public interface ITrackMetricProcessor : IProcessor
    {
        IRootTracker RootTracker { get; }
        void TrackMetric(IRootTracker rootTracker, IAgentConfig config);
    }
}

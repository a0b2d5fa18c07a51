/*
 * A top-level tracker that names its sequence. SetSequenceName takes the agent configuration.
 */
using WelreRel.DotNetAgent.BasicTypes.Config;

namespace WelreRel.DotNetAgent.BasicTypes.Trackers
{
    public interface IRootTracker : ITracker
    {
        string SequenceName { get; }
        void SetSequenceName(IAgentConfig config);
        ITracker Tracker { get; }
    }
}

/*
 * A service told that a sequence has finished, given that sequence's root tracker.
 */
using WelreRel.DotNetAgent.BasicTypes.Listeners;
using WelreRel.DotNetAgent.BasicTypes.Sequences;
using WelreRel.DotNetAgent.BasicTypes.Trackers;

namespace WelreRel.DotNetAgent.BasicTypes.Services
{
    public interface IMetricDataService : IService
    {
        void FinishSequence(IRootTracker processor);
    }
}

/*
 * A service told that a sequence has finished through its root tracker. It also exposes the
 * sequence track manager.
 */
using WelreRel.DotNetAgent.BasicTypes.Listeners;
using WelreRel.DotNetAgent.BasicTypes.Managers;
using WelreRel.DotNetAgent.BasicTypes.Trackers;

namespace WelreRel.DotNetAgent.BasicTypes.Services
{
    public interface ISequenceTrackService : IService
    {
        void FinishSequence(IRootTracker processor);
        ISequenceTrackManager SequenceTrackManager { get; }
    }
}

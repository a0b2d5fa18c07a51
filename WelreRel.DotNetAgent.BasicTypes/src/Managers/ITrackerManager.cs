/*
 * Exposes the tracker factory.
 */
using WelreRel.DotNetAgent.BasicTypes.Trackers;

namespace WelreRel.DotNetAgent.BasicTypes.Managers
{
    public interface ITrackerManager
    {
        ITrackerFactory TrackerFactory { get; }
    }
   
}

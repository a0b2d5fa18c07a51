/*
 * Declares a tracker class that implements INativeTracker and adds no members.
 */
using WelreRel.DotNetAgent.BasicTypes.Trackers;
namespace WelreRel.DotNetAgent.Trackers
{
    public class NativeTracker : INativeTracker
    {

    }
}

/*
 * Implements IWindowsFormsTracker with no state or behavior of its own.
 */
namespace WelreRel.DotNetAgent.Trackers
{
    using BasicTypes.Trackers;
    public class WindowsFormsTracker : IWindowsFormsTracker
    {
        public WindowsFormsTracker()
            : base()
        {
        }
    }
}

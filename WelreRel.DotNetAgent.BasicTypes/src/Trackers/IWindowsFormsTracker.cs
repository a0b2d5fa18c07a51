namespace WelreRel.DotNetAgent.BasicTypes.Trackers
{
    /// <summary>
    /// Marker for a tracker of Windows Forms code.
    /// </summary>
    public interface IWindowsFormsTracker
    {
    }
}

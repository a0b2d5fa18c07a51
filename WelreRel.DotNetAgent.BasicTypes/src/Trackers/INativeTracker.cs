namespace WelreRel.DotNetAgent.BasicTypes.Trackers
{
    /// <summary>
    /// Marker for a tracker of native code.
    /// </summary>
    public interface INativeTracker
    {
    }
}

namespace WelreRel.DotNetAgent.BasicTypes.Config
{
    //It is used for sequence tracking
    public interface ISequenceTrackConfig
    {
        /// <summary>
        /// Sequence tracking is enabled by default. STT has a default of 2 and TrackMetricInterval
        /// a default of 50.
        /// </summary>
        bool IsSTEnabled { get; }
        float STT { get; }
        float TrackMetricInterval { get; }
    }
}

namespace WelreRel.DotNetAgent.BasicTypes.Config
{
    /// <summary>
    /// Configuration to be set while using sql capturing functionality
    /// </summary>
    public interface ISqlConfig
    {
        /// <summary>
        /// Flag to check whether Sql can be captured
        /// </summary>
        bool CanCaptureSql { get; }
        /// <summary>
        /// Removing query literals is on by default. SqlTraceT has a default of 1.
        /// </summary>
        bool CanRemoveQueryLiterals { get; }
        float SqlTraceT { get; }
    }
}

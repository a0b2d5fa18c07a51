/*
 * Read-only logging settings: level name, directory and an on/off switch.
 */
namespace WelreRel.DotNetAgent.BasicTypes.Config
{
    public interface IAgentLogConfig
    {
        string LogLevel { get; }
        string LogDir { get; }
        bool EnableLogs { get; }
    }
}

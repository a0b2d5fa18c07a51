/*
 * Exposes the current and previous configuration, the file they come from and its last modified
 * time. RefreshConfiguration returns a bool.
 */
namespace WelreRel.DotNetAgent.BasicTypes.Config
{
    public interface IConfigurationListener
    {
        bool IsConfigurationModified { get; }
        IAgentConfig CurrentConfig { get; }
        IAgentConfig PrevConfig { get; }
        string ConfigurationFile { get; }
        long LastModifiedTime { get; }
        bool RefreshConfiguration();
    }
}

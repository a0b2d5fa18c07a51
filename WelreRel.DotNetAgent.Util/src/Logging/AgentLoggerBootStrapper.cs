using WelreRel.DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.BasicTypes.Logging;

namespace WelreRel.DotNetAgent.Logging
{
    /// <summary>
    /// Applies the configuration's log level, folder and enable flag to the logger.
    /// </summary>
    public static class AgentLoggerBootStrapper
    {
        public static void ConfigureLogger(IAgentConfig config, IAgentLogger logger)
        {
            AgentLogger agentLogger = logger as AgentLogger;
            if (agentLogger != null)
            {
                agentLogger.LogDir = config.LogDir;
                agentLogger.UpdateLogLevel(AgentLogger.GetLogLevel(config.LogLevel));
            }
            logger.LogEnabled = config.EnableLogs;
        }
    }
}

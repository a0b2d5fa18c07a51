/*
 * Fixed strings for the agent service. There are two local endpoints, one over a named pipe and
 * one over HTTP, plus two event log names and a Windows service name.
 */
namespace WelreRel.DotNetAgent.BasicTypes
{
    public class ServiceConstants
    {
        public const string CONNECTION_ADDRESS = "net.pipe://localhost/DotNetAgentService";
        public const string CONNECTION_HOST_ADDRESS = "http://localhost:8000/AgentService";
        public const string EVENT_LOG_NAME = ".Net_agent_apminsight";
        public const string EVENT_LOG_NAME_LOG = ".Net_agent_apminsight_log";
        public const string WINDOWS_SERVICE_NAME = ".net_agent_service";
    }
}

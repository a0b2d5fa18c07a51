/*
 * Holds an injected communication service and, when Execute runs, asks it to connect with no
 * parameter; DataContext is only stored and not read here.
 */
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Services;

namespace WelreRel.DotNetAgent.AgentService
{
    public class Connector
    {
        private IAgentCommunicationService agentCommService;
        public Connector(IAgentCommunicationService agentCommService) {
            this.agentCommService = agentCommService;
        }

        public object DataContext { get; set; }

        public void Execute() {
            agentCommService.Connect(null);
        }
    }
}

/*
 * Forwards the agent's connect, send and stop calls to every protocol in its list, keeping only
 * the status returned by the most recent protocol call. Send asks the communicator for its data
 * once and passes the same list to each protocol; Start only logs.
 */
using System.Collections.Generic;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Communication;
using WelreRel.DotNetAgent.BasicTypes.Protocol;
using WelreRel.DotNetAgent.BasicTypes.Services;
using WelreRel.DotNetAgent.Communication;
using WelreRel.DotNetAgent.Logging;

namespace WelreRel.DotNetAgent.Services
{
    /// <summary>
    /// The agent's side of the communication: connects to the Windows service and sends the
    /// agent's metrics and traces through the inter-process protocol.
    /// </summary>
    public class InterProcessCommunicationService : IAgentCommunicationService, ISender
    {
        private readonly List<ICommunicationProtocol> communicationProtocols = new List<ICommunicationProtocol>();

        public InterProcessCommunicationService(IAgent agent)
        {
            CommunicationStatus = new List<ICommunicationStatus>();
            // The protocol gets this service and the agent config; its reference is not kept here,
            // so protocols are reached only through what AddCommunicationProtocol has added.
            new InterProcessCommunicationProtocol(this, agent.AgentConfig);
            // Registering makes the agent's Start and Stop loops call this service.
            agent.AddService(this);
        }

        public bool IsConnectionSuccessful { get; private set; }

        public IList<ICommunicationProtocol> CommProtocols
        {
            get { return communicationProtocols; }
        }

        public IList<ICommunicationStatus> CommunicationStatus { get; private set; }

        public void AddCommunicationProtocol(ICommunicationProtocol protocol)
        {
            communicationProtocols.Add(protocol);
        }

        public void Connect(object param)
        {
            foreach (ICommunicationProtocol protocol in communicationProtocols)
            {
                ICommunicationStatus status = protocol.Connect(param);
                // Cleared per protocol, so with two protocols only the second one's status
                // remains, and IsConnectionSuccessful likewise reflects only the last; with no
                // protocols both keep their previous values.
                CommunicationStatus.Clear();
                CommunicationStatus.Add(status);
                // Success means the protocol returned a non-null Status, whatever its value.
                IsConnectionSuccessful = status.Status != null;
                AgentLogger.Instance.Log.InfoFormat("Connected to the agent service: {0}", IsConnectionSuccessful);
            }
        }

        public void Send(IAgentCommunicator agentCommunicator, object addnInfo)
        {
            // Returning here leaves the communicator's data undrained, since Communicate is not
            // called.
            if (!agentCommunicator.CanCommunicate)
            {
                return;
            }
            List<IProtocolWriter> data = agentCommunicator.Communicate();
            AgentLogger.Instance.Log.InfoFormat("Sending {0} {1} item(s) to the agent service", data.Count, agentCommunicator.Operation);
            foreach (ICommunicationProtocol protocol in communicationProtocols)
            {
                CommunicationStatus.Clear();
                CommunicationStatus.Add(protocol.Send(agentCommunicator.Operation, data, addnInfo));
            }
        }

        public void Start(object param)
        {
            AgentLogger.Instance.Log.DebugFormat("{0} started", GetType());
        }

        public void Stop(object param)
        {
            foreach (ICommunicationProtocol protocol in communicationProtocols)
            {
                protocol.Stop(param);
            }
        }
    }
}

/*
 * Provides a communication protocol that does no transport at all: connecting and sending only
 * write a log line and return a fixed status. The instance registers itself with the communication
 * service while it is being constructed. Both Send overloads end in the three-argument one, which
 * logs the operation and payload and returns code 0 typed as LicenseTypeResponse. Stop does
 * nothing.
 */
using WelreRel.DotNetAgent.BasicTypes.Services;
using WelreRel.DotNetAgent.BasicTypes.Protocol;
using WelreRel.DotNetAgent.Communication.Response;
using WelreRel.DotNetAgent.BasicTypes.Communication;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.BasicTypes.Config;
using System.Collections.Generic;
using System.Net;

namespace WelreRel.DotNetAgent.Communication
{
    public class FileCommunicationProtocol : CommunicationProtocol, IFileCommunicationProtocol
    {
        public FileCommunicationProtocol(IAgentCommunicationService commService, IAgentConfig agentConfig)
            : base(commService, agentConfig)
        {
            // Registration runs in the constructor body, after the base constructor, so creating
            // an instance is enough to add it to commService.
            commService.AddCommunicationProtocol(this);
        }
        ~FileCommunicationProtocol() { }

        public string FileName { get; set; }

        public override ICommunicationStatus Connect(object param)
        {
            AgentLogger.Instance.Log.InfoFormat("Connected to {0}", GetType());
            // No connection is opened; a new status is built on each call with code 0 and type
            // LicenseTypeResponse, the same pair that Send returns.
            return new CommunicationStatus(new ResponseCode(0, "File: Connect", ResponseCodeType.LicenseTypeResponse), null);
        }

        public override ICommunicationStatus Send(object data)
        {
            // Passes operation "data" and no extra info to the three-argument overload, so both
            // overloads log and return the same way.
            return Send("data", data, null);
        }

        public override object GetConnectionInfo(string applicationName)
        {
            // Builds a name-to-value map. The hostname comes from the local machine's DNS host
            // name and the port comes from the agent configuration.
            Dictionary<string, object> placeholders = new Dictionary<string, object>();
            placeholders["application.type"] = ".Net";
            placeholders["application.name"] = applicationName;
            placeholders["hostname"] = Dns.GetHostName();
            placeholders["port"] = AgentConfig.AgentServerPort;
            return placeholders;
        }

        public override ICommunicationStatus Send(string operation, object data, object addnInfo)
        {
            AgentLogger.Instance.Log.DebugFormat("The payload sent from {0} for operation {1} is {2}: ", GetType(), operation, data);
            return new CommunicationStatus(new ResponseCode(0, "File: Send", ResponseCodeType.LicenseTypeResponse), null);
        }

        public override void Stop(object param)
        {

        }
    }
}

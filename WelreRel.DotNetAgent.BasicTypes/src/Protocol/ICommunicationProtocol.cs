using System;
using WelreRel.DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.BasicTypes.Communication;

namespace WelreRel.DotNetAgent.BasicTypes.Protocol
{
    /// <summary>
    /// Common Interface for all protocols used (TCP, HTTP, FILE, FTP)
    /// for communication between the agent and the collector or any other destination
    /// </summary>
    public interface ICommunicationProtocol 
    {
        /// <summary>
        /// Returns the agent configuration that is associated with the
        /// corresponding Communication Protocol
        /// </summary>
        IAgentConfig AgentConfig { get; }

        /// <summary>
        /// Connects with the Collector passing some parameter
        /// </summary>
        ICommunicationStatus Connect(Object param);

        /// <summary>
        /// Returns the connection information needed to establish connection with the collector
        /// </summary>
        Object GetConnectionInfo(String applicationName);

        /// <summary>
        /// Sends Data to the Collector or a file or some ftp where the config parameters are being
        /// set by overloaded methods of AgentService or
        /// </summary>
        ICommunicationStatus Send(Object data);

        /// <summary>
        /// Provides a common method to send metric and sequence data to the collector 
        /// </summary>
        /// <param name="operation">DATA written byte when communicating with the Collector</param>
        /// <param name="data">Agent Data to be sent to the collector</param>
        /// <param name="additionalInfo">Additional Parameters needed</param>
        ICommunicationStatus Send(String operation, Object data, Object additionalInfo);

        /// <summary>
        /// Stops or Disconnects the socket connection that is established with the Collector
        /// </summary>
        void Stop(Object param);
    }
}

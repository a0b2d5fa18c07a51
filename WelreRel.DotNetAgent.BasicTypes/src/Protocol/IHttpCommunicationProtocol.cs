using WelreRel.DotNetAgent.BasicTypes.Http;
using WelreRel.DotNetAgent.BasicTypes.Config;

namespace WelreRel.DotNetAgent.BasicTypes.Protocol
{
    /// <summary>
    /// Interface for Http Communication Protocols , any class that implements
    /// this interface handles communication with the collector via http
    /// </summary>
    public interface IHttpCommunicationProtocol : ICommunicationProtocol
    {
        /// <summary>
        /// Collector information, such as host and port used for communicating with
        /// the collector
        /// </summary>
        ICollectorInfo CollectorInfo { get; set; }

        /// <summary>
        /// Agent Instance Id
        /// </summary>
        IAgentInstanceInfo AgentInstanceInfo { get; }
    }
}

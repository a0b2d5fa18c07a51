using WelreRel.DotNetAgent.BasicTypes.Communication;
using WelreRel.DotNetAgent.BasicTypes.Config;

namespace WelreRel.DotNetAgent.BasicTypes.Protocol
{
    /// <summary>
    /// Interface for any class that implements some sort of communication mechanism
    /// using inter process communication
    /// </summary>
    public interface IIPCProtocol : ICommunicationProtocol
    {
        /// <summary>
        /// Handles all the response associated with communication
        /// </summary>
        IResponseManager ResponseManager { get; }
    }
}

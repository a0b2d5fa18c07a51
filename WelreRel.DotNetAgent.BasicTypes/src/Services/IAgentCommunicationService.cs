using System;
using System.Collections.Generic;
using WelreRel.DotNetAgent.BasicTypes.Communication;
using WelreRel.DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.BasicTypes.Protocol;

namespace WelreRel.DotNetAgent.BasicTypes.Services
{
    /// <summary>
    /// Manages the protocols used to reach the collector.
    /// </summary>
    public interface IAgentCommunicationService : IService
    {
        Boolean IsConnectionSuccessful { get; }

        /// <summary>
        /// Collection of protocols supported, generally there can one or
        /// more communication mechanism supported such as :
        /// 1) Inter Process Communication
        /// 2) File Communication
        /// 3) FTP
        /// </summary>
        IList<ICommunicationProtocol> CommProtocols { get; }

        /// <summary>
        /// Status of the communication with the Collector
        /// </summary>
        IList<ICommunicationStatus> CommunicationStatus { get; }

        /// <summary>
        /// Add the protocols before calling Connect. IsConnectionSuccessful reports the result of
        /// the connection.
        /// </summary>
        void AddCommunicationProtocol(ICommunicationProtocol protocol);
        void Connect(object param);
    }
   
}

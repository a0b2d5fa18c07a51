/*
 * WCF service contract through which agents send identifiers, start and stop the agent service by
 * unique id and name, and check configuration. The ServiceContract and OperationContract
 * attributes decide what is exposed remotely.
 */
using System;
using System.ServiceModel;

namespace WelreRel.DotNetAgent.BasicTypes.Services
{
    #region IDotNetAgentService

    [ServiceContract]
    public interface IDotNetAgentService
    {
        [OperationContract]
        string SendAgentId(AgentIdentifier id);

        [OperationContract]
        string StartAgentService(Guid agentUniqueId, string name);
        
        [OperationContract]
        void StopAgentService(Guid agentUniqueId, string name);

        [OperationContract]
        string CheckConfiguration(Guid agentUniqueId);

        
        /// <summary>
        /// OperationContract placed on the getter exposes reading ConfigFile as a service operation
        /// of its own.
        /// </summary>
        string ConfigFile { [OperationContract]
         get; }
    }


    #endregion

}

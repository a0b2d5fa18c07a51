/*
 * Serializable identity of an agent: process, thread, unique id and name, plus an operation and a
 * byte payload. AgentIdentifier implements it, and it is also the type
 * IDotNetAgentService.SendAgentId accepts.
 */
using System;
using System.Runtime.Serialization;

namespace WelreRel.DotNetAgent.BasicTypes
{
    public interface IAgentIdentifier
    {
        [DataMember]
        Int32 ProcessId { get; set; }

        [DataMember]
        Int32 ThreadId { get; set; }

        [DataMember]
        Byte[] Data { get; set; }

        [DataMember]
        string Operation { get; set; }

        [DataMember]
        Guid AgentUniqueId { get; set; }

        [DataMember]
        string Name { get; set; }

        void Clear();
    }
   
}

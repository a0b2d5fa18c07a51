/*
 * A source of outgoing data. Communicate returns protocol writers, CanCommunicate and Operation
 * describe the source, and Clear resets it.
 */
using System;
using System.Collections.Generic;
using WelreRel.DotNetAgent.BasicTypes.Protocol;

namespace WelreRel.DotNetAgent.BasicTypes
{
    public interface IAgentCommunicator 
    {
        Boolean CanCommunicate { get; }
        string Operation { get; }
        List<IProtocolWriter> Communicate();
        void Clear();
    }
}

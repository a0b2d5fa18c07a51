/*
 * Sends what an agent communicator produces, together with untyped extra information.
 */
using System;

namespace WelreRel.DotNetAgent.BasicTypes
{
    public interface ISender
    {
        void Send(IAgentCommunicator agentCommunicator, Object addnInfo);
    }
}

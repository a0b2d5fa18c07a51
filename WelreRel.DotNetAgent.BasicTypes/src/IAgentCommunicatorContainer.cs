/*
 * Holds agent communicators. A communicator can be added, or replaced by type given the previous
 * instance.
 */
using System;

namespace WelreRel.DotNetAgent.BasicTypes
{
    public interface IAgentCommunicatorContainer
    {
        void ChangeAgentCommunicator(Type typeOfCommunicator, IAgentCommunicator prevCommunicator);
        void AddAgentCommunicator(IAgentCommunicator communicator);
    }
}

/*
 * Holds an instance id string. UpdateAgentInstanceInfo reports success as a bool, and
 * SaveAgentInfo persists the info.
 */
using System;

namespace WelreRel.DotNetAgent.BasicTypes
{
    public interface IAgentInstanceInfo
    {
        string InstanceId { get; set; }
        Boolean IsAgentInfoAvailable { get; }
        bool UpdateAgentInstanceInfo();
        void SaveAgentInfo();
    }
}

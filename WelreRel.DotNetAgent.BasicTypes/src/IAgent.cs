/*
 * Agent contract covering identity (process, thread, unique id, name), an enabled flag, and the
 * manager, configuration and services the agent exposes. It extends IAdvisor, so join-point begin
 * and end callbacks arrive on the agent itself. Initialize takes the unique id and configuration.
 * Other members add services, start, stop, enable, disable or connect the agent, and create
 * modules.
 */
using System;
using WelreRel.DotNetAgent.BasicTypes.Managers;
using WelreRel.DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.BasicTypes.Services;

namespace WelreRel.DotNetAgent.BasicTypes
{
    public interface IAgent : IAdvisor
    {
        Int32 ProcessId { get; }
        Int32 ThreadId { get; }
        Guid AgentUniqueId { get; }
        string Name { get; }
        Boolean IsAgentEnabled { get; }

        IAgentManager AgentManager { get; }
        IAgentConfig AgentConfig { get; }
        IAgentService AgentService { get; }
        ISequenceTrackService SequenceTrackService { get; }
        IMetricDataService TrackMetricDataService { get; }
        IAgentCommunicationService CommunicationService { get; }

        void Initialize(Guid agentUniqueId, IAgentConfig config);
        void AddService(IService service);
        void StartAgent();
        void StopAgent();
        void DisableAgent();
        void EnableAgent();
        void Connect();
        void CreateModule(object data);
    }
}

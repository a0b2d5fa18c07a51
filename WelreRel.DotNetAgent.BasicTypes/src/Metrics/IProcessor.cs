/*
 * Processes against an agent configuration and exposes a settable finished flag.
 */
using WelreRel.DotNetAgent.BasicTypes.Config;

namespace WelreRel.DotNetAgent.BasicTypes.Metrics
{
    public interface IProcessor
    {
        void Process(IAgentConfig config);
        bool ProcessFinished { get;set; }
    }
}

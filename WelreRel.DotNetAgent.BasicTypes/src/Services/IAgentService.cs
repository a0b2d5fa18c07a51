/*
 * A service that collects prepare listeners and runs PrepareAndSend with an untyped parameter.
 */
using WelreRel.DotNetAgent.BasicTypes.Listeners;

namespace WelreRel.DotNetAgent.BasicTypes.Services
{
    public interface IAgentService : IService
    {
        void AddPrepareListener(IPrepareListener prepareListener);
        void PrepareAndSend(object param);
    }
}

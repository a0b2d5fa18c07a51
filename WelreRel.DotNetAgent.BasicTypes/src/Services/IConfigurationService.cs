/*
 * A service with a single call to refresh configuration.
 */
namespace WelreRel.DotNetAgent.BasicTypes.Services
{
    public interface IConfigurationService : IService
    {
        void RefreshConfiguration();
    }
}

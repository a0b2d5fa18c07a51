/*
 * Contract for creating a backup, keyed by an agent id string.
 */
namespace WelreRel.DotNetAgent.BasicTypes.ErrorHandlers
{
    public interface IErrorManager
    {
        void CreateBackup(string agentId);
    }
}

/*
 * Read-only view of a database connection: database, user, server and the full connection string.
 */
namespace WelreRel.DotNetAgent.BasicTypes.Trackers.db
{
    public interface IConnectionInfo
    {
        string Database { get; }

        string UserName { get; }

        string Server { get; }

        string ConnectionString { get; }
    }
}

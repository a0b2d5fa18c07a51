/*
 * Extends the tracker with database command details: SQL text, command type, parsed query and
 * connection info.
 */
using System.Data;

namespace WelreRel.DotNetAgent.BasicTypes.Trackers.db
{
    public interface IDbCommandTracker : ITracker
    {
        string CommandText { get; }

        string ConnectionString { get; }

        bool IsDbRootTracker { get; }

        CommandType CommandType { get; }

        IQueryInfo QueryInfo { get; }

        IConnectionInfo ConnectionInfo { get; }
    }
}

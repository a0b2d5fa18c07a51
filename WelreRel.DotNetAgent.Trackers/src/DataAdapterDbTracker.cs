/*
 * Tracks a call made on a data adapter by reusing the database command tracker, but takes the
 * command details from the adapter instead of from an IDbCommand. When the receiver is not also an
 * IDbCommand, the base constructor sets nothing. This constructor then takes text, type and
 * connection string from the first non-null of the select, insert and update commands. From those
 * it derives query and connection info and builds the formatted name. The properties are
 * overridden, so both constructors write the same storage.
 */
using System.Data;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Sequences;
using WelreRel.DotNetAgent.BasicTypes.Trackers.db;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.Trackers.db;
using WelreRel.DotNetAgent.BasicTypes.Managers;

namespace WelreRel.DotNetAgent.Trackers
{
	/// <summary>
	/// Description of DataAdapterDbTracker.
	/// </summary>
	public class DataAdapterDbTracker : DbCommandTracker
	{
		public DataAdapterDbTracker(ISequence sequence, IJointPointSignature signature, IMetricManager metricManager, float sqlTraceT, bool canCaptureSql):base(sequence,signature,metricManager, sqlTraceT, canCaptureSql)
		{
			IDbDataAdapter adapter = signature.ThisObject as IDbDataAdapter;
			if (adapter != null) {
				// Select takes precedence: an adapter with both a select and an update command is
				// tracked by its select command.
				if (adapter.SelectCommand != null) {
					this.CommandText = adapter.SelectCommand.CommandText;
					this.CommandType = adapter.SelectCommand.CommandType;
					this.ConnectionString = adapter.SelectCommand.Connection != null ? adapter.SelectCommand.Connection.ConnectionString : null;
				} else if (adapter.InsertCommand != null) {
					this.CommandText = adapter.InsertCommand.CommandText;
					this.CommandType = adapter.InsertCommand.CommandType;
					this.ConnectionString = adapter.InsertCommand.Connection != null ? adapter.InsertCommand.Connection.ConnectionString : null;
				}
				else if (adapter.UpdateCommand != null) {
					this.CommandText = adapter.UpdateCommand.CommandText;
					this.CommandType = adapter.UpdateCommand.CommandType;
					this.ConnectionString = adapter.UpdateCommand.Connection != null ? adapter.UpdateCommand.Connection.ConnectionString : null;
				}
				else
					AgentLogger.Instance.Log.Error("DataAdapter... ");
				// QueryInfo must be set before the formatted name is built below, because the
				// inherited GetFormattedMethodName reads its Operation and Table.
				this.QueryInfo = db.QueryInfo.CreateQueryInfo(this.CommandText, this.CommandType, false);
				// ConnectionString stays null when the command has no connection, and
				// CreateConnectionInfo then returns null.
				this.ConnectionInfo = db.ConnectionInfo.CreateConnectionInfo(this.ConnectionString);
				AgentLogger.Instance.Log.DebugFormat("sqlTraceT is {0}.",sqlTraceT.ToString());
				this.FormattedName = this.GetFormattedMethodName();
				this.sqlTraceT = sqlTraceT;
				this.canCaptureSql = canCaptureSql;
				AgentLogger.Instance.Log.DebugFormat("Command is {0}.",this.CommandText);
			} else
				AgentLogger.Instance.Log.Error("DataAdapter is null. ThisObject may have been garbage collected.");
		}
		
		#region IDbCommandTracker implementation
		public override string CommandText { get; protected set;}

		public override string ConnectionString { get; protected set;}

		public override bool IsDbRootTracker { get; protected set;}

		public override CommandType CommandType { get; protected set;}

		public override IQueryInfo QueryInfo { get; protected set; }

		public override IConnectionInfo ConnectionInfo { get; protected set; }
		#endregion IDbCommandTracker implementation
	}
}

/*
 * Times a database command call and turns its duration into response-time metrics, and for slow
 * calls captures the query and a stack trace. The constructor reads text, type and connection from
 * an IDbCommand receiver and derives query and connection info. A receiver that is not a command
 * leaves these null, and TrackMetric then records nothing. Finish computes the duration, then
 * compares it in milliseconds with sqlTraceT to decide whether to collect stack frames. CallerInfo
 * later packages the query and frames into DataContext.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.BasicTypes.Managers;
using WelreRel.DotNetAgent.BasicTypes.Metrics;
using WelreRel.DotNetAgent.BasicTypes.Sequences;
using WelreRel.DotNetAgent.BasicTypes.Trackers;
using WelreRel.DotNetAgent.BasicTypes.Trackers.db;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.Metrics;
using System.Text;

namespace WelreRel.DotNetAgent.Trackers.db
{
	/// <summary>
	/// Description of DatabaseTracker.
	/// </summary>
	public class DbCommandTracker : DefaultTracker, IDbCommandTracker
	{
		
		protected const string dummyDB = "dummy-db";
		
		protected float sqlTraceT;
		protected bool canCaptureSql;
		
		public DbCommandTracker(ISequence sequence, IJointPointSignature signature, IMetricManager metricManager, float sqlTraceT, bool canCaptureSql):base(sequence,signature, metricManager)
		{
			IDbCommand command = signature.ThisObject as IDbCommand;
			if (command != null) {
				this.CommandText = command.CommandText;
				this.ConnectionString = command.Connection.ConnectionString;
				this.CommandType = command.CommandType;
				this.QueryInfo = db.QueryInfo.CreateQueryInfo(this.CommandText, this.CommandType, false);
				this.ConnectionInfo = db.ConnectionInfo.CreateConnectionInfo(this.ConnectionString);
				AgentLogger.Instance.Log.DebugFormat("sqlTraceT is {0}. CommandType {1}",sqlTraceT.ToString(),command.CommandType);
				this.sqlTraceT = sqlTraceT;
				this.canCaptureSql = canCaptureSql;
				// Built last, because the overridden GetFormattedMethodName reads QueryInfo's
				// operation and table.
				this.FormattedName = GetFormattedMethodName();
				AgentLogger.Instance.Log.DebugFormat("Command is {0}.",this.CommandText);
			}
		}
		
		#region IDbCommandTracker implementation
		public  virtual string CommandText { get; protected set;}

		public virtual string ConnectionString { get; protected set;}

		public virtual bool IsDbRootTracker { get; protected set;}

		public virtual CommandType CommandType { get; protected set;}

		public virtual IQueryInfo QueryInfo { get; protected set; }

		public virtual IConnectionInfo ConnectionInfo { get; protected set; }
		#endregion
		
		#region ITracker implementation
		public override void Finish()
		{
			// QueryInfo is null when the receiver was not a database command.
			AgentLogger.Instance.Log.DebugFormat("Finish tracker for db {0}",QueryInfo != null ? QueryInfo.Sql : null);
			// The base Finish must set Duration before CanGenerateStackTrace reads it.
			base.Finish();
			if (CanGenerateStackTrace) {
				this.GenerateStackTrace();
			} else
				AgentLogger.Instance.Log.Debug("CanGenerateStackTrace is false");
		}

		/// <summary>
		/// baseTime is midnight, so its TimeOfDay is zero and this compares the plain duration in
		/// milliseconds with sqlTraceT: 250 ms against a threshold of 200 gives true.
		/// </summary>
		public override bool CanGenerateStackTrace {						
			get {
				return ((float)(this.Duration - this.baseTime.TimeOfDay).TotalMilliseconds > this.sqlTraceT); }
		}
		
		/// <summary>
		/// Walks the current call stack from the innermost frame and skips frames whose assembly
		/// name contains one of four listed substrings. It keeps at most 30 of the remaining
		/// frames; skipped frames do not count toward the limit.
		/// </summary>
		protected virtual void GenerateStackTrace()
		{
			stTraces.Clear();
			int MAX_STPOINTS = 30;
			StackTrace sTrace = new StackTrace();
			for (int idx = 0; idx < sTrace.FrameCount; idx++) {
				List<object> stPoint = new List<object>();
				StackFrame frame = sTrace.GetFrame(idx);
				if (frame.GetMethod().Module.Assembly.FullName.Contains("DotNetAgent"))
					continue;
				if (frame.GetMethod().Module.Assembly.FullName.Contains("Instrumenter"))
					continue;
				if (frame.GetMethod().Module.Assembly.FullName.Contains("JSONAdaptor"))
					continue;
				if (frame.GetMethod().Module.Assembly.FullName.Contains("Hardcodet"))
					continue;
				// Each entry is a four-item list: the method text ending in a newline, then three
				// empty slots, two of them labelled file and line.
				stPoint.Add(frame.GetMethod().ToString()+"\n");
				stPoint.Add(""); //file
				stPoint.Add(""); //line no
				stPoint.Add("");
				stTraces.Add(stPoint);
				if (stTraces.Count >= MAX_STPOINTS)
					break;
			}
		}
		
		/// <summary>
		/// captures the caller info.
		/// </summary>
		public override void CallerInfo()
		{
			if (canCaptureSql) {
				Dictionary<string, object> obj = new Dictionary<string,object>();
				obj.Add("query", this.QueryInfo.Sql);
				// This is the same slowness test as CanGenerateStackTrace, so frames are attached
				// only for calls over the threshold.
				if ((float)(this.Duration - this.baseTime.TimeOfDay).TotalMilliseconds > this.sqlTraceT) {
					int MAX_STPOINTS = 30;
					int limitIndex = Math.Min(stTraces.Count, MAX_STPOINTS);
					// GetRange returns a copy, so clearing stTraces afterwards leaves the attached
					// frames intact, while a later call finds the list empty.
					obj.Add ("stacktrace", stTraces.GetRange(0, limitIndex));
					stTraces.Clear();
				}
				this.DataContext = obj;
			}
		}

		/// <summary>
		/// Track metric
		/// </summary>
		public override void TrackMetric(IRootTracker rootTracker, IAgentConfig config)
		{
			if (this.QueryInfo == null)
				return;
			IMetricManager metricManager = MetricsController.ActiveMetricManager;
			// Every command with query info is first recorded once under db/all/all/dummy-db with
			// an empty scope.
			string overallMetricUri = "db/all/all/"+dummyDB;
			metricManager.GetMetric(string.Empty, overallMetricUri, GlobalMetrics.Instance.I_RESPONSE_TIME.MetricData, config).MetricData.RecordData((long)Duration.TotalMilliseconds);
			TrackMetric(rootTracker, this.QueryInfo, this.ConnectionInfo, metricManager, config);
		}
		
		private void TrackMetric(IRootTracker rootTracker, IQueryInfo queryInfo, IConnectionInfo connectionInfo, IMetricManager metricManager, IAgentConfig config)
		{
			if (queryInfo == null)
				return;
			
			string metricUri = string.Empty;
			string dbMetricInTCxnUri = string.Empty;
			
			// For a normal query with operation SELECT and table orders, the URIs are
			// db/select/all/dummy-db and db/select/orders/dummy-db; otherwise both stay empty.
			if (queryInfo.IsQueryNormal) {
				metricUri = "db/"+queryInfo.Operation.ToLower()+"/all/"+dummyDB;
				dbMetricInTCxnUri = "db/"+queryInfo.Operation.ToLower()+"/"+queryInfo.Table+"/"+dummyDB;
			}
			AgentLogger.Instance.Log.DebugFormat("DbCommand.. Sql: {0}, Oper: {1}, Table: {2}",queryInfo.Sql,queryInfo.Operation,queryInfo.Table);
			IMetricData metricData = metricManager.MetricDataFactory.CreateResponseTimeMetricData(Metrics.MetricConstants.TIME);
			
			IMetric metric = metricManager.GetMetric(string.Empty, metricUri, metricData, config);
			if (metric != null) {
				IMetricData mdataOne  = metric.MetricData;
				mdataOne.RecordData((long)Duration.TotalMilliseconds);
				metricManager.GetMetric(metric.MetricName, metric.MetricData, config);

				
				IMetricData mdataMetricContext  = metricManager.MetricDataFactory.CreateResponseTimeMetricData(Metrics.MetricConstants.TIME);
				// The second metric is scoped by the root tracker's sequence name, so the same
				// table operation is counted separately for each sequence.
				IMetric metricTx = metricManager.GetMetric(rootTracker.SequenceName, dbMetricInTCxnUri, mdataMetricContext, config);
				if (metricTx != null) {
					IMetricData mdataTwo = metricTx.MetricData;
					mdataTwo.RecordData((long)Duration.TotalMilliseconds);
					metricManager.GetMetric(metricTx.MetricName, metricTx.MetricData, config);
				}
				return;
			}
		}
		
		public override string GetFormattedMethodName()
		{
			if (string.IsNullOrEmpty(this.Signature.MethodName)) {
				AgentLogger.Instance.Log.Error("Parsing error.. Method name is empty.");
				return base.GetFormattedMethodName();
			}
			string methodName = this.ParseMethodName(Signature.MethodName);
			if (string.IsNullOrEmpty(methodName)) {
				methodName = this.Signature.MethodName;
			}
			StringBuilder methodSig = new StringBuilder();
			// Example: method name System.Data.SqlClient.SqlCommand.ExecuteReader with operation
			// select and table orders gives SqlCommand.ExecuteReader() select - orders.
			methodSig.AppendFormat("{0}{1}{2} {3} - {4}", methodName, "(", ")",this.QueryInfo.Operation,this.QueryInfo.Table);
			return methodSig.ToString();
		}
		
		private string ParseMethodName(string p)
		{
			string ret = string.Empty;
			if (string.IsNullOrEmpty(p)) {
				AgentLogger.Instance.Log.Error("Parsing error.. Method name is empty.");
				return ret;
			}
			string[] tokens = p.Split(new string[] {"."},StringSplitOptions.RemoveEmptyEntries);
			// At least three dot-separated tokens are needed to keep the last two; a name like
			// Cmd.Run returns empty and the caller falls back to the full name.
			if (tokens.Length - 2 > 0) {
				string methodName = tokens[tokens.Length-1];
				string className = tokens[tokens.Length-2];
				ret = className+"."+methodName;
			}
			return ret;
		}

		public override void Release()
		{
			base.Release();
		}

		#endregion ITracker implementation
	}
}

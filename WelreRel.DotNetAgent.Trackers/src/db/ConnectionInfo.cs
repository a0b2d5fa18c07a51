/*
 * Extracts database, user and server names from a connection string of semicolon-separated
 * key=value pairs. CreateConnectionInfo returns null when fewer than three pairs parse. If parsing
 * throws, it falls back to an instance holding only the raw string.
 */
using System;
using System.Collections.Specialized;
using WelreRel.DotNetAgent.BasicTypes.Trackers.db;

namespace WelreRel.DotNetAgent.Trackers.db
{
	public class ConnectionInfo:IConnectionInfo
	{
		#region IConnectionInfo
		public string Database { get; private set; }

		public string UserName { get; private set; }

		public string Server { get; private set; }

		public string ConnectionString { get; private set; }
		#endregion
		
		private ConnectionInfo(string dataBase,string userName,string server)
		{
			this.Database = dataBase;
			this.UserName = userName;
			this.Server = server;
		}

		private ConnectionInfo(string connectionString)
		{
			ConnectionString = connectionString;
		}

		public static ConnectionInfo CreateConnectionInfo(string connectionString) {
			ConnectionInfo ci = null;
			try {
				StringDictionary parsedConnectionInfo = ConnectionParser.ParseConnectionString(connectionString);
				// Three or more pairs are needed: Server=a;Database=b;User Id=c gives server a,
				// database b and user c, while Server=a;Database=b returns null. Missing keys
				// become empty strings, and StringDictionary ignores key case.
				if (parsedConnectionInfo != null && parsedConnectionInfo.Count >= 3) {
					string dataBase = string.Empty;
					if (parsedConnectionInfo.ContainsKey("database"))
					    dataBase =  parsedConnectionInfo["database"];
					string userName = string.Empty;
					if (parsedConnectionInfo.ContainsKey("User Id"))
					    userName = parsedConnectionInfo["User Id"];
					string server = string.Empty;
					if (parsedConnectionInfo.ContainsKey("server"))
						server = parsedConnectionInfo["server"];
					ci = new ConnectionInfo(dataBase,userName,server);
				}

			} catch (Exception) {
				// Reached, for example, when Add throws on a repeated key such as two Server
				// entries.
				if (ci == null)
					ci = new ConnectionInfo(connectionString);
			}
			return ci;
		}
		
		#region Inner classes
		private class ConnectionParser
		{
			public static StringDictionary ParseConnectionString(string connectionString)
			{
				StringDictionary ret = null;
				if (!string.IsNullOrEmpty(connectionString)) {
					string[]  keyvalues = connectionString.Split(';');
					if (keyvalues != null && keyvalues.Length > 0) {
						ret = new StringDictionary();
						foreach (string keyvalue in keyvalues) {
							// Splitting into at most two parts keeps later equals signs in the
							// value, so Key=a=b stores a=b; segments with no equals sign are
							// dropped.
							string[] keyAndVal = keyvalue.Split(new char[] {'='}, 2);
							if (keyAndVal.Length < 2)
								continue;
							ret.Add(keyAndVal[0].Trim(),keyAndVal[1].Trim());
						}
					}
				}
				return ret;
			}
		}
		#endregion
	}
}

/*
 * Tests the agent's support code in isolation: the conf reader DotNetAgentConfig,
 * PropertyFileWriter, QueryInfo's parsing of SQL text, and the logger's level filter. TempFile,
 * which the other test classes also use, writes the given lines to a newly named .conf in the temp
 * folder and returns its path.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.Trackers.db;
using WelreRel.DotNetAgent.Util;
using WelreRel.DotNetAgent.Util.Config;
using Xunit;

namespace WelreRel.DotNetAgent.Tests
{
    public class SupportTests
    {
        internal static string TempFile(params string[] lines)
        {
            // The "N" format gives 32 hex digits without dashes, so each call gets a new name.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".conf");
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void ConfigReadsSecondsAsMillisecondsWithDefaultsAndSplitsCustomKeys()
        {
            string conf = TempFile("# agent", "application.name=Shop", "apdex.threshold=0.5",
                "transaction.trace.threshold=1.5", "sql.capture.enabled=true", "my.own.key=42");
            DotNetAgentConfig config = new DotNetAgentConfig(conf);

            Assert.Equal("Shop", config.ApplicationName);
            // Thresholds are in seconds in the file and in milliseconds on the object, so 0.5
            // becomes 500 and 1.5 becomes 1500.
            Assert.Equal(500f, config.ApdexT);
            Assert.Equal(1500f, config.STT);
            Assert.True(config.CanCaptureSql);
            // Keys absent from the file take defaults: 60000 ms collection, 50000 ms tracking,
            // host localhost and port 9090.
            Assert.Equal(60000f, config.DataCollectionInterval);
            Assert.Equal(50000f, config.TrackMetricInterval);
            Assert.Equal("localhost", config.ApmHost);
            Assert.Equal(9090, config.ApmPort);
            Assert.False(config.IsApmHostAvailable);

            // ConfigurationMap keeps known keys with parsed values in file units, such as 0.5f and
            // true. Unknown keys go only to CustomConfigMap as strings, and the loop checks that
            // the two maps share no key.
            Dictionary<string, object> standard = config.ConfigurationMap;
            Assert.Equal(0.5f, standard["apdex.threshold"]);
            Assert.Equal(true, standard["sql.capture.enabled"]);
            Assert.False(standard.ContainsKey("my.own.key"));
            Assert.Equal("42", config.CustomConfigMap["my.own.key"]);
            foreach (string key in config.CustomConfigMap.Keys)
            {
                Assert.False(standard.ContainsKey(key));
            }

            // Updates take the collector's JSON types: 0L turns SQL capture off, and 2.0 seconds
            // becomes 2000 ms.
            config.UpdateConfiguration(new System.Collections.Hashtable { { "sql.capture.enabled", 0L }, { "apdex.threshold", 2.0 } });
            Assert.False(config.CanCaptureSql);
            Assert.Equal(2000f, config.ApdexT);
        }

        [Fact]
        public void WriterReplacesValuesKeepsCommentsAndAppendsNewKeys()
        {
            string conf = TempFile("# comment", "apm.host=old", "other.key=stays", "#apm.port=1");
            var map = new Dictionary<string, object> { { "apm.host", "collector" }, { "apm.port", 9000 } };

            // With a template path that does not exist, the writer edits the given file in place.
            new PropertyFileWriter(map, conf + ".missing-template").ReplaceProperties(conf);

            // apm.host is replaced where it stands, the commented "#apm.port" line is not taken as
            // that key, and apm.port is appended at the end.
            Assert.Equal(new[] { "# comment", "apm.host=collector", "other.key=stays", "#apm.port=1", "apm.port=9000" }, File.ReadAllLines(conf));
        }

        /// <summary>
        /// Each row gives SQL text, the expected operation and table, and the expected masked SQL.
        /// Literals, quoted ones included, become ?, and a space is appended. With a nested select,
        /// the table named after the outer operation is kept.
        /// </summary>
        [Theory]
        [InlineData("select * from orders where id=1", "select", "orders", "select * from orders where id=? ")]
        [InlineData("INSERT INTO customers (name) VALUES ('x')", "INSERT", "customers", "INSERT INTO customers (name) VALUES (?) ")]
        [InlineData("update stock set qty=1", "update", "stock", "update stock set qty=? ")]
        [InlineData("delete from carts where id=2", "delete", "carts", "delete from carts where id=? ")]
        [InlineData("insert into archive select * from orders", "insert", "archive", "insert into archive select * from orders ")]
        [InlineData("select * from orders where id in (select id from carts)", "select", "orders", "select * from orders where id in (select id from carts) ")]
        public void QueryInfoFindsOperationAndTableAndMasksLiterals(string sql, string operation, string table, string masked)
        {
            QueryInfo info = QueryInfo.CreateQueryInfo(sql, CommandType.Text, false);

            Assert.Equal(operation, info.Operation);
            Assert.Equal(table, info.Table);
            Assert.Equal(masked, info.Sql);
        }

        [Fact]
        public void QueryInfoOfStoredProcedure()
        {
            QueryInfo info = QueryInfo.CreateQueryInfo("GetOrders", CommandType.StoredProcedure, false);

            Assert.Equal("GetOrders", info.Table);
            Assert.Equal("storedprocedure", info.Operation);
        }

        [Fact]
        public void LoggerWritesAtOrAboveItsLevelAndDropsBelow()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string conf = TempFile("apminsight.log.level=WARN", "apminsight.log.dir=" + dir);
            // Points the shared logger at a new folder with level WARN.
            AgentLoggerBootStrapper.ConfigureLogger(new DotNetAgentConfig(conf), AgentLogger.Instance.Log);
            try
            {
                AgentLogger.Instance.Log.Info("info-below-level");
                AgentLogger.Instance.Log.Error("error-at-level");
                string file = AgentLogger.Instance.LogFile;
                // Polls up to 50 times at 100 ms, about 5 seconds, since the line may reach the
                // file after Error returns.
                for (int i = 0; i < 50 && !(File.Exists(file) && File.ReadAllText(file).Contains("error-at-level")); i++)
                {
                    Thread.Sleep(100);
                }
                string text = File.ReadAllText(file);
                Assert.Contains("ERROR error-at-level", text);
                // Error is at or above WARN and is written; Info is below WARN and is dropped.
                Assert.DoesNotContain("info-below-level", text);
            }
            finally
            {
                // Restores a default config so later tests do not keep logging at WARN into the
                // temp folder.
                AgentLoggerBootStrapper.ConfigureLogger(new DotNetAgentConfig(), AgentLogger.Instance.Log);
            }
        }
    }
}

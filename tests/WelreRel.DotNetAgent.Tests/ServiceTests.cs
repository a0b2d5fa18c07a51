/*
 * Tests the agent service against a CollectorStandIn process. Metric payloads are built the way an
 * agent builds them, decoded and merged into MetricsController.ActiveMetricManager, then forwarded
 * with traces to the collector. Other tests check the HTTP protocol's connect, its configuration
 * exchange and the instance-id file. Helpers make a conf file aimed at a loopback port, a service
 * created on its own thread, and the first protocol of a new AgentCommunicationService.
 * ActiveMetricManager is static, so tests that fill it clear it before and after; the assembly
 * attribute turns off parallel test runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using WelreRel.DotNetAgent.AgentService;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Communication;
using WelreRel.DotNetAgent.BasicTypes.Protocol;
using WelreRel.DotNetAgent.Communication;
using WelreRel.DotNetAgent.Communication.Response;
using WelreRel.DotNetAgent.JSONAdaptor;
using WelreRel.DotNetAgent.Metrics;
using WelreRel.DotNetAgent.Metrics.MetricData;
using WelreRel.DotNetAgent.Util;
using Xunit;

namespace WelreRel.DotNetAgent.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Connect stores the instance id here as a key=value line. One test reads the value after
        /// '=' from it, and the Windows service test expects stopping the service to delete it.
        /// </summary>
        private static readonly string InfoFile = AgentUtility.GetAppPath() + "\\apminsight.net.info";

        /// <summary>
        /// Builds a conf aimed at localhost on the given port over plain HTTP, with the caller's
        /// extra lines appended. Tests that never connect pass port 1.
        /// </summary>
        private static string Conf(int port, params string[] lines)
        {
            return SupportTests.TempFile(new[] { "apm.host=localhost", "apm.port=" + port, "apm.protocol.https=false" }.Concat(lines).ToArray());
        }

        /// <summary>
        /// The service names the thread that creates it, as the service's own start thread.
        /// </summary>
        private static DotNetAgentService NewService()
        {
            DotNetAgentService service = null;
            // A thread's name can be set only once, so each service is made on a fresh thread that
            // is joined at once, rather than naming the test runner's thread.
            Thread thread = new Thread(() => service = new DotNetAgentService());
            thread.Start();
            thread.Join();
            return service;
        }

        private static HttpCommunicationProtocol Protocol(ConfigurationManager configManager)
        {
            // The tests rely on the HTTP protocol being at index 0 of CommProtocols for these
            // confs.
            return (HttpCommunicationProtocol)new AgentCommunicationService(NewService(), configManager).CommProtocols[0];
        }

        /// <summary>
        /// An agent's metric payload as the agent makes it: a metric store through the protocol's
        /// CreateData, zipped.
        /// </summary>
        internal static byte[] MetricPayload(CommunicationProtocol protocol, string table, long responseTime)
        {
            // Records one response time into a db metric and the same value into an apdex metric
            // under a transaction name. The store is then serialised through CreateData and
            // compressed, giving the shape that ConvertToMetric and SendAgentId receive.
            MetricsManager store = new MetricsManager();
            ResponseTimeMetricData data = (ResponseTimeMetricData)store.MetricDataFactory.CreateResponseTimeMetricData(MetricConstants.TIME);
            data.RecordData(responseTime);
            store.UpdateMetric(new MetricNameHolder("", "db/select/" + table + "/all"), data, new Util.Config.DotNetAgentConfig());
            ApdexMetricData apdex = (ApdexMetricData)store.MetricDataFactory.CreateApdexMetricData(MetricConstants.APDEX);
            apdex.RecordData(responseTime);
            store.UpdateMetric(new MetricNameHolder("transaction/http/" + table, MetricConstants.APDEX), apdex, new Util.Config.DotNetAgentConfig());
            return Zip.Compress(protocol.CreateData("data", store.Communicate()), null);
        }

        /// <summary>
        /// Each metric entry is a list whose element 0 is a Hashtable holding "name" and whose
        /// element 1 is the list of values. Returns the values of the first match, or null when
        /// none matches.
        /// </summary>
        internal static ArrayList ValuesOf(ArrayList metrics, string name)
        {
            foreach (ArrayList metric in metrics)
            {
                if ((string)((Hashtable)metric[0])["name"] == name)
                {
                    return (ArrayList)metric[1];
                }
            }
            return null;
        }

        [Fact]
        public void AgentMetricPayloadsMergeIntoTheActiveManager()
        {
            CommunicationProtocol protocol = Protocol(new ConfigurationManager(Conf(1)));
            // Cleared first because the static manager may still hold metrics from another test.
            MetricsController.ActiveMetricManager.Clear();
            MetricJSONConverter converter = new MetricJSONConverter();

            converter.ConvertToMetric(Zip.Decompress(MetricPayload(protocol, "orders", 100), null), new Util.Config.DotNetAgentConfig());
            converter.ConvertToMetric(Zip.Decompress(MetricPayload(protocol, "orders", 300), null), new Util.Config.DotNetAgentConfig());

            // The merged store is read back through the same CreateData path and parsed, so
            // element 2 of the result holds the metric list.
            ArrayList merged = (ArrayList)JSONFormatter.Instance.ToObject(protocol.CreateData("data", MetricsController.ActiveMetricManager.Communicate()));
            MetricsController.ActiveMetricManager.Clear();

            ArrayList rt = ValuesOf((ArrayList)merged[2], "db/select/orders/all");
            // Payloads of 100 and 300 merge into 400 (their sum), 100 (the lower), 300 (the
            // higher) and a count of 2, in that order.
            Assert.Equal(new object[] { 400L, 100L, 300L, 2L }, rt.Cast<object>().ToArray());
            ArrayList apdex = ValuesOf((ArrayList)merged[2], MetricConstants.APDEX);
            Assert.Equal(2L, apdex[3]);
            Assert.Equal(2L, apdex[5]);
        }

        [Fact]
        public void ServiceMergesAgentMetricsAndForwardsTracesToTheCollector()
        {
            using (CollectorStandIn collector = new CollectorStandIn())
            {
                DotNetAgentService service = NewService();
                // The collection interval is read in seconds, so 3 means a report about every 3000
                // ms. The 40-second wait below therefore spans many intervals.
                service.InitializeConfiguration(Conf(collector.Port, "data.collection.interval=3"));
                Guid agent = Guid.NewGuid();
                try
                {
                    service.StartAgentService(agent, "agent");
                    // Waits for the service's first data report before any agent data is sent.
                    Assert.NotEmpty(collector.WaitFor("/arh/data", r => true, 40));

                    CommunicationProtocol protocol = Protocol(new ConfigurationManager(Conf(1)));
                    // Two payloads for the same table are sent so that the collector should see
                    // them merged into one report.
                    service.SendAgentId(new AgentIdentifier { AgentUniqueId = agent, Operation = "data", Data = MetricPayload(protocol, "stock", 100) });
                    service.SendAgentId(new AgentIdentifier { AgentUniqueId = agent, Operation = "data", Data = MetricPayload(protocol, "stock", 300) });
                    string trace = JSONFormatter.Instance.ToJSON(new object[] { 1, 2, new Dictionary<string, object> { { "trace-of", "stock" } } });
                    service.SendAgentId(new AgentIdentifier { AgentUniqueId = agent, Operation = "trace", Data = Zip.Compress(trace, null) });
                    // Another agent that starts, stops and starts again leaves the queued data alone.
                    Guid other = Guid.NewGuid();
                    service.StartAgentService(other, "other");
                    service.StopAgentService(other, "other");
                    service.StartAgentService(other, "other");
                    service.StopAgentService(other, "other");

                    string[] data = collector.WaitFor("/arh/data", r => r.Contains("db/select/stock/all"), 20);
                    // WaitFor returns every matching record, so Single fails if the two payloads
                    // went out in separate reports that both name the table.
                    Assert.Single(data);
                    // The JSON body of a record line begins at its first '['.
                    ArrayList payload = (ArrayList)JSONFormatter.Instance.ToObject(data[0].Substring(data[0].IndexOf('[')));
                    Assert.Equal(new object[] { 400L, 100L, 300L, 2L }, ValuesOf((ArrayList)payload[2], "db/select/stock/all").Cast<object>().ToArray());
                    Assert.NotEmpty(collector.WaitFor("/arh/trace", r => r.Contains("\"trace-of\":\"stock\""), 20));
                }
                finally
                {
                    // The 3.5-second sleep outlasts one 3-second collection interval after IsAlive
                    // is cleared and the agent stopped. The shared metric store is cleared last.
                    service.IsAlive = false;
                    service.StopAgentService(agent, "agent");
                    Thread.Sleep(3500);
                    MetricsController.ActiveMetricManager.Clear();
                }
            }
        }

        [Fact]
        public void ConnectSavesTheInstanceIdAndSendsItNextTime()
        {
            // With no info file, the first Connect is sent without an instance id.
            File.Delete(InfoFile);
            using (CollectorStandIn collector = new CollectorStandIn())
            {
                HttpCommunicationProtocol protocol = Protocol(new ConfigurationManager(Conf(collector.Port)));

                Assert.Equal(ResponseCodeType.Success, protocol.Connect(null).Status.CodeType);
                string id = File.ReadAllText(InfoFile).Trim().Split('=')[1];
                Assert.NotEmpty(id);

                protocol.Connect(null);
                // The second Connect carries the saved id as the instance_id query parameter of
                // the last recorded request.
                Assert.EndsWith("/arh/connect?instance_id=" + id, collector.Records.Last().Split(' ')[1]);
            }
        }

        [Fact]
        public void ConnectToAnUnreachableOrUnnamedCollectorGivesNoConnection()
        {
            int port;
            // Disposing kills the collector, so the port it used now has nothing listening on it.
            using (CollectorStandIn collector = new CollectorStandIn())
            {
                port = collector.Port;
            }
            HttpCommunicationProtocol protocol = Protocol(new ConfigurationManager(Conf(port)));

            Assert.Equal(ResponseCodeType.NoConnection, protocol.Connect(null).Status.CodeType);
            // A conf with only the protocol line falls back to the defaults, localhost and port
            // 9090 as SupportTests shows, and also gives NoConnection.
            Assert.Equal(ResponseCodeType.NoConnection, Protocol(new ConfigurationManager(SupportTests.TempFile("apm.protocol.https=false"))).Connect(null).Status.CodeType);
        }

        [Fact]
        public void ConnectReplyWithoutResultOrDataIsAFailure()
        {
            HttpResponseManager responses = new HttpResponseManager(Protocol(new ConfigurationManager(Conf(1))));

            // A reply counts as a failure both when result is false and when result is true but no
            // data comes with it.
            Assert.Equal(ResponseCodeType.Fail, responses.ConnectionResponse(new Hashtable { { "result", false } }).CodeType);
            Assert.Equal(ResponseCodeType.Fail, responses.ConnectionResponse(new Hashtable { { "result", true } }).CodeType);
        }

        [Fact]
        public void NewerCollectorConfigurationRewritesTheConfFileAndOlderIsAnsweredWithOurs()
        {
            string newer = SupportTests.TempFile("apdex.threshold=1.5", "sql.capture.enabled=1");
            // Dating the collector's conf an hour ahead makes it newer than the local file, so its
            // values are written into the local conf.
            File.SetLastWriteTimeUtc(newer, DateTime.UtcNow.AddHours(1));
            using (CollectorStandIn collector = new CollectorStandIn(newer))
            {
                string conf = Conf(collector.Port, "# kept", "apdex.threshold=0.5");
                Protocol(new ConfigurationManager(conf)).Connect(null);

                string[] lines = File.ReadAllLines(conf);
                Assert.Contains("apdex.threshold=1.5", lines);
                // The collector's value 1 is written back as True, so the writer stores the parsed
                // boolean rather than the original text.
                Assert.Contains("sql.capture.enabled=True", lines);
                Assert.Contains("# kept", lines);
                // The comment line and the port line, which the collector did not send, survive
                // the rewrite.
                Assert.Contains("apm.port=" + collector.Port, lines);
            }

            string older = SupportTests.TempFile("apdex.threshold=1.5");
            // An old timestamp makes the collector's configuration older than the local file.
            File.SetLastWriteTimeUtc(older, new DateTime(2000, 1, 1));
            using (CollectorStandIn collector = new CollectorStandIn(older))
            {
                string conf = Conf(collector.Port, "apdex.threshold=0.7");
                // With CanSendConfig set, Connect answers the older collector by posting the local
                // settings to /arh/agent_config_update. The file keeps its own value.
                ConfigurationManager configManager = new ConfigurationManager(conf) { CanSendConfig = true };
                Protocol(configManager).Connect(null);

                Assert.Contains("apdex.threshold=0.7", File.ReadAllLines(conf));
                Assert.NotEmpty(collector.WaitFor("/arh/agent_config_update", r => r.Contains("\"apdex.threshold\":0.7"), 5));
            }
        }

        [Fact]
        public void CheckConfigurationAnswersStandardAndCustomKeys()
        {
            DotNetAgentService service = NewService();
            service.InitializeConfiguration(Conf(1, "apdex.threshold=0.8", "my.key=mine"));

            Hashtable answer = (Hashtable)JSONFormatter.Instance.ToObject(service.CheckConfiguration(Guid.NewGuid()));
            Hashtable config = (Hashtable)answer["custom_config_info"];

            // Compared to three decimal places because the threshold is kept as a float: 0.8f read
            // as a double is about 0.80000001.
            Assert.Equal(0.8, (double)config["apdex.threshold"], 3);
            Assert.Equal("mine", config["my.key"]);
            Assert.Equal("localhost", config["apm.host"]);
        }

        private static void Run(string file, string arguments)
        {
            // Waits only for the started program to exit.
            Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }).WaitForExit();
        }

        /// <summary>
        /// The WCF host answers its base address with its help page while it is open.
        /// </summary>
        private static bool HostAnswers()
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    // The address suffix follows the process bitness: IntPtr.Size is 8 in a 64-bit
                    // process, which selects x64.
                    client.DownloadString("http://localhost:8000/AgentService/" + (IntPtr.Size == 8 ? "x64" : "x86"));
                }
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }

        [Fact]
        public void WindowsServiceStartCopiesTheConfAndOpensTheHostAndStopClosesItAndUnregisters()
        {
            string record = InstallerTests.RecordRegsvr32();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WelreRel.DotNetAgent.WindowsService.exe");
            string folder = Path.GetDirectoryName(exe);
            string value = "service.test=" + Guid.NewGuid();
            // Copies a conf carrying a unique marker line into the service's DotNetAgent folder.
            // Finding the marker at the config path later shows that start copied it.
            File.Copy(Conf(1, value), Path.Combine(folder, "DotNetAgent", "apminsight.conf"), true);
            string lockFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock");

            // mono-service writes the service's process id to the lock file named by -l. The test
            // uses that file both to detect the start and to find the process to kill.
            Run("mono-service", "-l:" + lockFile + " \"" + exe + "\"");
            Assert.True(SpinWait.SpinUntil(() => File.Exists(lockFile) && HostAnswers(), 30000), "the WCF host did not open");
            Assert.Contains(value, File.ReadAllLines(AgentUtility.GetConfigPath()));

            // Written before the stop so the test can see the stop delete it.
            File.WriteAllText(InfoFile, "instance_id=1");
            // kill sends the default termination signal to the process id in the lock file, which
            // makes mono-service run the service's stop path and remove the lock.
            Run("kill", File.ReadAllText(lockFile).Trim());
            Assert.True(SpinWait.SpinUntil(() => !File.Exists(lockFile), 30000), "the service did not stop");
            Assert.False(HostAnswers());
            Assert.False(File.Exists(InfoFile));
            // On stop, regsvr32 is called with -u -s to unregister the profiler DLL under the
            // service folder.
            Assert.Equal("-u -s \"" + Path.Combine(folder, "DotNetAgent\\ClrProfilerAgent.dll") + "\"", File.ReadAllText(record).Trim());
        }
    }
}

/*
 * Drives the agent the way the profiler would, calling Advisor's join points around a handler and
 * a DB command, then checks the metrics and traces the agent records. All tests share one agent,
 * started lazily once per process after its configuration file is written, so each test uses its
 * own URL path to keep its metrics apart. Metrics are recorded on the agent's worker thread, so
 * the tests poll with short sleeps instead of reading results at once.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Instrumenter;
using WelreRel.DotNetAgent.BasicTypes.Metrics;
using WelreRel.DotNetAgent.Metrics;
using WelreRel.DotNetAgent.Sequences;
using WelreRel.DotNetAgent.Trackers;
using WelreRel.DotNetAgent.Trackers.db;
using WelreRel.DotNetAgent.Util;
using WelreRel.DotNetAgent.Util.Config;
using Xunit;

namespace WelreRel.DotNetAgent.Tests
{
    public class AgentTests
    {
        /// <summary>
        /// The trace and skip tests depend on these lines: *.jpg URLs are skipped, and a 300 ms
        /// request must exceed the 0.2 trace threshold while a 0 ms one must not.
        /// </summary>
        private static readonly string[] AgentConf = { "sql.capture.enabled=true", "transaction.trace.enabled=true",
            "transaction.trace.threshold=0.2", "transaction.skip.listening=*.jpg", "track.metric.interval=3600" };

        /// <summary>
        /// Lazy runs the file write and StartAgent once, for whichever test comes first; the file
        /// must exist before StartAgent reads that path.
        /// </summary>
        private static readonly Lazy<bool> Started = new Lazy<bool>(() =>
        {
            File.WriteAllLines(AgentUtility.GetConfigPath(), AgentConf);
            Advisor.StartAgent();
            return true;
        });

        /// <summary>
        /// One request as the profiler sees it: the handler's ProcessRequest with its HttpContext,
        /// and inside it a DB command's ExecuteReader.
        /// </summary>
        private static void Request(string path, int milliseconds)
        {
            Assert.True(Started.Value);
            HttpContext context = new HttpContext(new HttpRequest("", "http://localhost" + path, ""), new HttpResponse(new StringWriter()));
            SqlCommand command = new SqlCommand("select * from orders where id = 1", new SqlConnection("Data Source=db;Initial Catalog=shop"));
            // The handler's join point opens first and ends last, so the DB command runs nested
            // inside the request's transaction; the sleep sits inside both.
            Advisor.BeginJoinPoint(new DefaultHttpHandler(), context, "System.Web.DefaultHttpHandler.ProcessRequest");
            Advisor.BeginJoinPoint(command, "System.Data.SqlClient.SqlCommand.ExecuteReader");
            Thread.Sleep(milliseconds);
            Advisor.EndJoinPoint();
            Advisor.EndJoinPoint();
        }

        internal static IMetric[] WaitForApdex(string sequenceName)
        {
            // Polls 50 times at 100 ms, about 5 seconds; on timeout, an empty array makes the
            // caller's Assert.Single fail instead of hanging.
            for (int i = 0; i < 50; i++)
            {
                IMetric[] found = MetricsController.ActiveMetricManager.MetricsForApdex.Where(m => m.MetricName.NameSpace == sequenceName).ToArray();
                if (found.Length > 0)
                {
                    return found;
                }
                Thread.Sleep(100);
            }
            return new IMetric[0];
        }

        [Fact]
        public void JoinPointsOfAHandlerAndADbCommandRecordTheTransactionMetrics()
        {
            Request("/shop/cart.aspx", 10);

            Assert.Single(WaitForApdex("transaction/http/shop/cart.aspx"));
            // The DB metric name follows from the SQL: a select on orders.
            Assert.Contains(MetricsController.ActiveMetricManager.Metrics, m =>
                m.MetricName.NameSpace == "transaction/http/shop/cart.aspx" && m.MetricName.Name.StartsWith("db/select/orders/"));
        }

        [Fact]
        public void UrlWithASkippedExtensionLeavesNoMetric()
        {
            Request("/shop/logo.jpg", 0);
            // Queued after the jpg request and handled in order, so once this request's apdex
            // metric appears, the skipped one would already show if it had been recorded.
            Request("/shop/after-logo.aspx", 0);

            Assert.Single(WaitForApdex("transaction/http/shop/after-logo.aspx"));
            Assert.DoesNotContain(MetricsController.ActiveMetricManager.MetricsForApdex, m => m.MetricName.NameSpace.Contains("logo.jpg"));
        }

        [Fact]
        public void OnlyATransactionSlowerThanTheTraceThresholdLeavesATrace()
        {
            Request("/shop/fast.aspx", 0);
            Request("/shop/slow.aspx", 300);

            Assert.Single(WaitForApdex("transaction/http/shop/slow.aspx"));
            var traces = DotNetAgent.Instance.AgentManager.SequenceTrackManager;
            // The trace is waited for on its own, with the same 5 second limit, rather than
            // assumed present once the metric is.
            for (int i = 0; i < 50 && traces.GetSequenceTrack("transaction/http/shop/slow.aspx") == null; i++)
            {
                Thread.Sleep(100);
            }
            Assert.NotNull(traces.GetSequenceTrack("transaction/http/shop/slow.aspx"));
            Assert.Null(traces.GetSequenceTrack("transaction/http/shop/fast.aspx"));

            StringWriter written = new StringWriter();
            ((SequenceTrack)traces.GetSequenceTrack("transaction/http/shop/slow.aspx")).Write(written);
            // The nested DB call must appear exactly once in the written trace.
            Assert.Single(Regex.Matches(written.ToString(), Regex.Escape("ExecuteReader()")));
        }

        [Fact]
        public void AStaticCallGetsNoTrackerAndADbTrackerOfANonCommandStillFinishes()
        {
            // A null target in the signature, as for a static method, gives no tracker.
            Assert.Null(new TrackerFactory().CreateTracker(new ModuleSequence(), new JointPointSignature(new object[] { null, "Shop.Report.Run" }), new DotNetAgentConfig()));

            DbCommandTracker tracker = new DbCommandTracker(new ModuleSequence(), new JointPointSignature(new object[] { new object(), "Shop.Cart.Save" }), null, 0, false);
            // Finishing must still set EndTime when the target is a plain object rather than a
            // command.
            tracker.Finish();
            Assert.NotEqual(default(DateTime), tracker.EndTime);
        }

        [Fact]
        public void AFinishedSequenceInTheRequestIsReplaced()
        {
            HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/shop", ""), new HttpResponse(new StringWriter()));
            ((ModuleSequence)ModuleSequence.GetCurSequence(true, context)).ClearSequence();

            Assert.False(ModuleSequence.GetCurSequence(true, context).Finished);
        }

        [Fact]
        public void ModuleTracksARequestThroughTheAspNetRuntime()
        {
            Assert.True(Started.Value);
            string site = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string bin = Path.Combine(site, "bin");
            // Builds a throwaway site: the test binaries go to bin so the ASP.NET domain can load
            // the agent, and Global.asax and orders.ashx come from stubs/WebExample, four folders
            // up from the output directory.
            Directory.CreateDirectory(bin);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            }
            string example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "WebExample");
            File.Copy(Path.Combine(example, "Global.asax"), Path.Combine(site, "Global.asax"));
            File.Copy(Path.Combine(example, "orders.ashx"), Path.Combine(site, "orders.ashx"));

            // CreateApplicationHost runs the probe in the new application's domain; the metrics
            // must be read there, since that domain has its own agent statics.
            AspNetProbe probe = (AspNetProbe)ApplicationHost.CreateApplicationHost(typeof(AspNetProbe), "/", site);

            Assert.Contains("transaction/http/orders.ashx", probe.Request("orders.ashx"));
        }
    }

    /// <summary>
    /// Runs a request in the ASP.NET application's domain and answers the apdex metrics there.
    /// </summary>
    public class AspNetProbe : MarshalByRefObject
    {
        public string[] Request(string page)
        {
            HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, string.Empty, new StringWriter()));
            return AgentTests.WaitForApdex("transaction/http/" + page).Select(m => m.MetricName.NameSpace).ToArray();
        }
    }
}

/*
 * Holds the agent's shared names: component, tracker and metric names, file names, configuration
 * keys, and default values for many of those keys. Most keys have a partner ending in _DV that
 * holds its default, e.g. APM_PORT with APM_PORT_DV. Every member is const, so the compiler copies
 * each value into any assembly that uses it. Changing a value therefore means rebuilding those
 * callers as well as this one.
 */
using System;

namespace WelreRel.DotNetAgent.BasicTypes
{
    public class BasicTypesConstants
    {
        #region Constants
        #region Manager & Factory
        /// <summary>
        /// Component names for the managers and the tracker factory. They are plain words, unlike
        /// the dotted configuration keys further down.
        /// </summary>
        public const string TrackerManager = "TrackerManager";
        public const string SequenceManager = "SequenceManager";
        public const string MetricsManager = "MetricsManager";
        public const string SequenceTrackManager = "SequenceTrackManager";
        public const string TrackerFactory = "TrackerFactory";
        #endregion
        #region Tracker
        public const string DefaultTracker = "DefaultTracker";
        #endregion
        #region Metric
        public const string CountMetric = "CountMetric";
        public const string ApdexMetric = "ApdexMetric";
        public const string ResponseTimeMetric = "ResponseTimeMetric";
        public const string OVERFLOW = "0verf10w";
        #endregion
        #region Config

        /// <summary>
        /// ConfigFile and CONFIG_FILENAME are two different file names, so callers must pick the
        /// one they mean. AGENTINFO_FILENAME is a third, separate file.
        /// </summary>
        public const string ConfigFile = "AgentConfig.config";

        /// <summary>
        /// Configuration keys are lower-case dotted names. Where a default exists, it uses the same
        /// constant name with _DV added, e.g. APM_HOST and APM_HOST_DV.
        /// </summary>
        public const string APMINSIGHT_HOME = "apminsight.home";
        public const string HOSTNAME = "hostname";
        public const string PORT = "port";

        public const string INSTANCE_ID = "instance_id";
        public const string DATA = "data";
        public const string CONNECT = "connect";
        public const string RESULT = "result";
        public const string RESPONSE_CODE = "response-code";
        public const string CONFIG_FILENAME = "apminsight.conf";
        public const string AGENTINFO_FILENAME = "apminsight.info";

        public const string AGENT_ID = "agent.id";
        public const string AGENT_ENABLED = "agent.enabled";
        public const string APPLICATION_TYPE = "application.type";
        public const string APPLICATION_NAME = "application.name";
        public const string APM_HOST = "apm.host";
        public const string APM_PORT = "apm.port";
        public const string APMINSIGHT_SECURE = "apminsight.secure";
        public const string APDEX_THRESHOLD = "apdex.threshold";
        public const string TRANSACTION_TRACE_ENABLED = "transaction.trace.enabled";
        public const string AGENT_SERVER_PORT = "agent.server.port";
        public const string TRANSACTION_TRACE_THRESHOLD = "transaction.trace.threshold";
        public const string SQL_CAPTURE_ENABLED = "sql.capture.enabled";
        public const string TRANSACTION_TRACE_SQL_PARAMETRIZE = "transaction.trace.sql.parametrize";
        public const string SQL_STACKTRACE_THRESHOLD = "transaction.trace.sql.stacktrace.threshold";
        public const string INCLUDE_PACKAGES = "include.packages";
        public const string BACKGROUND_TRANSACTION = "background.transaction";
        public const string LOG_LEVEL = "apminsight.log.level";
        public const string LOG_DIR = "apminsight.log.dir";
        /// <summary>
        /// INSTANCE_ID_DV is a default even though it sits among the keys. INSTANCE_ID itself is
        /// declared with underscores, not dots.
        /// </summary>
        public const string INSTANCE_ID_DV = "";

        public const string APM_PROTOCOL_HTTPS = "apm.protocol.https";
        public const string TRACK_METRIC_INTERVAL = "track.metric.interval";
        public const string GC_COLLECT_INTERVAL = "gc.collect.interval";
        public const string ENABLE_GC_COLLECT = "enable.gc.collect";
        public const string DATA_COLLECTION_INTERVAL = "data.collection.interval";
        public const string BEHIND_PROXY = "behind.proxy";
        public const string PROXY_SERVER_HOST = "proxy.server.host";
        public const string PROXY_SERVER_PORT = "proxy.server.port";
        public const string PROXY_AUTH_USERNAME = "proxy.auth.username";
        public const string PROXY_AUTH_PASSWORD = "proxy.auth.password";
        public const string ENABLE_LOGS = "enable.logs";
        public const string LICENSE_KEY = "license.key";
        public const string CUSTOM_CONFIG_INFO = "custom_config_info";
        public const string LOG_INFO = "log_info";
        public const string LAST_MODIFIED_TIME = "last.modified.time";

        public const string TRANSACTION_TRACKING_REQUEST_INTERVAL = "transaction.tracking.request.interval";
        public const string SAMPLING_FACTOR = "sampling.factor";
        public const string METRIC_COLLECTION_THRESHOLD = "metric.collection.threshold";
        public const string METRIC_COLLECTION_REST_INTERVAL = "metric.collection.rest.interval";
        public const string TRACE_COLLECTION_THRESHOLD = "trace.collection.threshold";
        public const string TRACE_COLLECTION_REST_INTERVAL = "trace.collection.rest.interval";
        public const string ENABLE_METRIC_TRACE_COLLECTION_OPTIMISATION = "enable.metric.trace.collection.optimisation";
        public const string TRANSACTION_TRACESTORE_SIZE = "transaction.tracestore.size";
        public const string METRICSTORE_METRIC_BUCKET_SIZE = "metricstore.metric.bucket.size";
        public const string DISABLE_FINISH_SEQUENCE = "disable.finish.sequence";
        public const string TRANSACTION_SKIP_LISTENING = "transaction.skip.listening";
   


        /// <summary>
        /// Defaults start here. A default is not always found by adding _DV to its key's name:
        /// AGENT_TEST_DV has no matching key in this class.
        /// </summary>
        public const bool AGENT_TEST_DV = false;
        public const bool AGENT_ENABLED_DV = true;
        public const float APDEX_THRESHOLD_DV = 0.5f;
        public const bool TRANSACTION_TRACE_ENABLED_DV = false;
        public const Int32 AGENT_SERVER_PORT_DV = 0;
        public const float TRANSACTION_TRACE_THRESHOLD_DV = 2f;
        public const bool SQL_CAPTURE_ENABLED_DV = false;
        /// <summary>
        /// This name does not follow the key-plus-_DV rule. The only parametrize key here is
        /// TRANSACTION_TRACE_SQL_PARAMETRIZE.
        /// </summary>
        public const bool SQL_CAPTURED_PARAMETRIZE_DV = true;
        public const string APM_HOST_DV = "localhost";
        public const float SQL_STACKTRACE_THRESHOLD_DV = 1f;
        public const string LOG_DIR_DV = "";
        public const string INCLUDE_PACKAGES_DV = "";
        public const int APM_PORT_DV = 9090;

        /// <summary>
        /// TRACK_COUNT, TRACE and APPLICATION_NAME_DV_MY_APP have no key partner here. They are
        /// standalone values.
        /// </summary>
        public const int TRACK_COUNT = 50;
        public const string TRACE = "trace";
        /// <summary>
        /// Two application names are declared. Only the first matches APPLICATION_NAME under the
        /// _DV naming rule.
        /// </summary>
        public const string APPLICATION_NAME_DV = ".NET Application";
        public const string APPLICATION_NAME_DV_MY_APP = "My Application";

        public const string LOG_LEVEL_DV = "INFO";

        public const string AGENT_VERSION = "agent.version";

        /// <summary>
        /// Both processor counts are capped at 100. They have no configuration key, so changing
        /// them needs a rebuild.
        /// </summary>
        public const int MAX_SEQUENCESPROCESSOR = 100;
        public const int MAX_TRACEMETRICPROCESSOR = 100;

        public const bool APM_PROTOCOL_HTTPS_DV = false;

        public const bool BEHIND_PROXY_DV = false;
        /// <summary>
        /// The default is an int, while TrackMetricInterval in ISequenceTrackConfig is a float. C#
        /// converts int to float implicitly, so 50 is read as 50f.
        /// </summary>
        public const int TRACK_METRIC_INTERVAL_DV = 50;

        public const bool ENABLE_GC_COLLECT_DV = false;
        /// <summary>
        /// The product is evaluated at compile time to 600000. It matches the Int32
        /// GCCollectInterval in IAgentConfig.
        /// </summary>
        public const int GC_COLLECT_INTERVAL_DV = 10*60*1000;
        /// <summary>
        /// This is a float, matching the float DataCollectionInterval in IApmConfig.
        /// </summary>
        public const float DATA_COLLECTION_INTERVAL_DV = 60f;

        public const string PROXY_SERVER_HOST_DV = "localhost";
        public const int PROXY_SERVER_PORT_DV = 9090;
        public const string PROXY_AUTH_USERNAME_DV = "";
        public const string PROXY_AUTH_PASSWORD_DV = "";
        public const string APPMANAG = "APPMANAG";

        public const bool ENABLE_LOGS_DV = true;
        public const string LICENSE_KEY_DV = "";

        /// <summary>
        /// These follow the keys declared from TRANSACTION_TRACKING_REQUEST_INTERVAL onward, in the
        /// same order, with three differences. SAMPLING_FACTOR has no default here.
        /// METRIC_STORE_CAPACITY has no key and evaluates to 20 * 24 = 480. The optimisation flag's
        /// default is named ENABLE_METRIC_TRACE_COLLECTION_THRESHOLD_DV.
        /// </summary>
        public const int TRANSACTION_TRACKING_REQUEST_INTERVAL_DV = 1;
        public const int METRIC_STORE_CAPACITY = 20 * 24;
        public const int METRIC_COLLECTION_THRESHOLD_DV = 50;
        public const int METRIC_COLLECTION_REST_INTERVAL_DV = 1000;
        public const int TRACE_COLLECTION_THRESHOLD_DV = 50;
        public const int TRACE_COLLECTION_REST_INTERVAL_DV = 1000;
        public const bool ENABLE_METRIC_TRACE_COLLECTION_THRESHOLD_DV = false;
        public const int TRANSACTION_TRACESTORE_SIZE_DV = 60;
        public const int METRICSTORE_METRIC_BUCKET_SIZE_DV = 250;
        public const bool DISABLE_FINISH_SEQUENCE_DV = false;
        public const string TRANSACTION_SKIP_LISTENING_DV = "";


        /// <summary>
        /// CALLSTACK_SIZE has no configuration key, so it can only be changed by rebuilding.
        /// </summary>
        public const int CALLSTACK_SIZE = 500;
        #endregion
        #endregion
    }
}

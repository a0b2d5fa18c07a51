/*
 * Keeps the agent's settings in two stores: the raw key=value text of apminsight.conf, read on
 * demand through PropertyFileReader, and a typed map of the standard keys. The typed map starts
 * from StandardDefaults and is overwritten by file values, by another configuration, or by a
 * Hashtable of values. Properties backed by the typed map return it directly or multiplied by
 * 1000. Every other setting is parsed from the raw text on each access, so replacing the text
 * changes later reads at once. ConfigurationMap and CustomConfigMap hand out copies, split by
 * whether a key is standard.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Text;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Config;

namespace WelreRel.DotNetAgent.Util.Config
{
    /// <summary>
    /// The agent's configuration, read from apminsight.conf. The file holds thresholds and
    /// intervals in seconds; the properties give them in milliseconds. ConfigurationMap holds the
    /// standard keys that the agent, the service and the collector exchange, in the file's units;
    /// CustomConfigMap the file's other keys.
    /// </summary>
    public class DotNetAgentConfig : IAgentConfig
    {
        /// <summary>
        /// The standard keys with their defaults, in the file's units.
        /// </summary>
        private static readonly Dictionary<string, object> StandardDefaults = new Dictionary<string, object>
        {
            { BasicTypesConstants.APDEX_THRESHOLD, BasicTypesConstants.APDEX_THRESHOLD_DV },
            { BasicTypesConstants.TRANSACTION_TRACE_ENABLED, BasicTypesConstants.TRANSACTION_TRACE_ENABLED_DV },
            { BasicTypesConstants.TRANSACTION_TRACE_THRESHOLD, BasicTypesConstants.TRANSACTION_TRACE_THRESHOLD_DV },
            { BasicTypesConstants.SQL_CAPTURE_ENABLED, BasicTypesConstants.SQL_CAPTURE_ENABLED_DV },
            { BasicTypesConstants.TRANSACTION_TRACE_SQL_PARAMETRIZE, BasicTypesConstants.SQL_CAPTURED_PARAMETRIZE_DV },
            { BasicTypesConstants.SQL_STACKTRACE_THRESHOLD, BasicTypesConstants.SQL_STACKTRACE_THRESHOLD_DV },
            { BasicTypesConstants.LOG_LEVEL, BasicTypesConstants.LOG_LEVEL_DV },
            { BasicTypesConstants.TRACK_METRIC_INTERVAL, (float)BasicTypesConstants.TRACK_METRIC_INTERVAL_DV },
            { BasicTypesConstants.DATA_COLLECTION_INTERVAL, BasicTypesConstants.DATA_COLLECTION_INTERVAL_DV },
            { BasicTypesConstants.TRANSACTION_SKIP_LISTENING, BasicTypesConstants.TRANSACTION_SKIP_LISTENING_DV },
            { BasicTypesConstants.ENABLE_METRIC_TRACE_COLLECTION_OPTIMISATION, BasicTypesConstants.ENABLE_METRIC_TRACE_COLLECTION_THRESHOLD_DV },
            { BasicTypesConstants.METRIC_COLLECTION_THRESHOLD, BasicTypesConstants.METRIC_COLLECTION_THRESHOLD_DV },
            { BasicTypesConstants.METRIC_COLLECTION_REST_INTERVAL, BasicTypesConstants.METRIC_COLLECTION_REST_INTERVAL_DV },
            { BasicTypesConstants.TRACE_COLLECTION_THRESHOLD, BasicTypesConstants.TRACE_COLLECTION_THRESHOLD_DV },
            { BasicTypesConstants.TRACE_COLLECTION_REST_INTERVAL, BasicTypesConstants.TRACE_COLLECTION_REST_INTERVAL_DV }
        };

        /// <summary>
        /// The raw text values by key; StringDictionary lookups ignore key case, and a key present
        /// with an empty value still counts for the Is...Available checks.
        /// </summary>
        private StringDictionary properties = new StringDictionary();
        /// <summary>
        /// Each instance starts from its own copy of the defaults, so updates never alter
        /// StandardDefaults.
        /// </summary>
        private Dictionary<string, object> standard = new Dictionary<string, object>(StandardDefaults);

        /// <summary>
        /// Leaves the text empty and the standard map at defaults, with IsInitialized false until
        /// an update runs.
        /// </summary>
        public DotNetAgentConfig()
        {
        }

        /// <summary>
        /// A missing file gives an empty text map, the defaults and IsInitialized false.
        /// </summary>
        public DotNetAgentConfig(string confFile)
        {
            UpdateConfiguration(confFile);
        }

        /// <summary>
        /// Goes through the same path as a later update, merging the other configuration's text
        /// into an empty map.
        /// </summary>
        public DotNetAgentConfig(IAgentConfig agentConfig)
        {
            UpdateConfiguration(agentConfig);
        }

        #region Reading

        /// <summary>
        /// A fresh reader per access wraps whatever properties holds now, so reads follow an
        /// UpdateConfiguration that replaced the dictionary.
        /// </summary>
        private PropertyFileReader Reader
        {
            get { return new PropertyFileReader(properties); }
        }

        private string GetString(string key, string defaultValue)
        {
            return Reader.GetStringProperty(key, defaultValue);
        }

        private int GetInt(string key, int defaultValue)
        {
            return Reader.GetIntProperty(key, defaultValue);
        }

        private bool GetBool(string key, bool defaultValue)
        {
            return Reader.GetBooleanProperty(key, defaultValue);
        }

        /// <summary>
        /// Throws KeyNotFoundException where the map lacks the key; callers unbox the result, so
        /// the stored type must match their cast.
        /// </summary>
        private object Standard(string key)
        {
            return standard[key];
        }

        /// <summary>
        /// Example: a stored 2.5 returns 2500; ints and floats both pass through Convert.ToSingle.
        /// </summary>
        private float Milliseconds(string key)
        {
            return Convert.ToSingle(standard[key]) * 1000f;
        }

        /// <summary>
        /// Reads one standard value in the type of its default; what can't be read keeps the default.
        /// </summary>
        private static object ToStandardValue(string key, object value)
        {
            object defaultValue = StandardDefaults[key];
            // Every value becomes invariant text first, so a long such as 30 or a float such as
            // 0.5 is parsed the same way as text from the file.
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            StringDictionary single = new StringDictionary();
            single[key] = text;
            // A one-entry dictionary lets the file parsers apply their rules, including the
            // fallback to the default, to a single value.
            PropertyFileReader reader = new PropertyFileReader(single);
            if (defaultValue is bool)
            {
                return reader.GetBooleanProperty(key, (bool)defaultValue);
            }
            if (defaultValue is int)
            {
                // A value out of int range, such as a long of 3000000000, fails TryParse and keeps
                // the default.
                return reader.GetIntProperty(key, (int)defaultValue);
            }
            if (defaultValue is float)
            {
                // Example: "2.5" for a float key returns 2.5f, and "abc" returns the default.
                return reader.GetFloatProperty(key, (float)defaultValue);
            }
            // Keys with a string default take the text as it is.
            return text ?? defaultValue;
        }

        #endregion

        #region Updates

        public void UpdateConfiguration(Hashtable configMap)
        {
            // Only standard keys are taken; other entries are ignored and the text map is
            // untouched, and IsInitialized becomes true even for an empty table.
            foreach (DictionaryEntry entry in configMap)
            {
                string key = Convert.ToString(entry.Key);
                if (StandardDefaults.ContainsKey(key))
                {
                    standard[key] = ToStandardValue(key, entry.Value);
                }
            }
            IsInitialized = true;
        }

        public void UpdateConfiguration(IAgentConfig agentConfig)
        {
            // Only a DotNetAgentConfig carries text values; any other implementation supplies just
            // its ConfigurationMap, and the text map is then left as it was.
            DotNetAgentConfig other = agentConfig as DotNetAgentConfig;
            if (other != null)
            {
                // The other's file values are laid over these, so a configuration made from the
                // collector's values alone keeps the host, port and keys read from this file.
                StringDictionary merged = new StringDictionary();
                foreach (string key in properties.Keys)
                {
                    merged[key] = properties[key];
                }
                foreach (string key in other.properties.Keys)
                {
                    merged[key] = other.properties[key];
                }
                properties = merged;
                // Copied rather than shared, so later updates to either object stay separate.
                standard = new Dictionary<string, object>(other.standard);
            }
            else
            {
                standard = new Dictionary<string, object>(agentConfig.ConfigurationMap);
            }
            // These three are copied in both branches; no other UpdateConfiguration overload sets
            // AgentInstanceId.
            AgentInstanceId = agentConfig.AgentInstanceId;
            BackgroundTransaction = agentConfig.BackgroundTransaction;
            IsInitialized = agentConfig.IsInitialized;
        }

        public void UpdateConfiguration(string configFile)
        {
            // The text map is replaced, not merged, so keys from an earlier file or merge are
            // dropped.
            properties = File.Exists(configFile) ? PropertyFileReader.ReadFromFile(configFile).Properties : new StringDictionary();
            // Resetting to the defaults first means a standard key removed from the file falls
            // back to its default.
            standard = new Dictionary<string, object>(StandardDefaults);
            foreach (string key in StandardDefaults.Keys)
            {
                if (properties.ContainsKey(key))
                {
                    standard[key] = ToStandardValue(key, properties[key]);
                }
            }
            // BackgroundTransaction is read from the text only here; afterwards it changes through
            // its setter or the copy in the IAgentConfig overload.
            BackgroundTransaction = GetBool(BasicTypesConstants.BACKGROUND_TRANSACTION, false);
            // True only where the file existed at this check.
            IsInitialized = File.Exists(configFile);
        }

        /// <summary>
        /// Set by each UpdateConfiguration overload; the default constructor leaves it false.
        /// </summary>
        public bool IsInitialized { get; private set; }

        #endregion

        public Dictionary<string, object> ConfigurationMap
        {
            // A copy, so callers can't change the stored values; numbers stay in the file's units.
            get { return new Dictionary<string, object>(standard); }
        }

        public Dictionary<string, object> CustomConfigMap
        {
            get
            {
                Dictionary<string, object> custom = new Dictionary<string, object>();
                foreach (string key in properties.Keys)
                {
                    // Every non-standard text key, with its raw string value; standard keys appear
                    // only in ConfigurationMap.
                    if (!StandardDefaults.ContainsKey(key))
                    {
                        custom[key] = properties[key];
                    }
                }
                return custom;
            }
        }

        public string PrintConfig()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, object> pair in standard)
            {
                // Standard values print as stored, e.g. an interval stored as 60 prints as 60, not
                // 60000.
                sb.AppendFormat("{0}={1}; ", pair.Key, pair.Value);
            }
            foreach (KeyValuePair<string, object> pair in CustomConfigMap)
            {
                // The license key and the proxy password are left out of the printed text.
                if (pair.Key != BasicTypesConstants.LICENSE_KEY && pair.Key != BasicTypesConstants.PROXY_AUTH_PASSWORD)
                {
                    sb.AppendFormat("{0}={1}; ", pair.Key, pair.Value);
                }
            }
            return sb.ToString();
        }

        #region IAgentConfig

        public string LicenseKey { get { return GetString(BasicTypesConstants.LICENSE_KEY, BasicTypesConstants.LICENSE_KEY_DV); } }
        public string ApplicationName { get { return GetString(BasicTypesConstants.APPLICATION_NAME, BasicTypesConstants.APPLICATION_NAME_DV); } }
        public bool Secure { get { return GetBool(BasicTypesConstants.APMINSIGHT_SECURE, false); } }
        public float ApdexT { get { return Milliseconds(BasicTypesConstants.APDEX_THRESHOLD); } }
        /// <summary>
        /// Fixed by a constant, not read from the file.
        /// </summary>
        public bool IsDryRun { get { return BasicTypesConstants.AGENT_TEST_DV; } }
        public bool CanVerifyClass { get { return false; } }

        public string[] TracingIncludedPackages
        {
            // Empty entries are dropped but items aren't trimmed: "a,,b" gives [a, b] and "a, b"
            // gives [a, " b"].
            get { return GetString(BasicTypesConstants.INCLUDE_PACKAGES, BasicTypesConstants.INCLUDE_PACKAGES_DV).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries); }
        }

        public int AgentServerPort { get { return GetInt(BasicTypesConstants.AGENT_SERVER_PORT, BasicTypesConstants.AGENT_SERVER_PORT_DV); } }
        /// <summary>
        /// Set by the caller or copied by UpdateConfiguration(IAgentConfig); the file does not
        /// supply it.
        /// </summary>
        public int AgentInstanceId { get; set; }
        public bool BackgroundTransaction { get; set; }
        public bool HttpsProtocol { get { return GetBool(BasicTypesConstants.APM_PROTOCOL_HTTPS, BasicTypesConstants.APM_PROTOCOL_HTTPS_DV); } }
        public bool EnableGCCollect { get { return GetBool(BasicTypesConstants.ENABLE_GC_COLLECT, BasicTypesConstants.ENABLE_GC_COLLECT_DV); } }
        public int GCCollectInterval { get { return GetInt(BasicTypesConstants.GC_COLLECT_INTERVAL, BasicTypesConstants.GC_COLLECT_INTERVAL_DV); } }
        /// <summary>
        /// These four test presence only: a line "key=" counts as available, while GetString still
        /// returns the default for its empty value.
        /// </summary>
        public bool IsLicenseKeyAvailable { get { return properties.ContainsKey(BasicTypesConstants.LICENSE_KEY); } }
        public bool IsApmHostAvailable { get { return properties.ContainsKey(BasicTypesConstants.APM_HOST); } }
        public bool IsApmPortAvailable { get { return properties.ContainsKey(BasicTypesConstants.APM_PORT); } }
        public bool IsProtocolAvailable { get { return properties.ContainsKey(BasicTypesConstants.APM_PROTOCOL_HTTPS); } }
        /// <summary>
        /// This and LogLevel are the two strings read from the standard map, so their stored values
        /// must be strings for the casts.
        /// </summary>
        public string TransactionSkipListening { get { return (string)Standard(BasicTypesConstants.TRANSACTION_SKIP_LISTENING); } }
        /// <summary>
        /// 1 where the key is missing or not an integer.
        /// </summary>
        public int SamplingFactor { get { return GetInt(BasicTypesConstants.SAMPLING_FACTOR, 1); } }
        public int TransactionTrackingRequestInterval { get { return GetInt(BasicTypesConstants.TRANSACTION_TRACKING_REQUEST_INTERVAL, BasicTypesConstants.TRANSACTION_TRACKING_REQUEST_INTERVAL_DV); } }

        public string ApmHost { get { return GetString(BasicTypesConstants.APM_HOST, BasicTypesConstants.APM_HOST_DV); } }
        public int ApmPort { get { return GetInt(BasicTypesConstants.APM_PORT, BasicTypesConstants.APM_PORT_DV); } }
        /// <summary>
        /// Like ApdexT, STT, TrackMetricInterval and SqlTraceT, this is the stored value multiplied
        /// by 1000.
        /// </summary>
        public float DataCollectionInterval { get { return Milliseconds(BasicTypesConstants.DATA_COLLECTION_INTERVAL); } }
        public bool IsBehindProxy { get { return GetBool(BasicTypesConstants.BEHIND_PROXY, BasicTypesConstants.BEHIND_PROXY_DV); } }
        public string ProxyServerHost { get { return GetString(BasicTypesConstants.PROXY_SERVER_HOST, BasicTypesConstants.PROXY_SERVER_HOST_DV); } }
        public int ProxyServerPort { get { return GetInt(BasicTypesConstants.PROXY_SERVER_PORT, BasicTypesConstants.PROXY_SERVER_PORT_DV); } }
        public string ProxyAuthUser { get { return GetString(BasicTypesConstants.PROXY_AUTH_USERNAME, BasicTypesConstants.PROXY_AUTH_USERNAME_DV); } }
        public string ProxyAuthPassword { get { return GetString(BasicTypesConstants.PROXY_AUTH_PASSWORD, BasicTypesConstants.PROXY_AUTH_PASSWORD_DV); } }

        /// <summary>
        /// Standard flags come from the typed map, filled from the file's text parsed to bool or
        /// from an update, not from the text map at read time.
        /// </summary>
        public bool IsSTEnabled { get { return (bool)Standard(BasicTypesConstants.TRANSACTION_TRACE_ENABLED); } }
        public float STT { get { return Milliseconds(BasicTypesConstants.TRANSACTION_TRACE_THRESHOLD); } }
        public float TrackMetricInterval { get { return Milliseconds(BasicTypesConstants.TRACK_METRIC_INTERVAL); } }

        public bool CanCaptureSql { get { return (bool)Standard(BasicTypesConstants.SQL_CAPTURE_ENABLED); } }
        public bool CanRemoveQueryLiterals { get { return (bool)Standard(BasicTypesConstants.TRANSACTION_TRACE_SQL_PARAMETRIZE); } }
        public float SqlTraceT { get { return Milliseconds(BasicTypesConstants.SQL_STACKTRACE_THRESHOLD); } }

        public string LogLevel { get { return (string)Standard(BasicTypesConstants.LOG_LEVEL); } }
        public string LogDir { get { return GetString(BasicTypesConstants.LOG_DIR, BasicTypesConstants.LOG_DIR_DV); } }
        public bool EnableLogs { get { return GetBool(BasicTypesConstants.ENABLE_LOGS, BasicTypesConstants.ENABLE_LOGS_DV); } }

        /// <summary>
        /// The collection thresholds and rest intervals are returned as stored, without conversion
        /// to milliseconds.
        /// </summary>
        public int MetricCollectionThreshold { get { return (int)Standard(BasicTypesConstants.METRIC_COLLECTION_THRESHOLD); } }
        public int MetricCollectionRestInterval { get { return (int)Standard(BasicTypesConstants.METRIC_COLLECTION_REST_INTERVAL); } }
        public int TraceCollectionThreshold { get { return (int)Standard(BasicTypesConstants.TRACE_COLLECTION_THRESHOLD); } }
        public int TraceCollectionRestInterval { get { return (int)Standard(BasicTypesConstants.TRACE_COLLECTION_REST_INTERVAL); } }
        public bool EnableMetricTraceCollectionOptimisation { get { return (bool)Standard(BasicTypesConstants.ENABLE_METRIC_TRACE_COLLECTION_OPTIMISATION); } }
        public int MetricStoreBucketSize { get { return GetInt(BasicTypesConstants.METRICSTORE_METRIC_BUCKET_SIZE, BasicTypesConstants.METRICSTORE_METRIC_BUCKET_SIZE_DV); } }
        public int TransactionStoreBucketSize { get { return GetInt(BasicTypesConstants.TRANSACTION_TRACESTORE_SIZE, BasicTypesConstants.TRANSACTION_TRACESTORE_SIZE_DV); } }
        public bool DisableFinishSequence { get { return GetBool(BasicTypesConstants.DISABLE_FINISH_SEQUENCE, BasicTypesConstants.DISABLE_FINISH_SEQUENCE_DV); } }

        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace WelreRel.DotNetAgent.BasicTypes.Config
{
    public interface IAgentConfig : IApmConfig, ISequenceTrackConfig, ISqlConfig, IAgentLogConfig, IAgentPreformanceConfig
    {
        /// <summary>
        /// License key will be obtained after creating the Java Application
        /// </summary>
        string LicenseKey { get; }

        /// <summary>
        /// Application name
        /// </summary>
        string ApplicationName { get; }

        /// <summary>
        /// Flag to determine whether to use Http or Https 
        /// </summary>
        Boolean Secure { get; }

        /// <summary>
        /// Apdex Threshold
        /// </summary>
        float ApdexT { get; }

        /// <summary>
        /// Flag to test the configuration
        /// </summary>
        bool IsDryRun { get; }

        /// <summary>
        /// Flag to check whether class verification is enabled
        /// </summary>
        bool CanVerifyClass { get; }

        /// <summary>
        /// Package names that needs to be Traced.
        /// </summary>
        string[] TracingIncludedPackages { get; }

        /// <summary>
        /// Local tcp server port
        /// </summary>
        Int32 AgentServerPort { get; }

        /// <summary>
        /// Instance Id for a particular application.
        /// Each Instance (rather process) has same instance id
        /// </summary>
        Int32 AgentInstanceId { get; set; }


        /// <summary>
        /// Flag to determine whether the corresponding application type is background transaction
        /// </summary>
        bool BackgroundTransaction { get; set; }

        /// <summary>
        /// Flag to determine whether needs to use https or http connection
        /// </summary>
        bool HttpsProtocol { get; }

        /// <summary>
        /// Flag to determine whether you need to collect the garbage collection data
        /// </summary>
        bool EnableGCCollect { get; }

        /// <summary>
        /// garbage collection data collection Interval
        /// </summary>
        Int32 GCCollectInterval { get; }

        /// <summary>
        /// Flag to determine whether the license key is present in the configuration file 
        /// </summary>
        bool IsLicenseKeyAvailable { get; }

        /// <summary>
        /// Flag to determine whether apm host is set
        /// </summary>
        bool IsApmHostAvailable { get; }

        /// <summary>
        /// Flag to determine whether apm port is available
        /// </summary>
        bool IsApmPortAvailable { get; }

        /// <summary>
        /// Flag to determine whether agent protocol is available
        /// </summary>
        bool IsProtocolAvailable { get; }
        /// <summary>
        /// Matches the TRANSACTION_SKIP_LISTENING key, which defaults to an empty string.
        /// </summary>
        String TransactionSkipListening { get; }

        /// <summary>
        /// Returns a dictionary containgng all the configuration
        /// </summary>
        Dictionary<string, Object> ConfigurationMap { get; }

        /// <summary>
        /// Returns a dictionary containing all the custom configuration
        /// </summary>
        Dictionary<string, Object> CustomConfigMap { get; }

        /// <summary>
        /// Updates the configuration from the configuration file
        /// </summary>
        void UpdateConfiguration(System.Collections.Hashtable configMap);
        /// <summary>
        /// Overloads that load settings from a map, from another configuration or from a file path.
        /// </summary>
        void UpdateConfiguration(IAgentConfig agentConfig);
        void UpdateConfiguration(string configFile);
        bool IsInitialized { get; }

        /// <summary>
        /// prints all the configuration parameters
        /// </summary>
        string PrintConfig();

        /// <summary>
        /// Matches SAMPLING_FACTOR. This one has no _DV default in BasicTypesConstants.
        /// </summary>
        int SamplingFactor { get; }

        /// <summary>
        /// Matches TRANSACTION_TRACKING_REQUEST_INTERVAL, which defaults to 1.
        /// </summary>
        int TransactionTrackingRequestInterval { get; }
    }

}

/*
 * Holds the process's agent as a singleton and ties its parts together. StartAgent reads the
 * configuration and builds the manager and the services; the services shown add themselves to the
 * list through AddService from their constructors. It then starts every registered service and
 * launches a background sending thread. The profiler's join-point calls reach the manager through
 * OnBeginJoinPoint and OnEndJoinPoint, but only while the volatile enabled flag is set. StartAgent
 * must run before Connect, CreateModule or the join points, since the properties they use are
 * assigned there; StopAgent stops the registered services and empties the list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.BasicTypes.Managers;
using WelreRel.DotNetAgent.BasicTypes.Services;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.Services;
using WelreRel.DotNetAgent.Util;
using WelreRel.DotNetAgent.Util.Config;

namespace WelreRel.DotNetAgent
{
    /// <summary>
    /// The in-process agent: the profiler's join points come here through the Advisor and go to the
    /// agent manager; its services record metrics and traces and send them to the Windows service.
    /// </summary>
    public class DotNetAgent : IAgent
    {
        /// <summary>
        /// Statics live per application domain, so each domain that loads this assembly gets its
        /// own agent; the protected constructor allows subclasses, but Instance always returns this
        /// base-class object.
        /// </summary>
        private static readonly DotNetAgent instance = new DotNetAgent();

        private readonly List<IService> services = new List<IService>();
        /// <summary>
        /// Volatile because DisableAgent and EnableAgent may run on a different thread from the
        /// join points that read it, and no lock is taken.
        /// </summary>
        private volatile bool isAgentEnabled = BasicTypesConstants.AGENT_ENABLED_DV;

        protected DotNetAgent()
        {
        }

        public static DotNetAgent Instance
        {
            get { return instance; }
        }

        public int ProcessId
        {
            get { return Process.GetCurrentProcess().Id; }
        }

        public int ThreadId
        {
            get { return Thread.CurrentThread.ManagedThreadId; }
        }

        public Guid AgentUniqueId { get; private set; }

        public string Name
        {
            get { return AppDomain.CurrentDomain.FriendlyName; }
        }

        public bool IsAgentEnabled
        {
            get { return isAgentEnabled; }
        }

        public IAgentManager AgentManager { get; private set; }
        public IAgentConfig AgentConfig { get; private set; }
        public IAgentService AgentService { get; private set; }
        public ISequenceTrackService SequenceTrackService { get; private set; }
        public IMetricDataService TrackMetricDataService { get; private set; }
        public IAgentCommunicationService CommunicationService { get; private set; }

        public void Initialize(Guid agentUniqueId, IAgentConfig config)
        {
            AgentUniqueId = agentUniqueId;
            AgentConfig = config;
            object enabled;
            // A configured value goes through Convert.ToBoolean, so the strings "true" and "False"
            // work, while any other string throws FormatException; without the key, the default
            // constant applies.
            isAgentEnabled = config.CustomConfigMap.TryGetValue(BasicTypesConstants.AGENT_ENABLED, out enabled)
                ? Convert.ToBoolean(enabled) : BasicTypesConstants.AGENT_ENABLED_DV;
        }

        public void AddService(IService service)
        {
            services.Add(service);
        }

        /// <summary>
        /// Reads the agents' configuration, creates the manager and the services, starts them and
        /// the periodic send.
        /// </summary>
        public void StartAgent()
        {
            string configPath = AgentUtility.GetConfigPath();
            Initialize(Guid.NewGuid(), new DotNetAgentConfig(configPath));
            // Configured before the first log line so the startup messages already follow the
            // agent configuration.
            AgentLoggerBootStrapper.ConfigureLogger(AgentConfig, AgentLogger.Instance.Log);
            AgentLogger.Instance.Log.InfoFormat("Starting agent {0} in {1} with {2}", AgentUniqueId, Name, configPath);
            AgentLogger.Instance.Log.DebugFormat("Agent configuration: {0}", AgentConfig.PrintConfig());

            AgentManager = new DotNetAgentManager(this);
            // Created after the manager because it takes the manager's SequenceTrackManager.
            SequenceTrackService = new SequenceTrackService(this, AgentManager.SequenceTrackManager);
            TrackMetricDataService = new MetricDataService(this);
            AgentService = new AgentService(this, 0);
            CommunicationService = new InterProcessCommunicationService(this);
            foreach (IService service in services)
            {
                service.Start(this);
            }
            // Background, so it does not keep the process alive; it starts after the services and
            // receives the agent as its start parameter.
            new Thread(AgentService.PrepareAndSend) { IsBackground = true, Name = "AgentSendingThread" }.Start(this);
            AgentLogger.Instance.Log.InfoFormat("Agent started. Enabled: {0}", IsAgentEnabled);
        }

        /// <summary>
        /// Stops the services, which sends what is left, and then the protocol.
        /// </summary>
        public void StopAgent()
        {
            AgentLogger.Instance.Log.Info("Stopping agent");
            foreach (IService service in services)
            {
                service.Stop(this);
            }
            // Emptied because a later StartAgent builds new services that add themselves again.
            services.Clear();
            AgentLogger.Instance.Log.Info("Agent stopped");
        }

        public void DisableAgent()
        {
            isAgentEnabled = false;
            AgentLogger.Instance.Log.Warn("Agent disabled");
        }

        public void EnableAgent()
        {
            isAgentEnabled = true;
            AgentLogger.Instance.Log.Info("Agent enabled");
        }

        public void Connect()
        {
            CommunicationService.Connect(this);
        }

        public void CreateModule(object data)
        {
            AgentManager.CreateModule(data);
        }

        public void OnBeginJoinPoint(object data)
        {
            // Read on each call, so disabling takes effect at the next join point without stopping
            // any service.
            if (IsAgentEnabled)
            {
                AgentManager.InvokeTracker(data);
            }
        }

        public void OnEndJoinPoint(object data)
        {
            if (IsAgentEnabled)
            {
                AgentManager.FinishTracker();
            }
        }
    }
}

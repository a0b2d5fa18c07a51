/*
 * Collects data pushed by instrumented agents into shared queues and forwards it to the server
 * from a background loop. InitializeConfiguration must run first: it builds the configuration
 * manager and the communication service, whose Connect later marks this object alive and starts
 * Execute on its own thread. Agents call StartAgentService, then SendAgentId. Items with the
 * "data" operation go to the metric queues, which Execute decompresses and converts. Other items
 * go to the trace queue, which Send forwards. Each Send pass feeds the server's reply to
 * HandleSendResponse, which sets enableService and so decides whether later incoming data is
 * accepted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Communication;
using WelreRel.DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.BasicTypes.Managers;
using WelreRel.DotNetAgent.BasicTypes.Services;
using WelreRel.DotNetAgent.Communication;
using WelreRel.DotNetAgent.JSONAdaptor;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.Metrics;
using WelreRel.DotNetAgent.Util;

namespace WelreRel.DotNetAgent.AgentService {
    /// <summary>
    /// One instance serves every client, so the agent set, the queues and enableService are shared
    /// by all agents and by the sending thread; the queue locks guard against that thread.
    /// </summary>
    [ServiceBehavior(InstanceContextMode= InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public class DotNetAgentService : IDotNetAgentService, ISender, IJobExecuter, IThreadAliveReporter
    {
        /// <summary>
        /// Registered agent ids. Only key presence matters and the value is always true;
        /// StopAgentService clears HasAgentStarted once this is empty.
        /// </summary>
        private readonly IDictionary<Guid, bool> agents = new Dictionary<Guid, bool>();

        /// <summary>
        /// Accept-or-drop switch set by HandleSendResponse on the sending thread and read by
        /// incoming calls, hence volatile. When false, SendAgentId drops data and
        /// FillMetricsFromStore collects nothing.
        /// </summary>
        private volatile bool enableService = true;

        private bool HasAgentStarted { get; set; }

        /// <summary>
        /// Queued items whose operation is not "data"; Send takes a snapshot of it and removes that
        /// snapshot only after sending.
        /// </summary>
        private Queue<AgentIdentifier> traceContainer;

        /// <summary>
        /// Queued "data" items, drained by Execute on each pass.
        /// </summary>
        private Queue<AgentIdentifier> metricContainer;

        /// <summary>
        /// Receives "data" items whose enqueue into metricContainer threw; Execute drains it after
        /// the main queue.
        /// </summary>
        private Queue<AgentIdentifier> metricContainerBackup;

        private IAgentCommunicationService commService;

        private string configFile;
        private ConfigurationManager configManager;
        /// <summary>
        /// Consecutive passes that found nothing to send; reset when real data goes out or when a
        /// reconnect in Send succeeds.
        /// </summary>
        private volatile int emptySendCount;
        public DotNetAgentService() {
            AgentLogger.Instance.Log.Debug("DotNetAgentService ctor");
            Thread.CurrentThread.Name = "DotNetAgentServiceThread";
        }

        public object DataContext { get; set; }

        public string ConfigFile {
            get { return configFile; }
            private set {
				configFile = value;
                AgentLogger.Instance.Log.DebugFormat("Setting config file {0}", configFile);
            } } 

        /// <summary>
        /// Must run before StartAgentService: until it does, commService is null, so
        /// StartCommunication does nothing and SendAgentId throws. The communication service is
        /// given this object so that its Connect can later set IsAlive and schedule Execute.
        /// </summary>
        public void InitializeConfiguration(string configFile) {
            ConfigFile = configFile;
            configManager = new ConfigurationManager(configFile);
            AgentLoggerBootStrapper.ConfigureLogger(configManager.CurrentConfig, AgentLogger.Instance.Log);
            commService = new AgentCommunicationService(this, configManager);
            AgentLogger.Instance.Log.Info("Configuration initialized.");
        }

        private void StartCommunication(){
            if (commService != null)
                commService.Start(null);
        }

        /// <summary>
        /// Set true by the communication service's Connect before it starts Execute, and set false
        /// by Send on an InvalidAgent reply, which ends Execute's loop.
        /// </summary>
        public bool IsAlive{ get; set; }

        /// <summary>
        /// Replaces all three queues, discarding anything still in them.
        /// </summary>
        private void Init(){
            traceContainer = new Queue<AgentIdentifier>();
            metricContainer = new Queue<AgentIdentifier>();
            metricContainerBackup = new Queue<AgentIdentifier>();
        }
        #region IDotNetAgentService Members

        /// <summary>
        /// Only the first start since the last agent stopped initialises the queues and begins
        /// connecting. Later calls answer "ALREADSTARTED". A start after the last agent's
        /// StopAgentService recreates the queues and drops anything still queued.
        /// </summary>
        public string StartAgentService(Guid agentUniqueId, string name){
            AgentLogger.Instance.Log.InfoFormat("Starting agent agent Id: {0}, Name: {1}", agentUniqueId.ToString(), name);

            var dict = new Dictionary<string, object> {
                {HttpResponseConstants.ConnectionResponse, "OK"}
            };

            try {
                // A repeated start with the same id leaves the set unchanged.
                if (!agents.ContainsKey(agentUniqueId)) {
                    agents[agentUniqueId] = true;
                }

                if (!HasAgentStarted) {
                    Init();
                    AgentLogger.Instance.Log.InfoFormat("Starting agent from {0}, agent Id: {1}, Name: {2}", GetType().ToString(), agentUniqueId.ToString(), name);

                    // Returns at once because Connect runs on a thread-pool thread, so this call
                    // answers "OK" before any connection exists.
                    StartCommunication();

                    HasAgentStarted = true;
                } else {
                    dict[HttpResponseConstants.ConnectionResponse] = "ALREADSTARTED";
                }

            } catch(Exception e) {
                AgentLogger.Instance.Log.ErrorFormat("Error in starting agent from {0}, {1}", GetType().ToString(), e.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", e.StackTrace.ToString());
                dict[HttpResponseConstants.ConnectionResponse] = "ERROR";
            }
            
            // SendResponse adds the server's response code to this reply when a stored status is
            // InvalidAgent.
            return SendResponse(dict);
        }

        public void StopAgentService(Guid agentUniqueId, string name){
            if (agents.ContainsKey(agentUniqueId)) {
                agents.Remove(agentUniqueId);
                AgentLogger.Instance.Log.InfoFormat("Agent {0} has stopped", agentUniqueId);
            }
            // This is cleared only when the last registered agent stops, so the next start
            // reinitialises the shared queues without dropping another agent's data.
            if (agents.Count == 0) {
                HasAgentStarted = false;
            }
        }

        /// <summary>
        /// Data is dropped silently until Connect has finished and set IsConnectionSuccessful. A
        /// null commService throws instead, and that reaches the calling agent as a fault.
        /// </summary>
        public string SendAgentId(AgentIdentifier id) {
            if (commService != null) {
                AgentLogger.Instance.Log.DebugFormat("Agent {0} has sent data. Name: {1}", id.AgentUniqueId.ToString(), id.Name);

                if (commService.IsConnectionSuccessful) {
                    if (enableService) {
                        AgentLogger.Instance.Log.DebugFormat("Agent received data.. {0} - {1}", id.Operation, id.Data);
                        // Only the operation "data" is treated as metrics and goes through
                        // Execute's conversion; any other operation is forwarded by Send under its
                        // own operation name.
                        if (id.Operation == "data") {
                            try {
                                lock (metricContainer) {
                                    metricContainer.Enqueue(id);
                                }
                            } catch(Exception e) {
                                AgentLogger.Instance.Log.DebugFormat("Exception while adding agentId to metricContainer {0}. Taking backup", e.Message);
                                AgentLogger.Instance.Log.DebugFormat("st: {0}", e.StackTrace.ToString());
                                lock (metricContainerBackup) {
                                    metricContainerBackup.Enqueue(id);
                                }
                            }
                        } else {
                            lock (traceContainer) {
                                traceContainer.Enqueue(id);
                            }
                        }
                    } else if (commService.CommunicationStatus.Count > 0) {
                        AgentLogger.Instance.Log.WarnFormat("AGENT IS NOT ACTIVE. {0}", commService.CommunicationStatus[0].Status.Message);
                    } else {
                        AgentLogger.Instance.Log.Warn( "AGENT IS NOT ACTIVE");
                    }
                }
            } else {
                AgentLogger.Instance.Log.WarnFormat("CommunicationService not started.");
                throw new Exception("CommunicationService not started.");
            }
            return SendResponse(new Dictionary<string, object>());
        }

        /// <summary>
        /// Guid.Empty gets an empty string. Otherwise the configuration is reloaded and the main
        /// and custom maps are merged into one object under "custom_config_info". The two maps must
        /// not share a key, because Dictionary.Add throws on a duplicate.
        /// </summary>
        public string CheckConfiguration(Guid agentUniqueId) {
            if (agentUniqueId == Guid.Empty)
                return string.Empty;
            IDictionary<string, object> dict = new Dictionary<string, object>();
            configManager.RefreshConfiguration();
            IDictionary<string, object> configMap = new Dictionary<string , object>(configManager.CurrentConfig.ConfigurationMap);
            foreach (var entry in configManager.CurrentConfig.CustomConfigMap) {
                configMap.Add(entry.Key, entry.Value);
            }
            dict.Add("custom_config_info", configMap);
            return JSONFormatter.Instance.ToJSON(dict);
        }

        #endregion

        #region IJobExecuter Members

        /// <summary>
        /// Runs on the thread started by ScheduleCommunication, which comes after Init, so the
        /// queues already exist. Each pass converts the queued metric payloads, calls Send, then
        /// sleeps for DataCollectionInterval milliseconds, until IsAlive turns false.
        /// </summary>
        public void Execute()
        {
            while (IsAlive) {
                if (metricContainer.Count > 0){
                    try {
                        AgentLogger.Instance.Log.DebugFormat("Metric container count: {0}", metricContainer.Count.ToString());
                        MetricJSONConverter converter = new MetricJSONConverter();
                        // The count is read once, so items that arrive during the pass wait for
                        // the next one. For example, with 3 queued and 2 added meanwhile, this
                        // pass dequeues 3 and leaves 2.
                        for(int i = metricContainer.Count; i > 0; i--) {
                            AgentIdentifier id;
                            lock (metricContainer) {
                                id = metricContainer.Dequeue();
                            }
                            if (id != null) {
                                // Each payload arrives compressed; it is decompressed here and
                                // converted with the configuration current at that moment.
                                converter.ConvertToMetric(Zip.Decompress(id.Data, null), 
                                    configManager.CurrentConfig);
                            }
                        }

                        // The backup is drained only on passes where the main queue had entries.
                        if (metricContainerBackup.Count > 0) {
                            AgentLogger.Instance.Log.InfoFormat("Metric container backup available. Count: {0}", metricContainerBackup.Count.ToString());
                            for(int i = metricContainerBackup.Count; i > 0; i--) {
                                AgentIdentifier id;
                                lock (metricContainerBackup) {
                                    id = metricContainerBackup.Dequeue();
                                }
                                if (id != null) {
                                    converter.ConvertToMetric(Zip.Decompress(id.Data, null),
                                        configManager.CurrentConfig);
                                }
                            }
                        }
                    } catch(Exception e) {
                        AgentLogger.Instance.Log.ErrorFormat("Exception while iterating metricContainer: {0}", e.Message);
                        AgentLogger.Instance.Log.ErrorFormat("st: {0}", e.StackTrace.ToString());
                    }
                }
                // Send runs on every pass, even with nothing queued, so the server still receives
                // an empty payload each interval.
                Send(null, null);

                Thread.Sleep((int)configManager.CurrentConfig.DataCollectionInterval);
            }
        }
        #endregion

        #region ISender Members

        /// <summary>
        /// Sends one batch on every registered protocol: first the metrics taken from the store, or
        /// an empty heartbeat, then the trace snapshot. enableService is updated from each reply.
        /// </summary>
        public void Send(IAgentCommunicator agentCommunicator, object addnInfo)
        {
            try {
                // Index 0 holds the reply to the last send, because HandleSendResponse keeps only
                // one status.
                if(commService.CommunicationStatus.Count > 0) {
                    if(commService.CommunicationStatus[0].Status.CodeType == ResponseCodeType.XMLParseException) {
                        // Connect runs on this sending thread and blocks it through its retries
                        // and its 15-second wait. Its ScheduleCommunication call starts no second
                        // thread, because the scheduler already exists.
                        commService.Connect(null);
                        if (commService.IsConnectionSuccessful)
                            emptySendCount = 0;
                    } else if (commService.CommunicationStatus[0].Status.CodeType == ResponseCodeType.InvalidAgent) {
                        // InvalidAgent is terminal: the communication service is stopped, and
                        // clearing IsAlive ends Execute's loop after this pass.
                        AgentLogger.Instance.Log.CriticalError("Agent has been deleted, no more communication will take place between service and server...!. In order to create a new instance restart service.");
                        commService.Stop(null);
                        IsAlive = false;
                        return;
                    }
                }
                bool stopCommunication = false;
                // The traces queued so far are sent and dropped; ones that arrive meanwhile wait
                // for the next pass.
                AgentIdentifier[] traces;
                lock (traceContainer) {
                    traces = traceContainer.ToArray();
                }
                List<object> finalData = FillMetricsFromStore();
                if(finalData == null) {
                    AgentLogger.Instance.Log.CriticalError("Metriclist is null.");
                    return;
                } else if (finalData.Count == 0 && traces.Length == 0) {
                    finalData.Add(new AgentIdentifier{
                        Data = Zip.Compress(JSONFormatter.Instance.ToJSON(new List<object>()), null),
                        Operation = "data"
                    });
                    emptySendCount++;
                } else
                    emptySendCount = 0;

                #region Iterating Metric Container data

                // Every metric payload goes to every protocol with no extra argument.
                // stopCommunication keeps only the last reply's result, and the trace loop below
                // may overwrite it.
                foreach(var protocol in commService.CommProtocols) {
                    foreach(object data in finalData) {
                        if(data != null) {
                            var commStatus = protocol.Send("data", data, null);
                            if(commStatus == null) {
                                AgentLogger.Instance.Log.ErrorFormat("CommunicationStatus is null when sending from AgentService's {0}", protocol.GetType().ToString());
                            }
                            stopCommunication = HandleSendResponse(commStatus);
                        }
                    }
                }

                #endregion

                #region Iterating Trace Container Data

                foreach (var protocol in commService.CommProtocols) {
                    foreach (var agentIdentifier in traces) {
                        if (agentIdentifier != null) {
                            // Traces keep their own operation name, and the current enableService
                            // value is passed with each one.
                            var commStatus = protocol.Send(agentIdentifier.Operation, agentIdentifier.Data, enableService);
                            if (commStatus == null) {
                                AgentLogger.Instance.Log.ErrorFormat("CommunicationStatus is null when sending from AgentService's {0}", protocol.GetType().ToString());
                            }
                            stopCommunication = HandleSendResponse(commStatus);
                            // A null reply stops the remaining traces for this protocol only; the
                            // next protocol starts again from the first trace.
                            if (!stopCommunication)
                                break;
                        } else {
                            AgentLogger.Instance.Log.WarnFormat("AgentIdentifier is null");
                        }
                        // If a reply has disabled the service, this protocol's loop stops and
                        // stopCommunication is set, so the whole snapshot is removed below.
                        if (!enableService) {
                            stopCommunication = true;
                            break;
                        }
                    }
                }
                
                #endregion
                
                // The traces are kept, and resent on the next pass, only when the last reply was
                // null. The trace queue is emptied only here.
                if (stopCommunication) {
                    lock (traceContainer) {
                        // Dequeues exactly as many entries as the snapshot held, so traces added
                        // since then stay at the back of the queue.
                        for (int i = 0; i < traces.Length; i++) {
                            traceContainer.Dequeue();
                        }
                    }
                    AgentLogger.Instance.Log.Debug("Clearing agent data");
                }
            } catch(Exception e) {
                AgentLogger.Instance.Log.ErrorFormat("Error while sending from service, err msg {0}", e.Message);
                AgentLogger.Instance.Log.ErrorFormat("Error while sending from service, Stack trace {0}", e.StackTrace);
            }
        }

        /// <summary>
        /// With enableService off, returns an empty list without touching the metric manager.
        /// Otherwise it adds the manager's Communicate result only when CanCommunicate is true, and
        /// clears the manager in both cases.
        /// </summary>
        private List<object> FillMetricsFromStore() {
            List<object> finalData = new List<object>();
            if(enableService) {
                IMetricManager metricManager = MetricsController.ChangeMetricManager();
                if(metricManager.CanCommunicate) {
                    AgentLogger.Instance.Log.Debug("Adding metrics from store...");
                    finalData.Add(metricManager.Communicate());
                }
                metricManager.Clear();
            }
            return finalData;
        }

       

        /// <summary>
        /// Returns false only for a null reply. Every non-null reply returns true whatever its
        /// code, because no case sets stopCommunication to false. Codes not listed here, and
        /// XMLParseException, AgentPolicyViolate and EDGECROSSED, leave enableService as it was.
        /// </summary>
        private bool HandleSendResponse(ICommunicationStatus communicationStatus) {
            if(communicationStatus == null)
                return false;
            // Only the latest reply is kept, so Send's reconnect check and SendResponse see the
            // outcome of the last send that got a reply.
            commService.CommunicationStatus.Clear();
            commService.CommunicationStatus.Add(communicationStatus);

            bool stopCommunication = true;
            switch(communicationStatus.Status.CodeType) {
                case ResponseCodeType.AccountNotExists:
                    enableService = false;
                    break;
                case ResponseCodeType.OK:
                    enableService = true;
                    stopCommunication = true;
                    break;
                case ResponseCodeType.InvalidAgent:
                    stopCommunication = true;
                    enableService = false;
                    break;
                case ResponseCodeType.UnauthenticatedAgent:
                    stopCommunication = true;
                    enableService = false;
                    break;
                case ResponseCodeType.LicenseExpired:
                    stopCommunication = true;
                    enableService = false;
                    break;
                case ResponseCodeType.LicenceSurrendered:
                    stopCommunication = true;
                    enableService = false;
                    break;
                case ResponseCodeType.EDGE_SAMPLE_COUNT_EXCEEDED:
                enableService = true;
                    break;
                case ResponseCodeType.AGENT_DATA_S24_TN_EXPIRED:
                    stopCommunication = true;
                    enableService = true;
                    break;
                case ResponseCodeType.XMLParseException:
                    break;
                case ResponseCodeType.EDGE_EXCEEDED_AVAILABLE_POLICE_COUNT:
		            stopCommunication = true;
		            enableService = true;
                    break;
                case ResponseCodeType.AgentPolicyViolate:
                    break;
                case ResponseCodeType.EDGECROSSED:
                    stopCommunication = true;
                    break;
            }
            // The configuration manager's CanSendConfig follows enableService after every non-null
            // reply.
            configManager.CanSendConfig = enableService;
            AgentLogger.Instance.Log.DebugFormat("Communication status after Send.. {0}, Enable service {1}", communicationStatus.Status.CodeType.ToString(), enableService.ToString());
            return stopCommunication;
        }

        /// <summary>
        /// Stops at the first stored InvalidAgent status and adds its numeric code under
        /// ResponseCode; other statuses are only logged. With a null commService the error is
        /// logged and the dictionary is serialized as given.
        /// </summary>
        private string SendResponse(IDictionary<string, object> dict){
            if (commService != null) {
                if (commService.CommunicationStatus.Count > 0) {
                    foreach (var commInfo in commService.CommunicationStatus) {
                        if (commInfo.Status.CodeType == ResponseCodeType.InvalidAgent) {
                            AgentLogger.Instance.Log.DebugFormat("Agent is deleted.. {0}", commInfo.Status.CodeType.ToString());
                            dict.Add(HttpResponseConstants.ResponseCode, commInfo.Status.Code);
                            break;
                        }
                        AgentLogger.Instance.Log.DebugFormat("Communication status is.. {0}", commInfo.Status.CodeType.ToString());
                    }
                }
            } else {
                AgentLogger.Instance.Log.Error("CommunicationService is null");
            }
            return JSONFormatter.Instance.ToJSON(dict);
        }

        #endregion
    }
}

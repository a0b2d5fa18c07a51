/*
 * Sends agent data to a local service over a WCF named pipe, choosing the x64 or x86 pipe by the
 * process's pointer size. Connect builds a channel, announces the agent and applies any
 * configuration the service returns. Send turns each payload into a compressed AgentIdentifier,
 * flushes queued messages and then sends the new one. Messages built while no channel exists, or
 * whose send threw a CommunicationException, wait in two lists and go out ahead of the next
 * message sent over a channel. When the reply to a connect or send carries configuration, it can
 * change the log level and the transaction filters.
 */
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Communication;
using WelreRel.DotNetAgent.BasicTypes.Protocol;
using WelreRel.DotNetAgent.Communication.Response;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ServiceModel;
using System.Xml;

namespace WelreRel.DotNetAgent.Communication
{
    public class InterProcessCommunicationProtocol : CommunicationProtocol, IIPCProtocol
    {
        /// <summary>
        /// Channel to the local service. It is null until Connect creates one, and each connect
        /// aborts and replaces it. Send and Stop check it for null before use.
        /// </summary>
        private BasicTypes.Services.IDotNetAgentService proxyService;
        /// <summary>
        /// Parses the service's string replies into response codes and configuration tables.
        /// </summary>
        private IResponseManager responseManager;

        public InterProcessCommunicationProtocol(BasicTypes.Services.IAgentCommunicationService commService, BasicTypes.Config.IAgentConfig agentConfig)
            : base(commService, agentConfig)
        {
            // Registers before responseManager is set, so ResponseManager still returns null while
            // AddCommunicationProtocol runs.
            commService.AddCommunicationProtocol(this);
            this.responseManager = new Response.IPCResponseManager(this);
        }

        public IResponseManager ResponseManager
        {
            get
            {
                return this.responseManager;
            }
        }

        /// <summary>
        /// Expects param to be an IAgent, whose unique id and name are passed to StartAgentService.
        /// The connect time is only logged when no exception was thrown.
        /// </summary>
        public override ICommunicationStatus Connect(object param)
        {
            DateTime startTime = DateTime.Now;
            bool success = false;
            IResponseCode responseCode = null;
            try
            {
                // A failed channel creation yields null rather than an exception, so the else
                // branch logs it and the method still reports success. An earlier channel is
                // aborted first, so a reconnect does not leave it open.
                if (proxyService != null)
                {
                    ((ICommunicationObject)proxyService).Abort();
                }
                proxyService = CreateService();

                if (proxyService != null)
                {
                    AgentLogger.Instance.Log.InfoFormat("Connecting from {0}", (param as BasicTypes.IAgent).AgentUniqueId.ToString());
                    string responseObj = proxyService.StartAgentService((param as BasicTypes.IAgent).AgentUniqueId, (param as BasicTypes.IAgent).Name);

                    AgentLogger.Instance.Log.InfoFormat("Response from service is {0}", responseObj);
                    
                    // The connection response is always Success for this protocol, whatever the
                    // service returns.
                    responseCode = this.ResponseManager.ConnectionResponse(responseObj);

                    // Asks the service for configuration changes right after starting. A null
                    // table is logged as an error and an empty one changes nothing.
                    var updatedConfigString = proxyService.CheckConfiguration((param as BasicTypes.IAgent).AgentUniqueId);
                    UpdateConfiguration(this.ResponseManager.UpdateConfiguration(updatedConfigString), param as BasicTypes.IAgent);
                }
                else
                {
                    AgentLogger.Instance.Log.CriticalErrorFormat("Service not created...");
                }
                AgentLogger.Instance.Log.Info("Connection succeeded from IPC");
                success = true;
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Error in creating Service: {0} - {1}", e.Message, e.GetType().ToString());
                AgentLogger.Instance.Log.CriticalErrorFormat("st: {0} ", e.StackTrace.ToString());
            }
            DateTime endTime = DateTime.Now;
            if (success)
            {
                AgentLogger.Instance.Log.DebugFormat("Time taken to connect is {0}", (endTime - startTime).TotalMilliseconds);
            }
            // responseCode stays null when an exception was thrown or no channel was created, so
            // the returned Status is null in those cases.
            return new Response.CommunicationStatus(responseCode, null);
        }

        /// <summary>
        /// The binding sets all timeouts to TimeSpan.MaxValue and the reader quotas to
        /// int.MaxValue, so large payloads and idle channels are not cut off by WCF limits.
        /// IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, which selects the x64 or x86
        /// pipe. Any exception is logged and null is returned.
        /// </summary>
        private BasicTypes.Services.IDotNetAgentService CreateService()
        {
            BasicTypes.Services.IDotNetAgentService service = null;
            try
            {
                var netPipebinding = new NetNamedPipeBinding
                {
                    ReceiveTimeout = TimeSpan.MaxValue,
                    ReaderQuotas = new XmlDictionaryReaderQuotas
                    {
                        MaxStringContentLength = int.MaxValue,
                        MaxBytesPerRead = int.MaxValue,
                        MaxDepth = int.MaxValue
                    },
                    CloseTimeout = TimeSpan.MaxValue,
                    OpenTimeout = TimeSpan.MaxValue
                };

                // CreateChannel does not contact the service, so a missing service shows up as an
                // exception on the first call made through the channel.
                service = ChannelFactory<BasicTypes.Services.IDotNetAgentService>.CreateChannel(netPipebinding, new EndpointAddress(
                    IntPtr.Size == 8 ? "net.pipe://localhost/DotNetAgentService/x64" : "net.pipe://localhost/DotNetAgentService/x86"));
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Error in creating Service CreateService: {0} - {1}", e.Message,
                    e.GetType().ToString());
                AgentLogger.Instance.Log.CriticalErrorFormat("st: {0} ", e.StackTrace.ToString());
            }
            return service;
        }

        /// <summary>
        /// Applies the service's configuration table to the agent. It then compares the log level
        /// and skip-listening filters from before and after, to decide whether the logger or the
        /// agent manager needs refreshing. Exceptions are logged and not rethrown.
        /// </summary>
        private void UpdateConfiguration(Hashtable dictionary, BasicTypes.IAgent agent)
        {
            if (dictionary != null)
            {
                if (dictionary.Count > 0)
                {
                    try
                    {
                        // The previous values must be read before AgentConfig.UpdateConfiguration
                        // changes them, or there is nothing to compare against. A config that does
                        // not implement IAgentLogConfig throws here and lands in the catch below.
                        int prevLogLevel = AgentLogger.GetLogLevel(((BasicTypes.Config.IAgentLogConfig)agent.AgentConfig).LogLevel);
                        string prevFilters = agent.AgentConfig.TransactionSkipListening;
                        
                        AgentLogger.Instance.Log.DebugFormat("HashTable: {0}", JSONAdaptor.JSONFormatter.Instance.ToJSON(dictionary));
                        agent.AgentConfig.UpdateConfiguration(dictionary);
                        
                        UpdateLogLevel(prevLogLevel, AgentLogger.GetLogLevel(((BasicTypes.Config.IAgentLogConfig)agent.AgentConfig).LogLevel));
                        UpdateFilter(prevFilters, agent.AgentConfig.TransactionSkipListening, agent.AgentManager);
                    }
                    catch (Exception e)
                    {
                        AgentLogger.Instance.Log.ErrorFormat("Exception while updating agent configuration.. {0} - inner exception {1}, st: {2}", e.Message, e.InnerException != null ? e.InnerException.Message : "null", e.StackTrace);
                    }
                }
            }
            else
            {
                AgentLogger.Instance.Log.Error("updateconfig dict is null");
            }
        }

        /// <summary>
        /// Reinitializes filters only when the string changed. The comparison is by value, so null
        /// against "" counts as a change.
        /// </summary>
        private void UpdateFilter(string prevFilters, string currentFilters, BasicTypes.Managers.IAgentManager agentManager)
        {
            if (prevFilters != currentFilters)
            {
                try
                {
                    agentManager.ReInitializeFilters(currentFilters);
                    AgentLogger.Instance.Log.DebugFormat("Filters modified. New filters: {0}", currentFilters);
                }
                catch (Exception e)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Exception while updateing filters. {0}", e.Message);
                    AgentLogger.Instance.Log.ErrorFormat("st. {0}", e.StackTrace.ToString());
                }
            }
        }

        /// <summary>
        /// On failure, restores the previous level. If that restore also throws, the exception
        /// escapes here and UpdateConfiguration's catch logs it.
        /// </summary>
        private static void UpdateLogLevel(int prevLogLevel, int currLogLevel)
        {
            if (prevLogLevel != currLogLevel)
            {
                try
                {
                    AgentLogger.Instance.UpdateLogLevel(currLogLevel);
                    AgentLogger.Instance.Log.Debug("Log level modified...!");
                }
                catch (Exception e)
                {
                    AgentLogger.Instance.UpdateLogLevel(prevLogLevel);
                    AgentLogger.Instance.Log.ErrorFormat("Exception while updating log level.. Message: {0}", e.Message);
                    AgentLogger.Instance.Log.ErrorFormat("st: {0}", e.StackTrace);
                }
            }
        }

        /// <summary>
        /// The connect itself is the same as Connect(param); the status is only written to the
        /// debug log.
        /// </summary>
        public ICommunicationStatus Connect(object param, IPCStatus status)
        {
            AgentLogger.Instance.Log.DebugFormat("Connecting status {0}", status.ToString());
            return Connect(param);
        }

        public override object GetConnectionInfo(string applicationName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Messages built while proxyService was null. SendBackup resends them, and Stop clears
        /// them.
        /// </summary>
        List<BasicTypes.AgentIdentifier> backupAgentIds = new List<BasicTypes.AgentIdentifier>();
        /// <summary>
        /// Messages whose send threw a CommunicationException. While this list is not empty, each
        /// Send reconnects first. Stop does not clear it.
        /// </summary>
        List<BasicTypes.AgentIdentifier> backupExceptionAgentIds = new List<BasicTypes.AgentIdentifier>();
        
        /// <summary>
        /// Passes no agent, so the process and thread ids stay -1, the agent id stays Guid.Empty
        /// and no configuration check follows.
        /// </summary>
        public override BasicTypes.Communication.ICommunicationStatus Send(object data)
        {
            return this.Send("data", data, null);
        }

        public override BasicTypes.Communication.ICommunicationStatus Send(string operation, object data, object additionalInfo)
        {
            IResponseCode responseCode = null;
            DateTime startTime = DateTime.Now;
            BasicTypes.AgentIdentifier agentIdentifier = new BasicTypes.AgentIdentifier();

            try
            {
                int threadId = -1;
                int processId = -1;
                Guid agentUniqueId = Guid.Empty;
                string agentName = string.Empty;

                var agent = additionalInfo as BasicTypes.IAgent;

                // additionalInfo should be an IAgent or null. Without one, the identifier keeps
                // the defaults set above.
                if(additionalInfo != null)
                {
                    processId = agent.ProcessId;
                    threadId = agent.ThreadId;
                    agentUniqueId = agent.AgentUniqueId;
                    agentName = agent.Name;
                }

                // The base class's CreateData output is compressed with the Compress extension and
                // then sent as the identifier's Data.
                string dataToBeSend = CreateData(operation, data);    

                agentIdentifier.ProcessId = processId;
                agentIdentifier.ThreadId = threadId;
                agentIdentifier.Data = dataToBeSend.Compress();
                agentIdentifier.Operation = operation;
                agentIdentifier.AgentUniqueId = agentUniqueId;
                agentIdentifier.Name = agentName;

                // ReConnect aborts the current channel and creates a new one before this message
                // is sent.
                if ( backupExceptionAgentIds.Count > 0 )
                {
                    ReConnect();
                }

                if (proxyService != null)
                {
                    // The payload is decompressed to build this log argument, even when debug
                    // logging is off.
                    AgentLogger.Instance.Log.DebugFormat("Agent Id added: {0}, {1}, {2}, {3}, {4}", agentIdentifier.ProcessId, agentIdentifier.ThreadId, agentIdentifier.Operation, Util.Zip.Decompress(agentIdentifier.Data ), agentIdentifier.AgentUniqueId.ToString());
                    // Queued messages go first: no-channel entries, then failed-send entries, then
                    // this message. If SendBackup throws, this message is not sent, and on a
                    // CommunicationException it joins the failure list. Entries sent before the
                    // throw stay queued and go out again later.
                    SendBackup();

                    string responseObj = this.proxyService.SendAgentId(agentIdentifier);

                    // The response code comes from the service's reply; see
                    // IPCResponseManager.SendResponse.
                    responseCode = this.ResponseManager.SendResponse(responseObj);

                    // Configuration is only checked when the caller passed an agent.
                    if (agent != null)
                    {
                        var updatedConfigString = proxyService.CheckConfiguration(agent.AgentUniqueId);
                        UpdateConfiguration(this.ResponseManager.UpdateConfiguration(updatedConfigString), agent);
                    }
                }
                else
                {
                    AgentLogger.Instance.Log.Debug("Connection not established, taking backup.");

                    // Send never creates a channel when this list alone is filled, so these
                    // entries wait until a Connect succeeds.
                    backupAgentIds.Add(agentIdentifier);
                }
            }
            catch (CommunicationException ce)
            {
                // Logs the innermost message up to two levels deep: the inner exception's own
                // inner message if there is one, otherwise the inner message, otherwise "null".
                AgentLogger.Instance.Log.ErrorFormat("Error in sending data to Agent - {0}. Inner exception {1}, Exception {2}",
                                                ce.Message,
                                                ce.InnerException == null ? "null" : ce.InnerException.InnerException == null ? ce.InnerException.Message : ce.InnerException.InnerException.Message,
                                                ce.GetType().ToString());
                AgentLogger.Instance.Log.ErrorFormat("StackTrace: {0}", ce.StackTrace.ToString());
                // Kept for the next send, which reconnects first because this list is not empty.
                backupExceptionAgentIds.Add(agentIdentifier);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Error in sending data to Agent - {0}. Inner exception {1}, Exception {2}",
                                                e.Message,
                                                e.InnerException == null ? "null" : e.InnerException.InnerException == null ? e.InnerException.Message : e.InnerException.InnerException.Message,
                                                e.GetType().ToString());
                AgentLogger.Instance.Log.ErrorFormat("StackTrace: {0}", e.StackTrace.ToString());
            }
            DateTime endTime = DateTime.Now;
            AgentLogger.Instance.Log.DebugFormat("Time taken in IPC send: {0}", (endTime - startTime).TotalMilliseconds);

            // responseCode stays null when the message was queued or any exception occurred.
            return new Response.CommunicationStatus(responseCode, null);
        }

        /// <summary>
        /// Merges both queues into one copy so they go out in a single pass. The service's reply to
        /// each is ignored, and both queues are cleared only after every entry was sent.
        /// </summary>
        private void SendBackup()
        {
            List<BasicTypes.AgentIdentifier> agentIds = new List<BasicTypes.AgentIdentifier>(backupAgentIds);
            agentIds.AddRange(backupExceptionAgentIds);
            if (agentIds.Count > 0)
            {

                AgentLogger.Instance.Log.Debug("Backup available. Sending agent data to agent host");

                foreach ( var agentId in agentIds )
                {
                    proxyService.SendAgentId(agentId);
                }

                backupAgentIds.Clear();
                backupExceptionAgentIds.Clear();
            }
        }

        /// <summary>
        /// Connects with no agent. That call first aborts the current channel and then creates a
        /// new one.
        /// </summary>
        private void ReConnect()
        {
            AgentLogger.Instance.Log.Debug("Attempting to reconnect");
            Connect(null, IPCStatus.IPCReconnect);
        }

        /// <summary>
        /// Expects param to be an IAgent. Only the no-channel queue is cleared, proxyService keeps
        /// its closed channel, and any exception is logged only at debug level.
        /// </summary>
        public override void Stop(object param)
        {
            try
            {
                backupAgentIds.Clear();
                if (proxyService != null)
                {
                    var agentObj = param as BasicTypes.IAgent;
                    proxyService.StopAgentService(agentObj.AgentUniqueId, agentObj.Name);
                    ((ICommunicationObject)proxyService).Close();
                }

                AgentLogger.Instance.Log.Debug("Stopping IPC protocol");
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.DebugFormat("Exception while stopping agent in IPC.. {0}", e.Message);
            }
        }
    }
}

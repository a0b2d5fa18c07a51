/*
 * Connects the agent service to the server and starts its sending thread. Start queues Connect on
 * the thread pool. Connect tries the registered protocols in turn, waiting and reloading
 * configuration between AppServerDown or NoConnection replies. It then marks the agent service
 * alive, waits 15 seconds, starts the service's Execute loop through ScheduleCommunication and
 * sets IsConnectionSuccessful. The agent service reads CommProtocols and CommunicationStatus on
 * each send, and its reply handling rewrites the status list.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Communication;
using WelreRel.DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.BasicTypes.Protocol;
using WelreRel.DotNetAgent.BasicTypes.Services;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.Util.Config;

namespace WelreRel.DotNetAgent.Communication {
    public class AgentCommunicationService : IAgentCommunicationService, IConfigurationService, IService, IThreadAliveReporter {
        private readonly List<ICommunicationProtocol> communicationProtocols = new List<ICommunicationProtocol>();
        private readonly IHttpCommunicationProtocol httpCommProtocol;
        private DotNetAgentConfig agentConfig;
        private Thread scheduler;
        private IConfigurationListener configurationListener;
        private IDotNetAgentService agentService;
        /// <summary>
        /// Written by the thread running Connect and read by incoming agent calls; it is set only
        /// after the sending thread has been started.
        /// </summary>
        private volatile bool isConnectionSuccessful;
        public AgentCommunicationService(IDotNetAgentService agentService, IConfigurationHandler configurationListener) {
            agentConfig = new DotNetAgentConfig(configurationListener.ConfigurationFile);
            httpCommProtocol = new HttpCommunicationProtocol(this, agentConfig, configurationListener);
            CommunicationStatus = new List<ICommunicationStatus>();
            this.agentService = agentService;
            this.configurationListener = configurationListener;
        }

        public bool IsConnectionSuccessful {
            get { return isConnectionSuccessful; }
        }

        public IList<ICommunicationProtocol> CommProtocols {
            get { return communicationProtocols; }
        }

        /// <summary>
        /// Holds the server's latest reply; the agent service clears and refills it after each send
        /// and reads index 0.
        /// </summary>
        public IList<ICommunicationStatus> CommunicationStatus { get; private set; }

        public object DataContext { get; set; }

        public bool IsAlive { get; set; }

        /// <summary>
        /// Starts at most one thread per instance, because scheduler is never reset, so a later
        /// call such as a reconnect from Send does nothing. It is a background thread, so it does
        /// not keep the process alive.
        /// </summary>
        public void ScheduleCommunication(IJobExecuter executer) {
            if(scheduler == null) {
                scheduler = new Thread(executer.Execute);
                scheduler.IsBackground = true;
                scheduler.Name = "ServiceSendingThread";
                scheduler.Start();
                AgentLogger.Instance.Log.Info("Scheduler started");
            }
        }

        public void PauseScheduler(){
        }

        public void ResumeScheduler(){
        }

        /// <summary>
        /// Clears only this object's IsAlive, which ends CleanResources' loop; the sending thread
        /// keeps running until the agent service's own IsAlive is cleared.
        /// </summary>
        public void CancelScheduler() {
            IsAlive = false;
            AgentLogger.Instance.Log.Info("Scheduler stopped");
        }

        /// <summary>
        /// Each loop sleeps for GCCollectInterval first, then forces a collection only if
        /// EnableGCCollect is set; the loop exits at the first check after IsAlive is cleared.
        /// </summary>
        public void CleanResources(){
            while(IsAlive) {
                Thread.Sleep(agentConfig.GCCollectInterval);
                if(agentConfig.EnableGCCollect) {
                    GC.Collect();
                    AgentLogger.Instance.Log.Debug("GC collected");
                }
            }
        }

        /// <summary>
        /// Connect runs asynchronously, so this returns before any connection attempt finishes.
        /// </summary>
        public void Start(object param) {
            ThreadPool.QueueUserWorkItem(Connect, param);
            IsAlive = true;
        }

        public void Stop(object param) {
            CancelScheduler();
            AgentLogger.Instance.Log.DebugFormat("{0} stopped", GetType());
        }

        public void Connect(object param) {
            AgentLogger.Instance.Log.DebugFormat("Connecting to server...");
            bool tryConnecting = true;
            long counter = -1;
            int sleepTime = 0;
            ICommunicationStatus commStatus = null;

            // The first protocol whose reply is neither AppServerDown nor NoConnection ends the
            // loop. On those two codes, or on an exception, the loop waits through ReConnect and
            // tries again.
            while (tryConnecting){
                try {
                    if (counter > 50)
                        tryConnecting = false;
                    foreach (var protocol in communicationProtocols) {
                        commStatus = protocol.Connect(param);
                        if (commStatus.Status.CodeType == ResponseCodeType.AppServerDown ||
                            commStatus.Status.CodeType == ResponseCodeType.NoConnection) {
                                
                            try {
                                ReConnect(ref counter, ref sleepTime);
                            } catch(Exception e) {
                                AgentLogger.Instance.Log.WarnFormat("InterruptedException in Connect. {0}", e.Message);
                            } finally {
                                // Placed in finally so that configuration is reloaded even when
                                // the wait is interrupted.
                                RefreshConfiguration();
                            }
                        } else {
                            tryConnecting = false;
                            AgentLogger.Instance.Log.InfoFormat("Connection successful. {0}", commStatus.Status.CodeType.ToString());
                            break;
                        }
                    }
                } catch(Exception e) {
                    AgentLogger.Instance.Log.ErrorFormat("Exception while connecting to app server: {0}", e.Message);
                    AgentLogger.Instance.Log.ErrorFormat("st : {0}", e.StackTrace);
                    ReConnect(ref counter, ref sleepTime);
                }
            }
            (agentService as IThreadAliveReporter).IsAlive = true;
            Thread.Sleep(15000);
            ScheduleCommunication(agentService as IJobExecuter);
            // Set last, so SendAgentId keeps dropping data through the 15-second wait.
            isConnectionSuccessful = true;
        }

        /// <summary>
        /// Lengthens the wait by one minute on every tenth call, up to five minutes. counter starts
        /// at -1, so call 1 makes it 0 and waits 1 minute, call 11 waits 2 minutes, and call 41
        /// reaches 5 minutes. From call 42 on, counter stays at 41 and the wait stays at 5 minutes.
        /// </summary>
        private static void ReConnect(ref long counter, ref int sleepTime) {
            if (counter <= 40) {
                if ((++counter % 10) == 0) {
                    sleepTime += 60000;
                }
            }
            AgentLogger.Instance.Log.WarnFormat(
                "Unable to connect with server. Will try to reconnect after {0} minute(s).", (sleepTime/60000));
            Thread.Sleep(sleepTime);
        }

        private bool CanReConnect(ICommunicationStatus commStatus) {
            return commStatus.Status.CodeType == ResponseCodeType.AppServerDown ||
                   commStatus.Status.CodeType == ResponseCodeType.NoConnection;
        }

        /// <summary>
        /// Reloads the configuration source and copies it into agentConfig only when it has
        /// changed; any error is logged and swallowed, so the reconnect loop is not interrupted.
        /// </summary>
        public void RefreshConfiguration() {
            try {
                configurationListener.RefreshConfiguration();
                if(configurationListener.IsConfigurationModified)
                    agentConfig.UpdateConfiguration(configurationListener.CurrentConfig);
            } catch(Exception e) {
                AgentLogger.Instance.Log.ErrorFormat("Error while refreshing configuration: {0}", e.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", e.StackTrace);
            }
        }

        /// <summary>
        /// Identifies this host and application to the server; the port comes from the agent
        /// configuration.
        /// </summary>
        public object GetConnectionInfo() {
            return new Dictionary<string, object> {
                {"application.type", ".Net"},
                {"application.name", agentConfig.ApplicationName},
                {"hostname", Dns.GetHostName()},
                {"port", agentConfig.AgentServerPort}
            };
        }

        /// <summary>
        /// Protocols are tried by Connect and used by Send in the order they were added.
        /// </summary>
        public void AddCommunicationProtocol(ICommunicationProtocol protocol){
            AgentLogger.Instance.Log.DebugFormat("{0} added to {1}", protocol.GetType().ToString(), GetType().ToString());
            communicationProtocols.Add(protocol);
        }

    }
}

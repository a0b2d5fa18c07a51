/*
 * Runs the agent's periodic reporting loop and passes prepare and clear calls on to its registered
 * listeners. After Start sets IsAlive, PrepareAndSend waits the initial delay and then, every
 * TrackMetricInterval, sends the metric manager and the sequence tracks through the communication
 * service, clears them, and resets the apdex and response-time metrics. Stop runs a last prepare
 * and send, ends the loop by clearing IsAlive, and drops every listener. The constructor registers
 * the service with the agent.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Communication;
using WelreRel.DotNetAgent.BasicTypes.Listeners;
using WelreRel.DotNetAgent.BasicTypes.Managers;
using WelreRel.DotNetAgent.BasicTypes.Sequences;
using WelreRel.DotNetAgent.BasicTypes.Services;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.Metrics;
using WelreRel.DotNetAgent.Sequences;

namespace WelreRel.DotNetAgent.Services
{
    public class AgentService : IAgentService, IPrepareListener, IThreadAliveReporter
    {
        private readonly IAgent agent;
        private List<IPrepareListener> prepareListeners = new List<IPrepareListener>();
        private TimeSpan initialDelay;

        public AgentService(IAgent agent, int initialDelayInMilliSec)
        {
            // The arguments are days, hours, minutes, seconds and milliseconds, so 5000 gives a
            // five-second first wait.
            initialDelay = new TimeSpan(0,0,0,0,initialDelayInMilliSec);
            this.agent = agent;
            prepareListeners = new List<IPrepareListener>();
            agent.AddService(this);
        }

        public bool IsAlive { get; set; }

        public void AddPrepareListener(IPrepareListener prepareListener)
        {
            prepareListeners.Add(prepareListener);
        }

        public bool CanPrepareData { get { return true; } }

        public void PrepareData()
        {
            if (!CanPrepareData)
                return;
            // Listeners run in the order they were added, and an exception from one stops those
            // after it.
            foreach (IPrepareListener prepareListener in prepareListeners)
            {
                prepareListener.PrepareData();
            }
        }

        public void PrepareAndSend(object param)
        {
            if (param is DummyAgent)
                return;
            Thread.Sleep(initialDelay);
            // IsAlive is checked only after a full cycle. After Stop, the loop can still sleep one
            // more interval and send once before it exits.
            while (this.IsAlive)
            {
                // The configured interval is cast to int and used as milliseconds.
                Thread.Sleep((int)this.agent.AgentConfig.TrackMetricInterval);
                this.SendMetrics(param);
                this.SendSequences(param);
                // These two metrics are reset after each send, so each report covers one interval.
                GlobalMetrics.Instance.I_APDEX.MetricData.ResetData();
                GlobalMetrics.Instance.I_RESPONSE_TIME.MetricData.ResetData();
                if (Sequence.SequenceCounter > 0)
                {
                    AgentLogger.Instance.Log.DebugFormat("Sequence counter: {0}", Sequence.SequenceCounter.ToString());                 
                }
            }

            AgentLogger.Instance.Log.Warn("Prepare and send finished. Metrics will not be sent from agent.");
        }

        private void SendSequences(object param)
        {
            // Tracks are sent only when the communication service is an ISender, but the manager
            // is cleared either way, so tracks are discarded when nothing can send them.
            if (agent != null && agent.CommunicationService is ISender)
            {
                (agent.CommunicationService as ISender).Send(agent.AgentManager.SequenceTrackManager, param);
            }
            agent.AgentManager.SequenceTrackManager.Clear();
        }

        private void SendMetrics(object param)
        {
            // The manager from ChangeMetricManager is sent if a sender exists, and then cleared in
            // every case.
            IMetricManager metricManager = MetricsController.ChangeMetricManager();
            if (this.agent != null && this.agent.CommunicationService is ISender)
            {
                (this.agent.CommunicationService as ISender).Send(metricManager, param);
            }
            metricManager.Clear();
        }

        public void Start(object agent)
        {
            IsAlive = true;
            AgentLogger.Instance.Log.DebugFormat("AgentService started");
        }

        public void Stop(object agent)
        {
            AgentLogger.Instance.Log.DebugFormat("AgentService stopped");
            // Listeners prepare before the final send of metrics and sequences. IsAlive falls only
            // afterwards, and the listeners are removed, so a later Start has none until they are
            // added again.
            PrepareData();
            SendMetrics(agent);
            SendSequences(agent);
            AgentLogger.Instance.Log.DebugFormat("AgentService PrepareData");
            IsAlive = false;
            prepareListeners.Clear();
        }

        public void Clear()
        {
            // Only forwards Clear to the listeners; the metric and sequence stores are left
            // untouched.
            prepareListeners.ForEach(delegate(IPrepareListener prepareListener)
                                         {
                                             prepareListener.Clear();
                                         });
        }

        private void HandleResponse(ICommunicationStatus commStatus)
        {
            // Disables the agent on permanent, authentication, authorization and configuration
            // failures, and enables it on Enable. Success, temporary failure, unknown host,
            // exception and timeout leave it unchanged, and any other code goes straight to the
            // log line.
            switch (commStatus.Status.CodeType)
            {
                case ResponseCodeType.Success:
                    break;
                case ResponseCodeType.PermanentFailure:
                    this.agent.DisableAgent();
                    break;
                case ResponseCodeType.Authentication:
                    this.agent.DisableAgent();
                    break;
                case ResponseCodeType.Authorization:
                    this.agent.DisableAgent();
                    break;
                case ResponseCodeType.TemporaryFailure:
                    break;
                case ResponseCodeType.Configuration:
                    this.agent.DisableAgent();
                    break;
                case ResponseCodeType.Enable:
                    this.agent.EnableAgent();
                    break;
                case ResponseCodeType.UnknownHost:
                    break;
                case ResponseCodeType.Exception:
                    break;
                case ResponseCodeType.Timeout:
                    break;

            }
            AgentLogger.Instance.Log.DebugFormat("Agent communication response is {0}", commStatus.Status.CodeType.ToString());
        }

        private void SequenceServiceSequenceFinished(object sender, EventArgs e)
        {
            IAgent agent = this.agent as DummyAgent;
        }
    }
}

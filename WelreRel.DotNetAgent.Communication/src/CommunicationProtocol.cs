/*
 * Base for the agent-to-collector protocols. It keeps the communication service and the agent
 * config, and tracks timestamps in milliseconds since the Unix epoch. It also builds the JSON
 * envelope [window start, now, items] for each report. Subclasses supply connection info, connect,
 * send and stop. The HTTP subclass moves LastReportedTime forward after each send, so each
 * envelope covers the time since the previous report.
 */
using System;
using System.Collections.Generic;
using WelreRel.DotNetAgent.BasicTypes.Protocol;
using WelreRel.DotNetAgent.BasicTypes.Services;
using WelreRel.DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.BasicTypes.JSON;
using WelreRel.DotNetAgent.BasicTypes.Communication;
using JSON = WelreRel.DotNetAgent.JSONAdaptor;
using WelreRel.DotNetAgent.Logging;

namespace WelreRel.DotNetAgent.Communication
{
    public abstract class CommunicationProtocol : ICommunicationProtocol
    {
        /// <summary>
        /// This is the Unix epoch. Subtracting it from DateTime.UtcNow ignores Kind, so the
        /// difference is UTC milliseconds since 1970.
        /// </summary>
        private readonly DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);

        public CommunicationProtocol(IAgentCommunicationService commService, IAgentConfig agentConfig)
        {
            AgentCommService = commService;
            AgentConfig = agentConfig;
            // The first reporting window starts at construction time.
            LastReportedTime = (Int64)(DateTime.UtcNow - baseTime).TotalMilliseconds;
        }

        #region ICommunicationProtocol Members

        protected IAgentCommunicationService AgentCommService
        {
            get;
            private set;
        }

        public IAgentConfig AgentConfig
        {
            get;
            private set;
        }

        protected Int64 LastReportedTime
        {
            get;
            set;
        }

        protected Int64 CurrMilliSeconds
        {
            get 
            {
                return (Int64)(DateTime.UtcNow - baseTime).TotalMilliseconds;
            }
        }

        public virtual string CreateData(string operation, object data)
        {
            // Only a List<IProtocolWriter> adds entries. Any other data, and any writer that is
            // not an IJSONWriter, adds nothing. An empty list is still sent after the warning.
            List<IProtocolWriter> list = data as List<IProtocolWriter>;
            if (list != null && list.Count == 0)
            {
                AgentLogger.Instance.Log.WarnFormat("List is empty for operation {0} in {1}. Nothing to communicate",
                       operation, GetType().ToString());
            }
            List<object> dataList = new List<object>();
            if (list != null && list.Count > 0)
            {
                foreach (IProtocolWriter writer in list)
                {
                    IJSONWriter jsonWriter = writer as IJSONWriter;
                    if (jsonWriter != null)
                    {
                        jsonWriter.AddJSONObject(dataList);
                    }
                }
            }
            Int64 lastReportedTime = LastReportedTime;
            // A trace envelope starts at the current time instead of the last report. For example,
            // with LastReportedTime 1000 and the clock at 5000, data gives [1000,5000,items] but
            // trace gives about [5000,5000,items].
            if (operation == "trace")
            {
                lastReportedTime = CurrMilliSeconds;
            }
            return JSON.JSONFormatter.Instance.ToJSON(new List<object>() {
                 lastReportedTime, CurrMilliSeconds, dataList });
        }

        public abstract object GetConnectionInfo(string applicationName);

        public abstract ICommunicationStatus Connect(object param);

        public abstract ICommunicationStatus Send(object data);
        public abstract ICommunicationStatus Send(String operation, object data, object additionalInfo);

       
        public abstract void Stop(object param);

        #endregion

    }
}

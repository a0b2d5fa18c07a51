/*
 * Talks to the collector with HTTP or HTTPS POST requests. Connect registers the agent, Send
 * reports data under an /arh/<operation> path, and SendConfiguration pushes the agent's
 * configuration map. Each URL is built by GenerateQueryString, which adds the instance id and
 * license key, and by GetAgentBuilder, which adds scheme, host and port. HttpSendData posts the
 * request, optionally through a proxy, and parses the JSON reply. Each reply goes to the response
 * manager for a code and to UpdateConfiguration, which compares last-modified times and either
 * rewrites the local configuration or pushes it back. Send needs CollectorInfo to be set
 * beforehand.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using WelreRel.DotNetAgent.BasicTypes.Protocol;
using WelreRel.DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.BasicTypes.Services;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Collections;
using JSON = WelreRel.DotNetAgent.JSONAdaptor;
using WelreRel.DotNetAgent.Logging;
using System.IO;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.Communication.Response;
using WelreRel.DotNetAgent.Util;
using WelreRel.DotNetAgent.BasicTypes.Communication;
using WelreRel.DotNetAgent.Util.Config;


namespace WelreRel.DotNetAgent.Communication
{
    public class HttpCommunicationProtocol : CommunicationProtocol, IHttpCommunicationProtocol
    {
        #region Constants

        /// <summary>
        /// Path prefix for every collector operation; the operation name follows it, e.g.
        /// /arh/connect or /arh/data.
        /// </summary>
        private const string ARH = "/arh/";
        private const string METHOD = "POST";

        #endregion

        public HttpCommunicationProtocol(IAgentCommunicationService commService, IAgentConfig agentConfig, IConfigurationHandler configListener)
            : base(commService, agentConfig)
        {
            // Registers itself with the communication service first. It then points the instance
            // info at a file in the application directory. The id starts empty and is filled from
            // that file each time a URL query is built.
            commService.AddCommunicationProtocol(this);
            StringBuilder sb = new StringBuilder();
            sb.Append(AgentUtility.GetAppPath()).Append("\\").Append("apminsight.net.info");

            AgentInstanceInfo = new AgentInstanceInfo(string.Empty, sb.ToString());

            ResponseManager = new HttpResponseManager(this);

            ConfigurationHandler = configListener;
        }

        /// <summary>
        /// Specifies the protocol used to communicate with the collector
        /// </summary>
        public string Protocol
        {
            // Defaults to https when the config has no protocol setting; http is used only when
            // the setting turns HTTPS off.
            get
            {
                if (!AgentConfig.IsProtocolAvailable)
                    return "https";
                if(AgentConfig.HttpsProtocol == false)
                    return "http";

                return "https";
            }
        }

        /// <summary>
        /// Follows the same rule as Protocol. SendData uses it to decide whether to set the TLS
        /// versions.
        /// </summary>
        public bool IsHttpsProtocol
        {
            get
            {
                if (!AgentConfig.IsProtocolAvailable)
                    return true;

                return AgentConfig.HttpsProtocol;
            }
        }

        public IResponseManager ResponseManager
        {
            get;
            private set;
        }

        public IConfigurationHandler ConfigurationHandler
        {
            get;
            private set;
        }

        public bool IsLicenseKeyAvailable
        {
            get
            {
                return AgentConfig.IsLicenseKeyAvailable;
            }
        }

        public override ICommunicationStatus Connect(object param)
        {
            IResponseCode responseCode = null;
            object responseObject = null;
            DateTime startTime = DateTime.Now;
            StringBuilder uri = new StringBuilder(ARH).Append("connect");
            GenerateQueryString(uri);
            AgentUrlBuilder url = GetAgentBuilder(uri);
            // Without a license key, both host and port must be configured. If no URL can be
            // built, the attempt ends as NoConnection and no request is made.
            if (url == null)
            {
                return new CommunicationStatus(ResponseManager.GetResponseCode(ResponseCodeType.NoConnection), null);
            }
            // Only the part before '?' is logged, which keeps the instance id and license key out
            // of the log.
            AgentLogger.Instance.Log.InfoFormat("Connecting to {0}", url.Url.Split('?')[0]);
            object data = GetConnectionInfo(AgentConfig.ApplicationName);

            object responseJSON = JSON.JSONFormatter.Instance.ToJSON(data);

            AgentLogger.Instance.Log.DebugFormat("Connection data to send: {0}", responseJSON.ToString());

            IWebProxy wp = null;
            if (AgentConfig.IsBehindProxy)
            {
                wp = HttpSendData.GetWebProxy(AgentConfig.ProxyServerHost, AgentConfig.ProxyServerPort, AgentConfig.ProxyAuthUser, AgentConfig.ProxyAuthPassword);
            }
            // SendData does not throw. A failure comes back as a Hashtable holding a status or
            // no-connection code, which ConnectionResponse turns into the code checked below.
            responseObject = HttpSendData.SendData(url.Url, responseJSON, IsHttpsProtocol, wp);

            responseCode = ResponseManager.ConnectionResponse(responseObject);
            if (!CheckResponseCode(responseCode))
            {
                AgentLogger.Instance.Log.WarnFormat("Response is not normal. Response code type: {0}, Response code: {1}, Response Message: {2}",
                    responseCode.CodeType.ToString(), responseCode.Code.ToString(), responseCode.Message);
            }
            else
            {
                // On an accepted reply the agent's configuration is pushed first. Then any
                // configuration in the reply is reconciled, which may push again if the
                // collector's copy is not newer.
                SendConfiguration();
                UpdateConfiguration(responseObject);

                DateTime endTime = DateTime.Now;
                AgentLogger.Instance.Log.DebugFormat("Time taken to connect is {0}", (endTime - startTime).TotalMilliseconds);
            }

            
            
            return new CommunicationStatus(responseCode, responseObject);
        }

        /// <summary>
        /// In key-less mode, null is returned unless both the configured host and port are present.
        /// In license-key mode the configured host, or a fixed default host, is used with no port
        /// argument. An empty key is only logged, and the URL is still built.
        /// </summary>
        private AgentUrlBuilder GetAgentBuilder(StringBuilder uri)
        {
            AgentUrlBuilder url = null;
            if (!IsLicenseKeyAvailable)
            {
                if (AgentConfig.IsApmHostAvailable && AgentConfig.IsApmPortAvailable)
                {
                    url = new AgentUrlBuilder(Protocol, AgentConfig.ApmHost, AgentConfig.ApmPort, uri.ToString());
                }
                else
                {
                    AgentLogger.Instance.Log.CriticalError("Apm host or port is not available.Please specify the Apm host and port for agent to connect.");
                }
            }
            else
            {
                if (String.IsNullOrEmpty(AgentConfig.LicenseKey))
                {
                    AgentLogger.Instance.Log.CriticalError("license key is empty. Please specify the license key.");
                }
                String host = AgentConfig.ApmHost;
                if (!AgentConfig.IsApmHostAvailable)
                {
                    host = "apm-collector.example";
                }

                url = new AgentUrlBuilder(Protocol, host, uri.ToString());
            }
            return url;
        }

        /// <summary>
        /// Returns the collector's last.modified.time, or -1 when the reply has no usable
        /// configuration or an exception was logged. A Hashtable with a data entry is parsed by the
        /// response manager. An empty Hashtable makes the agent push its own configuration. A reply
        /// that is not a Hashtable changes nothing.
        /// </summary>
        private long UpdateConfiguration(object responseObj)
        {
            long time = -1; 
            try
            {
                Hashtable dict = responseObj as Hashtable;
                if (dict != null)
                {
                    if (dict.Count > 0)
                    {
                        
                        if (dict.ContainsKey(HttpResponseConstants.Data))
                        {
                            Hashtable temp = ResponseManager.UpdateConfiguration(JSON.JSONFormatter.Instance.ToJSON(dict[HttpResponseConstants.Data]));
                            if (temp != null)
                            {
                                // Convert.ToInt64 turns a missing key (null) into 0, which counts
                                // as newer only if the handler's time is negative.
                                time = Convert.ToInt64(temp["last.modified.time"]);
                                Int64 lastModifiedTime = ConfigurationHandler.LastModifiedTime;
                                // If the collector's time is newer, e.g. 2000 against 1500, its
                                // values win; if equal or older, the agent pushes its own
                                // configuration instead.
                                if (time > lastModifiedTime)
                                {
                                    // The collector values go into a fresh config, which is
                                    // written to the file and then applied to AgentConfig. A
                                    // failed write is only logged, so the in-memory config still
                                    // changes.
                                    IAgentConfig config = new DotNetAgentConfig();
                                    config.UpdateConfiguration(temp);
                                    UpdateConfigurationFile(config);
                                    AgentConfig.UpdateConfiguration(config);
                                }
                                else
                                {
                                    AgentLogger.Instance.Log.Debug("Sending configuration from agent to collector.");
                                    SendConfiguration();
                                }
                            }
                        }
                    }
                    else
                    {
                        SendConfiguration();
                    }
                }
                else
                {
                    AgentLogger.Instance.Log.Debug("Response dict is null.");
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while updating configuration. {0}",ex.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", ex.StackTrace);
            }
            return time;

        }

        private void UpdateConfigurationFile(IAgentConfig tempConfig)
        {
            try
            {

                // The installer conf sits in a DotNetAgent subfolder of the configuration file's
                // folder, e.g. C:\a\agent.conf gives C:\a\DotNetAgent\apminsight_installer.conf.
                string commonConfFile = System.IO.Path.GetDirectoryName(ConfigurationHandler.ConfigurationFile) + "\\DotNetAgent\\apminsight_installer.conf";
                PropertyFileWriter rwr = new PropertyFileWriter(tempConfig.ConfigurationMap, commonConfFile);
                rwr.ReplaceProperties(ConfigurationHandler.ConfigurationFile);

            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while writing to config file. {0}",ex.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns true for each listed code meaning the collector gave a recognisable answer,
        /// including the license, deletion and capacity states. Returns false for
        /// InternalServerError, NoConnection, InvalidJSON, InvalidRequest and any code not listed.
        /// Connect uses the result to choose between logging a warning and reconciling
        /// configuration.
        /// </summary>
        private bool CheckResponseCode(IResponseCode responseCode)
        {
            bool flag = false;
            ResponseCodeType type = responseCode.CodeType;
            switch (type)
            {
                case ResponseCodeType.InternalServerError:
                    {
                        break;
                    }
                case ResponseCodeType.NoConnection:
                    {
                        break;
                    }
                case ResponseCodeType.InvalidJSON:
                    {   
                        break;
                    }
                case ResponseCodeType.Success:
                    {
                        flag = true;
                        break;
                    }
                case ResponseCodeType.NewProduct:
                    {
                        flag = true;
                        break;
                    }
                case ResponseCodeType.OldProduct:
                    {
                        flag = true;
                        break;
                    }
                case ResponseCodeType.LicenseKeyExpired:
                    {
                        flag = true;
                        break;
                    }
                case ResponseCodeType.NoValueForLicenseKey:
                    {
                        flag = true;
                        break;
                    }
                case ResponseCodeType.InvalidCustomToken:
                    {
                        flag = true;
                        break;
                    }
                case ResponseCodeType.AgentDeleted:
                    {
                        flag = true;
                        break;
                    }
                case ResponseCodeType.InvalidRequest:
                    {
                        break;
                    }
                case ResponseCodeType.CapacityExceeded:
                    {
                        flag = true;
                        break;
                    }
            }
            return flag;
        }

        /// <summary>
        /// Appends the query to uri in place. If the instance file holds a non-empty id, it adds
        /// ?instance_id=&lt;id&gt;, plus &amp;license.key=&lt;key&gt; in license-key mode when the
        /// key is set. If the file exists but yields no id, nothing is added. Without the file,
        /// license-key mode adds ?license.key=&lt;key&gt; alone. For example, /arh/data with id 7
        /// and no license key becomes /arh/data?instance_id=7.
        /// </summary>
        private void GenerateQueryString(StringBuilder uri)
        {

            if (AgentInstanceInfo != null) 
            {
                if (AgentInstanceInfo.IsAgentInfoAvailable)
                {

                    // The file is reread on every call, so an id saved after start-up is used by
                    // the next request.
                    if (AgentInstanceInfo.UpdateAgentInstanceInfo() &&
                        !String.IsNullOrEmpty(AgentInstanceInfo.InstanceId))
                    {
                        uri.Append("?")
                        .Append("instance_id").Append("=")
                        .Append(AgentInstanceInfo.InstanceId);

                        if (IsLicenseKeyAvailable)
                        {
                            if (!String.IsNullOrEmpty(AgentConfig.LicenseKey))
                            {
                                uri.Append("&")
                                .Append("license.key").Append("=")
                                .Append(AgentConfig.LicenseKey);
                            }
                            else
                            {
                                AgentLogger.Instance.Log.CriticalError("License key is empty. Please give the license key.");
                            }
                        }
                    }


                }
                else
                {
                    if (IsLicenseKeyAvailable)
                    {
                        uri.Append("?")
                            .Append("license.key").Append("=").Append(AgentConfig.LicenseKey);
                    }
                }
            }
        }

        /// <summary>
        /// Connect serialises this three-part payload: agent identity, environment and the current
        /// configuration map.
        /// </summary>
        public override object GetConnectionInfo(string applicationName)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict["agent_info"] = GetAgentInfo(applicationName);
            dict["environment"] = GetEnvironmentInfo();
            dict["custom_config_info"] = GetConfigurationMap();
            return dict;
        }

        /// <summary>
        /// Sets entries on the map returned by AgentConfig: the handler's last-modified time, and 1
        /// or 0 in place of the two bool flags. The casts need those two entries to hold bool
        /// values.
        /// </summary>
        private Dictionary<string, object> GetConfigurationMap()
        {
            Dictionary<string, object> configMap = AgentConfig.ConfigurationMap;
            configMap["last.modified.time"] = ConfigurationHandler.LastModifiedTime;
            configMap["sql.capture.enabled"] = Convert.ToInt64((bool)configMap["sql.capture.enabled"]);
            configMap["transaction.trace.enabled"] = Convert.ToInt64((bool)configMap["transaction.trace.enabled"]);
            return configMap;
        }

        private Dictionary<string, object> GetEnvironmentInfo()
        {
            Dictionary<string, object> envInfo = new Dictionary<string, object>();
            envInfo["version"] = ".Net";
            return envInfo;
        }

        private Dictionary<string, object> GetAgentInfo(string applicationName)
        {
            Dictionary<string, object> agentInfo = new Dictionary<string, object>();

            agentInfo["application.type"] = "DOTNET";
            agentInfo["application.name"] = applicationName;
            // The host name comes from Dns.GetHostName, and the port from the agent server port in
            // the config.
            agentInfo["hostname"] = System.Net.Dns.GetHostName();
            agentInfo["agent.version"] = "1.2";
            agentInfo["port"] = AgentConfig.AgentServerPort;

            return agentInfo;
        }

        /// <summary>
        /// Does nothing unless the configuration handler allows sending. Otherwise it reloads
        /// AgentConfig from the configuration file before serialising, so the pushed map matches
        /// the file's current contents. The reply is discarded, and any exception is only logged.
        /// </summary>
        public void SendConfiguration()
        {
            try
            {
                if (!ConfigurationHandler.CanSendConfig)
                    return;

                AgentLogger.Instance.Log.Info("Sending configuration from agent to collector.");
                StringBuilder uri = new StringBuilder(ARH).Append("agent_config_update");
                GenerateQueryString(uri);
                AgentUrlBuilder url = GetAgentBuilder(uri);
                AgentLogger.Instance.Log.Debug(url.Url.Split('?')[0]);

                AgentConfig.UpdateConfiguration(ConfigurationHandler.ConfigurationFile);


                var data = JSON.JSONFormatter.Instance.ToJSON(GetConfigurationMap());
                IWebProxy wp = null;
                if (AgentConfig.IsBehindProxy)
                {
                    wp = HttpSendData.GetWebProxy(AgentConfig.ProxyServerHost, AgentConfig.ProxyServerPort, AgentConfig.ProxyAuthUser, AgentConfig.ProxyAuthPassword);
                }
                HttpSendData.SendData(url.Url, data, IsHttpsProtocol, wp);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while sending configuration. {0}", ex.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", ex.StackTrace.ToString());
            }
        }

        #region IHttpCommunicationProtocol Members

        public ICollectorInfo CollectorInfo
        {
            get;
            set;
        }

        public IAgentInstanceInfo AgentInstanceInfo
        {
            get;
            private set;
        }

        #endregion

        /// <summary>
        /// A plain data report: operation "data" with no additional info.
        /// </summary>
        public override ICommunicationStatus Send(object data)
        {
            AgentLogger.Instance.Log.DebugFormat("Data is {0}", data != null);
            AgentLogger.Instance.Log.DebugFormat("Data {0}", data != null ? data.GetType() : null);
            return Send("data", data, null);
        }

        public override ICommunicationStatus Send(String operation, object data, object addnInfo)
        {

            object responseObject = null;
            IResponseCode responseCode = null;
            StringBuilder uri = new StringBuilder(ARH).Append(operation);
            GenerateQueryString(uri);

            // The query is built before this check, so the instance file is read even when the
            // send is refused. CollectorInfo is only ever set from outside this class.
            if (CollectorInfo == null)
            {
                AgentLogger.Instance.Log.Error("Collecter info is null. Connection to App server is not established yet. Cannot proceed further.");
                return new CommunicationStatus(ResponseManager.GetResponseCode(ResponseCodeType.NoConnection), null);
            }

            try
            {
                AgentUrlBuilder url = GetAgentBuilder(uri);
                AgentLogger.Instance.Log.Debug(url.Url.Split('?')[0]);


                // The time is taken before the payload is built. It is stored as LastReportedTime
                // only after the request returns, so the next envelope starts where this send
                // began. An exception leaves the time unchanged and returns a null response code.
                Int64 currMilliSeconds = CurrMilliSeconds;

                string responseJSON = CreateData(operation, data);

                AgentLogger.Instance.Log.DebugFormat("The payload sent from {0} for operation {1} is {2}", this.GetType(),operation, responseJSON);

                IWebProxy wp = null;
                if (AgentConfig.IsBehindProxy)
                {
                    wp = HttpSendData.GetWebProxy(AgentConfig.ProxyServerHost, AgentConfig.ProxyServerPort, AgentConfig.ProxyAuthUser, AgentConfig.ProxyAuthPassword);
                }
                responseObject = HttpSendData.SendData(url.Url, responseJSON, IsHttpsProtocol, wp);
                responseCode = ResponseManager.SendResponse(responseObject);
                // Every reply, including an error Hashtable, goes through configuration
                // reconciliation.
                UpdateConfiguration(responseObject);

                LastReportedTime = currMilliSeconds;
            }
            catch(Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Unable to send to app server from {0} - {1}", this.GetType(), ex.Message);
                AgentLogger.Instance.Log.ErrorFormat("Unable to send to app server ST: {0}", ex.StackTrace.ToString());
            }finally
            {
                AgentLogger.Instance.Log.DebugFormat("Total memory after sending from HTTP: {0}", System.GC.GetTotalMemory(false).ToString());
            }
            return new CommunicationStatus(responseCode, responseObject);
        }

        /// <summary>
        /// Returns an empty string if anything throws. The data operation goes to the base
        /// envelope, decompressing a byte[] first. Every other operation expects compressed JSON
        /// bytes, parses them and wraps them as [LastReportedTime, now, payload].
        /// </summary>
        public override string CreateData(string operation, object data)
        {
            string jsonData = string.Empty;
            try
            {
                if (operation == "data")
                {
                    jsonData = base.CreateData(operation, data is byte[] ? Zip.Decompress((data as byte[]), null) : data);
                    AgentLogger.Instance.Log.DebugFormat("In CreateData DATA... {0}", jsonData);
                }
                else
                {
                    var uncompressedData = JSON.JSONFormatter.Instance.ToObject(Zip.Decompress((data as byte[]), null));
                    if (uncompressedData is ArrayList)
                    {
                        AgentLogger.Instance.Log.DebugFormat("Object data is an arraylist, Count is {0}", (uncompressedData as ArrayList).Count.ToString());
                        if (operation == "trace")
                        {
                            // A trace list of at least three items is reduced to its third item,
                            // the same position the data takes in the envelope built here.
                            if ((uncompressedData as ArrayList).Count >= 3)
                                uncompressedData = (uncompressedData as ArrayList)[2];
                        }
                    }
                    if (uncompressedData == null)
                    {
                        AgentLogger.Instance.Log.Warn("Object is null while creating data. Creating empty list");
                        // A null parse result is sent as an empty list rather than null.
                        uncompressedData = new ArrayList();
                    }
                    AgentLogger.Instance.Log.DebugFormat("Object data type in Create data {0}", uncompressedData.GetType().ToString());
                    jsonData = JSON.JSONFormatter.Instance.ToJSON(new List<object>() {
                 LastReportedTime, CurrMilliSeconds, uncompressedData, });
                }
                AgentLogger.Instance.Log.DebugFormat("Data created in {0}, operation {1}, data {2}", this.GetType(), operation, jsonData);
                AgentLogger.Instance.Log.Debug("Payload creation successful. ");
                
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while creating CreateData, {0}", e.Message);
                AgentLogger.Instance.Log.ErrorFormat("ST: {0}", e.StackTrace);
                
            }
            return jsonData;
        }

        /// <summary>
        /// Only logs the stopping agent's id; param is expected to be an IAgent.
        /// </summary>
        public override void Stop(object param)
        {
            IAgent agent = param as IAgent;
            AgentLogger.Instance.Log.DebugFormat("Stopping Http protocol, {0}", agent.AgentUniqueId);
        }


        /// <summary>
        /// Static helpers for one POST request and for building a proxy; both catch and log their
        /// own exceptions.
        /// </summary>
        class HttpSendData
        {

            /// <summary>
            /// Posts data.ToString() as UTF-8 and returns the parsed JSON of a 200 reply. Any other
            /// status gives a Hashtable mapping the response-code key to that status. An exception
            /// gives a Hashtable with the status if a response exists, otherwise the no-connection
            /// key.
            /// </summary>
            public static object SendData(string url,object data, bool isHttps, IWebProxy wp)
            {
                object response = null;
                WebResponse wr = null;
                try
                {
                    if (isHttps)
                    {
                        // ServicePointManager is process-wide, so this allows TLS 1.0 to 1.2 for
                        // every later request in the process, not just this one.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
                    }
                    else
                    {
                        AgentLogger.Instance.Log.Debug("HTTPS is false...");
                    }

                    HttpWebRequest httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
                    if (wp != null)
                    {
                        httpWebRequest.Proxy = wp;
                        AgentLogger.Instance.Log.DebugFormat("Behind proxy.. {0}", wp.GetProxy(new Uri(url)).ToString());
                    }
                    httpWebRequest.Method = METHOD;
                    var bytes = Encoding.UTF8.GetBytes(data.ToString());
                    httpWebRequest.ContentType = "application/text";
                    // ContentLength is the UTF-8 byte count, not the character count, so non-ASCII
                    // text is declared correctly.
                    httpWebRequest.ContentLength = bytes.Length;
                    var stream = httpWebRequest.GetRequestStream();
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();
                    DateTime startTime = DateTime.Now;
                    wr = httpWebRequest.GetResponse();
                    DateTime endTime = DateTime.Now;
                    AgentLogger.Instance.Log.DebugFormat("Time taken to get response is {0}", (endTime - startTime).TotalMilliseconds.ToString());

                    // Only a 200 reply has its body read and parsed; other statuses returned
                    // without an exception are recorded as codes.
                    if ((wr as HttpWebResponse).StatusCode == HttpStatusCode.OK)
                    {

                        stream = wr.GetResponseStream();
                        StreamReader sr = new StreamReader(stream);
                        var res = sr.ReadToEnd();
                        AgentLogger.Instance.Log.DebugFormat("Agent received response from server {0}", res);
                        response = JSON.JSONFormatter.Instance.ToObject(res);
                        sr.Close();
                    }
                    else
                    {
                        if ((wr as HttpWebResponse).StatusCode
                            == HttpStatusCode.ProxyAuthenticationRequired)
                        {
                            AgentLogger.Instance.Log.CriticalErrorFormat("Proxy Authentication Required... {0}",
                                ((wr as HttpWebResponse).StatusCode.ToString()));
                        }
                        Hashtable errHashtable = new Hashtable();
                        errHashtable.Add(HttpResponseConstants.ResponseCode, (wr as HttpWebResponse).StatusCode);
                        AgentLogger.Instance.Log.CriticalErrorFormat("Http response status code. {0}", ((wr as HttpWebResponse).StatusCode.ToString()));
                        response = errHashtable;
                    }
                    stream.Close();
                    wr.Close();
                }
                catch (Exception ex)
                {

                    AgentLogger.Instance.Log.CriticalErrorFormat("Exception while sending data to server. {0}", ex.Message);
                    AgentLogger.Instance.Log.CriticalErrorFormat("st: {0}", ex.StackTrace);
                    Hashtable errHashtable = new Hashtable();
                    // wr is set only after GetResponse returns, so a null wr means the failure
                    // came while connecting, writing or waiting for the reply.
                    if (wr != null)
                    {
                        if (wr is HttpWebResponse)
                        {
                            AgentLogger.Instance.Log.ErrorFormat("Response is HttpWebResponse. {0}", ex.Message);
                            errHashtable.Add(HttpResponseConstants.ResponseCode, (wr as HttpWebResponse).StatusCode);
                        }
                        else
                        {
                            AgentLogger.Instance.Log.ErrorFormat("response is not HttpWebResponse. {0}", ex.Message);
                            errHashtable.Add(HttpResponseConstants.NoConnection, ResponseCodeType.NoConnection);
                        }
                    }
                    else
                    {
                        if (wp != null)
                        {
                            AgentLogger.Instance.Log.ErrorFormat("Response is null. Proxy may not be reachable, please check proxy connectivity.. {0}", ex.Message);
                        }
                        else
                        {
                            AgentLogger.Instance.Log.ErrorFormat("Response is null. {0}", ex.Message);
                        }
                        errHashtable.Add(HttpResponseConstants.NoConnection, ResponseCodeType.NoConnection);
                    }
                    // The response of a failed request, or of an error status, holds a pooled
                    // connection until it is closed.
                    if (wr != null)
                    {
                        wr.Close();
                    }
                    // A WebException carries its own response object, which is closed apart from
                    // wr.
                    if (ex is WebException && (ex as WebException).Response != null)
                    {
                        (ex as WebException).Response.Close();
                    }
                    response = errHashtable;
                }
                return response;
            }

            /// <summary>
            /// Credentials are attached only when both user and password are non-empty, after the
            /// password is passed through DecryptPassword. On any exception null is returned, and
            /// callers then send without setting a proxy on the request.
            /// </summary>
            public static IWebProxy GetWebProxy(string host, int port, string user, string password)
            {
                IWebProxy wp = null;
                try
                {
                    AgentLogger.Instance.Log.DebugFormat("host: {0}, port:{1}, user: {2}",host,port,user);
                    wp = new WebProxy(host, port);
                    if (!String.IsNullOrEmpty(user) && !String.IsNullOrEmpty(password))
                    {
                        string pwd = PasswordConverter.DecryptPassword(password);
                        wp.Credentials = new NetworkCredential(user, pwd);
                    }
                }catch(Exception ex)
                {
                    AgentLogger.Instance.Log.CriticalErrorFormat("Exception while creating WebProxy. {0}", ex.Message);
                    AgentLogger.Instance.Log.CriticalErrorFormat("st: {0}", ex.StackTrace.ToString());
                }
                return wp;
            }
        }

    }

}

/*
 * Turns the local service's string replies into response codes and configuration tables for the
 * IPC protocol. Connection replies are not parsed at all. Send replies are read as JSON for an
 * optional response-code field. Configuration replies yield the table stored under
 * "custom_config_info", or null.
 */
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Communication;
using WelreRel.DotNetAgent.BasicTypes.Protocol;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections;
using System.Linq;

namespace WelreRel.DotNetAgent.Communication.Response
{
    public class IPCResponseManager : ResponseManager
    {
        /// <summary>
        /// Holds the protocol cast to IIPCProtocol, or null if it does not implement that
        /// interface. Nothing in this class reads it.
        /// </summary>
        private IIPCProtocol ipcProtocol;
        public IPCResponseManager(BasicTypes.Protocol.ICommunicationProtocol protocol)
            : base(protocol)
        {
            ipcProtocol = protocol as IIPCProtocol;
        }

        public override IResponseCode ConnectionResponse(object responseObj)
        {
            return this.GetResponseCode(ResponseCodeType.Success);
        }

        /// <summary>
        /// Uses the service's response code when the JSON holds one that maps to a known code;
        /// otherwise, including for non-object JSON, falls back to Success.
        /// </summary>
        public override IResponseCode SendResponse(object response)
        {
            // Has no try block, so a parse failure or a non-string response goes back to the
            // caller. There, Send's catch logs it and its response code stays null.
            var responseObj = JSONAdaptor.JSONFormatter.Instance.ToObject(( string )response);
            var responseObjDict = responseObj as Hashtable;

            if (responseObjDict != null)
            {
                if (responseObjDict.ContainsKey(HttpResponseConstants.ResponseCode))
                {
                    // Convert.ToInt32 accepts a number or a numeric string, such as 920 or "920".
                    // Other values throw.
                    object responseCode = responseObjDict[HttpResponseConstants.ResponseCode];

                    // If anything comes in the response message, means return code from collector api to be used.
                    var responseCodeVar = this.GetResponseCode(Convert.ToInt32(responseCode));
                    if (responseCodeVar != null)
                    {
                        return responseCodeVar;
                    }
                }
            }
            else
            {
                AgentLogger.Instance.Log.Debug("var responseObjDict = responseObj as Hashtable is null");
            }
            return this.GetResponseCode(ResponseCodeType.Success);
        }

        /// <summary>
        /// Returns null when parsing fails, the reply is not a JSON object, the key is missing or
        /// its value is not an object. The protocol logs an error for null, while an empty table is
        /// skipped.
        /// </summary>
        public override Hashtable UpdateConfiguration(string response)
        {
            try
            {
                var responseObj = JSONAdaptor.JSONFormatter.Instance.ToObject(response);
                var responseObjDict = responseObj as Hashtable;
                if (responseObjDict != null)
                {
                    if (responseObjDict.ContainsKey("custom_config_info"))
                    {
                        AgentLogger.Instance.Log.Debug("Configuration has been modified.");
                        return responseObjDict["custom_config_info"] as Hashtable;
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception while updating configuration in response manager {0}, st: {1}", e.Message, e.StackTrace);
            }
            return null;
        }
    }
}

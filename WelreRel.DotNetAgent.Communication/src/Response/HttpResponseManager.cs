/*
 * Interprets server replies that arrive as Hashtables, or as other objects or null, and turns them
 * into the shared response codes held by ResponseManager. CheckResponseObjectForResponseCode first
 * classifies a raw reply by the top-level keys it holds. CheckResponseCode then decides whether
 * processing may go on. For connection replies, a true Result flag leads into the nested Data
 * table. There ProcessResponseCode picks the returned code, ProcessInstanceInfo stores the
 * instance id and ProcessCollectorInfo builds collector details, and the last two write into the
 * protocol passed at construction. SendResponse reuses the same classification and code lookup,
 * and UpdateConfiguration parses a JSON string on its own.
 */
using System;
using WelreRel.DotNetAgent.BasicTypes.Communication;
using WelreRel.DotNetAgent.BasicTypes.Protocol;
using System.Collections;
using WelreRel.DotNetAgent.JSONAdaptor;
using WelreRel.DotNetAgent.Logging;

namespace WelreRel.DotNetAgent.Communication.Response
{
	public class HttpResponseManager : ResponseManager
	{
        /// <summary>
        /// Typed view of the constructor's protocol. The as-cast leaves it null when that protocol
        /// does not implement IHttpCommunicationProtocol; the instance and collector steps then
        /// throw inside their inner try blocks and report false.
        /// </summary>
        IHttpCommunicationProtocol httpProtocol;

		public HttpResponseManager( ICommunicationProtocol protocol ) : base( protocol)
		{
            httpProtocol = protocol as IHttpCommunicationProtocol;
		}

		/// <summary>
		/// Traces: an empty Hashtable is classified Fail, which CheckResponseCode lets through, and
		/// it then returns Success at the Count check. A non-Hashtable object is classified
		/// NoCommunication, is also let through, and returns Success from the final else. A
		/// Hashtable with the Data key but no Result key returns Fail.
		/// </summary>
		public override IResponseCode ConnectionResponse(object responseObj)
		{
            if (responseObj == null) 
            {
                AgentLogger.Instance.Log.CriticalError("responseObj is null.");
                return GetResponseCode(ResponseCodeType.NullResponseObject);
            }

            bool result = false;
            IResponseCode resCode = GetResponseCode(ResponseCodeType.Success);
            // Classification looks only at top-level keys, in the order tested by
            // CheckResponseObjectForResponseCode.
            ResponseCodeType responseObjResponseCode = CheckResponseObjectForResponseCode(responseObj);
            // A rejected type is returned as its own shared code without reading the body. For
            // example, a reply holding the ResponseCode key at the top level is classified
            // NullResponseObject and returned as that.
            if (!CheckResponseCode(responseObjResponseCode)) 
            {
                AgentLogger.Instance.Log.ErrorFormat("CheckResponseCode is false {0}", responseObjResponseCode);
                return GetResponseCode(responseObjResponseCode);
            }

			Hashtable dict = responseObj as Hashtable;
			if (dict != null) 
            {
                // An empty table counts as success with nothing to process.
                if (dict.Count <= 0) 
                {
                    return resCode;
                }

				try
				{
                    Object obj = null;
                    if (dict.ContainsKey(HttpResponseConstants.Result))
                    {
                        obj = dict[HttpResponseConstants.Result];
                    }
                    // When "result" is missing, obj stays null and unboxing it throws; the catch
                    // leaves result false, which counts as an error response and gives Fail.
                    result = (bool)obj;
                }
                catch (Exception e) 
                {
                    AgentLogger.Instance.Log.ErrorFormat("Exception while parsing result : {0} ", e.Message);
                    AgentLogger.Instance.Log.ErrorFormat("st : {0} ", e.StackTrace.ToString());
                }
				
				// True only when the Result entry unboxes to true.
				if (result)
				{
                    Object dataObject = null;
                    if (dict.ContainsKey(HttpResponseConstants.Data))
                    {
                        dataObject = dict[HttpResponseConstants.Data];
                    }
					// The as-cast yields null when the Data entry is missing or is not a
					// Hashtable, which leads to the Fail branch below.
					Hashtable dataDict = dataObject as Hashtable;
					if (dataDict != null) 
                    {
						// From here resCode comes only from the nested code. It is null when the
						// nested number matches no known entry: the lookup returns null, and
						// reading its members in the debug log then throws inside
						// ProcessResponseCode's try.
						resCode = ProcessResponseCode( dataDict );
                        // The booleans from the instance and collector steps only drive logging.
                        // The instance result is overwritten by the collector result, which is not
                        // read again, so neither one changes the returned code.
                        result = ProcessInstanceInfo(dataDict);
                        if (!result)
                        {
                            AgentLogger.Instance.Log.CriticalError("InstaceInfo returned false.");
                        }
                        result = ProcessCollectorInfo( dataDict);
					}
					else 
                    {
						AgentLogger.Instance.Log.ErrorFormat("Data dictionary from server not available");
                        result = false;
                        resCode = GetResponseCode(ResponseCodeType.Fail);
					}
				}
				else if(responseObj != null) 
                {
					AgentLogger.Instance.Log.ErrorFormat("Collector returned error response. {0}", responseObj.ToString());
                    resCode = GetResponseCode(ResponseCodeType.Fail);
				}
			} 
            else 
            {
				// Reached by non-Hashtable replies. These are classified NoCommunication, which
				// CheckResponseCode accepts, so resCode stays Success.
				AgentLogger.Instance.Log.WarnFormat("No data in response {0}", responseObj.ToString());
			}
			return resCode;
		}

        /// <summary>
        /// Maps the nested ResponseCode entry to a shared code by its number; for example, 700
        /// gives the LicenseTypeResponse entry. A missing key gives Success. Any failure, such as a
        /// null dataDict or a value Convert.ToInt32 cannot handle, is logged at debug level and
        /// returns null.
        /// </summary>
        private IResponseCode ProcessResponseCode(Hashtable dataDict) 
        {
            IResponseCode respCode = null;
            try
            {
                Int32 responseCode;
                if (dataDict.ContainsKey(HttpResponseConstants.ResponseCode))
                {
                    responseCode = Convert.ToInt32(dataDict[HttpResponseConstants.ResponseCode]);
				    respCode = GetResponseCode( responseCode );
				    AgentLogger.Instance.Log.DebugFormat("Response code type {0}, Response code {1}, Response Message {2}" , respCode.CodeType, respCode.Code, respCode.Message );
                }
                else 
                {
                    respCode = GetResponseCode(ResponseCodeType.Success);
                }
            }
            catch (Exception e) 
            {
                AgentLogger.Instance.Log.DebugFormat("Exception while parsing response code : {0}" , e.Message );
                AgentLogger.Instance.Log.DebugFormat("st : {0}" , e.StackTrace.ToString() );
            }
            return respCode;
        }

        /// <summary>
        /// Copies the id from the nested InstanceInfo table into the protocol's AgentInstanceInfo
        /// and saves it. Returns false when the key is absent, when its value is not a Hashtable,
        /// or when the assignment or the save throws. A missing InstanceId key still gives true,
        /// because the Hashtable indexer returns null and null is stored.
        /// </summary>
        private bool ProcessInstanceInfo(Hashtable dataDict)
        {
            bool result = false;
            try 
            {
                if (dataDict.ContainsKey(HttpResponseConstants.InstanceInfo))
                {
                    Hashtable dict = dataDict[HttpResponseConstants.InstanceInfo] as Hashtable;
                    if (dict != null)
                    {
                        try
                        {
                            // The string cast throws InvalidCastException for a non-string id, and
                            // the catch just below handles it.
                            httpProtocol.AgentInstanceInfo.InstanceId = (String)dict[HttpResponseConstants.InstanceId];
                            httpProtocol.AgentInstanceInfo.SaveAgentInfo();
                            result = true;
                            AgentLogger.Instance.Log.Info("Instance info successfully created.");
                        }
                        catch (Exception e)
                        {
                            result = false;
                            AgentLogger.Instance.Log.ErrorFormat("Exception when reading instance info. {0}", e.Message );
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception when parsing instance info. {0}", e.Message );
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", e.StackTrace.ToString() );
            }
            return result;
        }

        /// <summary>
        /// Only the presence of a Hashtable under CollectorInfo is checked; its contents are not
        /// read. The new CollectorInfo is built from the configured ApmHost and ApmPort, and it
        /// replaces whatever the protocol held before.
        /// </summary>
        private bool ProcessCollectorInfo(Hashtable dataDict)
        {
            bool result = false;
            try 
            {
                if(dataDict.ContainsKey(HttpResponseConstants.CollectorInfo))
                {
                    AgentLogger.Instance.Log.Debug("Inside ProcessCollectorInfo collector info created.");
                    Hashtable dict = dataDict[HttpResponseConstants.CollectorInfo] as Hashtable;
                    if (dict != null) 
                    {
                        try 
                        {
                            string remoteServer = httpProtocol.AgentConfig.ApmHost;
                            int remoteport = httpProtocol.AgentConfig.ApmPort;
                            httpProtocol.CollectorInfo = new CollectorInfo(remoteServer, remoteport);
                            AgentLogger.Instance.Log.Info("CollectorInfo created.");
                            result = true;
                        }
                        catch (Exception e) 
                        {
                            result = false;
                            AgentLogger.Instance.Log.ErrorFormat("Exception while processing collector info {0}", e.Message );
                        }
                    }
                }
            }
            catch (Exception e) 
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while parsing collector info {0}" ,  e.Message );
                AgentLogger.Instance.Log.ErrorFormat("st: {0}" ,  e.StackTrace.ToString() );
            }
            return result;
        }

		/// <summary>
		/// Only a reply classified LicenseTypeResponse that is a Hashtable gets its nested Data
		/// table parsed by ProcessResponseCode. If Data is missing or is not a Hashtable,
		/// ProcessResponseCode receives null, its ContainsKey call throws inside its own try, and
		/// null is returned. Any other classification is returned as its shared code; for example,
		/// an empty table gives Fail.
		/// </summary>
		public override IResponseCode SendResponse( object responseObj )
		{
            if (responseObj == null)
            {
                AgentLogger.Instance.Log.CriticalError("responseObj is null in SendResponse.");
                return GetResponseCode(ResponseCodeType.NullResponseObject);
            }

            // Fail is the code returned if classification throws.
            ResponseCodeType resCode = ResponseCodeType.Fail;
            try
            {
                resCode = CheckResponseObjectForResponseCode(responseObj);

                if (resCode == ResponseCodeType.LicenseTypeResponse)
                {
                    AgentLogger.Instance.Log.DebugFormat("Response code type is message. {0}", responseObj.ToString());
                    Hashtable dict = responseObj as Hashtable;
                    if (dict != null)
                    {
                        Object dataObject = null;
                        if (dict.ContainsKey(HttpResponseConstants.Data))
                        {
                            dataObject = dict[HttpResponseConstants.Data];
                        }
                        Hashtable dataDict = dataObject as Hashtable;
                        return ProcessResponseCode(dataDict);
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while parsing response, {0}", e.Message);
                AgentLogger.Instance.Log.ErrorFormat("ST:, {0}", e.StackTrace.ToString());
            }
            return GetResponseCode(resCode);
		}

        /// <summary>
        /// Parses the string through JSONFormatter and returns the Hashtable stored under
        /// custom_config_info. Returns null when parsing throws, when the top level is not a
        /// Hashtable, when the key is absent, or when its value is not a Hashtable.
        /// </summary>
        public override Hashtable UpdateConfiguration(String response)
        {
            try
            {
                Object mObj = JSONFormatter.Instance.ToObject(response);
                Hashtable jsonData = mObj as Hashtable;
                if (jsonData != null)
                {
                    if (jsonData.ContainsKey("custom_config_info"))
                    {
                        AgentLogger.Instance.Log.Debug("Configuration has been modified.");
                        return jsonData["custom_config_info"] as Hashtable;
                    }
                    else
                    {
                        AgentLogger.Instance.Log.Debug("custom config info not found");
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception while updating configuration in response manager {0}, st: {1}", e.Message, e.StackTrace);
            }
            return null;
        }

        /// <summary>
        /// Tests top-level keys in a fixed order. NoConnection comes first, and its stored value is
        /// returned as the type. Then ResponseCode gives NullResponseObject, Data gives
        /// LicenseTypeResponse, and an empty table gives Fail. Null, non-Hashtable objects and
        /// non-empty tables with none of these keys all give NoCommunication.
        /// </summary>
        private ResponseCodeType CheckResponseObjectForResponseCode(object responseObj)
        {
            if (responseObj != null)
            {
                Hashtable rspDict = responseObj as Hashtable;
                if (rspDict != null)
                {
                    if (rspDict.ContainsKey(HttpResponseConstants.NoConnection))
                    {
                        // Unboxing throws InvalidCastException unless the stored value is a boxed
                        // ResponseCodeType or a boxed value of its underlying integer type.
                        return (ResponseCodeType)rspDict[HttpResponseConstants.NoConnection];
                    }

                    if (rspDict.ContainsKey(HttpResponseConstants.ResponseCode))
                    {
                        return ResponseCodeType.NullResponseObject;
                    }
                    else if (rspDict.ContainsKey(HttpResponseConstants.Data))
                    {
                        return ResponseCodeType.LicenseTypeResponse;
                    }
                    else if (rspDict.Count == 0)
                    {
                        return ResponseCodeType.Fail;
                    }
                }
            }
            return ResponseCodeType.NoCommunication;
        }
	}
}

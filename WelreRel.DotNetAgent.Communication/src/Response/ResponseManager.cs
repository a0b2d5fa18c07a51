/*
 * Base for response managers. It keeps one static table that maps each ResponseCodeType to a
 * shared IResponseCode, and it offers lookups by type or by numeric code. It also has a static
 * check of which types let processing continue. Every constructor call runs PopulateResponseCodes,
 * which adds only missing entries, so the first instance fills the table and later instances leave
 * it unchanged. All instances therefore hand out the same code objects. Subclasses supply how
 * connection, send and configuration replies are read.
 */
using System;
using System.Collections.Generic;
using WelreRel.DotNetAgent.BasicTypes.Protocol;
using WelreRel.DotNetAgent.BasicTypes.Communication;

namespace WelreRel.DotNetAgent.Communication.Response
{
	public abstract class ResponseManager : IResponseManager
	{
		/// <summary>
		/// Static, so every manager instance shares it; it stays empty until the first constructor
		/// runs.
		/// </summary>
		private static readonly Dictionary<ResponseCodeType, IResponseCode> responseCodes = new Dictionary<ResponseCodeType, IResponseCode>();

		public abstract IResponseCode ConnectionResponse(object responseObj);

        public abstract IResponseCode SendResponse(object responseObj);

        public abstract System.Collections.Hashtable UpdateConfiguration(String response);
	
		public ResponseManager( ICommunicationProtocol protocol)
		{
			// Filling the table here means it holds every entry before a subclass constructor body
			// or any instance lookup runs.
			PopulateResponseCodes();
		}

        /// <summary>
        /// Each ContainsKey guard keeps repeated calls from adding anything, since Dictionary.Add
        /// throws ArgumentException on an existing key. Fixed numbers: LicenseTypeResponse 700,
        /// NoCommunication 701, NoConnection -1, NullResponseObject -2, Success 1, Fail 0 and
        /// SendDisabled 3. The three agent-control types and UpdateConfiguration take their numbers
        /// from ResponseCodeConstants. Message gets no entry.
        /// </summary>
        private static void PopulateResponseCodes() 
        {
            if (!responseCodes.ContainsKey(ResponseCodeType.LicenseTypeResponse))
            {
                responseCodes.Add(ResponseCodeType.LicenseTypeResponse, new ResponseCode(700, "License check successfully completed.", ResponseCodeType.LicenseTypeResponse));
            }

            if (!responseCodes.ContainsKey(ResponseCodeType.NoCommunication))
            {
                responseCodes.Add(ResponseCodeType.NoCommunication, new ResponseCode(701, "License expired. Kindly update license!", ResponseCodeType.NoCommunication));
            }

            if (!responseCodes.ContainsKey(ResponseCodeType.DeleteAgent))
            {
                responseCodes.Add(ResponseCodeType.DeleteAgent, new ResponseCode(ResponseCodeConstants.DELETE_AGENT, "Delete the agent.", ResponseCodeType.DeleteAgent));
            }

			if (!responseCodes.ContainsKey(ResponseCodeType.UnmanageAgent))
			{
				responseCodes.Add(ResponseCodeType.UnmanageAgent, new ResponseCode(ResponseCodeConstants.UNMANAGE_AGENT, "Unmanage the agent.", ResponseCodeType.UnmanageAgent));
			}

			if (!responseCodes.ContainsKey(ResponseCodeType.ManageAgent))
			{
				responseCodes.Add(ResponseCodeType.ManageAgent, new ResponseCode(ResponseCodeConstants.MANAGE_AGENT, "Manage the agent.", ResponseCodeType.ManageAgent));
			}

            if (!responseCodes.ContainsKey(ResponseCodeType.UpdateConfiguration))
            {
                responseCodes.Add(ResponseCodeType.UpdateConfiguration, new ResponseCode(ResponseCodeConstants.AGENT_CONFIG_UPDATED, "Agent configuration updated.", ResponseCodeType.UpdateConfiguration));
            }

            if (!responseCodes.ContainsKey(ResponseCodeType.NoConnection))
            {
                responseCodes.Add(ResponseCodeType.NoConnection, new ResponseCode(-1, "Not connected", ResponseCodeType.NoConnection));
            }

            if (!responseCodes.ContainsKey(ResponseCodeType.NullResponseObject))
            {
                responseCodes.Add(ResponseCodeType.NullResponseObject, new ResponseCode(-2, "Response object is null", ResponseCodeType.NullResponseObject));
            }

            if (!responseCodes.ContainsKey(ResponseCodeType.Success))
            {
                responseCodes.Add(ResponseCodeType.Success, new ResponseCode(1, "", ResponseCodeType.Success));
            }

            if (!responseCodes.ContainsKey(ResponseCodeType.Fail))
            {
                responseCodes.Add(ResponseCodeType.Fail, new ResponseCode(0, "", ResponseCodeType.Fail));
            }

            if (!responseCodes.ContainsKey(ResponseCodeType.SendDisabled))
            {
                responseCodes.Add(ResponseCodeType.SendDisabled, new ResponseCode(3, "Send disabled", ResponseCodeType.SendDisabled));
            }
        }

        /// <summary>
        /// Direct lookup. Asking for a type with no entry, such as Message, throws
        /// KeyNotFoundException.
        /// </summary>
        public IResponseCode GetResponseCode(ResponseCodeType resType)
        {
            return responseCodes[resType];
        }

        /// <summary>
        /// Linear scan that returns the first entry whose Code equals the number; an unknown number
        /// returns null. For example, -2 returns the NullResponseObject entry unless a
        /// ResponseCodeConstants value is also -2, in which case the dictionary's enumeration order
        /// decides.
        /// </summary>
        public IResponseCode GetResponseCode(Int32 responseCode)
        {
            IResponseCode respCode = null;
            foreach (IResponseCode code in responseCodes.Values)
            {
                if (code.Code == responseCode)
                {
                    respCode = code;
                    break;
                }
            }
            return respCode;
        }

        /// <summary>
        /// Returns false for NoConnection, NullResponseObject and SendDisabled, and for any type
        /// without a case. Returns true for the rest, including Fail and NoCommunication. In
        /// HttpResponseManager.ConnectionResponse a false result returns that type's own code at
        /// once.
        /// </summary>
        public static bool CheckResponseCode( ResponseCodeType codeType ) 
        {
            bool result = false;
            switch( codeType ) 
            {
                case ResponseCodeType.NoConnection:
                    break;
                case ResponseCodeType.NullResponseObject:
                    break;
                case ResponseCodeType.DeleteAgent:
                    result = true;
                    break;
                case ResponseCodeType.UnmanageAgent:
                    result = true;
                    break;
                case ResponseCodeType.ManageAgent:
                    result = true;
                    break;
                case ResponseCodeType.Success:
                    result = true;
                    break;
                case ResponseCodeType.UpdateConfiguration:
                    result = true;
                    break;
                case ResponseCodeType.LicenseTypeResponse:
                    result = true;
                    break;
                case ResponseCodeType.NoCommunication:
                    result = true;
                    break;
                case ResponseCodeType.SendDisabled:
                    break;
                case ResponseCodeType.Fail:
                    result = true;
                    break;
                case ResponseCodeType.Message:
                    result = true;
                    break;
            }
            return result;
        }
    }
}

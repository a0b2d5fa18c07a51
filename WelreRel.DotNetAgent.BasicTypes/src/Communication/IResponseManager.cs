/*
 * Declares how server replies become response codes, and the numbered codes themselves.
 * ConnectionResponse and SendResponse take the raw reply object. The two GetResponseCode overloads
 * look a code up either by enum member or by its number. UpdateConfiguration turns a response
 * string into a Hashtable.
 */
using System;
using System.Collections;

namespace WelreRel.DotNetAgent.BasicTypes.Communication
{
    /// <summary>
    /// Turns server replies into response codes and configuration updates.
    /// </summary>
    public interface IResponseManager
    {
        IResponseCode ConnectionResponse(Object responseObj);
        IResponseCode SendResponse(Object responseObj);
        IResponseCode GetResponseCode(ResponseCodeType resType );
        /// <summary>
        /// The number here is expected to match a ResponseCodeType value, because those values are
        /// shared with the server.
        /// </summary>
        IResponseCode GetResponseCode(Int32 responseCode);
        Hashtable UpdateConfiguration(string response);
    }
   
   
    /// <summary>
    /// The numeric values are part of the contract with the server. Empty takes the implicit value
    /// 9, and NotConnected and ResponseObjectNull are local negative states.
    /// </summary>
    public enum ResponseCodeType
    {
         NotConnected = -2,
        ResponseObjectNull =-1,
        Severe = 0,
        AgentShutdown = 1,
        AgentDelete =2,
        UnManageAgent =3,
        ManageAgent =4,
        Message =5,
        ConfigUpdated =6,
        Normal =7,
        SendDisabled = 8,
        Empty,
        /// <summary>
        /// From here on each member counts up by one from Empty, so LicenseTypeResponse is 10 and
        /// NoCommunication is 11; inserting or reordering a member shifts every later value.
        /// </summary>
        LicenseTypeResponse,
        NoCommunication,
        DeleteAgent,
        UnmanageAgent,
        UpdateConfiguration,
        NoConnection,
        NullResponseObject,
        Success,
        Fail,
        InternalServerError,
        InvalidJSON,
        NewProduct,
        OldProduct,
        LicenseKeyExpired,
        NoValueForLicenseKey,
        InvalidCustomToken,
        AgentDeleted,
        InvalidRequest,
        CapacityExceeded,
        XMLParseException,
        InvalidAgent,
        AccountNotExists,
        OK,
        UnauthenticatedAgent,
        LicenseExpired,
        LicenceSurrendered,
        EDGE_SAMPLE_COUNT_EXCEEDED,
        AGENT_DATA_S24_TN_EXPIRED,
        EDGE_EXCEEDED_AVAILABLE_POLICE_COUNT,
        AgentPolicyViolate,
        EDGECROSSED,
        AppServerDown,
        PermanentFailure,
        Authentication,
        Authorization,
        TemporaryFailure,
        Configuration,
        Enable,
        UnknownHost,
        Exception,
        /// <summary>
        /// By that counting Timeout ends at 50.
        /// </summary>
        Timeout
    }
}

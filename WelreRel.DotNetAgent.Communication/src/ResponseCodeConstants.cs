/*
 * Numeric codes: the 700s cover license checks, the 900s cover agent management and configuration
 * updates, 0 means not connected and -1 means a null response object.
 */
namespace WelreRel.DotNetAgent.Communication
{
    public class ResponseCodeConstants
    {
        //lic check
        public const int LICENSE_OK = 700;
        public const int LICENSE_EXPIRED = 701;
        public const int LICENSE_INSTANCES_EXCEEDED = 702;

        //mgmt actions
        public const int DELETE_AGENT = 900;
        public const int UNMANAGE_AGENT = 910;
        public const int MANAGE_AGENT = 911;

        public const int AGENT_CONFIG_UPDATED = 920;
        public const int NOT_CONNECTED = 0;
        public const int RESPONSEOBJ_NULL = -1;
    }
}

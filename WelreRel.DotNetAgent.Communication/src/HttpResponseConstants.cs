/*
 * String keys used to read fields out of parsed collector and service replies.
 * IPCResponseManager.SendResponse looks up ResponseCode in the JSON reply to a send.
 */
namespace WelreRel.DotNetAgent.Communication
{
    public class HttpResponseConstants
    {
        public const string Result = "result";
        public const string Data = "data";
        public const string CollectorInfo = "collector-info";
        public const string Host = "host";

        public const string Port = "port";
        public const string InstanceInfo = "instance-info";
        public const string InstanceId = "instanceid";

        // Summary:
        //     Response code return by collector as part of data
        public const string ResponseCode = "response-code";

        public const string NoConnection = "no-connection";
        public const string ConnectionResponse = "connection-response";
    }
}

/*
 * Pairs a response code with optional data as the result of a connect or send. The IPC protocol
 * passes null for the data in both its connect and its send.
 */
using WelreRel.DotNetAgent.BasicTypes.Communication;

namespace WelreRel.DotNetAgent.Communication.Response
{
  public class CommunicationStatus : ICommunicationStatus
  	{
        public CommunicationStatus(IResponseCode status, object data)
        {
            Status = status;
            Data = data;
        }
        public IResponseCode Status { get; set; }

        public object Data { get; set; }
    }
}

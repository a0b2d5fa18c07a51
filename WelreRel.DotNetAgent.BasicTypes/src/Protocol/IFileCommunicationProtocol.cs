/*
 * A communication protocol whose target is a settable file name.
 */
namespace WelreRel.DotNetAgent.BasicTypes.Protocol
{
    public interface IFileCommunicationProtocol : ICommunicationProtocol
    {
        string FileName { get; set; }
    }
}

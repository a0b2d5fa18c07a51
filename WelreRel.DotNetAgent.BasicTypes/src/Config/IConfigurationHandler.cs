/*
 * A configuration listener with an extra writable flag for whether configuration may be sent.
 */
namespace WelreRel.DotNetAgent.BasicTypes.Config
{
   public interface IConfigurationHandler :IConfigurationListener
    {
       bool CanSendConfig { get; set; }
    }
}

/*
 * Hands one AgentWindowsService to the service control manager; Run blocks until the service
 * stops.
 */
using System.ServiceProcess;

namespace WelreRel.DotNetAgent.WindowsService
{
    public static class Program
    {
        public static void Main()
        {
            ServiceBase.Run(new AgentWindowsService());
        }
    }
}

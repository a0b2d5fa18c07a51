// Stand-in for IIS, which can't run here: runs the ASP.NET application in the given folder through
// ASP.NET's own runtime (ApplicationHost and SimpleWorkerRequest) for the pages named on the
// command line, prints each response, then unloads the application so that Application_End runs.
//
// Usage: WebHost.exe <application folder> <page>[?query] ...   (this exe must lie in <folder>/bin)
using System;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace WebHost
{
    public class Program
    {
        public static void Main(string[] args)
        {
            string folder = Path.GetFullPath(args[0]);
            RequestHost host = (RequestHost)ApplicationHost.CreateApplicationHost(typeof(RequestHost), "/", folder);
            for (int i = 1; i < args.Length; i++)
            {
                string[] page = args[i].Split(new[] { '?' }, 2);
                Console.WriteLine("GET {0}", args[i]);
                Console.WriteLine(host.Process(page[0].TrimStart('/'), page.Length > 1 ? page[1] : string.Empty));
            }
            host.Unload();
            for (int i = 0; i < 300; i++)
            {
                try
                {
                    host.ToString();
                    Thread.Sleep(100);
                }
                catch (AppDomainUnloadedException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Lives in the application's domain and runs its requests.
    /// </summary>
    public class RequestHost : MarshalByRefObject
    {
        public string Process(string page, string query)
        {
            StringWriter writer = new StringWriter();
            HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, query, writer));
            return writer.ToString();
        }

        /// <summary>
        /// Shuts the application down (Application_End) and waits until its domain is gone.
        /// </summary>
        public void Unload()
        {
            HttpRuntime.UnloadAppDomain();
        }
    }
}

// Stand-in for the CLR profiler, which is native and Windows-only: this small ASP.NET application
// makes, by hand, the calls that the profiler injects into an instrumented web application.
using System;
using System.Web;
using Instrumenter;

namespace WebExample
{
    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            Advisor.StartAgent();
            Advisor.Connect();
        }

        public override void Init()
        {
            base.Init();
            Advisor.CreateModule(this, "System.Web.HttpApplication.InitModulesCommon");
        }

        protected void Application_End(object sender, EventArgs e)
        {
            Advisor.StopAgent();
        }
    }
}

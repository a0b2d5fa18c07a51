/*
 * Builds the agent's HTTP module for a running HttpApplication: CreateModule makes an
 * ApmInsightAgentModule and calls Init on it with the application taken from the join-point
 * signature's ThisObject. The module is kept in a field, so each call replaces the one held
 * before.
 */
using System;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.Logging;
using System.Web;

namespace WelreRel.DotNetAgent
{
    class ApmInsightHttpModuleFactory
    {
        IHttpModule module;

        public ApmInsightHttpModuleFactory()
        {

        }

        internal void CreateModule(IJointPointSignature jointPointSignature)
        {
            // If ThisObject is not an HttpApplication, or its target has already been collected,
            // Init receives null.
            module = new ApmInsightAgentModule();
            module.Init(jointPointSignature.ThisObject as HttpApplication);
        }

        public IAsyncResult BeginEventHandler(object sender, EventArgs e,
        AsyncCallback cb, object extraData)
        {
            return null;
        }

        public void EndEventHandler(IAsyncResult ar)
        {

        }

        private void MEHttpModuleFactory_BeginRequest(object sender, EventArgs e)
        {
            try
            {
            AgentLogger.Instance.Log.InfoFormat("BeginRequest in ModleFactory {0}", (sender as HttpApplication).Context.Request.Url.ToString());
        }
            catch (Exception ex)
        {
            AgentLogger.Instance.Log.ErrorFormat("Erro in ModleFactory {0}", ex.Message);
        }
    }
}
}

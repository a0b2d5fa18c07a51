/*
 * A web-service tracker that TrackerFactory creates when the method name contains
 * "SyncMethodInvoker.Invoke". It reads a public "MethodName" property from the intercepted object
 * by reflection and wraps its string value in an HttpRequestAdaptor. If the object, the property
 * or the value is missing, the problem is logged and HttpRequest is left unset. FormattedName is
 * assigned in a finally block, so it is set whether or not a request was built.
 */
using System;
using System.Web;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.BasicTypes.Sequences;
using WelreRel.DotNetAgent.BasicTypes.Trackers.http;
using WelreRel.DotNetAgent.BasicTypes.Managers;
using System.Reflection;
using WelreRel.DotNetAgent.Util;

namespace WelreRel.DotNetAgent.Trackers.http.webservice
{
    public class SyncMethodInvokeWebServiceTracker : WebServiceTracker
    {
        public SyncMethodInvokeWebServiceTracker(ISequence sequence, IJointPointSignature signature, IMetricManager metricManager):base(sequence,signature,metricManager)
        {
            
            AgentLogger.Instance.Log.Debug("Creating SyncMethodInvokeWebServiceTracker tracker");
        }

        public override void CreateHttpRequest()
        {
            try
            {
                AgentLogger.Instance.Log.DebugFormat("In create httprequest {0}. Method args: {1}", this.GetType().ToString(), Signature.MethodArgs.Count);
                object thisObject = Signature.ThisObject;
                if (thisObject != null)
                {
                    PropertyInfo methodNameInfo = thisObject.GetType().GetProperty("MethodName");
                    if (methodNameInfo != null)
                    {
                        // Calls the property getter with no arguments.
                        object methodName = methodNameInfo.GetGetMethod().Invoke(thisObject, null);
                        if (methodName != null)
                        {
                            this.HttpRequest = new HttpRequestAdaptor(methodName.ToString());                            
                        }
                        else
                        {
                            AgentLogger.Instance.Log.Error("methodName is null. HttpRequest not created.");
                        }
                    }
                    else
                    {
                        AgentLogger.Instance.Log.Error("methodName propertyinfo is null");
                    }
                }
                else
                {
                    AgentLogger.Instance.Log.CriticalError("Thisobject is null");
                }
                
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in creating request for web service.. {0}", e.Message);
                AgentLogger.Instance.Log.ErrorFormat("ST:.. {0}", e.StackTrace.ToString());
            }
            finally
            {
                // Runs even after an exception, so FormattedName falls back to the base name when
                // no request exists.
                this.FormattedName = this.GetFormattedMethodName();
            }

        }

        /// <summary>
        /// With a request, the name comes from its RawUrl: a RawUrl of "GetOrders" gives "[Service
        /// call] GetOrders()". Without one, the base name is kept.
        /// </summary>
        public override string GetFormattedMethodName()
        {
            string methodName = base.GetFormattedMethodName();
            if (this.HttpRequest != null)
            {
                methodName = "[Service call] " + this.HttpRequest.RawUrl + "()";
            }

            return methodName;
        }
    }
}

/*
 * A web-service tracker that finds the request URL through the intercepted call's target object
 * rather than its arguments. It reads a public property named "Application" by reflection. If that
 * value is an HttpApplication, it wraps the path of the application's current request URL. Each
 * failed step is logged and leaves HttpRequest unset, with no fallback to HttpContext.Current.
 * FormattedName is assigned in the finally block regardless of the outcome.
 */
namespace WelreRel.DotNetAgent.Trackers.http.webservice
{
    using WelreRel.DotNetAgent.BasicTypes;
    using WelreRel.DotNetAgent.BasicTypes.Managers;
    using WelreRel.DotNetAgent.BasicTypes.Sequences;
    using WelreRel.DotNetAgent.Logging;
    using System;
    using System.Reflection;
    using System.Web;

    public class HandleRequestWebServiceTracker : WebServiceTracker
    {
        public HandleRequestWebServiceTracker(ISequence sequence, IJointPointSignature signature, IMetricManager metricManager)
            : base(sequence, signature, metricManager)
        {
            AgentLogger.Instance.Log.Debug("Creating HandleRequestWebServiceTracker tracker");
        }

        public override void CreateHttpRequest()
        {
            try
            {
                AgentLogger.Instance.Log.DebugFormat("In create httprequest {0}. Method args: {1}", GetType().ToString(), Signature.MethodArgs.Count);

                // ThisObject is the instance the intercepted method was called on, and a null
                // means a static or unavailable target.
                object wsreq = Signature.ThisObject;
                if (wsreq != null)
                {
                    // GetProperty with only a name finds public properties. If several properties
                    // match the name, it throws AmbiguousMatchException, which the outer catch
                    // logs.
                    PropertyInfo methodPropertyInfo = wsreq.GetType().GetProperty("Application");
                    if (methodPropertyInfo != null)
                    {
                        // GetGetMethod returns null for a non-public getter, and the resulting
                        // NullReferenceException is caught and logged below.
                        Object methodValue = methodPropertyInfo.GetGetMethod().Invoke(wsreq, null);
                        if (methodValue != null)
                        {
                            // A value of another type leaves HttpRequest unset without any log
                            // entry.
                            HttpApplication httpApplication = methodValue as HttpApplication;
                            if (httpApplication != null)
                            {
                                Uri requestUrl = httpApplication.Context.Request.Url;
                                if (requestUrl != null)
                                {
                                    AgentLogger.Instance.Log.DebugFormat("Request url {0}, {1}", requestUrl.AbsoluteUri, requestUrl.AbsolutePath);
                                    HttpRequest = new HttpRequestAdaptor(requestUrl.AbsolutePath);
                                }
                                else
                                {
                                    AgentLogger.Instance.Log.Error("requestUrl is null. HttpRequest not created.");
                                }
                            }
                        }
                        else
                        {
                            // This branch handles a null property value, not a failed cast.
                            AgentLogger.Instance.Log.Error("httpapplication is null. HttpRequest not created.");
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
                // The stack trace is logged alongside the message because failures here can come
                // from reflection or from the request itself.
                AgentLogger.Instance.Log.ErrorFormat("ST:.. {0}", e.StackTrace);
            }
            finally
            {
                FormattedName = GetFormattedMethodName();
            }
        }

        public override string GetFormattedMethodName()
        {
            // Gives the same result as the base class's version.
            return base.GetFormattedMethodName();
        }
    }
}

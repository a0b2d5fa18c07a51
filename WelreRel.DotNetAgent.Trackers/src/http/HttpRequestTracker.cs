/*
 * Captures the URL of the request behind an intercepted call. CreateHttpRequest scans the call's
 * arguments for the first live HttpContext or HttpWorkerRequest and wraps its URL or path in an
 * HttpRequestAdaptor. When no argument yields a request, it falls back to HttpContext.Current.
 * Whatever the outcome, FormattedName is set afterwards. Only a root tracker reports metrics, and
 * UniqueId is derived from the captured Url.
 */
namespace WelreRel.DotNetAgent.Trackers.http
{
    using WelreRel.DotNetAgent.BasicTypes;
    using WelreRel.DotNetAgent.BasicTypes.Config;
    using WelreRel.DotNetAgent.BasicTypes.Http;
    using WelreRel.DotNetAgent.BasicTypes.Managers;
    using WelreRel.DotNetAgent.BasicTypes.Sequences;
    using WelreRel.DotNetAgent.BasicTypes.Trackers;
    using WelreRel.DotNetAgent.BasicTypes.Trackers.http;
    using WelreRel.DotNetAgent.Logging;
    using WelreRel.DotNetAgent.Trackers;
    using System;
    using System.Web;

    public class HttpRequestTracker : DefaultTracker, IHttpTracker
    {
        public enum ObjectStatus
        {
            eRequestNull,
            eNotAPage,
            eOkHttpContext,
            eOkController,
            eOkRequest
        }

        private const string IHTTPHANDLER = "IHttpHandler";

        public HttpRequestTracker(ISequence sequence, IJointPointSignature signature, IMetricManager metricManager)
            : base(sequence, signature, metricManager)
        {
        }

        public virtual void CreateHttpRequest()
        {
            try
            {
                for (int i = 0; i < Signature.MethodArgs.Count; i++)
                {
                    Object obj = null;
                    // Arguments expose IsAlive and Target, and an argument that is no longer alive
                    // is treated as null and skipped.
                    if (Signature.MethodArgs[i].IsAlive) obj = Signature.MethodArgs[i].Target;

                    // Other argument types are ignored, and the loop moves on to the next
                    // argument.
                    if (obj is HttpContext || obj is System.Web.HttpWorkerRequest)
                    {
                        try
                        {
                            if (obj is HttpContext)
                            {
                                HttpContext httpContext = obj as HttpContext;
                                // If Request.Url is null, HttpRequest stays null, but the loop
                                // still breaks below, so the fallback to HttpContext.Current
                                // decides.
                                if (httpContext.Request != null && httpContext.Request.Url != null)
                                {
                                    HttpRequest = new HttpRequestAdaptor(httpContext.Request.Url);
                                }
                            }
                            else if (obj is System.Web.HttpWorkerRequest)
                            {
                                var httpWorkerRequest = obj as System.Web.HttpWorkerRequest;
                                AgentLogger.Instance.Log.DebugFormat("In HttpWorkerRequest: Uri path - {0}, {1}", httpWorkerRequest.GetUriPath(), httpWorkerRequest.GetRawUrl());
                                // A worker request yields only a path, so the adaptor's Url stays
                                // null.
                                HttpRequest = new HttpRequestAdaptor(httpWorkerRequest.GetUriPath());
                            }
                            break;
                        }
                        catch (HttpException httpex)
                        {
                            AgentLogger.Instance.Log.ErrorFormat("In HttpContext: Request is null. HttpException: {0}", httpex.Message);
                            break;
                        }
                        catch (Exception ex)
                        {
                            AgentLogger.Instance.Log.ErrorFormat("In HttpContext: Request is null. Exception: {0}", ex.Message);
                            break;
                        }
                    }
                }

                // This fallback runs only when no argument produced a request.
                if (HttpRequest == null)
                {
                    try
                    {
                        HttpContext httpContext = HttpContext.Current;
                        if (httpContext != null)
                        {
                            if (httpContext.Request != null)
                            {
                                if (httpContext.Request.Url != null)
                                {
                                    try
                                    {
                                        HttpRequest = new HttpRequestAdaptor(httpContext.Request.Url);
                                    }
                                    catch (Exception e)
                                    {
                                        AgentLogger.Instance.Log.ErrorFormat("Exception in Current url: {0}", e.Message);
                                    }
                                    // Any exception from these log lines goes to the outer catch
                                    // and leaves the assigned HttpRequest in place. Examples are a
                                    // null Handler, or a null HttpRequest after a failed adaptor
                                    // construction.
                                    AgentLogger.Instance.Log.DebugFormat("HttpHandler. {0}", httpContext.Handler.GetType().ToString());
                                    AgentLogger.Instance.Log.DebugFormat("HttpRequest created from Current. {0}", HttpRequest.Url.AbsolutePath);
                                }
                                else
                                {
                                    AgentLogger.Instance.Log.Error("HttpContext.Current.Request.Url is null.");
                                }
                            }
                            else
                            {
                                AgentLogger.Instance.Log.Error("HttpContext.Current.Request is null.");
                            }
                        }
                        else
                        {
                            AgentLogger.Instance.Log.Error("HttpContext.Current is null.");
                        }
                    }
                    catch (Exception e)
                    {
                        AgentLogger.Instance.Log.ErrorFormat("Exception while creating httprequest in Current. {0}", e.Message);
                    }
                }
            }
            finally
            {
                // Runs even when capture fails, and the call is virtual, so subclasses' naming
                // applies.
                FormattedName = GetFormattedMethodName();
            }
        }

        /// <summary>
        /// This overload takes the context directly, ignores a null context and does not set
        /// FormattedName.
        /// </summary>
        public void CreateHttpRequest(HttpContext context)
        {
            try
            {
                if (context != null)
                {
                    // A null Request or Url throws inside this call and is logged by the catch.
                    HttpRequest = new HttpRequestAdaptor(context.Request.Url);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception occured while create HttpRequest in agent. {0}", e.Message);
            }
        }

        /// <summary>
        /// Needs a request built from a Uri. For a path-only adaptor or a missing request, Url is
        /// null.
        /// </summary>
        public override object UniqueId { get { return HttpRequest.Url.ToString(); } }

        public IHttpRequest HttpRequest { get; protected set; }

        public object HttpResponse { get; private set; }

        public override object DataContext { get; protected set; }

        /// <summary>
        /// Left empty, so this tracker records no caller information.
        /// </summary>
        public override void CallerInfo()
        {
        }

        public override void TrackMetric(IRootTracker rootTracker, IAgentConfig config)
        {
            // Non-root HTTP trackers report nothing.
            if (IsRootTracker)
                base.TrackMetric(rootTracker, config);
        }
    }
}

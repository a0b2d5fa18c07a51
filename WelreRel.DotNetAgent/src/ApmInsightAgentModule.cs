/*
 * Tracks each ASP.NET request through the application's pipeline events. Init attaches handlers
 * for BeginRequest, EndRequest and Error. BeginRequest starts an HTTP request tracker on the
 * current sequence when no tracker is active and records the start time. EndRequest logs the
 * elapsed time and finishes that tracker if it is still on top. Error logs the server's last
 * exception and releases the sequence, and every handler catches and logs its own exceptions so
 * request handling goes on.
 */
using System;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Sequences;
using WelreRel.DotNetAgent.BasicTypes.Trackers.http;
using System.Web;
using WelreRel.DotNetAgent.Trackers;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.Sequences;
using WelreRel.DotNetAgent.Trackers.http;

namespace WelreRel.DotNetAgent
{
    /// <summary>
    /// HTTP module that logs unhandled request errors and releases the current sequence so a failed
    /// request's trace is not kept.
    /// </summary>
    public class ApmInsightAgentModule : IHttpModule
    {
         /// <summary>
         /// initLog is per instance, so the detection message is logged once for each module
         /// instance.
         /// </summary>
         bool initLog;

        public ApmInsightAgentModule()
    {
    }

        public void Dispose()
        {
        }

        public void Init(HttpApplication context)
    {
        // A null application is logged and Init returns before any handler is attached, so this
        // module instance then tracks nothing.
        if (context == null)
        {
            AgentLogger.Instance.Log.CriticalError("httpApplication is null in init in agentmodule.");
            return;
        }
        // All three handlers are attached to the same application, so the Begin, End and Error
        // events of one request reach this instance and share startTime.
        context.BeginRequest += new EventHandler(context_BeginRequest);
        context.EndRequest += new EventHandler(context_EndRequest);
        context.Error += new EventHandler(context_Error);
        if (!initLog)
        {
            AgentLogger.Instance.Log.Info("Web application detected");
            initLog = true;
        }
        }

    private void context_PostRequestHandlerExecute(object sender, EventArgs e)
    {

    }

    /// <summary>
    /// Errors here are logged and swallowed so monitoring never adds its own failure to the
    /// request's error.
    /// </summary>
    private void context_Error(object sender, EventArgs e)
    {
                try
                {
                    // A sender that is not an HttpApplication gives null here, and the handler
                    // then does nothing.
                    HttpApplication httpApplication = sender as HttpApplication;
                    if (httpApplication != null)
                    {
                        Exception exc = httpApplication.Server.GetLastError();

                        if (exc != null)
                        {
                            AgentLogger.Instance.Log.CriticalErrorFormat("Exception captured.An Error occured during {1} request/response. {0}", exc.Message, httpApplication.Request.Url.ToString());
                            ISequence seq = Sequence.CurrentSequence;
                            if (seq != null)
                            {
                                // The sequence is released only when the server reports a last
                                // error.
                                seq.Release();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Error event exception: {0}", ex.Message);
                }
        }

            private void context_BeginRequest(object sender, EventArgs ea)
        {
            try
            {
                AgentLogger.Instance.Log.Debug("Begin request");
                HttpApplication app = sender as HttpApplication;
                // app is not checked for null, so a sender of another type throws here, and the
                // catch below logs it.
                AgentLogger.Instance.Log.DebugFormat("URL in beginRequest {0}", app.Request.Url.ToString());
                AgentLogger.Instance.Log.DebugFormat("URL in beginRequest context {0}", app.Context.Request.Url.AbsolutePath);
                // seq is used without a null check, so a null sequence also ends in the catch
                // below.
                ISequence seq = Sequence.CurSequence;
                // A tracker already on the stack means nested or repeated BeginRequest; no second
                // HTTP tracker is started.
                if (seq.CurrentTracker != null)
                {
                    AgentLogger.Instance.Log.DebugFormat("BeginRequest called with a non-empty transaction stack: {0}", seq.CurrentTracker.GetType().ToString());
                }
                else
                {
                    // The signature records the sender as its target, "BeginRequest" as the method
                    // name and the sender's runtime type name as the class name.
                    IJointPointSignature jointPointSignature = new JointPointSignature(sender, "BeginRequest", sender.GetType().ToString());

                    HttpRequestTracker requestProcessor = new HttpRequestTracker(seq, jointPointSignature, null);
                    // The tracker is given the request from app.Context before StartTracker, so it
                    // holds the request data from the moment it starts.
                    requestProcessor.CreateHttpRequest(app.Context);
                    seq.StartTracker(requestProcessor, new TrackerFactory(), DotNetAgent.Instance);
                    // startTime is one field per module instance, so EndRequest measures from the
                    // latest BeginRequest on this instance.
                    startTime = DateTime.Now;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception occured while createing http tracker in BeginRequest. {0}", e.Message);
            }
        }

        /// <summary>
        /// A non-null result from ResetHttpContextTransaction means a transaction was released,
        /// which is logged as a warning. Failures are logged only at debug level.
        /// </summary>
        private void ResetHttpContext(HttpContext context)
        {
            try
            {
                if (ModuleSequence.ResetHttpContextTransaction(context) != null)
                    AgentLogger.Instance.Log.Warn("Warning : Releasing a transaction in a BeginRequest event");
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.DebugFormat("Unable to reset transaction : {0}", e.Message);
            }
        }

        /// <summary>
        /// If no BeginRequest on this instance has set it, startTime keeps its default of
        /// DateTime.MinValue, and the logged span then runs from that value.
        /// </summary>
        DateTime startTime;
            private void context_EndRequest(object sender, EventArgs e)
        {
            try
            {
                HttpApplication app = sender as HttpApplication;
                AgentLogger.Instance.Log.Debug("End request");
                AgentLogger.Instance.Log.DebugFormat("URL in beginRequest {0}", app.Request.Url.ToString());
                AgentLogger.Instance.Log.DebugFormat("URL in beginRequest context {0}", app.Context.Request.Url.AbsolutePath);
                ISequence seq = Sequence.CurrentSequence;

                if (seq != null)
                {
                    // The is test is false for a null tracker, so an empty stack goes to the else
                    // branch.
                    if (seq.CurrentTracker is IHttpTracker)
                    {
                        DateTime endTime = DateTime.Now;
                        // For example, a start at 1.000 s and an end at 1.250 s give a span of
                        // 250, which the next line logs as TotalMilliseconds.
                        TimeSpan span = endTime - startTime;
                        AgentLogger.Instance.Log.InfoFormat("EndTime-StartTime={0}", span.TotalMilliseconds);
                        IHttpTracker txTracker = seq.CurrentTracker as IHttpTracker;
                        // Only a tracker that implements IHttpTracker is finished here, and it
                        // must be the current tracker. Any other tracker on top is left in place
                        // and reported in the else branch.
                        seq.FinishTracker(txTracker, DotNetAgent.Instance);
                    }
                    else
                    {
                        // Throws if CurrentTracker is null; the outer catch logs it.
                        AgentLogger.Instance.Log.ErrorFormat("Expected a web transaction tracer in EndRequest event, found: {0}", seq.CurrentTracker.GetType().ToString());

                    }
                }
                else
                {
                    // No sequence at EndRequest means there is no transaction to finish, so this
                    // is only logged and nothing is sent.
                    AgentLogger.Instance.Log.Error("Finished a web tracer with no transaction");
                }

            }
                catch (Exception ex)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Exeption occured in EndRequest. {0}", ex.Message);
                }
        }
    }
}

/*
 * Turns a WCF or Remoting service call into a tracked request by scanning the intercepted method's
 * arguments, which are held as weak references. CreateHttpRequest picks the first usable
 * message-like argument and wraps its path in an HttpRequestAdaptor. Its finally block then sets
 * FormattedName from GetFormattedMethodName, which scans the same arguments again for a Remoting
 * call message. GetTypeName is shared by both scans and strips assembly details from a type name.
 * Failures are logged and swallowed, so tracking never throws into the traced call.
 */
namespace WelreRel.DotNetAgent.Trackers.http
{
    using WelreRel.DotNetAgent.BasicTypes;
    using WelreRel.DotNetAgent.BasicTypes.Managers;
    using WelreRel.DotNetAgent.BasicTypes.Sequences;
    using WelreRel.DotNetAgent.Logging;
    using System;
    using System.Runtime.Remoting.Messaging;
    using System.ServiceModel.Channels;
    using System.Web;

    /// <summary>
    /// Tracker for WCF and Remoting calls; the request path comes from the message instead of an
    /// HTTP context.
    /// </summary>
    public class WebServiceTracker : HttpRequestTracker
    {
        public WebServiceTracker(ISequence sequence, IJointPointSignature signature, IMetricManager metricManager)
            : base(sequence, signature, metricManager)
        {
            AgentLogger.Instance.Log.Debug("Creating Web Service tracker");
        }

        /// <summary>
        /// If no argument matches, or an exception is thrown before the assignment, HttpRequest
        /// keeps whatever value it already had. The name is still set afterwards.
        /// </summary>
        public override void CreateHttpRequest()
        {
            try
            {
                AgentLogger.Instance.Log.DebugFormat("In create httprequest. Method args: {0}", Signature.MethodArgs.Count);
                // Only the first argument that is a WCF Message, a Remoting call message or a WCF
                // RequestContext is used.
                for (int i = 0; i < Signature.MethodArgs.Count; i++)
                {
                    Object obj = null;
                    // An argument whose target has been collected leaves obj null and is skipped.
                    // The null check below also covers a target collected between the IsAlive test
                    // and the Target read.
                    if (Signature.MethodArgs[i].IsAlive) obj = Signature.MethodArgs[i].Target;

                    if (obj != null)
                    {
                        // The order of these type tests decides which branch wins if an object
                        // matches more than one of them.
                        if (obj is Message)
                        {
                            Message message = obj as Message;
                            AgentLogger.Instance.Log.DebugFormat("message uri path: {0}", message.Properties.Via.AbsolutePath);
                            HttpRequest = new HttpRequestAdaptor(message.Properties.Via.AbsolutePath);
                            break;
                        }
                        if (obj is IMethodCallMessage)
                        {
                            var methodCallMessage = obj as IMethodCallMessage;
                            AgentLogger.Instance.Log.DebugFormat("uri: {0}, typename: {1}, methodname: {2}", methodCallMessage.Uri, methodCallMessage.TypeName, methodCallMessage.MethodName);
                            string uriPath = methodCallMessage.Uri;
                            // Remoting calls without a URI are named by their type, so the name
                            // still groups calls by service.
                            if (String.IsNullOrEmpty(uriPath))
                            {
                                // For example, a TypeName of "Ns.Svc, Asm" gives the path
                                // "Ns.Svc".
                                uriPath = GetTypeName(methodCallMessage.TypeName);
                            }
                            HttpRequest = new HttpRequestAdaptor(uriPath);
                            break;
                        }
                        if (obj is RequestContext)
                        {
                            var requestContext = obj as RequestContext;
                            // A RequestContext is not itself a Message, so the path is read from
                            // the request message it carries.
                            var message = requestContext.RequestMessage;
                            AgentLogger.Instance.Log.InfoFormat("message uri path: {0}", message.Properties.Via.AbsolutePath);
                            HttpRequest = new HttpRequestAdaptor(message.Properties.Via.AbsolutePath);
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in creating request for web service.. {0}", e.Message);
            }
            finally
            {
                // Running this in finally means a name is produced even when no argument matched
                // or the scan threw.
                FormattedName = GetFormattedMethodName();
            }
        }

        /// <summary>
        /// Name is "[Service call] Type.Method()" for Remoting calls, otherwise "[Service call] "
        /// plus the base name; if an exception is thrown it is an empty string.
        /// </summary>
        public override string GetFormattedMethodName()
        {
            // Stays empty only if an exception is thrown before the fallback below assigns a
            // value.
            string identifier = string.Empty;
            try
            {
                if (Signature != null)
                {
                    for (int i = 0; i < Signature.MethodArgs.Count; i++)
                    {
                        WeakReference arg = Signature.MethodArgs[i];
                        if (arg != null)
                        {
                            // Collected arguments are skipped rather than ending the scan, so a
                            // live Remoting message later in the list is still found.
                            if (!arg.IsAlive) continue;

                            var msg = arg.Target as IMethodCallMessage;
                            if (msg != null)
                            {
                                identifier = "[Service call] " + GetTypeName(msg.TypeName) + "." + msg.MethodName + "()";
                                break;
                            }
                        }
                        else
                        {
                            AgentLogger.Instance.Log.Error("argument is null");
                        }
                    }
                }
                else
                {
                    AgentLogger.Instance.Log.Error("Signature is null.");
                }

                // The fallback is also used when Signature is null or no argument is a Remoting
                // call message.
                if (String.IsNullOrEmpty(identifier))
                {
                    identifier = "[Service call] " + base.GetFormattedMethodName();
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("exception while creating webservice tracker. {0}", e.Message);
            }
            return identifier;
        }

        /// <summary>
        /// Takes the part of an assembly-qualified name before the first comma, e.g. "Ns.Svc, Asm,
        /// Version=1.0" gives "Ns.Svc". A null or all-comma input gives an empty string.
        /// </summary>
        private String GetTypeName(string methodCallMsg)
        {
            string identifier = string.Empty;
            try
            {
                // RemoveEmptyEntries drops empty pieces, so a leading comma is ignored; for
                // example ",Ns.Svc" still gives "Ns.Svc". A null input throws here, and the catch
                // below leaves the result empty.
                string[] methods = methodCallMsg.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (methods != null && methods.Length > 0)
                {
                    // Trim removes the spaces left around the first piece, for example " Ns.Svc"
                    // becomes "Ns.Svc".
                    identifier = methods[0].Trim();
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("exception in GetTypeName: {0}", e.Message);
            }
            return identifier;
        }
    }
}

/*
 * Chooses and builds a tracker for an intercepted call from its join-point signature.
 * CreateTracker runs the HTTP, database and web-service predicates in that order and hands the
 * signature to the builder of the first one that matches. If none matches, or building throws, it
 * logs a warning and returns null. The predicates look at the runtime type of ThisObject or at
 * substrings of MethodName. The HTTP and web-service builders call CreateHttpRequest before
 * returning. CreateRootTracker wraps a finished tracker in a root decorator, and the factory keeps
 * no state between calls.
 */
using System;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.BasicTypes.Trackers;
using WelreRel.DotNetAgent.BasicTypes.Sequences;
using System.Data;
using WelreRel.DotNetAgent.BasicTypes.Config;
using System.Web;
using WelreRel.DotNetAgent.BasicTypes.Managers;
using WelreRel.DotNetAgent.BasicTypes.Trackers.db;
using WelreRel.DotNetAgent.BasicTypes.Trackers.http;
using WelreRel.DotNetAgent.Trackers.http;
using WelreRel.DotNetAgent.Trackers.db;
using WelreRel.DotNetAgent.Trackers.http.webservice;
namespace WelreRel.DotNetAgent.Trackers
{
    public class TrackerFactory : ITrackerFactory
    {
        /// <summary>
        /// Creates one of Http/Db/WebService Tracker thats required under root tracker from the given jointPointSignature
        /// </summary>
        /// <param name="sequence"></param>
        /// <param name="jointPointSignature"></param>
        /// <returns></returns>
        public ITracker CreateTracker(ISequence sequence, IJointPointSignature jointPointSignature, IAgentConfig config)
        {
            // The order of the checks decides the result when more than one predicate matches. For
            // example, an IHttpHandler whose method name contains "HandleRequest" gets an HTTP
            // tracker, never a web-service tracker.
            try
            {
                //If it is a http tracker
                if (CanCreateHttpTracker(jointPointSignature))
                {
                    return CreateProcessRequestHttpTracker(sequence, jointPointSignature, null);
                }
                //Check if it is a dbcommand tracker
                if (CanCreateDbTracker(jointPointSignature))
                {
                    // When SQL capture is disabled this returns null directly, so the web-service
                    // check is skipped and no warning is logged.
                    return CreateDbCommandTracker(sequence, jointPointSignature, null, config);
                }
                //check if it is a web service tracker
                if (CanCreateWebServiceTracker(jointPointSignature))
                {
                    return CreateWebServiceTracker(sequence, jointPointSignature, null);
                }
            }
            catch (Exception e)
            {
                // Any exception from a predicate or builder is logged here. Control then falls
                // through to the warning below, so the caller receives null.
                AgentLogger.Instance.Log.ErrorFormat("Exception while creating tracker {0}", e.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", e.StackTrace);
            }

            // Reached when no predicate matched or one threw. The caller gets null rather than a
            // fallback tracker.
            AgentLogger.Instance.Log.WarnFormat("default tracker created.. {0} - {1}", jointPointSignature.ThisObject != null ? jointPointSignature.ThisObject.GetType().ToString() : "null", jointPointSignature.MethodName);
            return null;
        }

        /// <summary>
        /// Returns null for a null tracker, for any tracker that is neither HTTP nor DB, for a DB
        /// tracker when BackgroundTransaction is false, and when a decorator constructor throws.
        /// </summary>
        public IRootTracker CreateRootTracker(ITracker tracker, IAgentConfig config)
        {
            IRootTracker rootTracker = null;
            try
            {
                // The HTTP test comes first, so a tracker implementing both interfaces gets the
                // HTTP decorator.
                if (tracker is IHttpTracker)
                {
                    rootTracker = new Decorators.HttpRootTrackerDecorator(tracker as IHttpTracker);
                }
                else if (tracker is IDbCommandTracker && config.BackgroundTransaction)
                {
                    rootTracker = new Decorators.DbRootTrackerDecorator(tracker as IDbCommandTracker);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception while creating root tracker decorator. {0}", e.Message);
                AgentLogger.Instance.Log.CriticalErrorFormat("st: {0}", e.StackTrace.ToString());                
            }

            return rootTracker;
        }

        /// <summary>
        /// True only when ThisObject is an IDbCommand or an IDbDataAdapter. A null ThisObject fails
        /// both `is` tests and yields false.
        /// </summary>
        private static bool CanCreateDbTracker(IJointPointSignature jointPointSignature)
        {
            bool result = false;

            object thisObject = jointPointSignature.ThisObject;

            if (thisObject is IDbCommand)
            {
                result = true;
            }
            else if (thisObject is IDbDataAdapter)
            {
                result = true;
            }


            return result;
        }

        /// <summary>
        /// Picks the tracker class by method-name substring, checking "SyncMethodInvoker.Invoke"
        /// before "HandleRequest", so a name containing both gets the SyncMethodInvoke tracker. If
        /// a constructor or CreateHttpRequest throws, the error is logged and whatever was assigned
        /// so far is returned, which may be null.
        /// </summary>
        private static ITracker CreateWebServiceTracker(ISequence sequence, IJointPointSignature jointPointSignature, IMetricManager metricManager)
        {
            WebServiceTracker webserviceTracker = null;
            try
            {
                if (jointPointSignature.MethodName.Contains("SyncMethodInvoker.Invoke"))
                {
                    webserviceTracker = new SyncMethodInvokeWebServiceTracker(sequence, jointPointSignature, metricManager);
                }
                else if (jointPointSignature.MethodName.Contains("HandleRequest"))
                {
                    webserviceTracker = new HandleRequestWebServiceTracker(sequence, jointPointSignature, metricManager);
                }
                else
                {
                    // This covers the other names accepted by CanCreateWebServiceTracker, such as
                    // "HttpGetImpl.Get" and "InvokeService".
                    webserviceTracker = new WebServiceTracker(sequence, jointPointSignature, metricManager);
                }

                if (webserviceTracker != null)
                {
                    // This dispatches to the subclass override, which decides how the request is
                    // built from the signature.
                    webserviceTracker.CreateHttpRequest();
                    
                }

                // HttpRequest stays null when the override could not build a request, and then
                // only this debug message is skipped.
                if (webserviceTracker.HttpRequest != null)
                {
                    AgentLogger.Instance.Log.Debug("HttpRequest created for web service");
                }
            }
            catch(Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while createing web servic tracker: {0}", e.Message);
                AgentLogger.Instance.Log.ErrorFormat("ST: {0}", e.StackTrace.ToString());
            }
            return webserviceTracker;
        }

        /// <summary>
        /// Accepts four method-name substrings and logs the method name on every call. It matches
        /// on substrings, so any longer name that contains one of them also matches.
        /// </summary>
        private static bool CanCreateWebServiceTracker(IJointPointSignature jointPointSignature)
        {
            bool canCreate = false;

            AgentLogger.Instance.Log.DebugFormat("method name in webservice tracker {0}", jointPointSignature.MethodName);

            if (jointPointSignature.MethodName.Contains("HttpGetImpl.Get"))
            {
                AgentLogger.Instance.Log.Debug("HttpGetImpl.Get called");
                canCreate = true;
            }
            else if (jointPointSignature.MethodName.Contains("InvokeService"))
            {
                AgentLogger.Instance.Log.Debug("InvokeService called");
                canCreate = true;
            }
            else if(jointPointSignature.MethodName.Contains("HandleRequest"))
            {
                AgentLogger.Instance.Log.Debug("HandlerRequest called");
                canCreate = true;
            }
            else if (jointPointSignature.MethodName.Contains("SyncMethodInvoker.Invoke"))
            {
                AgentLogger.Instance.Log.Debug("SyncMethodInvoker.Invoke called");
                canCreate = true;
            }
           
            return canCreate;
        }

        /// <summary>
        /// The checks run in order and stop at the first hit.
        /// "System.Web.Mvc.ControllerBase.Execute" is tested before the general "Execute" branch,
        /// so MVC controller execution is accepted without inspecting its arguments.
        /// </summary>
        private static bool CanCreateHttpTracker(IJointPointSignature jointPointSignature)
        {
            bool result = false;

            object thisObject = jointPointSignature.ThisObject;
            
            if (thisObject is IHttpHandler)
            {
                result = true;
            }
            else if (thisObject != null && thisObject.GetType().ToString().Contains("CallHandlerExecutionStep"))
            {
                result = true;
            }
            else if (jointPointSignature.MethodName.Contains("System.Web.Mvc.ControllerBase.Execute"))
            {
                result = true;
            }
            else if (jointPointSignature.MethodName.Contains("Execute"))
            {

                // Every element of MethodArgs must be a WeakReference, because foreach casts each
                // element to that type.
                foreach (WeakReference wr in jointPointSignature.MethodArgs)
                {
                    // IsAlive can turn false between this check and reading Target, which is why
                    // Target is still tested for null below.
                    if (!wr.IsAlive)
                    {
                        continue;
                    }
                    object obj = wr.Target;
                    if (obj == null)
                    {
                        continue;
                    }
                    // Other names that contain "Execute" match only when an argument's type name
                    // contains RequestContext. Without one the result stays false, and the
                    // "Callback" branch is never tried, so for example "ExecuteCallback" is
                    // rejected.
                    if (obj.GetType().ToString().Contains("System.Web.Routing.RequestContext"))
                    {
                        result = true;
                        break;
                    }

                }
            }
            else if(jointPointSignature.MethodName.Contains("Callback")) //For async beginprocessrequest
            {
                result = true;
            }

           

            return result;
        }

        /// <summary>
        /// Returns null when CanCaptureSql is false, or when ThisObject is neither a command nor a
        /// data adapter. The capture flag passed to the constructors is always true here, because
        /// it is only read inside the enabled branch.
        /// </summary>
        private static ITracker CreateDbCommandTracker(ISequence sequence, IJointPointSignature jointPointSignature, IMetricManager metricManager, IAgentConfig config)
        {
            IDbCommandTracker dbTracker = null;
                       
            if (config.CanCaptureSql)
            {
                object thisObject = jointPointSignature.ThisObject;

                if (thisObject is IDbCommand)
                {
                    dbTracker = new DbCommandTracker(sequence, jointPointSignature, metricManager, config.SqlTraceT,config.CanCaptureSql);
                }
                else if (thisObject is IDbDataAdapter)
                {
                    dbTracker = new DataAdapterDbTracker(sequence, jointPointSignature, metricManager, config.SqlTraceT, config.CanCaptureSql);
                }
            }
            else
            {
                AgentLogger.Instance.Log.Info("Sql capture is disabled..DB will not be captured..!");
            }
            
            return dbTracker;
        }

        /// <summary>
        /// Names containing "Callback" get the delegate-proxy subclass, and all others get a plain
        /// HttpRequestTracker. In both cases CreateHttpRequest runs before the tracker is returned.
        /// Exceptions are not caught here and reach CreateTracker's handler.
        /// </summary>
        private static ITracker CreateProcessRequestHttpTracker(ISequence seq, IJointPointSignature jointPointSignature, IMetricManager metricManager)
        {

            if (jointPointSignature.MethodName.Contains("Callback"))
            {
                return CreateDelegateProxyCallbackHttpTracker(seq, jointPointSignature, metricManager);
            }

            HttpRequestTracker httpTracker = new HttpRequestTracker(seq, jointPointSignature, metricManager);

            httpTracker.CreateHttpRequest();

            return httpTracker;
            
        }

        private static ITracker CreateDelegateProxyCallbackHttpTracker(ISequence seq, IJointPointSignature jointPointSignature, IMetricManager metricManager)
        {

            HttpRequestTracker httpTracker = new DelegateProxyCallbackHttpTracker(seq, jointPointSignature, metricManager);

            httpTracker.CreateHttpRequest();

            return httpTracker;
        }

        private static ITracker CreateDefaultTracker(ISequence sequence, IJointPointSignature jointPointSignature, IMetricManager metricManager)
        {
            return new DefaultTracker(sequence, jointPointSignature, metricManager);
        }       
    }
}

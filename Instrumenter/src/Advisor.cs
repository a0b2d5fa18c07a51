/*
 * Exposes static entry points that instrumented code calls at method entry and exit and for agent
 * lifecycle events, and hands each call to the singleton DotNetAgent.Instance. Each BeginJoinPoint
 * overload packs the caller's instance, its arguments and the method name into one object array,
 * in that order, and passes it to IAdvisor.OnBeginJoinPoint. EndJoinPoint passes its data, or
 * null, to OnEndJoinPoint. Every public static method catches any exception and logs its message
 * and stack trace as a critical error, so agent failures are not thrown back into the instrumented
 * method. Only the two-argument BeginJoinPoint filters calls, skipping remoting messages aimed at
 * a fixed set of agent service methods.
 */
using System;
using System.Linq;

using System.Runtime.Remoting;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting.Messaging;
using System.Reflection;

using System.Diagnostics;
using WelreRel.DotNetAgent.BasicTypes.Logging;

using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent = WelreRel.DotNetAgent;

namespace Instrumenter
{
    /// <summary>
    /// Holds no state, and every member other than the empty constructor is static, so callers
    /// reach it without creating an instance.
    /// </summary>
    public class Advisor
    {
        public Advisor()
        {
            
        }

        /// <summary>
        /// Function is called at the time of method begin. If no arguments are there in the method.
        /// </summary>
        /// <param name="data"></param>
        public static void BeginJoinPoint(Object data)
        {
            // The data object is forwarded as is, with no wrapping array, unlike the overloads
            // that take the instance and method name separately.
            try
            {
                ((IAdvisor)DotNetAgent.DotNetAgent.Instance).OnBeginJoinPoint(data);

            }
            catch (Exception ex)
            {
                // The message and the stack trace are logged as two separate critical entries, and
                // the exception is swallowed so the instrumented method carries on normally.
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception in BeginJonPoint none: {0}", ex.Message);
                AgentLogger.Instance.Log.CriticalErrorFormat("St : {0}", ex.StackTrace.ToString());
            }
        }

        /// <summary>
        ///  Function is called at the time of method begin. If no arguments are there in the method.
        /// </summary>
        /// <param name="thisObj"></param>
        /// <param name="methodName"></param>
        public static void BeginJoinPoint(Object thisObj, Object methodName)
        {
            try
            {
                // Setting this flag to true makes the method log the current call stack, plus the
                // instance and method name, at debug level before forwarding.
                bool iscausingRecursion=false;
                if (iscausingRecursion)
                {
                    StackTrace st = new StackTrace();
                    AgentLogger.Instance.Log.DebugFormat("ST: {0} ", st.ToString());
                    AgentLogger.Instance.Log.DebugFormat("this {0}, methoName: {1}", thisObj.ToString(), methodName.ToString());
                }
                // The instance comes first and the method name last; the overloads with more
                // arguments insert them in between, so the name is always the final element.
                object[] joinPoint = new object[] { thisObj, methodName };
                ((IAdvisor)DotNetAgent.DotNetAgent.Instance).OnBeginJoinPoint(joinPoint);
                
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception in BeginJonPoint 0 args: {0}", ex.Message);
                AgentLogger.Instance.Log.CriticalErrorFormat("St : {0}", ex.StackTrace.ToString());
            }
        }

        /// <summary>
        ///  Function is called at the time of method begin. If one argument is there in the method.
        /// </summary>
        /// <param name="thisObj"></param>
        /// <param name="arg1"></param>
        /// <param name="methodName"></param>
        public static void BeginJoinPoint(Object thisObj, Object arg1, Object methodName)
        {
            try
            {
                bool iscausingRecursion = false;
                if (iscausingRecursion)
                {
                    StackTrace st = new StackTrace();
                    AgentLogger.Instance.Log.DebugFormat("ST: {0} ", st.ToString());
                }
                // For example, a call with one argument x on object o becomes { o, x, methodName
                // }, three elements in all.
                object[] joinPoint = new object[] { thisObj, arg1, methodName };
                ((IAdvisor)DotNetAgent.DotNetAgent.Instance).OnBeginJoinPoint(joinPoint);
                
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception in BeginJonPoint 1 args: {0}", ex.Message);
                AgentLogger.Instance.Log.CriticalErrorFormat("St : {0}", ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Reports whether any method on the current call stack has a name containing
        /// InvokeService.
        /// </summary>
        static bool FindService()
        {
            bool started = false;
            StackTrace st = new StackTrace();

            // Frame 0 is FindService itself. The scan moves outward toward the thread's entry
            // point and stops at the first match, so a matching method anywhere in the chain
            // returns true.
            for (int i = 0; i < st.FrameCount; i++)
            {
                StackFrame sf = st.GetFrame(i);
                if (sf.GetMethod().Name.Contains("InvokeService"))
                {
                    started = true;
                    break;
                }

            }
            return started;
        }

        /// <summary>
        /// Decides whether a two-argument join point reaches the agent. It returns false only when
        /// arg1 is a remoting method-call message for one of four agent service methods.
        /// </summary>
        static bool CanForwardJoinPoint(Object arg1)
        {
            // Any other arg1, including null, fails this type test and falls through to true.
            if (arg1 is IMethodCallMessage)
            {
                IMethodCallMessage m = arg1 as IMethodCallMessage;
                // Names are compared exactly and case-sensitively, so a message for SendAgentId is
                // blocked while one for SendAgentIds passes.
                if (m.MethodName=="StartAgentService")
                {
                    return false;
                }
                if (m.MethodName == "CheckConfiguration")
                {
                    return false;
                }
                if (m.MethodName == "SendAgentId")
                {
                    return false;
                }
                if (m.MethodName == "StopAgentService")
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Function is called at the time of method begin. If two arguments are there in the method.
        /// </summary>
        /// <param name="thisObj"></param>
        /// <param name="arg1"></param>
        /// <param name="arg2"></param>
        /// <param name="methodName"></param>
        public static void BeginJoinPoint(Object thisObj, Object arg1, Object arg2, Object methodName)
        {
            try
            {
                // The filter runs before any array is built, so a blocked call reaches neither the
                // agent nor the error logging below.
                if (!CanForwardJoinPoint(arg1))
                {
                    return;
                }
                bool iscausingRecursion = false;
                if (iscausingRecursion)
                {
                    StackTrace st = new StackTrace();
                    AgentLogger.Instance.Log.DebugFormat("ST: {0} ", st.ToString());
                }
                // Four elements: instance, the two arguments, then the method name.
                object[] joinPoint = new object[] { thisObj, arg1, arg2, methodName };
                ((IAdvisor)DotNetAgent.DotNetAgent.Instance).OnBeginJoinPoint(joinPoint);
               
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception in BeginJonPoint 2 args: {0}", ex.Message);
                AgentLogger.Instance.Log.CriticalErrorFormat("St : {0}", ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Function is called at the time of method begin. If three arguments are there in the method.
        /// </summary>
        /// <param name="thisObj"></param>
        /// <param name="arg1"></param>
        /// <param name="arg2"></param>
        /// <param name="arg3"></param>
        /// <param name="methodName"></param>
        public static void BeginJoinPoint(Object thisObj, Object arg1, Object arg2, Object arg3, Object methodName)
        {
            try
            {
                bool iscausingRecursion = false;
                if (iscausingRecursion)
                {
                    StackTrace st = new StackTrace();
                    AgentLogger.Instance.Log.DebugFormat("ST 3: {0} ", st.ToString());
                }
                // Five elements: instance, the three arguments, then the method name.
                object[] joinPoint = new object[] { thisObj, arg1, arg2, arg3, methodName };
                ((IAdvisor)DotNetAgent.DotNetAgent.Instance).OnBeginJoinPoint(joinPoint);
                

            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception in BeginJonPoint 3 args: {0}", ex.Message);
                AgentLogger.Instance.Log.CriticalErrorFormat("St : {0}", ex.StackTrace.ToString());
            }
        }

        /// <summary>
        ///  Function is called at the time of method end. If no arguments are there in the method.
        /// </summary>
        /// <param name="data"></param>
        public static void EndJoinPoint(Object data)
        {
            // Unlike the begin overloads, no array is built here: data is passed to OnEndJoinPoint
            // exactly as received.
            try
            {
                bool iscausingRecursion = false;
                if (iscausingRecursion)
                {
                    StackTrace st = new StackTrace();
                    AgentLogger.Instance.Log.DebugFormat("ST: {0} ", st.ToString());
                }
                ((IAdvisor)DotNetAgent.DotNetAgent.Instance).OnEndJoinPoint(data);
                
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception in EndJonPoint 1 arg: {0}", ex.Message);
                AgentLogger.Instance.Log.CriticalErrorFormat("St : {0}", ex.StackTrace.ToString());
            }
        }

        /// <summary>
        ///  Function is called at the time of method end. If no arguments are there in the method.
        /// </summary>
        public static void EndJoinPoint()
        {
            // Passes null as the end data. Any exception this causes in the agent is caught and
            // logged below.
            try
            {
                bool iscausingRecursion = false;
                if (iscausingRecursion)
                {
                    StackTrace st = new StackTrace();
                    AgentLogger.Instance.Log.DebugFormat("ST: {0} ", st.ToString());
                }
                ((IAdvisor)DotNetAgent.DotNetAgent.Instance).OnEndJoinPoint(null);
               

            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception in EndJonPoint none: {0}", ex.Message);
                AgentLogger.Instance.Log.CriticalErrorFormat("St : {0}", ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// The data argument is not read, so this overload does the same work as StartAgent().
        /// </summary>
        public static void StartAgent(Object data)
        {
            try
            {
                DotNetAgent.DotNetAgent.Instance.StartAgent();
                
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception in StartAgent(object data): {0}", ex.Message);
                AgentLogger.Instance.Log.CriticalErrorFormat("St : {0}", ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Unlike the join-point methods, the lifecycle calls go to DotNetAgent.Instance directly,
        /// without the IAdvisor cast.
        /// </summary>
        public static void StartAgent()
        {
            try
            {
                DotNetAgent.DotNetAgent.Instance.StartAgent();
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception in StartAgent(): {0}", ex.Message);
                AgentLogger.Instance.Log.CriticalErrorFormat("St : {0}", ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Same catch-and-log wrapping as StartAgent, so a failed stop is only visible in the log.
        /// </summary>
        public static void StopAgent()
        {
            try
            {
                DotNetAgent.DotNetAgent.Instance.StopAgent();
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception in StopAgent(): {0}", ex.Message);
                AgentLogger.Instance.Log.CriticalErrorFormat("St : {0}", ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Any failure to connect is logged and swallowed, and the caller gets no indication of it.
        /// </summary>
        public static void Connect()
        {
            try
            {
                DotNetAgent.DotNetAgent.Instance.Connect();
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception in Connect(): {0}", ex.Message);
                AgentLogger.Instance.Log.CriticalErrorFormat("St : {0}", ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Calling create module.
        /// </summary>
        /// <param name="thisObj"></param>
        /// <param name="methodName"></param>
        public static void CreateModule(Object thisObj, Object methodName)
        {
            // Uses the same { instance, method name } layout as the two-parameter BeginJoinPoint.
            try
            {
                object[] joinPoint = new object[] { thisObj, methodName };
                // Errors here are logged under the CreateModule() label, so they can be told apart
                // in the log from errors raised in the join-point methods.
                DotNetAgent.DotNetAgent.Instance.CreateModule(joinPoint);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception in CreateModule(): {0}", ex.Message);
                AgentLogger.Instance.Log.CriticalErrorFormat("St : {0}", ex.StackTrace.ToString());
            }
        }


        
    }

}

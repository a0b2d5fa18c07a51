/*
 * Describes one intercepted method call: the instance it ran on, its arguments and its method
 * name. The instance and each argument are held through WeakReference, so the signature does not
 * keep them alive, and ThisObject returns null once the target is gone. A signature is built
 * either from a raw object array, which PrepareSignature unpacks, or directly from an instance, a
 * method name and a class name.
 */
using System;
using System.Text;
using System.Collections.Generic;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.BasicTypes;

namespace WelreRel.DotNetAgent
{
    public class JointPointSignature : IJointPointSignature
    {
        private object data;
        private WeakReference weakRefForThisObj;

        /// <summary>
        /// When data is not an object[], nothing is filled in: ThisObject, MethodName and
        /// MethodArgs all stay null.
        /// </summary>
        public JointPointSignature(object data)
        {
            this.data = data;
            PrepareSignature();
        }

        public JointPointSignature(object thisObject, string methodName, string className)
        {
            this.weakRefForThisObj = new WeakReference(thisObject);
            MethodName = methodName;
            ClassName = className;
            MethodArgs = new List<WeakReference>();
        }

        public object ThisObject
        {
            get
            {
                if (weakRefForThisObj == null)
                    return null;
                // The target can be collected between IsAlive and Target. Target then yields null,
                // which matches the dead case anyway.
                if (!weakRefForThisObj.IsAlive)
                    return null;
                else
                    return weakRefForThisObj.Target;
            }
        }

        public IList<WeakReference> MethodArgs { get; private set; }

        public String MethodName { get; set; }

        /// <summary>
        /// Only the three-argument constructor sets this; the object-array path leaves it null.
        /// </summary>
        public String ClassName { get; private set; }

        private void PrepareSignature()
        {
            AgentLogger.Instance.Log.Debug("Preparing signature");
            try
            {
                // The array's first element is the instance, its last is the method name, and
                // everything between is arguments. For example, [app, ctx, null, "M"] gives
                // ThisObject app, one weak argument for ctx and MethodName "M". Null arguments are
                // skipped, so argument positions are not preserved.
                object[] objArray = this.data as object[];
                if (objArray != null)
                {
                    AgentLogger.Instance.Log.Debug("objArray count: " + objArray.Length.ToString());
                    bool isStatic = false;
                    int weakRefStart = 0;
                    if (!isStatic)
                    {
                        // An empty array throws here and is caught below before MethodArgs is
                        // created. A null first element is only logged: weakRefStart stays 0, but
                        // the loop skips it because it is null.
                        if (objArray[0] != null)
                        {
                            this.weakRefForThisObj = new WeakReference(objArray[0]);
                            weakRefStart = 1;
                        }else
                        {
                            AgentLogger.Instance.Log.CriticalError("Thisobject is null");
                        }
                    }
                    
                    if (MethodArgs == null)
                        MethodArgs = new List<WeakReference>();
                    for (int i = weakRefStart; i < objArray.Length - 1; i++)
                    {
                        if (objArray[i] != null)
                            this.MethodArgs.Add(new WeakReference(objArray[i]));
                    }

                    // A last element that is not a string leaves MethodName null.
                    MethodName = objArray[objArray.Length - 1] as String;
                    AgentLogger.Instance.Log.DebugFormat("MethodName: {0}", MethodName);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Error in preparing the JoinPointSignature: {0}", e.Message);
                AgentLogger.Instance.Log.CriticalErrorFormat("JoinPointSignature stack trace: {0}", e.StackTrace);
            }
        }
        /// <summary>
        /// DUMMY - not currently used
        /// </summary>
        private bool IsFunctionStatic(ref object[] objArray)
        {
            bool isStatic = false;
            try
            {
                isStatic = (bool)objArray[objArray.Length - 2];
            }
            catch (Exception)
            {

            }
            return isStatic;
        }

        public override string ToString()
        {
            // A static call, or a target already collected, has no ThisObject and gives an empty
            // prefix.
            StringBuilder stringBuilder = new StringBuilder(Convert.ToString(ThisObject));
            stringBuilder.Append('.').Append('(').Append(MethodName).Append(')');
            return stringBuilder.ToString();
        }
    }
}

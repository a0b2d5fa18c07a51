/*
 * Describes an intercepted call. The arguments are held as weak references, so holding them here
 * does not keep them from being garbage collected.
 */
using System;
using System.Collections.Generic;

namespace WelreRel.DotNetAgent.BasicTypes
{
    public interface IJointPointSignature
    {
        Object ThisObject { get; }
        IList<WeakReference> MethodArgs { get; }
        string MethodName { get; set; }
    }
}

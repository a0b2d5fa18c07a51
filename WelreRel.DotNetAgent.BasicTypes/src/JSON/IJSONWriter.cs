/*
 * A protocol writer that writes to a TextWriter and also accepts an object list through
 * AddJSONObject.
 */
using System;
using System.Collections.Generic;
using WelreRel.DotNetAgent.BasicTypes.Protocol;

namespace WelreRel.DotNetAgent.BasicTypes.JSON
{
    public interface IJSONWriter : IProtocolWriter
    {
        void AddJSONObject(IList<Object> jsonList);
    }
}

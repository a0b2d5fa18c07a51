/*
 * Untyped two-way conversion: Serialize and Deserialize each take and return Object.
 */
using System;

namespace WelreRel.DotNetAgent.BasicTypes
{
    public interface IDataFormatter
    {
        Object Serialize(Object data);
        Object Deserialize(Object data);
    }
}

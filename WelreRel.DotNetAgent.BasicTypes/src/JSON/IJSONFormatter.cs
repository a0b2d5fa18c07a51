/*
 * Converts objects to JSON text and parses JSON text back into objects.
 */
using System;

namespace WelreRel.DotNetAgent.BasicTypes.JSON
{
    public interface IJSONFormatter
    {
        string ToJSON(Object obj);
        Object ToObject(string jsonString);
    }
}

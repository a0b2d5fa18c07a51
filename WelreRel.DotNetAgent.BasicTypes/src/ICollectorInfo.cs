/*
 * Host name and port used to reach the collector.
 */
using System;

namespace WelreRel.DotNetAgent.BasicTypes
{
    public interface ICollectorInfo
    {
        string Host { get; }
        Int32 Port { get; }
    }
}

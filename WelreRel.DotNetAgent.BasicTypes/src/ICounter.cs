/*
 * A single read-write 32-bit count.
 */
using System;

namespace WelreRel.DotNetAgent.BasicTypes
{
    public interface ICounter
    {
        Int32 Count { get; set; }
    }
}

/*
 * A data preparer with a readiness flag, a PrepareData step and a Clear reset.
 */
using System;

namespace WelreRel.DotNetAgent.BasicTypes.Listeners
{
    public interface IPrepareListener
    {
        void PrepareData();
        Boolean CanPrepareData { get; }
        void Clear();
    }
}

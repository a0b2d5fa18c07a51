/*
 * A processor tied to a sequence track manager, exposing transaction details as an untyped object.
 */
using System;
using WelreRel.DotNetAgent.BasicTypes.Managers;
using WelreRel.DotNetAgent.BasicTypes.Metrics;

namespace WelreRel.DotNetAgent.BasicTypes.Sequences
{
    public interface ISequenceProcessor : IProcessor
    {
        ISequenceTrackManager SequenceTrackManager { get; }
        Object TransactionDetails { get; }
    }
}

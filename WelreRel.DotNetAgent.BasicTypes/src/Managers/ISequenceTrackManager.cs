/*
 * Stores and looks up sequence tracks by sequence name and reports how many there are. As an
 * IAgentCommunicator it can also provide them for sending.
 */
using System;
using WelreRel.DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.BasicTypes.Sequences;

namespace WelreRel.DotNetAgent.BasicTypes.Managers
{
    public interface ISequenceTrackManager : IAgentCommunicator
    {
        ISequenceTrack GetSequenceTrack(String sequenceName);
        void StoreSequenceTrack(string seqName, ISequenceTrack seqTrack, IAgentConfig config);
        Int32 STCount { get; }
    }
}

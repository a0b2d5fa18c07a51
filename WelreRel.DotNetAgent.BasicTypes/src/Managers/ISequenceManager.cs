using WelreRel.DotNetAgent.BasicTypes.Sequences;

namespace WelreRel.DotNetAgent.BasicTypes.Managers
{
    /// <summary>
    /// Holds the current sequence.
    /// </summary>
    public interface ISequenceManager
    {
        ISequence CurrentSequence { get; set; }
    }
}

/*
 * Notified with the processor involved when a sequence finishes.
 */
using WelreRel.DotNetAgent.BasicTypes.Metrics;

namespace WelreRel.DotNetAgent.BasicTypes.Listeners
{
    public interface IFinishSequenceListener
    {
        void FinishSequence(IProcessor processor);
    }
}

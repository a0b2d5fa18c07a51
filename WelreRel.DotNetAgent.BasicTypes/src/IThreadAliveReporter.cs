/*
 * A read-write flag reporting whether a thread is alive.
 */
namespace WelreRel.DotNetAgent.BasicTypes
{
    public interface IThreadAliveReporter
    {
        bool IsAlive { get; set; }
    }
}

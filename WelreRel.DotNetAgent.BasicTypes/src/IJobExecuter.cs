/*
 * A unit of work run through one parameterless Execute call.
 */
namespace WelreRel.DotNetAgent.BasicTypes
{
    public interface IJobExecuter
    {
        void Execute();
    }
}

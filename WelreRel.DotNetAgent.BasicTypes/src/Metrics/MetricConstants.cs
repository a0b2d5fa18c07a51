/*
 * Sealed holder for a metric size of 1000. Because it is const, callers compile in the value.
 */
using WelreRel.DotNetAgent.BasicTypes;


namespace WelreRel.DotNetAgent.BasicTypes.Metrics
{
    public sealed class MetricConstants
    {
        public const int MetricSize = 1000 ;
    }
}

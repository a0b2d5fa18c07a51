/*
 * A metric's namespace and name, which can be read from and written to JSON.
 */
using WelreRel.DotNetAgent.BasicTypes.JSON;

namespace WelreRel.DotNetAgent.BasicTypes.Metrics
{
    public interface IMetricNameHolder : IJSONWriter , IJSONReader
    {
        string NameSpace { get; set; }
        string Name { get; set; }
    }
}

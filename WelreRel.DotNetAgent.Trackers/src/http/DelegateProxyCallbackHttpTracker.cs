/*
 * An HTTP request tracker that differs from HttpRequestTracker only in the formatted method name.
 */
namespace WelreRel.DotNetAgent.Trackers.http
{
    using WelreRel.DotNetAgent.BasicTypes;
    using WelreRel.DotNetAgent.BasicTypes.Managers;
    using WelreRel.DotNetAgent.BasicTypes.Sequences;

    public class DelegateProxyCallbackHttpTracker : HttpRequestTracker
    {
        public DelegateProxyCallbackHttpTracker(ISequence sequence, IJointPointSignature signature, IMetricManager metricManager)
            : base(sequence, signature, metricManager)
        {
        }

        public override string GetFormattedMethodName()
        {
            // CreateHttpRequest assigns FormattedName from this virtual method, so this tracker's
            // names carry the "[Page_load] " prefix.
            return "[Page_load] " + base.GetFormattedMethodName();
        }
    }
}

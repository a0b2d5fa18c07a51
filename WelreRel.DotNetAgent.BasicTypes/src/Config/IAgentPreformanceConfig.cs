/*
 * Read-only tuning values for collection. Metrics and traces each have a threshold and a rest
 * interval. There is also an optimisation switch, two store bucket sizes and a finish-sequence
 * switch, keyed by the matching BasicTypesConstants names.
 */
namespace WelreRel.DotNetAgent.BasicTypes.Config
{
	public interface IAgentPreformanceConfig
	{
		int MetricCollectionThreshold { get; }

		int MetricCollectionRestInterval { get; }

		int TraceCollectionThreshold { get; }

		int TraceCollectionRestInterval { get; }

		bool EnableMetricTraceCollectionOptimisation { get; }

		int MetricStoreBucketSize { get; }

		int TransactionStoreBucketSize { get; }

        bool DisableFinishSequence { get; }

	}
}

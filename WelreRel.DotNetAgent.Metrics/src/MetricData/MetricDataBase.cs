/*
 * Base for metric data types. Recording and resetting default to no-ops that subclasses override,
 * while serialization and the HasData test must be supplied by each concrete type.
 */
using System.IO;
using System.Collections.Generic;

using WelreRel.DotNetAgent.BasicTypes.Metrics;
using WelreRel.DotNetAgent.BasicTypes.JSON;
using WelreRel.DotNetAgent.BasicTypes.Protocol;
using WelreRel.DotNetAgent.JSONAdaptor;


namespace WelreRel.DotNetAgent.Metrics.MetricData
{
	public abstract class MetricDataBase : IMetricData
	{
		public string DisplayName { get; set; }
		public virtual void RecordData (long value)
		{
		}

		public virtual void ResetData ()
		{
		}

		public abstract void Write (TextWriter writer);
		public abstract bool HasData { get; }
		public abstract void AddJSONObject (IList<object> jsonList);
	}
}

/*
 * Read-only settings for reaching the collector, either directly or through a proxy with optional
 * credentials. It also holds the data collection interval.
 */
namespace WelreRel.DotNetAgent.BasicTypes.Config
{
	public interface IApmConfig
	{
		string ApmHost { get; }

		int ApmPort { get; }

		float DataCollectionInterval { get; }

		bool IsBehindProxy { get; }

		string ProxyServerHost { get; }

		int ProxyServerPort { get; }

		string ProxyAuthUser { get; }

		string ProxyAuthPassword { get; }
	}
}

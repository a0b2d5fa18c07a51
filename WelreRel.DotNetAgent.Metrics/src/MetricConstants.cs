/*
 * Defines shared string constants for metric names, namespaces and the path separator, used to
 * build name holders and to choose the apdex or response-time handling.
 */
namespace WelreRel.DotNetAgent.Metrics
{
    public sealed class MetricConstants
    {
		public const string APDEX = "apdex";
		public const string RESPONSETIME = "time";
		public const string DB = "db";
		public const string HTTP = "http";
		public const string SPLITTER = "/";

        // All Operations, Tables are defined as below. 
        public const string ALL_DB_OPERATIONS = "all";
        public const string ALL_DB_TABLES = "all";
        public const string DB_METRIC_NAMESPACE = "";

        public const string I_METRIC_NAMESPACE = "";

        public const int MetricSize = 1000;
        public const string TIME = "time";
    }
}

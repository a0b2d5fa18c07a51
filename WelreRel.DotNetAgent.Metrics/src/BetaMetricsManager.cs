/*
 * Provides the second eagerly created singleton metrics store, which MetricsController swaps with
 * AlphaMetricManager when the active store changes.
 */
using WelreRel.DotNetAgent.BasicTypes.Managers;
using WelreRel.DotNetAgent.BasicTypes;

namespace WelreRel.DotNetAgent.Metrics
{
    internal class BetaMetricsManager : MetricsManager
    {
        private static volatile BetaMetricsManager instance = new BetaMetricsManager();

        private BetaMetricsManager() { }

        public static IMetricManager Instance
        {
            get
            {
                return instance;
            }
        }
    } 
}

/*
 * Keeps a static reference to one of two metrics manager singletons, starting with
 * AlphaMetricManager. ChangeMetricManager flips it to the other and returns the one that was
 * active, so new data lands in a different store from the one handed back.
 */
using WelreRel.DotNetAgent.BasicTypes.Managers;
using WelreRel.DotNetAgent.BasicTypes;

namespace WelreRel.DotNetAgent.Metrics
{
	public class MetricsController
	{
		private static IMetricManager activemetricManager = AlphaMetricManager.Instance;

		/**
		 * switch the active metric manager and return the previously active one to the caller
		 */
		public static IMetricManager ChangeMetricManager ()
		{
			IMetricManager currAvailableManager = activemetricManager;
			if (activemetricManager is AlphaMetricManager) {
				activemetricManager = BetaMetricsManager.Instance;
			} else {
				activemetricManager = AlphaMetricManager.Instance;
			}

			return currAvailableManager;
		}

		public static IMetricManager ActiveMetricManager {
			get {
				return activemetricManager;
			}
		}
	}
}

/*
 * Count metric that also tracks minimum, maximum and total. IncrementCount has a no-argument form
 * and an Int64 form. UpdateMetricData takes response time, min, max and count together.
 */
using System;
using WelreRel.DotNetAgent.BasicTypes.JSON;

namespace WelreRel.DotNetAgent.BasicTypes.Metrics
{
    public interface ICountMetricData :IMetricData , IJSONWriter
    {
         /// <summary>
        /// Returns the count
        /// </summary>
        long Count { get; set; }

        long MinValue { get; }
        long MaxValue { get; }
        long Total { get; }

        void IncrementCount();
        void IncrementCount(Int64 c);
        void UpdateMetricData(Int64 responseTime, Int64 min, Int64 max, Int64 count);
    }
}

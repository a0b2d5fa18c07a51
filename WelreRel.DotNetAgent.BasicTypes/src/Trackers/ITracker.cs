/*
 * Defines a timing tracker that forms a tree, with each tracker linked to a parent and holding a
 * list of children. A factory builds ordinary trackers from a sequence, a join-point signature and
 * agent config, and wraps an existing tracker as a root tracker.
 */
using System;
using System.Collections.Generic;
using WelreRel.DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.BasicTypes.Sequences;

namespace WelreRel.DotNetAgent.BasicTypes.Trackers
{
    public interface ITracker
    {
        DateTime StartTime { get; }

        DateTime EndTime { get; }

        TimeSpan Duration { get; }

        TimeSpan ExclusiveDuration { get; }

        TimeSpan ChildDuration { get; }

        Exception Exception { get; set; }

        string ThisObjectForTracker { get; }

        string FormattedName { get; }

        ITracker ParentTracker { get; }

        bool HasMetricToReport { get; }

        bool IsRootTracker { get; }

        IJointPointSignature Signature { get; }

        IList<ITracker> Children { get; }

        object DataContext { get; }

        bool CanGenerateStackTrace { get; }

        void ChildTrackerFinished(ITracker tracer);

        void Exit(Exception e);

        void Exit();

        void CallerInfo();

        /// <summary>
        /// The caller must pass in the root tracker and the config.
        /// </summary>
        void TrackMetric(IRootTracker rootTracker, IAgentConfig config);

        string GetFormattedMethodName();


        void Release();

        void Clear();
    }

    public interface ITrackerFactory
    {
        ITracker CreateTracker(ISequence sequence, IJointPointSignature jointPointSignature, IAgentConfig config);
        /// <summary>
        /// Takes an already built tracker, such as one from CreateTracker, so that call must come
        /// first.
        /// </summary>
        IRootTracker CreateRootTracker(ITracker tracker, IAgentConfig config);
    }
}

/*
 * Entry point for tracking. It exposes the sequence track manager and tracker factory, invokes and
 * finishes trackers, reloads filters from a string, and creates modules.
 */
using System;
using WelreRel.DotNetAgent.BasicTypes.Trackers;

namespace WelreRel.DotNetAgent.BasicTypes.Managers
{
    public interface IAgentManager 
    {
        ISequenceTrackManager SequenceTrackManager { get; }
        ITrackerFactory TrackerFactory { get; }

        void InvokeTracker(Object p);
        void FinishTracker();
        void ReInitializeFilters(string filters);

        void CreateModule(Object data);
    }
    
}

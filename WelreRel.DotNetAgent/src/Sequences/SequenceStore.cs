/*
 * Turns a finished root tracker and its descendants into a tree of trace items and keeps those
 * traces, keyed by sequence name, until they are sent. SequenceTrack copies the root tracker's
 * timing into a details dictionary supplied by the caller. When CreateCompleteSequenceTrack is
 * called, it walks the tracker children depth-first into SequenceTrackItem nodes. Items and tracks
 * can emit themselves either as a flat stream of JSON text or as nested lists.
 * SequenceTrackManager bounds the store by TransactionStoreBucketSize, adds one overflow marker
 * when that bound is hit, hands the stored traces out through Communicate and resets on Clear.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Managers;
using WelreRel.DotNetAgent.BasicTypes.Trackers;
using WelreRel.DotNetAgent.BasicTypes.JSON;
using WelreRel.DotNetAgent.BasicTypes.Sequences;
using WelreRel.DotNetAgent.BasicTypes.Protocol;
using WelreRel.DotNetAgent.JSONAdaptor;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.BasicTypes.Logging;
using WelreRel.DotNetAgent.BasicTypes.Config;

namespace WelreRel.DotNetAgent.Sequences {

	/// <summary>
	/// One node of the trace tree, holding start time, name, component, duration, exclusive time
	/// and details, plus child nodes kept in insertion order.
	/// </summary>
	public class SequenceTrackItem : IJSONWriter, IProtocolWriter
	{
		private long startTime;
		private String itemName;
		private String component;
		private long duration;
		private long exclusive;
		private Object details;
		private readonly List<SequenceTrackItem> children;

		public SequenceTrackItem(long startTime, String itemName, String component, long duration, long exclusive, Object details)
		{
			this.startTime = startTime;
			this.itemName = itemName;
			this.component = component;
			this.duration = duration;
			this.exclusive = exclusive;
			this.details = details;
		  this.children = new List<SequenceTrackItem> ();
		}

		public void AddChild(SequenceTrackItem item)
		{
			this.children.Add(item);
		}

		/// <summary>
		/// Flat output: this node's six values go out as one JSON array, followed by each
		/// descendant's array in depth-first order with no nesting, so the text does not keep the
		/// tree shape.
		/// </summary>
		public void Write (TextWriter writer)
		{
			writer.Write (JSONAdaptor.JSONFormatter.Instance.ToJSON (new object [] {this.startTime, this.itemName, this.component, this.duration, this.exclusive, this.details}));
			foreach (SequenceTrackItem item in this.children) {
				item.Write (writer);
			}
		}
		
		public List<SequenceTrackItem> Children {
			get {
				return this.children;
			}
		}
		
		public override string ToString ()
		{
			System.Text.StringBuilder builder = new System.Text.StringBuilder ();
			builder.Append ("[");
			builder.Append (this.startTime);
			builder.Append (',').Append (this.itemName);
			builder.Append (',').Append (this.component);
			builder.Append (',').Append (this.duration);
			builder.Append (',').Append (this.exclusive);
			builder.Append (',').Append (this.details);
			// string.Join calls each child's ToString, so the whole subtree is rendered
			// recursively.
			builder.Append (',').Append (string.Join (",", this.children));
			builder.Append ("]");
			return builder.ToString ();
		}

		#region IJSONWriter implementation
		/// <summary>
		/// Nested output: a seven-element list whose last entry holds the children's lists, which
		/// keeps the tree shape, unlike Write.
		/// </summary>
		public void AddJSONObject (IList<object> jsonList)
		{
			IList<object> subJsonList = new List<object> ();
			subJsonList.Add (this.startTime);
			subJsonList.Add (this.itemName);
			subJsonList.Add (this.component);
			subJsonList.Add (this.duration);
			subJsonList.Add (this.exclusive);
			subJsonList.Add (this.details);
			IList<object> childItems = new List<object> ();
			foreach (SequenceTrackItem item in this.children) {
				item.AddJSONObject (childItems);
			}
			subJsonList.Add (childItems);
			jsonList.Add (subJsonList);
		}

		#endregion

		#region ISequenceTrackItem implementation
		/// <summary>
		/// Empties the children bottom-up; this node's own values are kept.
		/// </summary>
		public void Clear ()
		{
			foreach (SequenceTrackItem item in this.children) {
				item.Clear();
			}
			this.children.Clear();
		}
		#endregion
	}
	
	/// <summary>
	/// One stored trace: the details dictionary, plus an item tree built from the root tracker when
	/// one is given.
	/// </summary>
	public class SequenceTrack : ISequenceTrack, IJSONWriter, IProtocolWriter
	{
		private string transactionName;
		private ITracker rootTracker;
		private long snapshotTimeInMillis;
		private Dictionary <string, object> transactionDetails;
		private SequenceTrackItem rootTraceItem;
		/// <summary>
		/// Epoch used to turn DateTime values into millisecond counts; its TimeOfDay is zero, so
		/// subtracting it from a TimeSpan leaves the value unchanged.
		/// </summary>
		private readonly DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);

		/// <summary>
		/// The details dictionary is written into, not replaced by a new one; a null root tracker,
		/// as used for the overflow marker, leaves only t_name set.
		/// </summary>
		public SequenceTrack(string transactionName, ITracker rootTracker, Dictionary <string, object> transactionDetails)
		{
			this.transactionName = transactionName;
			this.rootTracker = rootTracker;
			this.transactionDetails = transactionDetails;
			this.transactionDetails ["t_name"] = this.transactionName;
			if (this.rootTracker == null) {
				return;
			}
			// Milliseconds since the epoch: a start 1.5 seconds after baseTime gives 1500. r_time
			// is the root duration in whole milliseconds.
			this.snapshotTimeInMillis = (long) ((this.rootTracker.StartTime - baseTime).TotalMilliseconds);
			this.transactionDetails ["s_time"] = this.snapshotTimeInMillis;
			this.transactionDetails ["r_time"] = (long) ((this.rootTracker.Duration - baseTime.TimeOfDay).TotalMilliseconds);
		}

		public long Duration
		{
			get 
			{
				return (long) this.rootTracker.Duration.TotalMilliseconds;
			}
		}
		
		public ITracker RootTracker
		{
			get
			{
				return this.rootTracker;
			}
		}
		
		#region ISequenceTrack implementation
		
		/// <summary>
		/// Must run before Write or AddJSONObject for the item tree to appear; until then only the
		/// details are emitted.
		/// </summary>
		public void CreateCompleteSequenceTrack()
		{
			if (this.rootTracker == null) {
				AgentLogger.Instance.Log.Warn("Root tracker is null. Sequence store capacity may have been exceeded.");
				return;
			}
			AgentLogger.Instance.Log.DebugFormat("Creating sequence track for sequence {0}", this.transactionName);
			this.rootTracker.CallerInfo();
			var itemName = String.IsNullOrEmpty(this.rootTracker.FormattedName) ? this.rootTracker.GetFormattedMethodName() : this.rootTracker.FormattedName;
			// Component is always empty here, and each duration passes through baseTime.TimeOfDay,
			// which subtracts zero.
			this.rootTraceItem = new SequenceTrackItem((long)(this.rootTracker.StartTime - baseTime).TotalMilliseconds, itemName, "",(long)(this.rootTracker.Duration - baseTime.TimeOfDay).TotalMilliseconds , (long)(this.rootTracker.ExclusiveDuration - baseTime.TimeOfDay).TotalMilliseconds, this.rootTracker.DataContext);
			if (this.rootTracker.Children != null) {
				foreach(ITracker child in rootTracker.Children) {
					this.AddChildItem(this.rootTraceItem, child);
				}
			}
		}
		
		/// <summary>
		/// Depth-first copy of one tracker and its descendants into child items under trackItem,
		/// keeping the trackers' order.
		/// </summary>
		private void AddChildItem(SequenceTrackItem trackItem, ITracker tracker)
		{
			AgentLogger.Instance.Log.DebugFormat("Creating child sequence track item for sequence {0}, {1}", this.transactionName, tracker.GetType().ToString());
			tracker.CallerInfo();
			var itemName = String.IsNullOrEmpty(tracker.FormattedName) ? tracker.GetFormattedMethodName() : tracker.FormattedName;
      TimeSpan t = tracker.StartTime.Subtract(baseTime);
			SequenceTrackItem child = new SequenceTrackItem((long)t.TotalMilliseconds, itemName, "", (long)(tracker.Duration - baseTime.TimeOfDay).TotalMilliseconds , (long)(tracker.ExclusiveDuration - baseTime.TimeOfDay).TotalMilliseconds, tracker.DataContext);
			trackItem.AddChild(child);
			var childTrackers = tracker.Children;
			if (childTrackers != null && childTrackers.Count > 0) {
				foreach(ITracker childTracker in childTrackers) {
					this.AddChildItem(child, childTracker);
				}
			}
		}
		#endregion

		#region IJSONWriter implementation
		public void Write (TextWriter writer)
		{	
			writer.Write (JSONAdaptor.JSONFormatter.Instance.ToJSON (this.transactionDetails));
			if (this.rootTraceItem == null) {
				return;
			}
			// The root's Write emits its children too.
			this.rootTraceItem.Write (writer);
		}

		public void AddJSONObject (IList<object> jsonList)
		{
			// The shape is [details, rootItem], and the root item's own list nests its
			// descendants.
			IList<object> subJsonList = new List<object> ();
			subJsonList.Add (this.transactionDetails);
			if (this.rootTraceItem != null) {
				this.rootTraceItem.AddJSONObject (subJsonList);
			}
			jsonList.Add (subJsonList);
		}

		#endregion

		#region ISequenceTrack implementation
		/// <summary>
		/// Empties only the details; the item tree stays referenced.
		/// </summary>
		public void Clear ()
		{
			this.transactionDetails.Clear ();
		}
		#endregion

	}
	
	/// <summary>
	/// Holds at most one trace per sequence name; new names are limited by
	/// TransactionStoreBucketSize, plus one overflow marker.
	/// </summary>
	public class SequenceTrackManager : ISequenceTrackManager, IAgentCommunicator
	{
		
		private readonly Dictionary<string, ISequenceTrack> sequenceTracks = new Dictionary<string, ISequenceTrack> ();
		/// <summary>
		/// Ensures the overflow marker and its warning are added once per Clear cycle.
		/// </summary>
		private bool isTraceStoreLimitReached = false;

		/// <summary>
		/// Returns null for unknown names.
		/// </summary>
		public ISequenceTrack GetSequenceTrack (string sequenceName)
		{
			ISequenceTrack sq = null;
			if (this.sequenceTracks.ContainsKey (sequenceName)) {
				sq = this.sequenceTracks [sequenceName];
			}
			return sq;
		}

		/// <summary>
		/// Storing under an existing name replaces the earlier trace, even when the store is full.
		/// </summary>
		public void StoreSequenceTrack (string seqName, ISequenceTrack seqTrack, IAgentConfig config)
		{
			if (this.sequenceTracks.ContainsKey (seqName)) {
				this.sequenceTracks [seqName] = seqTrack;
				return;
			}
			// Example with a bucket size of 2: a and b are stored. c finds the count equal to 2,
			// adds the OVERFLOW marker (count 3) and is dropped. d then sees 3, which is not equal
			// to 2 but is greater, so it is dropped with a warning.
			if (IsSequenceStoreFull(config)) {
				return;
			}
			if (this.sequenceTracks.Count > config.TransactionStoreBucketSize) {
				AgentLogger.Instance.Log.WarnFormat ("Sequence not created..! Sequence store capacity exceeded. {0}", this.sequenceTracks.Count.ToString ());
			} else {
				this.sequenceTracks [seqName] = seqTrack;
			}
		}
		
		private bool IsSequenceStoreFull (IAgentConfig config)
		{
			var isSTStoreFull = false;
			// Only an exact match counts as full; once the marker pushes the count past the size,
			// the greater-than check in StoreSequenceTrack takes over.
			if (this.sequenceTracks.Count == config.TransactionStoreBucketSize) {
				if (!isTraceStoreLimitReached) {
					AgentLogger.Instance.Log.WarnFormat ("Sequence not created..! Sequence store capacity reached. {0}", this.sequenceTracks.Count.ToString ());
					isTraceStoreLimitReached = true;
					var overFlowKey = BasicTypesConstants.OVERFLOW;
					ISequenceTrack overflowSq = new SequenceTrack(overFlowKey, null, new Dictionary<string, object>());
					this.sequenceTracks [overFlowKey] = overflowSq;
				}
				isSTStoreFull = true;
			}
			return isSTStoreFull;
		}

		/// <summary>
		/// Returns a new list holding every stored trace, including the overflow marker when
		/// present.
		/// </summary>
		public List<IProtocolWriter> GetSequenceTracesToSend ()
		{
			List<IProtocolWriter> sqList = new List<IProtocolWriter> ();
			foreach (ISequenceTrack sq in this.sequenceTracks.Values) {
				sqList.Add (sq);
			}
			return sqList;
		}
		
		public int STCount 
		{
			get 
			{
				return this.sequenceTracks.Count;
			}
		}

		#region IAgentCommunicator implementation

		public List<IProtocolWriter> Communicate ()
		{
			return GetSequenceTracesToSend ();
		}

		/// <summary>
		/// Clears each trace's details before dropping them, and resets the limit flag so a later
		/// overflow adds a new marker.
		/// </summary>
		public void Clear ()
		{
			foreach(ISequenceTrack trace in sequenceTracks.Values) {
				trace.Clear();
			}
			sequenceTracks.Clear();
			isTraceStoreLimitReached = false;
		}

		#endregion
		#region IAgentCommunicator implementation
		/// <summary>
		/// True whenever anything is stored, even when the only entry is the overflow marker.
		/// </summary>
		public bool CanCommunicate {
			get {
				return this.STCount > 0;
			}
		}

		public string Operation {
			get {
				return BasicTypesConstants.TRACE;
			}
		}
		#endregion
	}
}

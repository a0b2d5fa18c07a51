/*
 * Wraps an HTTP tracker so it can act as the root of a sequence, adding a sequence name built from
 * the request path. SetSequenceName must run before TrackMetric. TrackMetric hands this decorator
 * to the wrapped tracker as its root, and that tracker reads the sequence name from it.
 */
using System;
using WelreRel.DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.BasicTypes.Trackers;
using WelreRel.DotNetAgent.BasicTypes.Trackers.http;
using WelreRel.DotNetAgent.Logging;

namespace WelreRel.DotNetAgent.Trackers.Decorators
{
	public class HttpRootTrackerDecorator : TrackerDecorator, IRootTracker, IHttpTracker
	{
		#region IRootTracker methods and properties
		
		public string SequenceName { get; protected set; }

		public ITracker Tracker { get { return this.rootTracker; } }

		public WelreRel.DotNetAgent.BasicTypes.Http.IHttpRequest HttpRequest { get { return ((IHttpTracker)this.rootTracker).HttpRequest; } }

		public object HttpResponse { get { return ((IHttpTracker)this.rootTracker).HttpResponse; } }

		#endregion
		
		public HttpRootTrackerDecorator (IHttpTracker rootTracker):base(rootTracker)
		{
			AgentLogger.Instance.Log.Debug("HttpRootTrackerDecorator created");
		}

		/// <summary>
		/// Builds the name as a prefix plus the request path, lower-cased: a request for
		/// /Orders/List gives transaction/http/orders/list. Without a path the method name is used,
		/// so a method Process gives transaction/http/process. A failure while reading the request
		/// gives transaction/http/unknown.
		/// </summary>
		public void SetSequenceName(IAgentConfig config)
		{
			string path = string.Empty;
			bool isBackgroundtx = config.BackgroundTransaction;
			bool isAnHttpRootTx = rootTracker is IHttpTracker;
			// The background-transaction setting forces the http prefix whatever the tracker type.
			if (isBackgroundtx) isAnHttpRootTx = true;
			this.SequenceName = "transaction" + (isAnHttpRootTx == true ? "/" : "/non-") + "http";

			try {
				IHttpTracker httpTracker = rootTracker as IHttpTracker;
				if (httpTracker != null) {
					if (httpTracker.HttpRequest.Url != null)
						path = httpTracker.HttpRequest.Url.AbsolutePath;
					else
						path = httpTracker.HttpRequest.RawUrl;
				}
				AgentLogger.Instance.Log.DebugFormat("The uri is {0}",path);
			} catch ( Exception e) {
				path = "unknown";
				AgentLogger.Instance.Log.CriticalErrorFormat("Exception while creating sequence name. {0}",e.Message);
			}

			if (string.IsNullOrEmpty(path))
				path = rootTracker.Signature.MethodName;
			if (!path.StartsWith("/"))
				path = "/" +path;

			SequenceName += path;
			SequenceName = SequenceName.ToLower();
		}
		
		public override void TrackMetric(IRootTracker rootTracker, IAgentConfig config)
		{
			this.rootTracker.TrackMetric(this, config);
		}

		public override string GetFormattedMethodName()
		{
			return base.GetFormattedMethodName();
		}

		~HttpRootTrackerDecorator()
		{
		}
	}
}

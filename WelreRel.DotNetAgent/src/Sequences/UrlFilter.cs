using System;
using Wintellect.PowerCollections;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.BasicTypes;

namespace WelreRel.DotNetAgent.Sequences
{
	/// <summary>
	/// Indicates static class used to determine whether particular Url is to be added to sequence or not.
	/// </summary>
	public sealed class UrlFilter
	{
		/// <summary>
		/// Filters. Request threads read them while a configuration change replaces them, so every
		/// access locks the set.
		/// </summary>
		private static readonly Set<string> extns = new Set<string> ();

		///<summary>
		/// Initializes with the inputted filter string.
		/// filterString is splitted on space and comma and added to a set.
		/// filterString that starts with '*.' removes '*.' and takes only the rest of the word.
		///</summary>
		public static bool Initialize (string filters)
		{
			// Returns false for null or empty input and leaves existing filters unchanged.
			if (String.IsNullOrEmpty (filters)) {
				return false;
			}
			filters = filters.ToLower ();
			// For example "*.JPG, css" becomes "jpg" and "css".
			string[] extensions  = filters.Replace ("*.", "").Split (new char[] {',', ' '}, StringSplitOptions.RemoveEmptyEntries);
			if (extensions.Length > 0) {
				// Adds to the existing set; ReInitialize empties it first.
				lock (extns) {
					extns.AddMany (extensions);
					AgentLogger.Instance.Log.InfoFormat ("UrlFilter initilized with values: {0}", extns.ToString ());
				}
			}
			return true;
		}

		public static bool ReInitialize (string filters)
		{
			lock (extns) {
				extns.Clear ();
				return Initialize (filters);
			}
		}

		///<summary>
		/// Returns whether to skip the Url or not. If it is true the Url is not added to Sequence
		///</summary>
		public static bool SkipUrl (string url)
		{
			// Throws on a null url. The text after the last dot is compared, so query strings and
			// dots in folder names affect the match.
			url = url.ToLower ();
			int index = url.LastIndexOf ('.');
			if (index == -1) {
				return false;
			}
			try {
				lock (extns) {
					return extns.Contains (url.Substring (index + 1));
				}
			} catch (Exception) {
				return false;
			}
		}
	}
}

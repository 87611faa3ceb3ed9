using System;
using System.Collections.Generic;


namespace IURLDLPlugins
{
	/// <summary>
	/// Base for site plugins, built as MarshalByRefObject so they can be called across AppDomains.
	/// </summary>
	public abstract class IURLDLPlugin : MarshalByRefObject
	{
		// Is this a plugin for the specified URL?
		public abstract bool RecognizeURL(string url);

		// Create a job for this URL
		public abstract IURLDLJob CreateJob(string url, string outputFile);

		public abstract string Name { get; } 

		public abstract PluginInfo Info { get; }

		public abstract ICollection<IURLDLJob> LoadPersistedJobs(string directory);

		/// <summary>
		/// Returns a uint count.
		/// </summary>
		public abstract uint PersistJobs(string directory, ICollection<IURLDLJob> jobs);

		public abstract void ClearPersistedData();
	}
}

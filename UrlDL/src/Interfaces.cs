/*
 * Defines small data types passed between the job manager, the UI and the plugin manager.
 */
using IURLDLPlugins;
using System.Collections.Generic;

namespace UrlDL
{
	/// <summary>
	/// Wraps an int in a reference type so one counter can be shared and changed through
	/// references.
	/// </summary>
	class RefInt
	{
		public int value;
		public RefInt()
		{
			value = 0;
		}
	}
	#region Interfaces
    /// <summary>
    /// FreeJobManager passes the job object itself as Token.
    /// </summary>
    public class NewJobUIInfo
    {
		public object Token { get; private set; }
        public string ItemName { get; private set; }

		public NewJobUIInfo(object jobToken, string jobName)
        {
			Token = jobToken;
			ItemName = jobName;
        }
    }
    
    // encapsulates recognition information
    public class RecogniserDetails
    {
        public RecogniserDetails(string tag, bool upgrade)
        {
            Tag = tag;
            Upgrade = upgrade;
        }

        public string Tag { get; private set; }
        public bool Upgrade { get; private set; }
    }

    /// <summary>
    /// FreeJobManager ignores these details and rebuilds its tag registry.
    /// </summary>
    public class PluginChangedArgs
    {
        public PluginChangedArgs(Dictionary<IURLDLPlugin, IURLDLPlugin> pluginChanges)
        {
            PluginChanges = pluginChanges;
        }

        // key is old value, value is new
        public Dictionary<IURLDLPlugin, IURLDLPlugin> PluginChanges { get; private set; } // null => changed servers etc. and refresh
    }
	#endregion
}

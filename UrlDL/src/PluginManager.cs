/*
 * Declares how the app queries plugins: list them, match a URL to recogniser details, ensure a
 * tagged plugin is present with UI help, and subscribe to change events.
 */
using IURLDLPlugins;
using System.Collections.Generic;

namespace UrlDL
{
    public interface IPluginManager
    {
        List<IURLDLPlugin> GetPlugins();
        RecogniserDetails RecogniseURL(string url);
        bool EnsurePlugin(string tag, UrlDL.IJobUIManager uiManager);
        event PluginChanged PluginsChanged;
    }

    public delegate void PluginChanged(object sender, PluginChangedArgs args);
}

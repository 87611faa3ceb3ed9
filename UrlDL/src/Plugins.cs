/*
 * Loads plugin types, either from the plugin directory at start-up or from server entitlements on
 * demand, creates instances of them, and keeps the active set sorted and indexed by type.
 * InitialLoad and EnsurePlugin both pass a list of loaded types to PostPluginLoad. It drops base
 * types that another entry upgrades, constructs each remaining type with its config, swaps the new
 * plugin in for the one it replaces and records its lower-cased tag. An object that is a job
 * manager rather than a plugin replaces the current manager; every extended plugin then receives
 * it and JobManagerChanged fires. URL lookup walks the recognisers in list order and returns the
 * first match.
 */
using IURLDLPlugins;
using PluginManagement;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UrlDL
{
    class Plugins : IPluginManager
    {
        /// <summary>
        /// Loads types from the plugin directory and holds the queue of deferred extensions;
        /// AddDeferredLoads fills the queue and LoadPending drains it.
        /// </summary>
        private RemotePlugins rmp;
        private string plugDir;
        private List<IURLDLPlugin> thePlugins;      // All currently active plugins
        /// <summary>
        /// After every PostPluginLoad, thePlugins is re-sorted with this comparer, so the sort
        /// decides the final order rather than the front insertion done by ReplacePlugin.
        /// </summary>
        private AlphaTypeComparer<IURLDLPlugin> pluginComparer;
        /// <summary>
        /// Keyed by the concrete plugin type, so ReplacePlugin can find the instance that an
        /// upgrade's Replacing type refers to.
        /// </summary>
        private Dictionary<Type, IURLDLPlugin> plugTypes;    // Map of plugin types to instances
        /// <summary>
        /// Order matters because RecogniseURL returns on the first match; SetRecognisers always
        /// appends YTDLRecogniser last.
        /// </summary>
        private List<Recogniser> urlRecognisers;
        /// <summary>
        /// Lower-cased tags, plus "jobman" once an upgraded job manager has loaded; EnsurePlugin
        /// checks this list before contacting the server.
        /// </summary>
        private List<string> activePluginTags; // tags from plugins we've loaded

        /// <summary>
        /// Stays null until PostPluginLoad creates an object that is an IDLManager; after that it
        /// holds the latest such instance.
        /// </summary>
        private IDLManager jobManager;

        #region IPluginManager
        internal delegate void JobManagerChangedHandler(object sender, NewJobManagerEventArgs args);
        internal event JobManagerChangedHandler JobManagerChanged;
        public event PluginChanged PluginsChanged;
        #endregion


        public Plugins(string pluginDir)
        {
            rmp = new RemotePlugins();
            plugDir = pluginDir;
            thePlugins = new List<IURLDLPlugin>();
            urlRecognisers = new List<Recogniser>();
            plugTypes = new Dictionary<Type, IURLDLPlugin>();
            activePluginTags = new List<string>();
            pluginComparer = new AlphaTypeComparer<IURLDLPlugin>();
        }

        /// <summary>
        /// Wraps a RemotePlugins.PluginType so FilterOutUpgradeBaseTypes can attach a replaced
        /// type's config to its replacement's Config as childConfig.
        /// </summary>
        class ActivatableType
        {
            public ActivatableType(RemotePlugins.PluginType plugin)
            {
                PlugType = plugin.PlugType;
                Replacing = plugin.Replacing;
                IsLite = plugin.IsLite;
                Config = new Common.PluginConfig(plugin.Config);
            }

            public Type PlugType { get; private set; }
            public Type Replacing { get; private set; }
            public Common.PluginConfig Config { get; set; }

            public bool IsLite { get; private set; }
        }

        /// <summary>
        /// Only decodes and queues the payloads; nothing is instantiated until rmp.LoadPending runs
        /// and PostPluginLoad handles the result. A null or empty array does nothing, and a payload
        /// that is not valid base64 makes Convert.FromBase64String throw out of this method.
        /// </summary>
        internal void LoadEntitlements(Entitlement[] entitlements)
        {
            if (!Common.IsContainerNullOrEmpty(entitlements))
            {
                List<RemotePlugins.Extension> exts = new List<RemotePlugins.Extension>(entitlements.Length);
                foreach (Entitlement e in entitlements)
                {
                    byte[] data = Convert.FromBase64String(e.data);
                    string config = String.IsNullOrEmpty(e.config) ? String.Empty : e.config;
                    exts.Add(new RemotePlugins.Extension(data, config));
                }
                rmp.AddDeferredLoads(exts);
            }
        }

        internal void InitialLoad(List<Type> basicTypes)
        {
            List<RemotePlugins.PluginType> plugTypes = rmp.InitialLoad(plugDir, basicTypes);
            PostPluginLoad(plugTypes);
        }

        /// <summary>
        /// Removes the instance registered under replacingType from the active list, puts the new
        /// plugin at the front and registers it under newType. Returns the replaced instance, or
        /// null when replacingType is null or unknown; PostPluginLoad stores that return value in
        /// its replacement map.
        /// </summary>
        private IURLDLPlugin ReplacePlugin(Type newType, Type replacingType, IURLDLPlugin addedPlugin)
        {
            IURLDLPlugin oldPlug = null;
            if(replacingType != null && plugTypes.TryGetValue(replacingType, out oldPlug))
            {
                thePlugins.Remove(oldPlug);
            }
            thePlugins.Insert(0,addedPlugin);
            plugTypes.Add(newType, addedPlugin);
            return oldPlug;
        }

        /// <summary>
        /// Worked example: for [A, B replacing A, C], mainIndex 1 finds A at index 0. A is removed,
        /// its config becomes B's childConfig, mainIndex drops to 0 and count to 2, so the next
        /// pass reads C at index 1. The result is [B, C]. Each entry removes at most one matching
        /// type.
        /// </summary>
        private static List<ActivatableType> FilterOutUpgradeBaseTypes(List<RemotePlugins.PluginType> plugTypes)
        {
            var newList = plugTypes.ConvertAll(x => new ActivatableType(x));
            int count = newList.Count;
            for(int mainIndex = 0; mainIndex < count; mainIndex++)
            {
                var current = newList[mainIndex];
                var pt = current.PlugType;
                var rt = current.Replacing;
                if (rt != null)
                {
                    for(int replacementIndex = 0; replacementIndex < count; replacementIndex++)
                    {
                        if(mainIndex != replacementIndex && rt == newList[replacementIndex].PlugType)
                        {
                            var rep = newList[replacementIndex];
                            newList.RemoveAt(replacementIndex);
                            if (rep.Config != null)
                            {
                                current.Config.childConfig = rep.Config;
                            }
                            // Removing an element before the current one shifts the current one
                            // down by one place; without this decrement the element after it would
                            // be skipped.
                            if (mainIndex >= replacementIndex)
                            {
                                mainIndex--;
                            }
                            count--;
                            break;
                        }
                    }
                }
            }
            return newList;
        }

        private void PostPluginLoad(List<RemotePlugins.PluginType> plugTypes)
        {
            bool changed = false;
            IDLManager oldManager = null;
            // A dict of <replaced, replacing>
            Dictionary<IURLDLPlugin, IURLDLPlugin> replacementMaps = new Dictionary<IURLDLPlugin, IURLDLPlugin>();
            // used by the caller to note the new URLs
            List<string> newTags = new List<string>();
            if (plugTypes != null)
            {
                // just so if i upgrade (another) base type, we won't
                // have two instances of it made
                var actualTypes = FilterOutUpgradeBaseTypes(plugTypes);
                int ignoreCount = 0;
                foreach (var type in actualTypes)
                {
                    Type t = type.PlugType;
                    if (t == null) continue;
                    try
                    {
                        // Each type needs a constructor that takes a single PluginConfig; a type
                        // without one throws, the catch below traces the error, and the loop goes
                        // on with the remaining types.
                        object o = Activator.CreateInstance(t, new object[] { type.Config });
                        IURLDLPlugin plugin = o as IURLDLPlugin;
                        if (plugin != null)
                        {
                            IURLDLPlugin oldPlugin = ReplacePlugin(t, type.Replacing, plugin);
                            // A plugin loaded after the job manager gets it here; a new manager
                            // reaches every plugin through UpdateJobManagers below.
                            if (jobManager is IJobManager jm && plugin is IURLDLPluginExt ext)
                            {
                                ext.SetJobManager(jm);
                            }
                            var pInfo = plugin.Info;
                            // For performance reasons we keep a tag list of the currently loaded plugins
                            newTags.Add(pInfo.tag.ToLowerInvariant());
                            // The value is null when the plugin replaced nothing.
                            replacementMaps.Add(plugin, oldPlugin);
                            if (type.IsLite)
                            {
                                // loading a lite plugin
                                ignoreCount++;
                            }
                        }
                        else if (o is IDLManager)
                        {
                            IDLManager newMan = (IDLManager)o;
                            // Only a different instance counts as a change; the previous manager
                            // is kept so it can be told later that it was switched out.
                            if (jobManager != newMan)
                            {
                                oldManager = jobManager;
                                changed = true;
                                jobManager = newMan;
                                // upgraded job manager, so note it
                                if (type.Replacing != null)
                                {
                                    // A base manager without Replacing adds no tag, so
                                    // EnsurePlugin keeps asking for "jobman" until an upgraded
                                    // manager arrives.
                                    newTags.Add("jobman");
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(String.Format("Plugins: Caught exception {0} creating plugin {1}", e.Message, t.Name));
                    }
                }                
            }
            FixPluginOrder();
            if(changed)
            {
                // Plugins and listeners get the new manager before the old manager's
                // SwitchedManagers is called.
                UpdateJobManagers();
                if(oldManager != null)
                {
                    oldManager.SwitchedManagers();
                }
            }
            activePluginTags.AddRange(newTags);
            if(newTags.Count > 0)
            {
                // Fires only when a plugin or an upgraded manager produced a tag; the map pairs
                // each new plugin with the one it replaced, or with null.
                SendPluginsChanged(replacementMaps);
            }
        }

        private void FixPluginOrder()
        {
            thePlugins.Sort(pluginComparer);
        }

        private void UpdateJobManagers()
        {
            // When the manager is not an IJobManager, no plugin is updated, but JobManagerChanged
            // still fires.
            IJobManager jm = jobManager as IJobManager;
            if (jm != null)
            {
                foreach (IURLDLPlugin pl in thePlugins)
                {
                    IURLDLPluginExt ipl = pl as IURLDLPluginExt;
                    if (ipl != null)
                    {
                        ipl.SetJobManager(jm);
                    }
                }
            }
            SendJobManagerChanged();
        }

        private void SendJobManagerChanged()
        {
            if (JobManagerChanged != null)
            {
                JobManagerChanged(this, new NewJobManagerEventArgs(jobManager));
            }
        }

        private void SendPluginsChanged(Dictionary<IURLDLPlugin, IURLDLPlugin> changed)
        {
            if (PluginsChanged != null)
            {
                PluginChangedArgs c = new PluginChangedArgs(changed);
                PluginsChanged(this, c);
            }
        }

        internal IDLManager GetJobManager()
        {
            return jobManager;
        }



        /// <summary>
        /// Returns the live list, which later loads change through Insert, Remove and Sort.
        /// </summary>
        public List<IURLDLPlugin> GetPlugins() // NOT thread safe!
        {
            return thePlugins;
        }

        internal List<PluginInfo> GetPluginInfo()
        {
            List<PluginInfo> _plugins = new List<PluginInfo>();
            foreach (IURLDLPlugin p in thePlugins)
            {
                _plugins.Add(p.Info);
            }
            return _plugins;
        }

        internal void ResetCredentials()
        {
            foreach(IURLDLPlugin plug in thePlugins)
            {
                plug.ClearPersistedData();
            }
        }

        /// <summary>
        /// The new list is built completely before it replaces the field. For example, {"x": [p1,
        /// p2], "y": [p3]} gives three recognisers in the dictionary's enumeration order, followed
        /// by YTDLRecogniser.
        /// </summary>
        internal void SetRecognisers(Dictionary<string, List<URLPattern>> recos)
        {
            List<Recogniser> temp = new List<Recogniser>(recos.Count);
            foreach (var kvp in recos)
            {
                foreach(URLPattern pattern in kvp.Value)
                {
                    Recogniser r = new Recogniser(pattern.regex, kvp.Key, pattern.upgrade);
                    temp.Add(r);
                }
            }
            temp.Add(new YTDLRecogniser());
            urlRecognisers = temp;
        }

        public RecogniserDetails RecogniseURL(string url)
        {
            foreach (Recogniser r in urlRecognisers)
            {
                if (r.Knows(url))
                {
                    return r.Details;
                }
            }
            // Null means no recogniser knows the URL.
            return null;
        }

        /// <summary>
        /// Only iperror is checked; loadedFree travels with the exception so the catcher knows
        /// whether plugins were already loaded.
        /// </summary>
        private void ThrowForEntitlementErrors(Entitlements entitlements, bool loadedFree)
        {
            string ipSucks = entitlements.iperror;
            if (!string.IsNullOrEmpty(ipSucks))
            {
                string opMsg = String.Format("The URL was recognized but your account is currently active at a different ip address - {0}",
                    ipSucks);
                Trace.WriteLine(String.Format("Plugins: {0}, loaded free plugin: {1}", opMsg, loadedFree));
                throw new EntitlementException(opMsg, loadedFree);
            }
        }

        /// <summary>
        /// Returns true at once, without a server call, for a tag that is already loaded. Otherwise
        /// it asks the server and returns whether any entitlements came back. Loading happens
        /// before the error checks, so plugins delivered together with an iperror stay active.
        /// </summary>
        public bool EnsurePlugin(string tag, IJobUIManager uiManager)
        {
            if (activePluginTags.Contains(tag.ToLowerInvariant())) return true;
            if (!activePluginTags.Contains("jobman"))
            {
                // For example, "abc" becomes "abc,commonext,jobman", so the common extension and
                // an upgraded manager are requested in the same call.
                tag = tag + ",commonext,jobman";
            }
            var originalJobManager = GetJobManager();
            var entitlements = Server.AskForPlugins(tag, uiManager);
            // True when the server returned at least one entitlement list; the dictionary keys are
            // ignored and all the lists are flattened into one.
            bool loadedFree = !Common.IsContainerNullOrEmpty(entitlements.items);
            if (loadedFree)
            {
                List<Entitlement> lst = new List<Entitlement>();
                foreach (var kvp in entitlements.items)
                {
                    lst.AddRange(kvp.Value);
                }
                LoadEntitlements(lst.ToArray());
                List<Type> none = new List<Type>();
                // An empty basic-type list means only the queued entitlements are loaded.
                List<RemotePlugins.PluginType> plugTypes = rmp.LoadPending(none);
                PostPluginLoad(plugTypes);
            }
            ThrowForEntitlementErrors(entitlements, loadedFree);
            if (loadedFree && originalJobManager != GetJobManager())
            {
                // Signals that the load swapped the job manager out from under the caller.
                throw new NotForThisJobManagerException();
            }
            return loadedFree;
        }

        /// <summary>
        /// Applies newConfig to the shared AppConfig whatever the result. It returns false as soon
        /// as a tag allowed before the update has no HasUpgrade entry afterwards, and true when
        /// every earlier tag still has one.
        /// </summary>
        internal static bool HasSameEntitlements(LMAIConfig newConfig)
        {
            var ac = AppConfig.GetInstance();
            // take a copy of our current entitlements
            var ue = ac.UserAllowed;
            // update the configuration
            ac.Update(newConfig);
            var te = ac.UserAllowed;
            foreach(var tag in ue.TagArray)
            {
                if (!te.HasUpgrade(tag)) return false;
            }
            return true;
        }



        /// <summary>
        /// Carries the manager that was current when the event was raised.
        /// </summary>
        internal class NewJobManagerEventArgs : EventArgs
        {
            public NewJobManagerEventArgs(IDLManager manager)
            {
                JobManager = manager;
            }
            internal IDLManager JobManager { get; }
        }
    }

    class NotForThisJobManagerException : Exception
    {
        public NotForThisJobManagerException()
        {
        }
    }
}

using System;
using System.Collections.Generic;
using IURLDLPlugins;
using PluginManagement;
using UrlDL;

namespace RaltaDor
{
    /// <summary>
    /// Loads the plugin assemblies that the server grants and finds the request interceptor among
    /// their types.
    /// </summary>
    class Plugins
    {
        private RemotePlugins rmp = new RemotePlugins();

        /// <summary>
        /// Returns the first granted type implementing IRequestInterceptor, created with its
        /// config, or null (passthrough) when nothing is granted or none is an interceptor.
        /// </summary>
        internal IRequestInterceptor LoadPlugins(Entitlement[] entitlements)
        {
            if (Common.IsContainerNullOrEmpty(entitlements))
            {
                return null;
            }
            var exts = new List<RemotePlugins.Extension>(entitlements.Length);
            foreach (Entitlement e in entitlements)
            {
                exts.Add(new RemotePlugins.Extension(Convert.FromBase64String(e.data), e.config ?? string.Empty));
            }
            rmp.AddDeferredLoads(exts);
            foreach (RemotePlugins.PluginType pt in rmp.LoadPending(new List<Type>()))
            {
                if (typeof(IRequestInterceptor).IsAssignableFrom(pt.PlugType))
                {
                    return (IRequestInterceptor)Activator.CreateInstance(pt.PlugType, new Common.PluginConfig(pt.Config));
                }
            }
            return null;
        }
    }
}

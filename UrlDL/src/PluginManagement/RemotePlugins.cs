/*
 * Collects plugin types from two sources into PluginType records. InitialLoad reads the assemblies
 * in a folder once. AddDeferredLoads queues raw assembly bytes, which a later LoadPending loads.
 * The queue is locked because adding and draining may happen on different threads. Both paths go
 * through GetPluginTypes, which also links each type to the type it replaces, and both log and
 * skip an assembly that fails to load.
 */
using IURLDLPlugins;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace PluginManagement
{
    /// <summary>
    /// Finds the plugin types of plugin assemblies: those in the plugins folder, and those the
    /// server sends as bytes, which are queued and loaded on demand. A plugin type is public, not
    /// abstract, and has a constructor taking a Common.PluginConfig.
    /// </summary>
    class RemotePlugins
    {
        public class Extension
        {
            public Extension(byte[] data, string config)
            {
                Data = data;
                Config = config;
            }

            public byte[] Data { get; private set; }
            public string Config { get; private set; }
        }

        public class PluginType
        {
            public PluginType(Type plugType, Type replacing, bool isLite, string config)
            {
                PlugType = plugType;
                Replacing = replacing;
                IsLite = isLite;
                Config = config;
            }

            public Type PlugType { get; private set; }
            public Type Replacing { get; private set; }
            public bool IsLite { get; private set; }
            public string Config { get; private set; }
        }

        private List<Extension> pending = new List<Extension>();
        private HashSet<string> loadedData = new HashSet<string>();

        public List<PluginType> InitialLoad(string dir, List<Type> basicTypes)
        {
            // The built-in types come first, marked lite, replacing nothing and with an empty
            // config.
            List<PluginType> result = basicTypes.ConvertAll(t => new PluginType(t, null, true, String.Empty));
            if (Directory.Exists(dir))
            {
                // Each file is loaded in its own try, so one bad assembly loses only its own
                // types.
                foreach (string file in Directory.GetFiles(dir, "*.dll"))
                {
                    try
                    {
                        result.AddRange(GetPluginTypes(Assembly.LoadFrom(file), String.Empty));
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(Common.FormatException($"loading plugin assembly {file}", e));
                    }
                }
            }
            return result;
        }

        public void AddDeferredLoads(List<Extension> extensions)
        {
            lock (pending)
            {
                pending.AddRange(extensions);
            }
        }

        /// <summary>
        /// Loads each queued assembly, skipping data loaded before, and returns its plugin types
        /// followed by the extra types.
        /// </summary>
        public List<PluginType> LoadPending(List<Type> extra)
        {
            List<Extension> toLoad;
            lock (pending)
            {
                // Copies and clears the queue under the lock, then loads outside it. Adding is not
                // held up by slow loads, and each queued item is taken exactly once.
                toLoad = new List<Extension>(pending);
                pending.Clear();
            }

            var result = new List<PluginType>();
            foreach (Extension ext in toLoad)
            {
                try
                {
                    string hash;
                    using (var sha = SHA256.Create())
                    {
                        hash = Convert.ToBase64String(sha.ComputeHash(ext.Data));
                    }
                    // Deduplicates by a SHA-256 hash of the bytes across all calls: the same
                    // assembly queued twice loads once, and the second copy's config is ignored.
                    // The hash is recorded before loading, so bytes that fail to load are never
                    // tried again.
                    if (loadedData.Add(hash))
                    {
                        result.AddRange(GetPluginTypes(Assembly.Load(ext.Data), ext.Config));
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(Common.FormatException("loading a server plugin assembly", e));
                }
            }
            // Extra types are appended after all server plugins, not lite, with no replacement and
            // an empty config.
            result.AddRange(extra.ConvertAll(t => new PluginType(t, null, false, String.Empty)));
            return result;
        }

        private static List<PluginType> GetPluginTypes(Assembly asm, string config)
        {
            Type[] types = asm.GetTypes();
            var replacements = new Dictionary<Type, Type>();
            foreach (Type t in types)
            {
                // First pass: each extension type with a parameterless constructor is created only
                // to read its replacement pairs. A null list counts as empty, and a later pair for
                // the same upgrade type overwrites an earlier one.
                if (typeof(IPluginExtension).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                {
                    var ext = (IPluginExtension)Activator.CreateInstance(t);
                    foreach (TypeReplacement rep in ext.GetRelationships() ?? new List<TypeReplacement>())
                    {
                        replacements[rep.UpgradeType] = rep.ReplacedType;
                    }
                }
            }

            var result = new List<PluginType>();
            foreach (Type t in types)
            {
                if (t.IsPublic && !t.IsAbstract && t.GetConstructor(new[] { typeof(Common.PluginConfig) }) != null)
                {
                    Type replacing;
                    // Replacing stays null for a type with no pair. A pair saying B replaces A
                    // gives B's record Replacing = A.
                    replacements.TryGetValue(t, out replacing);
                    result.Add(new PluginType(t, replacing, false, config));
                }
            }
            Trace.WriteLine($"RemotePlugins: {asm.GetName().Name} has {result.Count} plugin types");
            return result;
        }
    }
}

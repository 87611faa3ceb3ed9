/*
 * Keeps a name-to-object settings map that is loaded from and saved to a deflate-compressed file
 * in the startup directory. The file holds two lines: a Base64 HMAC-SHA256 of the JSON, then the
 * JSON itself. Load accepts the map only if the recomputed HMAC matches. The constructor loads the
 * file and then publishes itself as the instance GetInstance returns, so GetInstance gives null
 * until one is built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

using Newtonsoft.Json;
using IURLDLPlugins;

namespace UrlDL
{
    class Settings
    {
        public const string WINDOW_WIDTH = "MainWindowWidth";
        public const string WINDOW_HEIGHT = "MainWindowHeight";
        public const string SHOW_PASSWORD = "ShowPassword";
        public const string SAVE_CREDENTIALS = "SaveCredentials";
        public const string LOCAL_CONFIG_VERSION = "LocalConfigVer";
        /// <summary>
        /// Set by the last constructor call; a later construction replaces it.
        /// </summary>
        static Settings instance;
        const string SETTINGS_FILE = "browsesettings.psi";
        string appStartupPath;
        Dictionary<string, object> settingsMap;

        public Settings(string startupPath)
        {
            appStartupPath = startupPath;
            settingsMap = new Dictionary<string, object>();
            LoadSettings();
            instance = this;
        }

        public T Get<T>( string name )
        {
            return Get<T>( name, default(T) );
        }

        /// <summary>
        /// Tries a direct cast, then Convert.ChangeType, then Enum.ToObject for enum targets, and
        /// rethrows the ChangeType error otherwise. For example, a width that Newtonsoft read back
        /// from JSON as a long reaches an int request through ChangeType.
        /// </summary>
        public T Get<T>(string name, T valIfNotFound)
        {
            object value = null;
            if (settingsMap.TryGetValue(name, out value))
            {
                try
                {
                    return (T)value;
                }
                catch (Exception)
                {
                    try
                    {
                        return (T)Convert.ChangeType(value, typeof(T));
                    }
                    catch (Exception)
                    {
                        var ty = typeof(T);
                        if(ty.IsEnum)
                        {
                            return (T)Enum.ToObject(ty, value);
                        }
                        throw;
                    }
                }
            }
            else
            {
                return valIfNotFound;
            }
        }

        /// <summary>
        /// Only changes the in-memory map; nothing reaches disk until Save.
        /// </summary>
        public void Set<T>(string name, T value)
        {
            settingsMap[name] = value;
        }

        public void Remove(string name)
        {
            settingsMap.Remove(name);
        }

        /// <summary>
        /// The same key signs in Save and checks in LoadSettings, so changing it makes existing
        /// files fail the check.
        /// </summary>
        static byte[] GetSerialisationKey()
        {
            //placeholder key, replace with the real 32-byte key.
            return new byte[] {
                    0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                    0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                    0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                    0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        }

        /// <summary>
        /// A missing file is ignored silently; any other failure is logged. Either way the map
        /// stays empty, as the constructor set it, and a hash mismatch also leaves it empty without
        /// logging.
        /// </summary>
        void LoadSettings()
        {
            string settingsFile = Path.Combine(appStartupPath, SETTINGS_FILE);
            byte[] keyBytes = GetSerialisationKey();
            try
            {
                string hash, json;
                using (var input = File.OpenRead(settingsFile))
                {
                    using (Stream decompress = new DeflateStream(input, CompressionMode.Decompress))
                    {
                        using (StreamReader sr = new StreamReader(decompress, Encoding.UTF8))
                        {
                            // Hash first and JSON second, matching Save; the serialized JSON has
                            // no line breaks, so it fits on one line.
                            hash = sr.ReadLine();
                            json = sr.ReadLine();
                        }
                    }
                }
                using (var hashfunc = new HMACSHA256(keyBytes))
                {
                    byte[] jsonbytes = Encoding.UTF8.GetBytes(json);
                    var computedhash = Convert.ToBase64String( hashfunc.ComputeHash(jsonbytes) );
                    if(hash == computedhash)
                    {
                        JsonSerializerSettings serSettings = new JsonSerializerSettings();
                        // None stops the file from naming types for the deserializer to create.
                        serSettings.TypeNameHandling = TypeNameHandling.None;
                        settingsMap = Common.ParseJSonText<Dictionary<string, object>>(json, serSettings);
                    }
                }
            }
            catch (FileNotFoundException)
            {
                //file doesn't exist, no problem.
            }
            catch (Exception excp)
            {
                Trace.WriteLine($"Settings: Caught exception deserialising settings - {excp.Message}");
            }
        }

        public void Save()
        {
            // An empty map is not written, so removing every setting leaves the previous file as
            // it was.
            if (settingsMap.Count == 0)
            {
                return;
            }
            string settingsFile = Path.Combine(appStartupPath, SETTINGS_FILE);
            try
            {
                JsonSerializerSettings serSettings = new JsonSerializerSettings();
                // Auto writes type names only where a value's runtime type differs from its
                // declared type.
                serSettings.TypeNameHandling = TypeNameHandling.Auto;
                string json = JsonConvert.SerializeObject(settingsMap, serSettings);

                byte[] hashbytes;
                using (var hashfunc = new HMACSHA256(GetSerialisationKey()))
                {
                    byte[] jsonbytes = Encoding.UTF8.GetBytes(json);
                    // The HMAC covers the exact UTF-8 bytes of the JSON line written below, which
                    // LoadSettings recomputes.
                    hashbytes = hashfunc.ComputeHash(jsonbytes);
                }

                // Create truncates, so a shorter new payload leaves no old trailing bytes.
                using (var output = File.Create(settingsFile))
                {
                    using (Stream compress = new DeflateStream(output, CompressionLevel.Fastest))
                    {
                        using (StreamWriter sw = new StreamWriter(compress, Encoding.UTF8))
                        {
                            sw.WriteLine(Convert.ToBase64String(hashbytes));
                            sw.WriteLine(json);
                        }
                    }
                }
            }
            catch (Exception excp)
            {
                // Save failures are logged, not thrown, so the caller can't tell whether the file
                // was written.
                Trace.WriteLine("Settings: " + Common.FormatException( "serializing settings", excp));
            }
        }

        public static Settings GetInstance()
        {
            return instance;
        }
    }
}

/*
 * Keeps one process-wide map of named option values, keyed by the string constants declared here,
 * and gives typed access to it. Load must run before any other call, since every other method
 * locks on the map and would fail while it is null. Get casts a stored value to the requested type
 * and falls back to conversion when the runtime type differs. GetSettingToSave copies the map and
 * drops every key starting with TEMP_, so the TEMP_ constants name runtime-only state left out of
 * what is saved.
 */
using System;
using System.Collections.Generic;

namespace IURLDLPlugins {
    public static class Settings {
        public const string AUTO_QUALITY = "AUTO_QUALITY";
        public const string DO_TS_OUTPUT = "DO_TS_OUTPUT";
        public const string ADD_METADATA = "ADD_MP4_METADATA";
        public const string EXTRACT_SUBTITLES = "EXTRACT_SUBTITlES";
        public const string DOWNLOAD_DUPLICATES = "DOWNLOAD_DUPLICATES";
        public const string DOWNLOAD_THUMBNAILS = "DOWNLOAD_THUMBNAILS";
        public const string QUIT_AT_RETRY_LIMIT = "QUIT_AT_RETRY_LIMIT";
        public const string IMPRECISE_TRIMS = "IMPRECISE_TRIMS";

        // Plugins shouldn't adjust these values.
        public const string TEMP_BUILD_VER = "TEMP_BUILD_VER";
        public const string TEMP_LAUNCHER_FILE = "TEMP_LAUNCHER_FILE";
        public const string TEMP_LAUNCHER_HINST = "TEMP_LAUNCHER_HINST";
        public const string TEMP_CODE_DIR = "TEMP_CODE_DIR";
        public const string TEMP_HELP_DIR = "TEMP_HELP_DIR";
        public const string TEMP_PLUGINS_DIR = "TEMP_PLUGINS_DIR";
        public const string TEMP_IS_UPGRADED_APP = "TEMP_IS_UPGRADED_APP";
        public const string TEMP_IS_CONSOLE = "TEMP_IS_CONSOLE";
        public const string TEMP_EXITING_EVENT = "TEMP_EXITING_EVENT";
        public const string TEMP_PLUGIN_UI_SERVICES = "TEMP_PLUGIN_UI_SERVICES";
        public const string TEMP_DEPS_DIR = "TEMP_DEPS_DIR";
        public const string TEMP_TLS_STATUS = "TEMP_TLS_STATUS";

        public const string BEST_QUALITY_VALUE = "Best";

        public const string SERIES_FILENAME_FORMAT = "SERIES_FILENAME_FORMAT";
        public const string SERIES_EP_FORMAT = "{Episode}";
        public const string SERIES_SHOW_FORMAT = "{Series}";
        public const string SERIES_AIRDATE_FORMAT = "{Airdate}";
        public const string SERIES_COMPANY_FORMAT = "{Company}";
        public const string SERIES_EPID_FORMAT = "{EpID}";
        public const string SERIES_EPNUM_FORMAT = "{EpNum}";
        public const string SERIES_SERNUM_FORMAT = "{SerNum}";

        /// <summary>
        /// Load stores the caller's dictionary itself, not a copy, so the lock only orders access
        /// made through this class.
        /// </summary>
        static Dictionary<string, object> settingsMap;

        public static void Load(Dictionary<string, object> options) {
            settingsMap = options;
        }

        /// <summary>
        /// A missing key yields default(T): null, 0, false, or NO_ANSWER for the enums below.
        /// </summary>
        public static T Get<T>(string name) {
            return Get(name, default(T));
        }

        public static T Get<T>(string name, T valIfNotFound) {
            bool found = false;
            object val = null;
            lock (settingsMap) {
                found = settingsMap.TryGetValue(name, out val);
            }
            if (found) {
                try {
                    // Unboxing needs the exact type, so a boxed long asked for as int throws here
                    // and falls through to the conversion below.
                    return (T)val;
                } catch (Exception) {
                    // Maybe it's just that the value came down from Javascript as an int, or a string,
                    // or the value is an enum, etc.

                    Type destType = typeof(T);
                    try {
                        // Handles values such as long 5 or string "5" requested as int, which both
                        // become 5.
                        return (T)Convert.ChangeType(val, destType);
                    } catch (Exception) {
                        // Converting to an enum type through ChangeType throws, so an integral
                        // value is mapped with Enum.ToObject; a stored 1 read as
                        // DownloadDuplicateAnswer gives ALWAYS_YES.
                        if (destType.IsEnum) {
                            return (T)Enum.ToObject(destType, val);
                        } else {
                            // Rethrows the ChangeType failure when the target is not an enum.
                            throw;
                        }
                    }
                }
            } else {
                return valIfNotFound;
            }
        }

        public static void Set<T>(string name, T value) {
            lock (settingsMap) {
                settingsMap[name] = value;
            }
        }

        public static void RemoveSetting(string name) {
            lock (settingsMap) {
                settingsMap.Remove(name);
            }
        }

        public static Dictionary<string, object> GetSettingToSave() {
            Dictionary<string, object> result;
            lock (settingsMap) {
                // Copying under the lock lets the filtering below run without holding it.
                result = new(settingsMap);
            }
            // Keys are snapshotted because removing entries while enumerating the dictionary's own
            // Keys would throw.
            List<string> keyList = new(result.Keys);
            foreach (string key in keyList) {
                if (key.StartsWith("TEMP_")) {
                    result.Remove(key);
                }
            }
            return result;
        }

        /// <summary>
        /// NO_ANSWER is zero, so a missing setting read through Get&lt;T&gt;(name) returns it.
        /// </summary>
        public enum DownloadDuplicateAnswer : byte {
            NO_ANSWER = 0,
            ALWAYS_YES,
            ALWAYS_NO
        };

        public enum GenericAnswer : byte {
            NO_ANSWER = 0,
            ALWAYS_YES,
            ALWAYS_NO
        };
    }
}

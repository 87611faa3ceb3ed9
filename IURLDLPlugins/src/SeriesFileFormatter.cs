/*
 * Builds file names by substituting placeholder tokens into a stored format string, then turning
 * any run of characters such as path separators, wildcards, quotes, angle brackets or control
 * codes into one underscore.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace IURLDLPlugins {
    public class SeriesFileFormatter {
        private string format;
        private Regex invalidCharReplacement;

        public SeriesFileFormatter(string formatString) {
            StringBuilder sb = new(64);
            sb.Append(@"\\/:?|*""<>");
            for (int i = 0; i < 32; i++) {
                sb.Append(Convert.ToChar(i));
            }
            invalidCharReplacement = new Regex(string.Format("[{0}]+", sb.ToString()));
            ResetFormat(formatString);
        }

        public SeriesFileFormatter ResetFormat(string formatString) {
            format = formatString;

            return this;
        }

        public string FormatFileName(Dictionary<string, string> replacements) {
            StringBuilder sb = new(format);
            foreach (KeyValuePair<string, string> kvp in replacements) {
                // Pairs are applied in dictionary order, so a value that contains a later key gets
                // replaced too.
                sb.Replace(kvp.Key, kvp.Value);
            }

            // Because of the + in the pattern, "a<>b:c" becomes "a_b_c".
            return invalidCharReplacement.Replace(sb.ToString(), "_");
        }
    }
}

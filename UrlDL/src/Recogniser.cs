/*
 * Matches URLs against a regular expression and carries the tag and upgrade flag supplied with it.
 */
using System.Text.RegularExpressions;

namespace UrlDL
{
    class Recogniser
    {
        private Regex regex;

        /// <summary>
        /// Leaves the regex and Details unset, so a subclass using this needs its own Knows and
        /// Details.
        /// </summary>
        protected Recogniser()
        {

        }

        public Recogniser(string regexPattern, string tag, bool upgrade)
        {
            this.regex = new Regex(regexPattern);
            this.Details = new RecogniserDetails(tag, upgrade);
        }

        public virtual bool Knows(string url)
        {
            return this.regex.IsMatch(url);
        }

        public virtual RecogniserDetails Details { get; private set; }
    }
}

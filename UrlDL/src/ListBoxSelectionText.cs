/*
 * Immutable name/value pair: the constructor sets both strings, and afterwards they are only
 * readable.
 */
using System.Windows.Forms;

namespace UrlDL
{
    class ListBoxSelectionText
    {
        public string Name { get; private set; }
        public string Value { get; private set; }

        public ListBoxSelectionText(string n, string v)
        {
            Name = n;
            Value = v;
        }
    }
}

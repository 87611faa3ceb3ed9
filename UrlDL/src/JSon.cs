/*
 * Holds a plugin upgrade offer. ToString prints the name and a two-decimal pound price, so "X" at
 * 4.5 gives "X - £4.50".
 */
using Newtonsoft.Json.Linq;

namespace UrlDL
{
    public static class JSon
    {
        public class PluginUpgrade
        {
            public string name;
            public string option;
            public float price;

            public PluginUpgrade()
            {
            }

            public override string ToString()
            {
                return $"{name} - £{price:F2}";
            }

        }
    }
}

/*
 * Holds one shared string constant used as a header name.
 */
namespace ConnProxy
{
    internal static class Headers
    {
        internal const string ORIG_URL = "X_ORIG_URL";
    }
}

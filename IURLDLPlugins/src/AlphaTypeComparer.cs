/*
 * Orders items alphabetically by the name of each item's runtime type, caching every item's name
 * until Reset clears the cache.
 */
using System;
using System.Collections.Generic;

namespace IURLDLPlugins
{
    public class AlphaTypeComparer<T> : IComparer<T>
    {
        Dictionary<T, string> typeNames;

        public AlphaTypeComparer()
        {
            typeNames = new Dictionary<T, string>();
        }

        public int Compare(T one, T two)
        {
            var oneName = GetTypeName(one);
            var twoName = GetTypeName(two);
            // Comparison is culture-sensitive; an item of type Alpha sorts before one of type
            // Beta.
            return oneName.CompareTo(twoName);
        }

        private string GetTypeName(T item)
        {
            // The item itself is the cache key, so a null item throws, and cached items stay
            // referenced until Reset.
            if (!typeNames.TryGetValue(item, out var name))
            {
                name = item.GetType().Name;
                typeNames.Add(item, name);
            }

            return name;
        }

        public void Reset()
        {
            typeNames.Clear();
        }
    }
}

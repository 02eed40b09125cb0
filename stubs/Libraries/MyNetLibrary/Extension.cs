// Stand-in for MyNetLibrary, an outside library that is not served by any registry.
// Only what this project uses: Clone() on a sequence of cloneable items.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MyNetLibrary.Extension
{
    public static class Extension
    {
        /// <summary>
        /// A copy of each item, made by the item's own Clone.
        /// </summary>
        public static IEnumerable<T> Clone<T>(this IEnumerable<T> source) where T : ICloneable
        {
            return source.Select(item => (T)item.Clone());
        }
    }
}

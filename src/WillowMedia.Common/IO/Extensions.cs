using System.Collections.Generic;
using System.Linq;

namespace WillowMedia.Common.IO
{
    public static class Extensions
    {
        /// <summary>
        /// True when the string is null or "".
        /// </summary>
        public static bool IsEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// True when the sequence is null or holds no items.
        /// </summary>
        public static bool IsEmpty<T>(this IEnumerable<T> items)
        {
            return items == null || items.Any() == false;
        }

        /// <summary>
        /// Removes and returns the first item of the list, or the default value when it is empty.
        /// </summary>
        public static T PopFirstOrDefault<T>(this IList<T> items)
        {
            if (items.IsEmpty())
            {
                return default;
            }

            var first = items[0];
            items.RemoveAt(0);
            return first;
        }

        /// <summary>
        /// The FileInfo of a path, or null when the path is null or empty.
        /// </summary>
        public static System.IO.FileInfo FileInfo(this string path)
        {
            return path.IsEmpty() ? null : new System.IO.FileInfo(path);
        }
    }
}

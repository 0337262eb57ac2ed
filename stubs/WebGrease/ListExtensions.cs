// Stand-in for WebGrease (the CSS/JS optimizer of ASP.NET's bundling), which is not served here:
// only its ForEach extension, which the web app's controllers call on sequences.
using System;
using System.Collections.Generic;

namespace WebGrease.Css.Extensions
{
    public static class ListExtensions
    {
        /// <summary>Runs the action on each item, in order.</summary>
        public static void ForEach<T>(this IEnumerable<T> list, Action<T> action)
        {
            if (list == null || action == null)
                return;
            foreach (var item in list)
                action(item);
        }
    }
}

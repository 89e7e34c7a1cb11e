using System;
using System.Collections.Generic;
using System.Linq;

namespace SeldaTra.Content;

internal static class NamedList
{
    /// <summary>
    /// Adds each item whose name is in neither list yet; every other item is handed to onSkipped.
    /// </summary>
    public static void AddMissing<T>(List<T> list, IEnumerable<T> items, Func<T, string> nameOf, Action<T> onSkipped, List<T> otherList = null)
    {
        var names = new HashSet<string>(list.Concat(otherList ?? Enumerable.Empty<T>()).Where(i => i != null).Select(nameOf));
        foreach (var item in items)
        {
            if (names.Add(nameOf(item))) list.Add(item);
            else onSkipped?.Invoke(item);
        }
    }
}

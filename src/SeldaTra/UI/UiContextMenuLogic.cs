using System.Collections.Generic;
using UnityEngine;

namespace SeldaTra.UI
{
    /// <summary>Reine UI-Logik des Kontextmenüs: keine Unity-Objekte, ohne Grafik testbar.</summary>
    internal static class UiContextMenuLogic
    {
        /// <summary>
        /// Returns -1 when the list is empty or every item is disabled.
        /// </summary>
        public static int FirstEnabled(IReadOnlyList<UiMenuItem> items) => NextEnabled(items, -1, 1);

        /// <summary>
        /// Only the sign of direction counts, and zero steps forward. There is no wrap-around: past
        /// the last enabled item the current index is kept. An index outside the list, such as -1
        /// for no selection, jumps to the first enabled item.
        /// </summary>
        public static int Step(IReadOnlyList<UiMenuItem> items, int current, int direction)
        {
            if (current < 0 || current >= items.Count) return FirstEnabled(items);
            var next = NextEnabled(items, current, direction < 0 ? -1 : 1);
            return next < 0 ? current : next;
        }

        /// <summary>
        /// A disabled or out-of-range index gives -1, so hovering a disabled row clears the
        /// highlight.
        /// </summary>
        public static int Hover(IReadOnlyList<UiMenuItem> items, int index)
        {
            return CanPick(items, index) ? index : -1;
        }

        public static bool CanPick(IReadOnlyList<UiMenuItem> items, int index)
        {
            return index >= 0 && index < items.Count && items[index].Enabled;
        }

        /// <summary>
        /// Example with the default style, widest caption 100 and 3 rows: width is max(160, 100 +
        /// 20) = 160, height is 3 * 26 + 12 = 90.
        /// </summary>
        public static Vector2 Size(UiMenuStyle style, int rows, float widestCaption)
        {
            return new Vector2(Mathf.Max(style.MinWidth, widestCaption + 2f * style.PaddingX),
                rows * style.RowHeight + 2f * style.PaddingY);
        }

        /// <summary>Linke obere Ecke an <paramref name="point"/>, in den Bereich geschoben.</summary>
        public static Vector2 TopLeftAt(Rect area, Vector2 point, Vector2 size)
        {
            return Clamp(area, point, size);
        }

        /// <summary>Linke obere Ecke rechts vom <paramref name="anchor"/>, links davon wenn der rechte Rand zu nah ist.</summary>
        public static Vector2 TopLeftBeside(Rect area, Rect anchor, Vector2 size)
        {
            // Example: area.xMax 1920, anchor.xMax 1800, width 200. Since 2000 > 1920 the menu
            // opens at anchor.xMin - 200.
            var x = anchor.xMax + size.x > area.xMax ? anchor.xMin - size.x : anchor.xMax;
            return Clamp(area, new Vector2(x, anchor.yMax), size);
        }

        private static Vector2 Clamp(Rect area, Vector2 topLeft, Vector2 size)
        {
            // Rand gewinnt: ist das Menü größer als der Bereich, haengt es eben über die Unterkante hinaus
            // statt oben abgeschnitten zu werden.
            var x = Mathf.Max(Mathf.Min(topLeft.x, area.xMax - size.x), area.xMin);
            var y = Mathf.Min(Mathf.Max(topLeft.y, area.yMin + size.y), area.yMax);
            return new Vector2(x, y);
        }

        private static int NextEnabled(IReadOnlyList<UiMenuItem> items, int from, int direction)
        {
            for (var i = from + direction; i >= 0 && i < items.Count; i += direction)
                if (items[i].Enabled) return i;
            return -1;
        }
    }
}

/*
 * Data for a context menu. UiMenuItem is an immutable entry holding a caption, an action and an
 * enabled flag. UiMenuStyle holds mutable colours and metrics, whose row height, minimum width and
 * padding drive the menu's size.
 */
using System;
using UnityEngine;

namespace SeldaTra.UI
{
    internal readonly struct UiMenuItem
    {
        public string Caption { get; }
        public Action Action { get; }
        public bool Enabled { get; }

        public UiMenuItem(string caption, Action action, bool enabled = true)
        {
            Caption = caption;
            Action = action;
            Enabled = enabled;
        }
    }

    /// <summary>Aussehen des Kontextmenüs.</summary>
    internal sealed class UiMenuStyle
    {
        /// <summary>
        /// Returns a new instance on each access, so changing fields of one default style leaves
        /// later defaults unchanged.
        /// </summary>
        public static UiMenuStyle Default => new UiMenuStyle();

        public Color BackgroundColor = new Color(0f, 0f, 0f, 0.92f);
        public Sprite Background;
        public Color TextColor = Color.white;
        public Color DisabledTextColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        public Color HighlightColor = new Color(1f, 1f, 1f, 0.18f);
        public int FontSize = 16;
        public float RowHeight = 26f;
        public float MinWidth = 160f;
        public float PaddingX = 10f;
        public float PaddingY = 6f;
    }
}

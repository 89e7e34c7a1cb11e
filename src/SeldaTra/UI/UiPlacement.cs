/*
 * Describes where a RectTransform sits in its parent through anchors, pivot, offset and an
 * optional size. The factories cover centred, point-anchored, stretched and between-anchors
 * layouts. ApplyTo writes these values onto a RectTransform.
 */
using UnityEngine;

namespace SeldaTra.UI
{
    /// <summary>
    /// Wo ein UI-Element in seiner Eltern-Fläche liegt.
    /// </summary>
    internal readonly struct UiPlacement
    {
        public Vector2 AnchorMin { get; }
        public Vector2 AnchorMax { get; }
        public Vector2 Pivot { get; }
        public Vector2 Offset { get; }

        /// <summary>Ohne Wert bleibt die Größe, die das Element an sich hat.</summary>
        public Vector2? Size { get; }

        private UiPlacement(Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 offset, Vector2? size)
        {
            AnchorMin = anchorMin;
            AnchorMax = anchorMax;
            Pivot = pivot;
            Offset = offset;
            Size = size;
        }

        private static readonly Vector2 Middle = new Vector2(0.5f, 0.5f);

        public static UiPlacement Center(Vector2 size, Vector2 offset = default) => new UiPlacement(Middle, Middle, Middle, offset, size);

        /// <summary>Punktanker mit wählbarem Pivot.</summary>
        public static UiPlacement At(Vector2 anchor, Vector2 size, Vector2 offset = default, Vector2? pivot = null)
        {
            return new UiPlacement(anchor, anchor, pivot ?? Middle, offset, size);
        }

        /// <summary>
        /// Über die ganze Eltern-Fläche, mit Rand am jeweiligen Rand.
        /// </summary>
        public static UiPlacement Stretch(float left = 0f, float top = 0f, float right = 0f, float bottom = 0f)
        {
            // With full-parent anchors and a centre pivot, sizeDelta is the negative sum of
            // opposite margins, and the offset shifts the centre by half their difference. For
            // example, left 10 and right 30 give a width delta of -40 and an x offset of -10, so
            // the rect spans from 10 to the parent width minus 30.
            return new UiPlacement(Vector2.zero, Vector2.one, Middle,
                new Vector2((left - right) / 2f, (bottom - top) / 2f),
                new Vector2(-(left + right), -(top + bottom)));
        }

        /// <summary>Zwischen zwei Ankerpunkten.</summary>
        public static UiPlacement Between(Vector2 anchorMin, Vector2 anchorMax, Vector2 offset = default, Vector2? size = null)
        {
            return new UiPlacement(anchorMin, anchorMax, Middle, offset, size);
        }

        public void ApplyTo(RectTransform rect)
        {
            rect.anchorMin = AnchorMin;
            rect.anchorMax = AnchorMax;
            rect.pivot = Pivot;
            rect.anchoredPosition = Offset;
            // Without a Size, sizeDelta keeps its previous value relative to the new anchors.
            if (Size.HasValue) rect.sizeDelta = Size.Value;
        }
    }
}

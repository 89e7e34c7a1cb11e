/*
 * Makes a screen-space UI element draggable with the mouse. At drag start it stores the offset
 * between the element and the pointer. Each drag event moves the element to the pointer plus that
 * offset, then shifts it back so its corners stay within the screen.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace SeldaTra.UI
{
    /// <summary>Macht sein UI-Element per Maus verschiebbar.</summary>
    internal sealed class UiDragWindow : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        private readonly Vector3[] _corners = new Vector3[4];
        private Vector3 _grabOffset;

        /// <summary>
        /// The stored offset keeps the grabbed point under the cursor, so the pivot doesn't jump to
        /// the pointer.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData) => _grabOffset = transform.position - (Vector3)eventData.position;

        public void OnDrag(PointerEventData eventData)
        {
            transform.position = (Vector3)eventData.position + _grabOffset;
            KeepOnScreen();
        }

        private void KeepOnScreen()
        {
            // Screen-Space-Overlay: PointerEventData.position ist direkt Screen-Pixel (keine Kamera nötig).
            var rect = (RectTransform)transform;
            rect.GetWorldCorners(_corners);
            var min = _corners[0]; // unten links
            var max = _corners[2]; // oben rechts
            // For example, a bottom-left corner at x = -12 gives a correction of +12. The left and
            // bottom edges are checked first, so an element larger than the screen ends up aligned
            // to them.
            var correction = new Vector3(
                min.x < 0 ? -min.x : max.x > Screen.width ? Screen.width - max.x : 0f,
                min.y < 0 ? -min.y : max.y > Screen.height ? Screen.height - max.y : 0f, 0f);
            transform.position += correction;
        }
    }
}

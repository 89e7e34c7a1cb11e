/*
 * Creates or restyles the wooden frame panel. CreateWood makes a GameObject with an Image, styles
 * it through StyleWood, applies the placement and optionally adds UiDragWindow. StyleWood alone
 * restyles an existing panel.
 */
using SeldaTra.Assets;
using UnityEngine;
using UnityEngine.UI;

namespace SeldaTra.UI
{
    /// <summary>Der Valheim-Holzrahmen: geslicetes <c>woodpanel_trophys</c> mit dem Material <c>litpanel</c>.</summary>
    internal static class UiPanel
    {
        /// <summary>Holzrahmen-Panel; mit <paramref name="draggable"/> per Maus ziehbar (<see cref="UiDragWindow"/>).</summary>
        public static RectTransform CreateWood(Transform parent, UiPlacement placement, bool draggable = false)
        {
            var holder = new GameObject("WoodPanel", typeof(RectTransform), typeof(Image));
            holder.transform.SetParent(parent, false);
            var panel = (RectTransform)holder.transform;

            StyleWood(panel);

            placement.ApplyTo(panel);

            if (draggable) holder.AddComponent<UiDragWindow>();

            return panel;
        }

        /// <summary>Uebersteuert ein fertiges Panel (altes Bundle, eigenes Prefab).</summary>
        public static void StyleWood(RectTransform panel)
        {
            var frame = panel.GetComponent<Image>();
            // An existing Image is reused, so a panel from a prefab keeps its component. An Image
            // is only added when none is present.
            if (frame == null) frame = panel.gameObject.AddComponent<Image>();
            frame.sprite = UiSprites.Get("woodpanel_trophys");
            frame.type = Image.Type.Sliced;

            // The multiplier follows the scene, so the sliced border scales with 2 in the main
            // menu and 1 in the game.
            frame.pixelsPerUnitMultiplier = UiScene.SlicedPixelsPerUnit;
            frame.material = AssetLookup.Find<Material>("litpanel");
            frame.color = Color.white;

            panel.gameObject.layer = UiRoot.UiLayer;
        }
    }
}

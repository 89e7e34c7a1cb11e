/*
 * Builds uGUI buttons with the menu look. Create makes a default button, parents and places it,
 * styles it through Style, sets its caption and wires the click. Style can also be run on an
 * existing button: it sets the sliced button sprite, makes sure the button has one ButtonSfx with
 * the click sound and no select sound, applies the theme colours and styles the caption.
 */
using SeldaTra.Assets;
using UnityEngine;
using UnityEngine.UI;

namespace SeldaTra.UI
{
    internal static class UiButton
    {
        public static Button Create(
            Transform parent,
            string label,
            UiPlacement placement,
            System.Action onClick = null,
            UiTextStyle? text = null)
        {
            GameObject go = DefaultControls.CreateButton(new DefaultControls.Resources
            {
                standard = UiSprites.Get("button")
            });
            // False keeps the new button's local layout instead of its world position, so the
            // placement applies in parent space.
            go.transform.SetParent(parent, false);
            placement.ApplyTo((RectTransform)go.transform);

            Button button = go.GetComponent<Button>();
            Style(button, text);

            Text caption = go.GetComponentInChildren<Text>(true);
            if (caption != null)
                caption.text = label;

            if (onClick != null)
                button.onClick.AddListener(() => onClick());

            return button;
        }

        /// <summary>
        /// Reapplies the menu look to a button that already has a label.
        /// </summary>
        public static void Style(Button button, UiTextStyle? text = null)
        {
            GameObject go = button.gameObject;

            Image image = go.GetComponent<Image>();
            if (image != null)
            {
                image.sprite = UiSprites.Get("button");
                image.type = Image.Type.Sliced;
                image.pixelsPerUnitMultiplier = UiScene.SlicedPixelsPerUnit;
                button.image = image;
            }

            ButtonSfx sfx = go.GetComponent<ButtonSfx>();
            // An existing ButtonSfx is reused, so calling Style again does not stack sound
            // components.
            if (sfx == null)
                sfx = go.AddComponent<ButtonSfx>();

            sfx.m_sfxPrefab = AssetLookup.Find<GameObject>("sfx_gui_button");
            sfx.m_selectSfxPrefab = null;

            button.colors = UiTheme.ButtonColors;

            Text caption = go.GetComponentInChildren<Text>(true);
            if (caption != null)
                UiText.Style(caption, text ?? UiTextStyle.Button);
        }
    }
}

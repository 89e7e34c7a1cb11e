/*
 * Builds input fields with Unity's default-control factory and restyles them with the text_field
 * frame, a text style and inset text areas. Create builds, places and styles a new field. Style
 * can also be applied on its own to a field that already exists, such as one from a prefab.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SeldaTra.UI
{
    /// <summary>Textfeld mit Valheim-Rahmen und UI-Schrift.</summary>
    internal static class UiInput
    {
        /// <summary>
        /// Keeps the typed text and the placeholder inside the frame border: 10 in from the left
        /// and right, 4.5 up from the bottom and 5.5 down from the top.
        /// </summary>
        private static readonly Vector2 TextInsetMin = new Vector2(10f, 4.5f);
        private static readonly Vector2 TextInsetMax = new Vector2(-10f, -5.5f);

        public static UiTextStyle DefaultText => new UiTextStyle(UiTheme.Fonts.Body, 16, Color.white, true, TextAnchor.UpperLeft, null);

        /// <summary><paramref name="placement"/> ist Lage und Größe des Feldes.</summary>
        public static InputField Create(Transform parent, UiPlacement placement, string placeholder = null,
            InputField.ContentType contentType = InputField.ContentType.Standard, UiTextStyle? text = null)
        {
            var go = DefaultControls.CreateInputField(new DefaultControls.Resources { inputField = UiSprites.Get("text_field") });
            go.transform.SetParent(parent, false);
            placement.ApplyTo((RectTransform)go.transform);
            var field = go.GetComponent<InputField>();
            // Styling runs before contentType is set.
            Style(field, text);
            field.contentType = contentType;

            // The placeholder text is only replaced when one is passed and the placeholder is a
            // Text. Otherwise the factory's default stays.
            if (!string.IsNullOrEmpty(placeholder) && field.placeholder is Text placeholderText) placeholderText.text = placeholder;
            return field;
        }

        /// <summary>Uebersteuert ein fertiges Textfeld (Create / eigenes Prefab).</summary>
        public static void Style(InputField field, UiTextStyle? text = null)
        {
            // Without an explicit style, DefaultText is used. It is built anew on each access.
            var style = text ?? DefaultText;

            // Rahmenmaß wie UiScene.SlicedPixelsPerUnit vorgibt.
            if (field.targetGraphic is Image frame)
            {
                frame.sprite = UiSprites.Get("text_field");
                frame.color = Color.white;
                frame.pixelsPerUnitMultiplier = UiScene.SlicedPixelsPerUnit;
            }

            if (field.textComponent != null)
            {
                UiText.Style(field.textComponent, style);
                Inset(field.textComponent.rectTransform);
            }

            if (field.placeholder is Text placeholderText)
            {
                // The placeholder takes the font and size from the style but is always grey. A
                // null font leaves the current font in place.
                if (style.Font != null) placeholderText.font = style.Font;
                placeholderText.fontSize = style.Size;
                placeholderText.color = Color.grey;
                Inset(placeholderText.rectTransform);
            }
        }

        private static void Inset(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = TextInsetMin;
            rect.offsetMax = TextInsetMax;
        }
    }
}

/*
 * Builds a masked scroll list from plain GameObjects. The root carries an Image, a Mask and a
 * ScrollRect, and holds a transparent stretched viewport. Inside the viewport, a content object
 * uses a vertical layout group and a size fitter to grow to its rows' height. Vertical lists also
 * get a thin scrollbar on the right edge with only a track and a handle.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SeldaTra.UI
{
    internal static class UiScroll
    {
        private const float WheelStep = 35f; // Pixel je Mausradklick

        /// <summary>Vertikales oder horizontales Laufband ohne Valheim-Gimmicks; Inhalt in <see cref="ScrollRect.content"/> legen.</summary>
        public static ScrollRect Create(Transform parent, UiPlacement placement, UiScrollOptions options)
        {
            var go = new GameObject("ScrollList", typeof(RectTransform), typeof(Image), typeof(Mask), typeof(ScrollRect));
            go.transform.SetParent(parent, false);
            placement.ApplyTo((RectTransform)go.transform);
            go.GetComponent<Image>().color = Color.black;
            go.GetComponent<Mask>().showMaskGraphic = false; // die Maske schneidet nur zu, ihr Schwarz wird nicht gezeichnet

            var scroll = go.GetComponent<ScrollRect>();
            scroll.horizontal = options.Horizontal;
            scroll.vertical = options.Vertical;
            scroll.scrollSensitivity = WheelStep;

            var viewport = CreateChild("Viewport", go.transform, typeof(Image));
            Stretch(viewport);
            viewport.pivot = new Vector2(0f, 1f);
            viewport.GetComponent<Image>().color = Color.clear;
            scroll.viewport = viewport;

            var content = CreateChild("Content", viewport, typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            // Content is anchored across the top with a top pivot, so it starts at the viewport's
            // top and grows downward as the fitter sets its height. A zero sizeDelta makes its
            // width follow the viewport.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;
            var layout = content.GetComponent<VerticalLayoutGroup>();
            layout.childAlignment = TextAnchor.UpperLeft;
            // Rows are stretched to the content's width but keep their own preferred height.
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            var fitter = content.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.content = content;

            if (options.Vertical)
            {
                scroll.verticalScrollbar = CreateVerticalBar(go.transform, options);
                // The bar hides when the content fits, and the viewport then takes its space.
                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
            }
            return scroll;
        }

        /// <summary>Schmale Leiste ohne Pfeile, nur Spur und Handle.</summary>
        private static Scrollbar CreateVerticalBar(Transform list, UiScrollOptions options)
        {
            var bar = CreateChild("Scrollbar", list, typeof(Image), typeof(Scrollbar));
            bar.anchorMin = new Vector2(1f, 0f);
            bar.anchorMax = new Vector2(1f, 1f);
            bar.pivot = new Vector2(1f, 0.5f);
            // The bar sits flush on the right edge, HandleSize wide, with the track shortened by
            // the top and bottom insets.
            bar.offsetMin = new Vector2(-options.HandleSize, options.VerticalTrackInsetBottom);
            bar.offsetMax = new Vector2(0f, -options.VerticalTrackInsetTop);
            bar.GetComponent<Image>().color = options.TrackColor;

            var slidingArea = CreateChild("Sliding Area", bar);
            Stretch(slidingArea);
            // Inset by half the handle's extra size, so the handle spans the track exactly.
            slidingArea.offsetMin = Vector2.one * (options.HandleSize / 4f);
            slidingArea.offsetMax = -slidingArea.offsetMin;

            var handle = CreateChild("Handle", slidingArea, typeof(Image));
            // The scrollbar sets the handle's anchors, and this sizeDelta extends the handle
            // beyond them. With HandleSize 16, the sliding area is inset by 4, and the 8 added
            // here widens the handle back to the full 16.
            handle.sizeDelta = new Vector2(options.HandleSize / 2f, options.HandleSize / 2f);
            var handleImage = handle.GetComponent<Image>();
            handleImage.sprite = UiSprites.Get("UISprite");
            handleImage.type = Image.Type.Sliced;

            var scrollbar = bar.GetComponent<Scrollbar>();
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = handleImage;
            scrollbar.colors = options.HandleColors;
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            // With BottomToTop, value 1 puts the handle at the top, matching content that starts
            // at the top. No change event fires during setup.
            scrollbar.SetValueWithoutNotify(1f);

            return scrollbar;
        }

        private static RectTransform CreateChild(string name, Transform parent, params System.Type[] components)
        {
            var go = new GameObject(name, typeof(RectTransform));
            foreach (var component in components) go.AddComponent(component);
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}

using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeldaTra.UI
{
    /// <summary>Eltern-Flächen für Mod-UI unter Valheims GUI: <see cref="Front"/> vor, <see cref="Back"/> hinter Valheims eigenen Flächen.</summary>
    internal static class UiRoot
    {
        /// <summary>
        /// Unity's built-in UI layer.
        /// </summary>
        public const int UiLayer = 5;

        /// <summary>
        /// With overrideSorting, the higher order is drawn on top of other canvases.
        /// </summary>
        private const int FrontSortingOrder = 1500;

        private const int BackSortingOrder = 0;

        /// <summary>
        /// Canvas names carry the assembly name, so each mod gets its own pair.
        /// </summary>
        private static readonly string ModName = Assembly.GetExecutingAssembly().GetName().Name;

        private static bool _listening;
        private static RectTransform _front;
        private static RectTransform _back;
        private static Action _ready;

        /// <summary>Vorderste Eltern-Fläche; <c>null</c> ohne Grafik oder ohne Valheim-GUI.</summary>
        public static RectTransform Front
        {
            get
            {
                if (!Ensure()) return null;
                return _front;
            }
        }

        /// <summary>Hinter allen Valheim-Flächen; <c>null</c> ohne Grafik oder ohne Valheim-GUI.</summary>
        public static RectTransform Back
        {
            get
            {
                if (!Ensure()) return null;
                return _back;
            }
        }

        /// <summary>Nach jedem frischen Anlegen der Eltern-Flächen; dort <see cref="Front"/>/<see cref="Back"/> abfragen.</summary>
        public static event Action Ready
        {
            add
            {
                _ready += value;
                Listen();
                // Handlers run only when the roots are created right here. If they already exist,
                // a new handler is not called and must read Front or Back itself.
                Ensure();
            }
            remove => _ready -= value;
        }

        private static void Listen()
        {
            if (_listening || UiScene.IsHeadless) return;
            _listening = true;
            // Nach jedem Szenenwechsel neu anlegen, falls die Flächen mit der alten Szene verschwunden sind.
            SceneManager.sceneLoaded += (_, __) => Ensure();
        }

        private static bool Ensure()
        {
            if (UiScene.IsHeadless) return false; // ohne Grafik gibt es keine UI-Ebene
            Listen();

            // Destroyed Unity objects compare equal to null, so roots lost with a scene are
            // rebuilt here.
            if (_front != null && _back != null) return true;

            var gui = FindValheimGui();
            // Until the game GUI exists, Front and Back return null. The sceneLoaded hook tries
            // again.
            if (gui == null) return false;

            _front = CreateCanvas(ModName + ".Front", FrontSortingOrder, gui);
            _front.SetAsLastSibling();
            _back = CreateCanvas(ModName + ".Back", BackSortingOrder, gui);
            _back.SetAsFirstSibling();
            // Runs only after both roots exist, so handlers can use Front and Back.
            NotifyReady();
            return true;
        }

        private static void NotifyReady()
        {
            var handlers = _ready;
            if (handlers == null) return;
            foreach (var handler in handlers.GetInvocationList())
            {
                try
                {
                    ((Action)handler)();
                }
                catch (Exception error) // ein fehlerhafter Handler hält die übrigen nicht auf
                {
                    Debug.LogError($"[SeldaTra] {ModName}: Fehler in UiRoot.Ready: {error}");
                }
            }
        }

        /// <summary>
        /// Valheims GUI-Fläche: im Spiel <c>GuiRoot/GUI</c>, im Hauptmenü <c>_GameMain/LoadingGUI</c>.
        /// </summary>
        private static Transform FindValheimGui()
        {
            var scene = SceneManager.GetActiveScene();
            if (!scene.isLoaded) return null;

            foreach (var go in scene.GetRootGameObjects())
            {
                // The first matching root wins. A missing child yields null, and Ensure then
                // reports no GUI.
                if (go.name == "GuiRoot") return go.transform.Find("GUI");
                if (go.name == "_GameMain") return go.transform.Find("LoadingGUI");
            }
            return null;
        }

        private static RectTransform CreateCanvas(string name, int sortingOrder, Transform gui)
        {
            var go = new GameObject(name,
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster), typeof(GuiPixelFix), typeof(GuiScaler))
            { layer = UiLayer };
            go.transform.SetParent(gui, false);

            var rect = (RectTransform)go.transform;
            // Fills the whole game GUI area.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            var canvas = go.GetComponent<Canvas>();
            // Overlay mode is why UiDragWindow can treat pointer positions as screen pixels.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            canvas.sortingOrder = sortingOrder;

            // Beleuchtete UI-Materialien brauchen Normalen und Tangenten vom Canvas.
            canvas.additionalShaderChannels =
                AdditionalCanvasShaderChannels.TexCoord1 |
                AdditionalCanvasShaderChannels.Normal |
                AdditionalCanvasShaderChannels.Tangent;

            // Das Rahmenmaß bestimmt UiScene.SlicedPixelsPerUnit, nicht der Scaler.
            go.GetComponent<CanvasScaler>().referencePixelsPerUnit = 50;

            return rect;
        }
    }
}

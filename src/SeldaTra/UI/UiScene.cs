using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeldaTra.UI
{
    /// <summary>Welche Szene aktiv ist: <c>start</c> ist das Hauptmenü, <c>main</c> das Spiel.</summary>
    internal static class UiScene
    {
        /// <summary>
        /// Ohne Grafikgerät (dedizierter Server) gibt es keine UI.
        /// </summary>
        public static bool IsHeadless { get; } = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        /// <summary>
        /// Checked on every access. In any other scene both InMainMenu and InGame are false.
        /// </summary>
        public static bool InMainMenu => SceneManager.GetActiveScene().name == "start";
        public static bool InGame => SceneManager.GetActiveScene().name == "main";

        /// <summary>Multiplikator für geslicete Rahmen: 2 im Hauptmenü, sonst 1.</summary>
        public static float SlicedPixelsPerUnit => InMainMenu ? 2f : 1f;
    }
}

// Stand-in for the Unity engine's assets, rendering, audio, physics and scenes: plain data holders
// with only the members that src/ calls. No renderer, no audio, no physics engine: Rigidbody only
// integrates its velocity on FixedUpdate, and Physics queries answer from the colliders' bounds.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader with the given name, even for a shader that exists nowhere.
        /// Unity's Shader.Find returns null when it cannot find the shader.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        private Material() { } // a blank material loaded from the placeholder bundle
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var pair in source._properties) _properties[pair.Key] = pair.Value;
        }
        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get; set; }
        public void SetColor(string property, Color value) => _properties[property] = value;
        public Color GetColor(string property) => _properties.TryGetValue(property, out object v) ? (Color)v : Color.white;
        public void SetFloat(string property, float value) => _properties[property] = value;
        public float GetFloat(string property) => _properties.TryGetValue(property, out object v) ? (float)v : 0f;
        public bool HasProperty(string property) => _properties.ContainsKey(property);
        public void SetTextureScale(string property, Vector2 scale) => _properties[property + "_ST"] = scale;
        public void SetTextureOffset(string property, Vector2 offset) => _properties[property + "_Offset"] = offset;
    }

    public class Texture : Object { }
    public class Texture2D : Texture { public Texture2D(int width, int height) { } }
    public class Sprite : Object { }
    public class Mesh : Object { }
    public class AudioClip : Object { public float length { get; set; } }
    public class TextAsset : Object { public string text { get; set; } = ""; }

    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        /// <summary>
        /// Returns the same Material objects that the renderer shares, so an edit reaches every
        /// user of them. In Unity, the materials and material getters first make copies for this
        /// renderer alone.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        /// <summary>
        /// A unit box at the transform's position, whatever the mesh or scale. Unity gives the
        /// world-space box around the rendered geometry.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
    }
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }

    public enum LineTextureMode { Stretch, Tile }
    public enum LineAlignment { View, TransformZ }
    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = Array.Empty<Vector3>();
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, value); }
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
        public void SetPositions(Vector3[] positions) => _positions = (Vector3[])positions.Clone();
    }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public Color color { get; set; } = Color.white;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Returns any live Camera, with no tag check and no enabled check. Unity's Camera.main
        /// looks for an enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();
        public float fieldOfView { get; set; } = 60f;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        /// <summary>
        /// No clip ever ends here, so isPlaying stays true until Stop or Pause. In Unity it turns
        /// false when a non-looping clip finishes.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Pause() => isPlaying = false;
        public void PlayOneShot(AudioClip clip) { }
    }

    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();
        private readonly Dictionary<(Type, string), Object> _assets = new Dictionary<(Type, string), Object>();
        private bool _unloaded;

        /// <summary>The placeholder bundle holds no art: each asset asked for is a blank object of that type and name.</summary>
        public static AssetBundle LoadFromMemory(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            var bundle = new AssetBundle { name = "bundle" + s_loaded.Count };
            s_loaded.Add(bundle);
            return bundle;
        }

        /// <summary>Lets a caller build an asset's content (a prefab's components) when it is first loaded, as the art would carry it.</summary>
        public static Action<Object> OnAssetCreated;

        public T LoadAsset<T>(string name) where T : Object
        {
            if (_unloaded) return null;
            if (_assets.TryGetValue((typeof(T), name), out Object found)) return (T)found;
            T asset = typeof(T) == typeof(GameObject) ? (T)(Object)NewPrefab(name) : (T)Activator.CreateInstance(typeof(T), true);
            asset.name = name;
            _assets[(typeof(T), name)] = asset;
            OnAssetCreated?.Invoke(asset);
            return asset;
        }

        private static GameObject NewPrefab(string name)
        {
            // Bundled prefabs live outside any scene: inactive parking keeps their components asleep.
            var parking = new GameObject("AssetBundle.Prefabs");
            parking.SetActive(false);
            var prefab = new GameObject(name);
            prefab.transform.SetParent(parking.transform, false);
            return prefab;
        }

        /// <summary>
        /// The argument is ignored and the flag only blocks later LoadAsset calls. Unity, given
        /// true, also destroys the objects already loaded from the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => _unloaded = true;
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => s_loaded.Where(b => !b._unloaded);
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) => World.Live.Where(type.IsInstanceOfType).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => World.Live.OfType<T>().ToArray();
        public static T Load<T>(string path) where T : Object => null;
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
        public Vector3 ClosestPoint(Vector3 p) => Vector3.Max(min, Vector3.Min(max, p));
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int handle { get; internal set; }
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene s_active = new Scene { handle = 1, name = "main" };
        public static Scene GetActiveScene() => s_active;
        /// <summary>The stand-in's scene change: a new handle, as a loaded scene gets.</summary>
        public static void LoadScene(string name) => s_active = new Scene { handle = s_active.handle + 1, name = name };
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}

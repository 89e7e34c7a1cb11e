// Plain stand-in for the host game's world, camera, HUD and helper types that src/ uses: effects,
// camera, HUD, key hints, input, pathfinding, spawning, destructibles, wind and localization.
// Members called by src/ only; each method that a patch in src/ targets is a real, non-inlined method.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[System.Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [System.Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    /// <summary>Instantiates every enabled effect at the point.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
            if (effect.m_enabled && effect.m_prefab != null)
                created.Add(Object.Instantiate(effect.m_prefab, basePos, baseRot));
        return created.ToArray();
    }
}

public class Ship : MonoBehaviour { }

/// <summary>Clip events on the animator's object: Attach puts the event's prefab on the named bone until removed.</summary>
public class AnimationEffect : MonoBehaviour
{
    private readonly List<GameObject> m_attachments = new List<GameObject>();

    public void Attach(AnimationEvent e)
    {
        if (!(e.objectReferenceParameter is GameObject prefab)) return;
        Transform bone = e.stringParameter.Length > 0 ? Utils.FindChild(transform, e.stringParameter) : null;
        if (bone == null) bone = transform;
        GameObject attachment = Object.Instantiate(prefab, bone.position, bone.rotation);
        attachment.transform.SetParent(bone, true);
        m_attachments.Add(attachment);
    }

    public void RemoveAttachments()
    {
        foreach (GameObject attachment in m_attachments) Object.Destroy(attachment);
        m_attachments.Clear();
    }
}

public class LightFlicker : MonoBehaviour { }

public class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    public Vector3 m_shakeOrigin;
    public float m_shakeIntensity;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Shakes when the point lies within range: stronger the closer it is.</summary>
    public void AddShake(Vector3 point, float range, float strength, bool action)
    {
        float distance = Vector3.Distance(point, transform.position);
        if (distance > range) return;
        m_shakeOrigin = point;
        m_shakeIntensity = Mathf.Max(m_shakeIntensity, strength * (1f - distance / range));
    }

    /// <summary>Places the camera m_distance behind and above the local player's eye.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        Transform target = player != null ? player.transform : transform;
        rot = target.rotation;
        pos = target.position + Vector3.up * 2f - rot * Vector3.forward * m_distance;
    }

    private void LateUpdate()
    {
        GetCameraPosition(Time.deltaTime, out Vector3 pos, out Quaternion rot);
        transform.position = pos;
        transform.rotation = rot;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public static Color s_shipWindIconColor = new Color(1f, 1f, 1f, 1f);
    public RadialMenu m_radialMenu = new RadialMenu();
    public GameObject m_shipHudRoot, m_shipControlsRoot;
    public GameObject m_rudderSlow, m_rudderForward, m_rudderFastForward, m_rudderBackward, m_rudderLeft, m_rudderRight;
    public GameObject m_fullSail, m_halfSail, m_rudder;
    public Image m_shipRudderIndicator;
    public Transform m_shipWindIndicatorRoot, m_shipWindIconRoot;
    public Image m_shipWindIcon;
    public bool m_visible = true;

    public class RadialMenu { public bool Active; }

    // The host's HUD prefab in plain form: the ship HUD's parts as children.
    private void Awake()
    {
        instance = this;
        m_shipHudRoot = Child("ShipHud", transform);
        m_shipControlsRoot = Child("Controls", m_shipHudRoot.transform);
        m_rudderSlow = Child("RudderSlow", m_shipControlsRoot.transform);
        m_rudderForward = Child("RudderForward", m_shipControlsRoot.transform);
        m_rudderFastForward = Child("RudderFastForward", m_shipControlsRoot.transform);
        m_rudderBackward = Child("RudderBackward", m_shipControlsRoot.transform);
        m_rudderLeft = Child("RudderLeft", m_shipControlsRoot.transform);
        m_rudderRight = Child("RudderRight", m_shipControlsRoot.transform);
        m_fullSail = Child("FullSail", m_shipControlsRoot.transform);
        m_halfSail = Child("HalfSail", m_shipControlsRoot.transform);
        m_rudder = Child("Rudder", m_shipControlsRoot.transform);
        m_shipRudderIndicator = Child("RudderIndicator", m_shipControlsRoot.transform).AddComponent<Image>();
        m_shipWindIndicatorRoot = Child("WindIndicator", m_shipHudRoot.transform).transform;
        m_shipWindIconRoot = Child("WindIconRoot", m_shipHudRoot.transform).transform;
        m_shipWindIcon = Child("WindIcon", m_shipWindIconRoot.transform).AddComponent<Image>();
        m_shipHudRoot.SetActive(false);
    }

    private static GameObject Child(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    public bool IsVisible() => m_visible;

    private void Update()
    {
        if (Player.m_localPlayer != null) UpdateShipHud(Player.m_localPlayer, Time.deltaTime);
    }

    /// <summary>Shows the ship HUD while the player controls a ship.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateShipHud(Player player, float dt)
    {
        m_shipHudRoot.SetActive(player.GetControlledShip() != null);
    }
}

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public bool m_keyHintsEnabled = true;
    public GameObject m_combatHints;

    // The host's combat hints in plain form: keyboard rows with key boxes and a label, a gamepad row.
    private void Awake()
    {
        instance = this;
        m_combatHints = new GameObject("CombatHints");
        m_combatHints.transform.SetParent(transform, false);
        Transform keyboard = Child("Keyboard", m_combatHints.transform);
        Row(Child("Block", keyboard), "$settings_block", 1);
        Row(Child("Dodge", keyboard), "$settings_dodge", 2);
        Child("Text - Block", Child("Gamepad", m_combatHints.transform)).gameObject.AddComponent<TMP_Text>().text = "$settings_block";
    }

    private static Transform Child(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go.transform;
    }

    private static void Row(Transform row, string label, int keys)
    {
        for (int i = 0; i < keys; i++)
            Child("Text", Child("key_bkg" + (i == 0 ? "" : " (" + i + ")"), row)).gameObject.AddComponent<TMP_Text>();
        Child("Text", row).gameObject.AddComponent<TMP_Text>().text = label;
    }

    public void DisableAll() => m_combatHints.SetActive(false);

    private void Update() => UpdateHints();

    /// <summary>Shows the combat hints while hints are enabled and a local player exists.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHints()
    {
        m_combatHints.SetActive(m_keyHintsEnabled && Player.m_localPlayer != null);
    }
}

/// <summary>Buttons held this frame; tests and the example press them.</summary>
public static class ZInput
{
    public static readonly HashSet<string> Held = new HashSet<string>();
    public static bool GetButton(string name) => Held.Contains(name);
}

public class Pathfinding : MonoBehaviour
{
    public static Pathfinding instance;
    private readonly Dictionary<AgentType, AgentSettings> _agents = new Dictionary<AgentType, AgentSettings>();

    public enum AgentType { Humanoid = 1, TrollSize = 2, HugeSize = 3, HorseSize = 4, HumanoidNoSwim = 5, Fish = 10, BigFish = 11, GoblinBruteSize = 12, HumanoidBigNoSwim = 13 }

    public class AgentSettings
    {
        public AgentType m_agentType;
        public BuildSettings m_build = new BuildSettings();
        public AgentSettings(AgentType type) { m_agentType = type; }
    }

    public class BuildSettings { public float agentRadius, agentHeight; }

    private void Awake()
    {
        instance = this;
        SetupAgents();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupAgents()
    {
        AddAgent(AgentType.Humanoid).m_build.agentRadius = 0.4f;
        AddAgent(AgentType.TrollSize).m_build.agentRadius = 1f;
        AddAgent(AgentType.HugeSize).m_build.agentRadius = 2f;
    }

    /// <summary>Adds an agent type, copying the build settings of another when given.</summary>
    public AgentSettings AddAgent(AgentType type, AgentSettings copy = null)
    {
        var settings = new AgentSettings(type);
        if (copy != null) settings.m_build = new BuildSettings { agentRadius = copy.m_build.agentRadius, agentHeight = copy.m_build.agentHeight };
        _agents[type] = settings;
        return settings;
    }

    public AgentSettings GetSettings(AgentType type) => _agents.TryGetValue(type, out AgentSettings s) ? s : null;
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class SpawnSystem : MonoBehaviour
{
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public int m_minLevel = 1, m_maxLevel = 1;
        public float m_levelUpMinCenterDistance;
        public bool m_spawnAtDay = true, m_spawnAtNight = true;
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f;
        public float m_groupSizeMin = 1f, m_groupSizeMax = 1f;
        public string m_requiredGlobalKey = "";
    }

    /// <summary>Gathers every spawn list in the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        foreach (SpawnSystemList list in FindObjectsOfType<SpawnSystemList>())
            if (!m_spawnLists.Contains(list)) m_spawnLists.Add(list);
    }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 1f;
    public float m_minToolTier;

    /// <summary>Takes the hit's damage; at no health left the object is destroyed.</summary>
    public void Damage(HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Destroy(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy(HitData hit)
    {
        GetComponent<DropOnDestroyed>()?.OnDestroyed();
        Object.Destroy(gameObject);
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public GameObject m_drop;
    public int m_dropped;

    /// <summary>Leaves the drop where the object stood.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed()
    {
        m_dropped++;
        if (m_drop != null) Object.Instantiate(m_drop, transform.position, Quaternion.identity);
    }
}

/// <summary>While its character runs, the run damage object hits destructibles within its radius.</summary>
public class MovementDamage : MonoBehaviour
{
    public GameObject m_runDamageObject;
    public float m_radius = 2f;
    public float m_damage = 20f;
    private Character m_character;

    private void Awake() => m_character = GetComponent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        bool running = m_character != null && m_character.IsRunning();
        m_runDamageObject.SetActive(running);
        if (!running) return;
        foreach (Destructible destructible in FindObjectsOfType<Destructible>())
        {
            if (Vector3.Distance(destructible.transform.position, m_runDamageObject.transform.position) > m_radius) continue;
            var hit = new HitData { m_point = destructible.transform.position };
            hit.m_damage.m_chop = m_damage;
            hit.m_damage.m_damage = m_damage;
            hit.SetAttacker(m_character);
            destructible.Damage(hit);
        }
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public Vector3 m_windDir = Vector3.forward;
    public float m_windIntensity = 0.5f;

    private void Awake() => instance = this;
    public Vector3 GetWindDir() => m_windDir.normalized;
    public float GetWindIntensity() => m_windIntensity;
    public Vector3 GetWindForce() => GetWindDir() * m_windIntensity;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static bool m_paused;
    public GameObject m_playerPrefab;

    private void Awake() => instance = this;
    public static bool IsPaused() => m_paused;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_dialogVisible;
    private void Awake() => instance = this;
    public bool IsChatDialogWindowVisible() => m_dialogVisible;
}

public static class InventoryGui
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

/// <summary>Words by key; $key tokens in texts are replaced by their words, unknown ones stay.</summary>
public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ?? (s_instance = new Localization());
    private readonly Dictionary<string, string> _words = new Dictionary<string, string>();

    public void AddWord(string key, string value) => _words[key] = value;

    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$([A-Za-z0-9_]+)", m => _words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);

    public void Localize(Transform root)
    {
        foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true)) text.text = Localize(text.text);
    }
}

public static class Utils
{
    public enum IterativeSearchType { BreadthFirst, DepthFirst }

    /// <summary>The first descendant with the name, searched breadth- or depth-first.</summary>
    public static Transform FindChild(Transform parent, string name, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        var pending = new List<Transform> { parent };
        while (pending.Count > 0)
        {
            Transform t = pending[0];
            pending.RemoveAt(0);
            var children = new List<Transform>();
            for (int i = 0; i < t.childCount; i++)
            {
                if (t.GetChild(i).name == name) return t.GetChild(i);
                children.Add(t.GetChild(i));
            }
            pending.InsertRange(searchType == IterativeSearchType.DepthFirst ? 0 : pending.Count, children);
        }
        return null;
    }

    public static Transform GetBoneTransform(Animator animator, HumanBodyBones bone) => animator != null ? animator.GetBoneTransform(bone) : null;
    public static Camera GetMainCamera() => Camera.main;
    public static float YawFromDirection(Vector3 dir) => Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
    public static float Abs(float v) => v < 0f ? -v : v;
    public static float LerpStep(float l, float h, float v) => Mathf.Clamp01((v - l) / (h - l));
    public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
}

/// <summary>A sound effect: the clips it picks from and its pitch range.</summary>
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f, m_maxPitch = 1f;
}

public enum LiquidType { Water, Tar, All = 10 }

/// <summary>The world's water level and terrain height, read from the colliders below a point.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    private void Awake() => instance = this;

    /// <summary>
    /// Any collider counts as ground and a miss gives 0; the game reads the height from its
    /// terrain.
    /// </summary>
    public float GetGroundHeight(Vector3 p) =>
        Physics.Raycast(new Vector3(p.x, 10000f, p.z), Vector3.down, out RaycastHit hit) ? hit.point.y : 0f;
}

public static class Floating
{
    /// <summary>No liquid volumes exist in the stand-in: the "none" marker below -1000.</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) => -10000f;
}

// Stand-in for the host game's object database, items, status effects, console terminal and asset
// catalog: the members src/ calls, holding and looking up what is put in them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se != null && se.NameHash() == nameHash);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel;
        public bool m_recover = true;
    }
}

public class StatusEffect : ScriptableObject
{
    public enum StatusAttribute { None = 0, ColdResistance = 1, DoubleImpactDamage = 2, SailingPower = 4 }
    public string m_name = "";
    public StatusAttribute m_attributes;
    public float m_ttl;
    public int NameHash() => name.GetStableHashCode();
}

/// <summary>The host's console: commands register themselves by name, and typed input runs them.</summary>
public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    public readonly List<string> m_output = new List<string>();
    public bool m_cheat;

    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }
        public string FullLine { get; }
        public string[] Args { get; }
        public Terminal Context { get; }
    }

    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        public readonly bool IsCheat;
        private readonly ConsoleEvent _action;
        private readonly ConsoleOptionsFetcher _options;

        /// <summary>
        /// Only the name, description, cheat flag, action and options fetcher are kept. The
        /// network, server-only, secret, dev-build and remote flags are ignored here, while the
        /// game's console honours them.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool remoteCommand = false,
            ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            _action = action;
            _options = optionsFetcher;
            commands[Command] = this;
        }

        public List<string> GetTabOptions() => _options?.Invoke();

        public bool RunAction(ConsoleEventArgs args)
        {
            if (IsCheat && !args.Context.m_cheat) { args.Context.AddString("Cheats are not enabled"); return false; }
            _action(args);
            return true;
        }
    }

    public void AddString(string text) => m_output.Add(text);

    /// <summary>Runs one typed line: its first word names the command.</summary>
    public void TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Args.Length == 0) return;
        if (commands.TryGetValue(args.Args[0], out ConsoleCommand command)) command.RunAction(args);
        else AddString("Unknown command " + args.Args[0]);
    }
}

/// <summary>The id of one asset in the host's catalog of its own assets.</summary>
public struct AssetID : IEquatable<AssetID>
{
    public AssetID(int value) { Value = value; }
    public int Value { get; }
    public bool Equals(AssetID other) => other.Value == Value;
    public override bool Equals(object obj) => obj is AssetID other && Equals(other);
    public override int GetHashCode() => Value;
}

/// <summary>The host's catalog of its own assets: file paths mapped to ids, each loaded by its id.</summary>
public static class AssetCatalog
{
    private static readonly Dictionary<string, AssetID> s_paths = new Dictionary<string, AssetID>();
    private static readonly Dictionary<AssetID, UnityEngine.Object> s_assets = new Dictionary<AssetID, UnityEngine.Object>();

    /// <summary>The host ships its assets under these paths.</summary>
    public static AssetID Add(string path, UnityEngine.Object asset)
    {
        var id = new AssetID(s_paths.Count + 1);
        s_paths[path] = id;
        s_assets[id] = asset;
        return id;
    }

    public static IEnumerable<KeyValuePair<string, AssetID>> GetAllAssetPathsMappedToAssetID() => s_paths.ToList();

    public static UnityEngine.Object LoadAsset(AssetID id) => s_assets.TryGetValue(id, out UnityEngine.Object asset) ? asset : null;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public float m_lastAttackTime;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.Bow
            || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.Torch;

        public enum ItemType { None = 0, OneHandedWeapon = 3, Bow = 4, Shield = 5, TwoHandedWeapon = 14, Torch = 15, Tool = 19 }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.OneHandedWeapon;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 15f;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
        }
    }
}

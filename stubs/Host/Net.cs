// Stand-in for the host game's networking (ZNet, ZNetView, ZDO, ZNetScene): one local peer that owns
// every object, RPCs that run their handlers at once on this machine, and a ZDO that stores values
// by hash. No server, no sockets.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs and machines, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < text.Length && text[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ text[i];
                if (i == text.Length - 1 || text[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ text[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>The local peer's id; every ZDO is owned by it.</summary>
    public static long LocalUid = 1;
    public bool m_dedicated;

    private void Awake() => instance = this;
    public bool IsDedicated() => m_dedicated;
    /// <summary>
    /// Fixed at true here; in the game only the server peer answers true.
    /// </summary>
    public bool IsServer() => true;
    public long GetUID() => LocalUid;
    /// <summary>
    /// Fixed at true here, unlike the game, where it depends on the session.
    /// </summary>
    public static bool IsSinglePlayer => true;
}

public struct ZDOID : IEquatable<ZDOID>
{
    private static uint s_next;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public static ZDOID None => new ZDOID(0, 0);
    public bool IsNone() => UserID == 0 && ID == 0;
    internal static ZDOID Next(long user) => new ZDOID(user, ++s_next);
    public bool Equals(ZDOID other) => other.UserID == UserID && other.ID == ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public static class ZDOVars
{
    public static readonly int s_tiltrot = "tiltrot".GetStableHashCode();
    public static readonly int s_attachJointHash = "attachJoint".GetStableHashCode();
    public static readonly int s_lookTarget = "LookTarget".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_stamina = "stamina".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum ConnectionType { None, Portal, SyncTransform, Spawned }
}

public class ZDO
{
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> _connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    public ZDOID m_uid = ZDOID.Next(ZNet.LocalUid);
    private long _owner = ZNet.LocalUid;

    private T Get<T>(int hash, T defaultValue) => _values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;
    private static int Hash(string name) => name.GetStableHashCode();

    public void Set(int hash, bool value) => _values[hash] = value;
    public void Set(int hash, int value) => _values[hash] = value;
    public void Set(int hash, long value) => _values[hash] = value;
    public void Set(int hash, float value) => _values[hash] = value;
    public void Set(int hash, string value) => _values[hash] = value;
    public void Set(int hash, Vector3 value) => _values[hash] = value;
    public void Set(int hash, Quaternion value) => _values[hash] = value;
    public void Set(string name, bool value) => Set(Hash(name), value);
    public void Set(string name, int value) => Set(Hash(name), value);
    public void Set(string name, float value) => Set(Hash(name), value);
    public void Set(string name, string value) => Set(Hash(name), value);
    public void Set(string name, Vector3 value) => Set(Hash(name), value);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(Hash(name), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(Hash(name), defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(Hash(name), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(Hash(name), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public bool GetVec3(int hash, out Vector3 value)
    {
        bool found = _values.TryGetValue(hash, out object v) && v is Vector3;
        value = found ? (Vector3)v : Vector3.zero;
        return found;
    }
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(hash, defaultValue);
    public bool RemoveVec3(int hash) => _values.Remove(hash);

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => _connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => _connections[type] = target;
    public void UpdateConnection(ZDOExtraData.ConnectionType type, ZDOID target) => SetConnection(type, target);

    public long GetOwner() => _owner;
    public void SetOwner(long owner) => _owner = owner;
    public bool IsOwner() => _owner == ZNet.LocalUid;
    public bool HasOwner() => _owner != 0;
    public void SetPrefab(int prefab) => Set("prefab", prefab);
    public int GetPrefab() => GetInt("prefab");
}

public class ZNetView : MonoBehaviour
{
    private readonly Dictionary<int, Delegate> _rpcs = new Dictionary<int, Delegate>();
    public ZDO m_zdo;
    public bool m_persistent;
    public bool m_distant;

    private void Awake()
    {
        // Each view makes its own new ZDO, owned by the local peer and starting empty. The game's
        // view takes its ZDO from the network's object store, so saved or remote values appear
        // there.
        m_zdo = new ZDO();
        m_zdo.SetPrefab(gameObject.name.Replace("(Clone)", "").GetStableHashCode());
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZNet.LocalUid);
    /// <summary>
    /// Destroys only the GameObject; the game's version also removes the object's ZDO from the
    /// network.
    /// </summary>
    public void Destroy() => Destroy(gameObject);

    public void Register(string name, Action<long> f) => _rpcs[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => _rpcs[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => _rpcs[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => _rpcs[name.GetStableHashCode()] = f;
    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> f) => _rpcs[name.GetStableHashCode()] = f;
    public void Unregister(string name) => _rpcs.Remove(name.GetStableHashCode());

    /// <summary>The one peer is the owner, so the handler runs here and now, sent by the local peer.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(ZNet.LocalUid, method, parameters);
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (!_rpcs.TryGetValue(method.GetStableHashCode(), out Delegate handler)) return;
        var args = new object[parameters.Length + 1];
        args[0] = ZNet.LocalUid;
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        try { handler.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
}

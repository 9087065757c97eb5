// Stand-in for the game's own types (game stand-in): one peer that owns every object, its ZDOs and RPCs.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: stable across runs and processes.
    public static int GetStableHashCode(this string str)
    {
        // Gives different values from the game's own stable hash, so a name hashed here does not
        // match the same name hashed by the game or stored in its data.
        uint hash = 2166136261;
        foreach (char c in str)
        {
            hash = (hash ^ c) * 16777619;
        }
        return (int)hash;
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_ammo = "ammo".GetStableHashCode();
    public static readonly int s_ammoType = "ammoType".GetStableHashCode();
    public static readonly int s_lastAttack = "lastAttack".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
}

// A key/value store per networked object. Values of each type live apart, keyed by the stable
// hash of the key name; DataRevision counts the writes.
public class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain,
    }

    public ZDOID m_uid;
    public uint DataRevision;
    private readonly Dictionary<Type, Dictionary<int, object>> m_values = new Dictionary<Type, Dictionary<int, object>>();
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    internal Vector2i m_sector;

    public ZDO(ZDOID uid, int prefab, long owner, Vector3 position)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_owner = owner;
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
    }

    private T Get<T>(int key, T defaultValue)
    {
        return m_values.TryGetValue(typeof(T), out Dictionary<int, object> values) && values.TryGetValue(key, out object value)
            ? (T)value
            : defaultValue;
    }

    private void Put<T>(int key, T value)
    {
        if (!m_values.TryGetValue(typeof(T), out Dictionary<int, object> values))
        {
            values = new Dictionary<int, object>();
            m_values[typeof(T)] = values;
        }
        values[key] = value;
        DataRevision++;
    }

    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => Put(hash, value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, Vector3 value) => Put(hash, value);

    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);

    public int GetPrefab() => m_prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public Vector3 GetPosition() => m_position;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
    public Quaternion GetRotation() => m_rotation;

    public void SetPosition(Vector3 position)
    {
        m_position = position;
        ZDOMan.instance?.UpdateSector(this);
    }

}

public class ZDOMan
{
    public static ZDOMan instance;

    // Sectors -SectorRange..SectorRange on each axis; further out a ZDO is kept by id only.
    public const int SectorRange = 50;
    private const int SectorWidth = SectorRange * 2 + 1;

    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[SectorWidth * SectorWidth];
    private static long s_sessionID;
    private uint m_nextUid;

    public ZDOMan()
    {
        instance = this;
        s_sessionID = new System.Random().NextInt64(1L, long.MaxValue);
    }

    public static long GetSessionID() => s_sessionID;

    public static int SectorToIndex(Vector2i sector)
    {
        if (Math.Abs(sector.x) > SectorRange || Math.Abs(sector.y) > SectorRange)
        {
            return -1;
        }
        return (sector.y + SectorRange) * SectorWidth + sector.x + SectorRange;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(s_sessionID, ++m_nextUid), prefabHash, s_sessionID, position);
        m_objectsByID[zdo.m_uid] = zdo;
        AddToSector(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
        int index = SectorToIndex(zdo.m_sector);
        if (index >= 0)
        {
            m_objectsBySector[index]?.Remove(zdo);
        }
    }

    internal void UpdateSector(ZDO zdo)
    {
        Vector2i sector = ZoneSystem.GetZone(zdo.GetPosition());
        if (sector == zdo.m_sector || !m_objectsByID.ContainsKey(zdo.m_uid))
        {
            zdo.m_sector = sector;
            return;
        }
        int old = SectorToIndex(zdo.m_sector);
        if (old >= 0)
        {
            m_objectsBySector[old]?.Remove(zdo);
        }
        zdo.m_sector = sector;
        AddToSector(zdo);
    }

    private void AddToSector(ZDO zdo)
    {
        int index = SectorToIndex(zdo.m_sector);
        if (index >= 0)
        {
            (m_objectsBySector[index] ??= new List<ZDO>()).Add(zdo);
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private void Awake()
    {
        instance = this;
    }

    // Network time follows the engine clock.
    public double GetTimeSeconds() => Time.time;
    public DateTime GetTime() => new DateTime((long)(GetTimeSeconds() * TimeSpan.TicksPerSecond));

    public Vector3 GetReferencePosition()
    {
        return Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            return;
        }
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null)
        {
            ZNetScene.instance?.RemoveInstance(m_zdo);
        }
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;

    public void ClaimOwnership()
    {
        m_zdo?.SetOwner(ZDOMan.GetSessionID());
    }

    public void ResetZDO()
    {
        m_zdo = null;
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    // With one peer the owner is always here, so the handler runs at once.
    public void InvokeRPC(string method, params object[] parameters)
    {
        HandleRPC(ZDOMan.GetSessionID(), method, parameters);
    }

    /// <summary>
    /// targetID is ignored in this stub and the handler runs here at once. The game instead sends
    /// the call to that peer, or to every peer for Everybody.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        HandleRPC(ZDOMan.GetSessionID(), method, parameters);
    }

    internal void HandleRPC(long sender, string method, object[] parameters)
    {
        if (!IsValid() || !m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f))
        {
            return;
        }
        object[] args = new object[parameters.Length + 1];
        args[0] = sender;
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        f.DynamicInvoke(args);
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    public ZRoutedRpc()
    {
        instance = this;
    }

    // Every peer id is this one; the call reaches the view of the target ZDO, when it is loaded.
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        GameObject target = ZNetScene.instance ? ZNetScene.instance.FindInstance(targetZDO) : null;
        if (target)
        {
            target.GetComponent<ZNetView>().HandleRPC(ZDOMan.GetSessionID(), methodName, parameters);
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in GameHost.LoadPrefabs())
        {
            m_prefabs.Add(prefab);
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view.gameObject : null;
    }

    // Removes the object for good: its ZDO goes with it.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    public bool IsAreaReady(Vector3 point) => ZoneSystem.instance && ZoneSystem.instance.IsZoneLoaded(point);

    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        Vector2i zone = ZoneSystem.GetZone(point);
        Vector2i refZone = ZoneSystem.GetZone(refPoint);
        int area = ZoneSystem.instance ? ZoneSystem.instance.m_activeArea : 0;
        return Math.Abs(zone.x - refZone.x) <= area && Math.Abs(zone.y - refZone.y) <= area;
    }
}

public static class ZLog
{
    /// <summary>
    /// Writes to standard output in this stub, whereas the game logs a warning through Unity's log.
    /// </summary>
    public static void LogWarning(object o) => System.Console.WriteLine(o);
}

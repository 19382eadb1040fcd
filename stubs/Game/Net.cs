// Stands in for the game's own classes: its network objects (ZDO, ZDOID, ZDOMan, ZDOExtraData,
// ZDOVars, ZNetView) and its string hash, kept in this one process.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// A hash that is the same on every run (FNV-1a over the characters).
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public readonly long ID;

    public ZDOID(long id) { ID = id; }
    public bool IsNone() => ID == 0;
    public bool Equals(ZDOID other) => ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => ID.GetHashCode();
    public override string ToString() => ID.ToString();
    public static bool operator ==(ZDOID a, ZDOID b) => a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => a.ID != b.ID;
}

public class ZDOExtraData
{
    public enum ConnectionType { None, Portal }
}

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
}

/// One networked object's data: its prefab, its strings by hash and its connections.
public class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string s) ? s : defaultValue;
    public void Set(int hash, string value) => m_strings[hash] = value;
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => m_connections[type] = target;
}

public class ZDOMan
{
    public static ZDOMan instance;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private long m_nextUid = 1;

    public ZDO CreateNewZDO(int prefab)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(m_nextUid++) };
        zdo.SetPrefab(prefab);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// The objects whose prefab the game counts as a portal.
    public List<ZDO> GetPortalList() =>
        m_objectsByID.Values.Where(z => Game.instance != null && Game.instance.PortalPrefabHash.Contains(z.GetPrefab())).ToList();
}

/// Gives a placed object its ZDO, keyed by its prefab's name.
public class ZNetView : MonoBehaviour
{
    /// Set while a copy that must stay off the network (a placement ghost) is made.
    public static bool m_forceDisableInit;

    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(name.Replace("(Clone)", "").GetStableHashCode());
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
}

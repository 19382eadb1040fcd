// Stands in for the game's own classes: its databases and world (ObjectDB, ZNetScene, Game,
// PlayerProfile, ZoneSystem, GlobalKeys, MessageHud, Localization, BossStone, ItemStand).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) ? item : null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public List<int> PortalPrefabHash = new List<int>();
    private readonly PlayerProfile m_playerProfile = new PlayerProfile();
    private readonly HashSet<ZDOID> m_connecting = new HashSet<ZDOID>();

    private void Awake()
    {
        instance = this;
        PortalPrefabHash.Add("portal_wood".GetStableHashCode());
    }

    /// <summary>
    /// Portal links are rechecked every frame here, where the game rechecks them from a repeating
    /// coroutine.
    /// </summary>
    private void Update() => ConnectPortals();

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// The local player at a place, holding the hammer.
    public Player SpawnPlayer(Vector3 position)
    {
        GameObject body = new GameObject("Player");
        body.transform.position = position;
        Player player = body.AddComponent<Player>();
        Player.m_localPlayer = player;
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Hammer"));
        return player;
    }

    /// Each portal without a valid link (both ways, same tag) gets a free partner of its tag.
    private void ConnectPortals()
    {
        List<ZDO> portals = ZDOMan.instance.GetPortalList();
        foreach (ZDO portal in portals)
        {
            string tag = portal.GetString(ZDOVars.s_tag, "");
            ZDOID id = portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            ZDO target = ZDOMan.instance.GetZDO(id);
            if (target != null && target.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == portal.m_uid
                && target.GetString(ZDOVars.s_tag, "") == tag) continue;
            if (!id.IsNone()) SetConnection(portal, ZDOID.None, false);

            m_connecting.Add(portal.m_uid);
            ZDO partner = FindRandomUnconnectedPortal(portals, portal, tag);
            m_connecting.Remove(portal.m_uid);
            if (partner != null) SetConnection(portal, partner.m_uid, true);
        }
    }

    private ZDO FindRandomUnconnectedPortal(List<ZDO> portals, ZDO skip, string tag)
    {
        List<ZDO> free = new List<ZDO>();
        foreach (ZDO portal in portals)
            if (portal != skip && portal.GetString(ZDOVars.s_tag, "") == tag && !IsCurrentlyConnectingPortal(portal)
                && portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone())
                free.Add(portal);
        return free.Count == 0 ? null : free[UnityEngine.Random.Range(0, free.Count)];
    }

    /// Links the portal to the target; with updateTarget the target links back.
    private void SetConnection(ZDO portal, ZDOID target, bool updateTarget)
    {
        portal.SetConnection(ZDOExtraData.ConnectionType.Portal, target);
        ZDO other = ZDOMan.instance.GetZDO(target);
        if (updateTarget && other != null) other.SetConnection(ZDOExtraData.ConnectionType.Portal, portal.m_uid);
    }

    private bool IsCurrentlyConnectingPortal(ZDO portal) => m_connecting.Contains(portal.m_uid);
}

public class PlayerProfile
{
    public PlayerStats[] m_playerStats = { new PlayerStats() };

    public class PlayerStats
    {
        /// Kills per enemy name token ("$enemy_gdking").
        public Dictionary<string, float>[] m_enemyStats = { new Dictionary<string, float>() };
    }

    public void AddKill(string enemy)
    {
        Dictionary<string, float> kills = m_playerStats[0].m_enemyStats[0];
        kills.TryGetValue(enemy, out float count);
        kills[enemy] = count + 1f;
    }
}

public enum GlobalKeys { PlayerDamage, EnemyDamage, NoPortals, TeleportAll }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() => instance = this;

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    /// The last text shown, localized.
    public string m_lastMessage;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool localize = true)
    {
        // The text goes to the console and m_lastMessage rather than onto the screen, and the
        // amount, icon and insertFront arguments are ignored, unlike the game's HUD.
        if (localize) text = Localization.instance.Localize(text);
        m_lastMessage = text;
        Console.WriteLine("[" + type + "] " + text);
    }
}

public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    /// <summary>
    /// This is a fixed word table. The game loads its words from language files and shows an
    /// unknown token as the word in brackets rather than leaving it unchanged.
    /// </summary>
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        ["piece_portal"] = "Portal", ["piece_workbench"] = "Workbench", ["piece_woodwall"] = "Wood wall",
        ["msg_noteleport"] = "You are carrying something that can't go through a portal",
        ["enemy_gdking"] = "The Elder", ["enemy_bonemass"] = "Bonemass", ["enemy_dragon"] = "Moder",
        ["enemy_goblinking"] = "Yagluth", ["enemy_seekerqueen"] = "The Queen",
    };

    public void AddWord(string key, string value) => m_words[key] = value;

    /// Each $token becomes its word; unknown tokens stay as they are.
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class ItemStand : MonoBehaviour
{
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
}

public class BossStone : MonoBehaviour
{
    public ItemStand m_itemStand;
    private bool m_active;

    public void SetActivated(bool active, bool triggerEffect)
    {
        // Only the flag is stored here, and triggerEffect is ignored, while the game's stone also
        // switches its visuals and effects when activated.
        m_active = active;
    }
}

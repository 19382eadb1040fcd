// Stands in for the game's own classes: items, pieces and effects (ItemDrop, Inventory, Piece,
// PieceTable, CraftingStation, EffectList).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
    }

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public bool m_teleportable = true;
        public int m_toolTier;
        public PieceTable m_buildPieces;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    /// Called after every change, as the player listens for what it comes by.
    public Action m_onChanged;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void AddItem(GameObject prefab, int amount = 1)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        AddItem(new ItemDrop.ItemData { m_shared = drop.m_itemData.m_shared, m_dropPrefab = prefab, m_stack = amount });
    }

    /// <summary>
    /// Unlike the game's inventory, this one has no grid, size limit or stacking: each add becomes
    /// a new entry and always succeeds.
    /// </summary>
    public void AddItem(ItemDrop.ItemData item)
    {
        m_inventory.Add(item);
        m_onChanged?.Invoke();
    }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }

    /// With the bypass (the no-cost mode) or the world's teleport-all key everything goes;
    /// otherwise every item must be teleportable.
    public bool IsTeleportable(bool bypass)
    {
        if (bypass || ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll)) return true;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (!item.m_shared.m_teleportable) return false;
        return true;
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }
}

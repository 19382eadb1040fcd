// Stands in for the game's own Player: inventory, known materials and recipes, the build pieces
// it can choose, the placement ghost and placing pieces.
using System.Collections.Generic;
using UnityEngine;

public class Player : MonoBehaviour
{
    public enum RequirementMode { CanBuild, IsKnown }

    public static Player m_localPlayer;
    /// The debug no-cost mode: builds for nothing and takes anything through a portal.
    public bool m_noPlacementCost;

    private readonly Inventory m_inventory = new Inventory();
    private HashSet<string> m_knownRecipes = new HashSet<string>();
    private HashSet<string> m_knownMaterial = new HashSet<string>();
    private PieceTable m_buildPieces;
    private readonly List<Piece> m_availablePieces = new List<Piece>();
    private Piece m_selectedPiece;
    private GameObject m_placementGhost;

    private void Awake() => m_inventory.m_onChanged = OnInventoryChanged;

    private void Update()
    {
        if (m_placementGhost != null) m_placementGhost.transform.position = transform.position + transform.forward * 3f;
    }

    public Inventory GetInventory() => m_inventory;

    private void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (item.m_shared.m_buildPieces != null) m_buildPieces = item.m_shared.m_buildPieces;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) AddKnownItem(item);
    }

    /// A material come by; new ones may make more recipes known.
    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (m_knownMaterial.Add(item.m_shared.m_name)) UpdateKnownRecipesList();
    }

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    /// Learns each piece of the build table whose materials are all known.
    private void UpdateKnownRecipesList()
    {
        if (m_buildPieces == null) return;
        bool added = false;
        foreach (GameObject prefab in m_buildPieces.m_pieces)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (!m_knownRecipes.Contains(piece.m_name) && HaveRequirements(piece, RequirementMode.IsKnown))
                added = m_knownRecipes.Add(piece.m_name);
        }
        if (added) UpdateAvailablePiecesList();
    }

    /// The pieces of the build table whose recipes are known, in the table's order.
    private void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        if (m_buildPieces == null) return;
        foreach (GameObject prefab in m_buildPieces.m_pieces)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (m_knownRecipes.Contains(piece.m_name)) m_availablePieces.Add(piece);
        }
    }

    public List<Piece> GetBuildPieces() => m_availablePieces;

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode == RequirementMode.CanBuild && m_noPlacementCost) return true;
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem == null) continue;
            string item = requirement.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown ? !m_knownMaterial.Contains(item) : m_inventory.CountItems(item) < requirement.m_amount)
                return false;
        }
        return true;
    }

    public void SetSelectedPiece(Piece piece)
    {
        m_selectedPiece = piece;
        SetupPlacementGhost();
    }

    /// A copy of the selected piece that stays off the network, so its scripts find no ZDO.
    private void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
        if (m_selectedPiece == null) return;
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Instantiate(m_selectedPiece.gameObject);
        ZNetView.m_forceDisableInit = false;
        m_placementGhost.name = m_selectedPiece.name;
    }

    /// The piece's prefab copied into the world; it gets its ZDO there.
    public GameObject PlacePiece(Piece piece, Vector3 position, Quaternion rotation) =>
        Instantiate(piece.gameObject, position, rotation);
}

// Stands in for the game's own TeleportWorld: a portal's glow, its target-found effect, its
// item rule, its hover text and the jump to its partner.
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    public MeshRenderer m_model;
    public Color m_colorUnconnected = Color.black;
    public Color m_colorTargetfound = Color.white;
    public GameObject m_target_found;
    public EffectList m_connected = new EffectList();
    public bool m_allowAllItems;

    private float m_colorAlpha;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update()
    {
        if (!m_nview.IsValid()) return;
        UpdatePortal();
        // About a second from unconnected to found and back.
        m_colorAlpha = Mathf.MoveTowards(m_colorAlpha, HaveTarget() ? 1f : 0f, Time.deltaTime);
        m_model.material.SetColor("_EmissionColor", Color.Lerp(m_colorUnconnected, m_colorTargetfound, m_colorAlpha));
    }

    /// The target-found effect shows while linked and the local player may go through.
    private void UpdatePortal()
    {
        Player player = Player.m_localPlayer;
        bool open = HaveTarget() && (m_allowAllItems || player == null || player.GetInventory().IsTeleportable(player.m_noPlacementCost));
        if (m_target_found != null && m_target_found.activeSelf != open) m_target_found.SetActive(open);
    }

    private ZDO Target() => ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));

    public bool HaveTarget() => m_nview.IsValid() && Target() != null;

    public void SetText(string tag) => m_nview.GetZDO().Set(ZDOVars.s_tag, tag);

    public string GetHoverText()
    {
        string tag = m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag, "") : "";
        return Localization.instance.Localize("$piece_portal") + " \"" + tag + "\"";
    }

    /// Moves the player in front of the partner portal, unless it carries what may not go.
    public bool Teleport(Player player)
    {
        if (!m_allowAllItems && !player.GetInventory().IsTeleportable(player.m_noPlacementCost))
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$msg_noteleport");
            return false;
        }
        GameObject exit = HaveTarget() ? ZNetScene.instance.FindInstance(Target()) : null;
        if (exit == null) return false;
        player.transform.position = exit.transform.position + exit.transform.forward * 1.5f;
        player.transform.rotation = exit.transform.rotation;
        return true;
    }
}

// Stand-in for the game's MineRock: a rock of several pieces, each piece's health kept on the ZDO.
using UnityEngine;

public class MineRock : MonoBehaviour
{
    // The health of each piece when new.
    public float m_health = 2f;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public DropTable m_dropItems = new DropTable();
    public ZNetView m_nview;
    public Collider[] m_hitAreas;

    // The pieces are the colliders on the rock and its children, unless set before.
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_hitAreas == null || m_hitAreas.Length == 0) m_hitAreas = GetComponentsInChildren<Collider>();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<HitData, int>("Hit", RPC_Hit);
    }

    public float GetHealth() => m_health;

    // A hit on one of the pieces goes to the owner as the "Hit" RPC.
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        int index = System.Array.IndexOf(m_hitAreas, hit.m_hitCollider);
        if (index >= 0) m_nview.InvokeRPC("Hit", hit, index);
    }

    // Takes the hit off the piece's health; at 0 the piece breaks and drops its items, and the
    // rock goes once every piece is broken.
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Length) return;
        var area = m_hitAreas[hitAreaIndex];
        var zdo = m_nview.GetZDO();
        float health = zdo.GetFloat("Health" + hitAreaIndex, m_health);
        if (area == null || health <= 0f) return;
        // The hit arrives as a copy over the network, so the sender's stays as it was.
        hit = hit.Clone();
        hit.ApplyResistance(m_damageModifiers, out var modifier);
        if (!hit.CheckToolTier(m_minToolTier)) return;
        float damage = hit.GetTotalDamage();
        if (DamageText.instance != null) DamageText.instance.ShowText(modifier, hit.m_point, damage);
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        health -= damage;
        zdo.Set("Health" + hitAreaIndex, health);
        if (health > 0f) return;
        var center = area.bounds.center;
        m_destroyedEffect.Create(center, Quaternion.identity);
        foreach (var item in m_dropItems.GetDropList()) UnityEngine.Object.Instantiate(item, center, Quaternion.identity);
        if (area.gameObject != gameObject) area.gameObject.SetActive(false);
        for (int i = 0; i < m_hitAreas.Length; i++)
            if (zdo.GetFloat("Health" + i, m_health) > 0f) return;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

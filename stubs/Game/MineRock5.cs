// Stand-in for the game's MineRock5: a big deposit of many pieces (hit areas), each with its health.
using System.Collections.Generic;
using UnityEngine;

public class MineRock5 : MonoBehaviour
{
    // The health of each piece when new.
    public float m_health = 2f;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public DropTable m_dropItems = new DropTable();
    public ZNetView m_nview;
    public List<HitArea> m_hitAreas;
    // How many support checks ran.
    public int m_supportChecks;

    public class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    // The pieces are the colliders on the deposit and its children.
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas = new List<HitArea>();
        foreach (var c in GetComponentsInChildren<Collider>()) m_hitAreas.Add(new HitArea { m_collider = c, m_health = m_health });
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<HitData, int>("RPC_Damage", RPC_Damage);
        LoadHealth();
    }

    // Each piece's health from the ZDO; a piece never hit has full health.
    public void LoadHealth()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        for (int i = 0; i < m_hitAreas.Count; i++)
            m_hitAreas[i].m_health = zdo != null ? zdo.GetFloat("health" + i, m_health) : m_health;
    }

    public void SaveHealth()
    {
        var zdo = m_nview.GetZDO();
        for (int i = 0; i < m_hitAreas.Count; i++) zdo.Set("health" + i, m_hitAreas[i].m_health);
    }

    // A hit on one of the pieces goes to the owner as the "RPC_Damage" RPC.
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        int index = m_hitAreas.FindIndex(a => a.m_collider == hit.m_hitCollider);
        if (index >= 0) m_nview.InvokeRPC("RPC_Damage", hit, index);
    }

    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (DamageArea(hitAreaIndex, hit)) CheckSupport();
    }

    // Takes the hit off the piece's health. True when the piece broke: it drops its items and is
    // hidden, and the deposit goes once every piece is broken.
    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        LoadHealth();
        if (hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Count) return false;
        var area = m_hitAreas[hitAreaIndex];
        if (area.m_health <= 0f) return false;
        // The hit arrives as a copy over the network, so the sender's stays as it was.
        hit = hit.Clone();
        hit.ApplyResistance(m_damageModifiers, out var modifier);
        if (!hit.CheckToolTier(m_minToolTier)) return false;
        float damage = hit.GetTotalDamage();
        if (DamageText.instance != null) DamageText.instance.ShowText(modifier, hit.m_point, damage);
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        area.m_health -= damage;
        SaveHealth();
        if (area.m_health > 0f) return false;
        var center = area.m_collider != null ? area.m_collider.bounds.center : transform.position;
        m_destroyedEffect.Create(center, Quaternion.identity);
        foreach (var item in m_dropItems.GetDropList()) UnityEngine.Object.Instantiate(item, center, Quaternion.identity);
        if (area.m_collider != null && area.m_collider.gameObject != gameObject) area.m_collider.gameObject.SetActive(false);
        if (m_hitAreas.TrueForAll(a => a.m_health <= 0f))
        {
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
            else UnityEngine.Object.Destroy(gameObject);
        }
        return true;
    }

    // The game breaks pieces left hanging in the air; here it only counts the checks.
    public void CheckSupport() { m_supportChecks++; }
}

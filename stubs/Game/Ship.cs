// Stand-in for the game's Ship: sail and rowing forces, and the splash (and damage) of hitting waves.
using UnityEngine;

public class Ship : MonoBehaviour
{
    public float m_backwardForce = 1f;
    public float m_sailForceOffset;
    public float m_sailForceFactor = 0.1f;
    public float m_minWaterImpactForce = 2.5f;
    public float m_minWaterImpactInterval = 2f;
    public float m_waterImpactDamage = 10f;
    public float m_lastDepth, m_lastUpdateWaterForceTime, m_lastWaterImpactTime;
    public EffectList m_waterImpactEffect = new EffectList();
    // The sail's cloth (a Cloth in the game; Component here, since the Unity stand-in has no Cloth).
    public Component m_sailCloth;
    public bool m_sailUp;
    public ZNetView m_nview;
    // The force the last physics step worked out, and the wave damage taken so far.
    public Vector3 m_lastForce;
    public float m_waterImpactDamageTaken;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    public bool IsSailUp() => m_sailUp;
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

    // The wind's push on the sail: strongest with the wind from behind, none against it.
    public Vector3 GetSailForce(float sailSize, float dt)
    {
        var env = EnvMan.instance;
        if (env == null) return Vector3.zero;
        float along = Vector3.Dot(env.GetWindDir(), transform.forward) + m_sailForceOffset;
        if (along < 0f) along = 0f;
        return transform.forward * (along * env.GetWindIntensity() * sailSize * m_sailForceFactor);
    }

    // One physics step: the sail's force with the sail up, else the rowing force.
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        m_lastForce = m_sailUp ? GetSailForce(1f, fixedDeltaTime) : transform.forward * m_backwardForce;
    }

    // Sinking into the water fast enough, and not too soon after the last time, splashes and
    // damages the ship.
    public void UpdateWaterForce(float depth, float time)
    {
        float speed = (depth - m_lastDepth) / (time - m_lastUpdateWaterForceTime);
        m_lastDepth = depth;
        m_lastUpdateWaterForceTime = time;
        if (speed > 0f || -speed <= m_minWaterImpactForce || time - m_lastWaterImpactTime <= m_minWaterImpactInterval) return;
        m_lastWaterImpactTime = time;
        m_waterImpactEffect.Create(transform.position, transform.rotation, null, 1f);
        if (IsOwner()) m_waterImpactDamageTaken += m_waterImpactDamage;
    }
}

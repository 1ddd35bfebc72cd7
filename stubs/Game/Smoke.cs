// Stand-in for the game's Smoke: one smoke puff; all live puffs are kept in a list, the oldest first.
using System.Collections.Generic;
using UnityEngine;

public class Smoke : MonoBehaviour
{
    // The puffs not yet fading, oldest first.
    public static readonly List<Smoke> s_smoke = new List<Smoke>();
    public static readonly int m_colorProp = "_Color".GetStableHashCode();
    public MaterialPropertyBlock m_propertyBlock;
    public MeshRenderer m_mr;
    public float m_alpha = 1f;
    public float m_ttl = 10f;
    public float m_fadeTime = 3f;
    public float m_time;
    // Below 0 until the puff starts fading, then the seconds it has faded.
    public float m_fadeTimer = -1f;

    public void Awake()
    {
        s_smoke.Add(this);
        m_mr = GetComponent<MeshRenderer>();
        m_propertyBlock = new MaterialPropertyBlock();
    }

    public void OnDestroy() { s_smoke.Remove(this); }

    public static int GetTotalSmoke() => s_smoke.Count;

    public static void FadeOldest()
    {
        if (s_smoke.Count > 0) s_smoke[0].StartFadeOut();
    }

    // A fading puff no longer counts; it goes when faded out.
    public void StartFadeOut()
    {
        if (m_fadeTimer >= 0f) return;
        s_smoke.Remove(this);
        m_fadeTimer = 0f;
    }

    // Ages the puff, fades it at the end of its life and sets its colour's alpha.
    public void CustomUpdate(float deltaTime)
    {
        m_time += deltaTime;
        if (m_time > m_ttl) StartFadeOut();
        if (m_fadeTimer >= 0f)
        {
            m_fadeTimer += deltaTime;
            m_alpha = 1f - m_fadeTimer / m_fadeTime;
            if (m_alpha <= 0f) { UnityEngine.Object.Destroy(gameObject); return; }
        }
        if (m_mr == null) return;
        var color = new Color(1f, 1f, 1f);
        color.a = m_alpha;
        m_propertyBlock.SetColor(m_colorProp, color);
        m_mr.SetPropertyBlock(m_propertyBlock);
    }
}

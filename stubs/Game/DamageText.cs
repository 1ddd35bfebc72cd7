// Stand-in for the game's DamageText: the floating damage numbers.
using UnityEngine;

public class DamageText : MonoBehaviour
{
    public static DamageText instance;
    // How many numbers were shown, and the last one.
    public int m_shown;
    public float m_lastDamage;

    public void Awake() { instance = this; }
    public void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
    {
        m_shown++;
        m_lastDamage = dmg;
    }
}

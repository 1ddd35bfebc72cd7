// Stand-in for the game's Game: the running game session and its autosave timer.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    // Seconds between autosaves.
    public static float m_saveInterval = 1800f;
    public static float m_durabilityRate = 1f;
    public float m_saveTimer;
    // How many times the player profile was saved.
    public int m_profileSaves;

    public void Awake() { instance = this; }
    public void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    // The autosave: the timer grows each frame, and past the interval the profile and world are
    // saved and the timer starts again.
    public void UpdateSaving(float dt)
    {
        m_saveTimer += dt;
        if (m_saveTimer <= m_saveInterval) return;
        m_saveTimer = 0f;
        SavePlayerProfile(true);
        if (ZNet.instance != null) ZNet.instance.Save(false, true, true);
    }

    public void SavePlayerProfile(bool setLogoutPoint, bool logout = false) => m_profileSaves++;
}

// Stand-in for the game's ZNet: the network session, its simulation distance, disk check and world save.
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // How many zones around a player are simulated.
    public int m_simulationDistance = 4;
    public bool m_enoughDiskSpace = true;
    // How many times the world was saved.
    public int m_saveCount;

    public void Awake() { instance = this; }
    public void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    public int GetSyncedSimulationDistance() => m_simulationDistance;

    public bool EnoughDiskSpaceAvailable(out bool exitGamePopupShown)
    {
        exitGamePopupShown = false;
        return m_enoughDiskSpace;
    }

    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false) => m_saveCount++;
}

// Stand-in for the game's SoftReference: an asset loaded on demand; Asset is there only while loaded.
public struct SoftReference<T> where T : UnityEngine.Object
{
    public T m_asset;
    // How many Loads are not yet Released.
    public int m_loadCount;

    public SoftReference(T asset) { m_asset = asset; m_loadCount = 0; }

    public bool IsValid => m_asset != null;
    public T Asset => m_loadCount > 0 ? m_asset : null;
    public void Load() => m_loadCount++;
    public void Release() { if (m_loadCount > 0) m_loadCount--; }
}

// Stand-in for the game's StringExtensionMethods: the stable string hash used for prefab and key names.
public static class StringExtensionMethods
{
    // A fixed hash (32-bit FNV-1a) that is the same on every run and machine, unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

// Stand-in for the game's ShaderProps: the ids of shader properties the game sets.
public static class ShaderProps
{
    public static readonly int _EmissionColor = "_EmissionColor".GetStableHashCode();
}

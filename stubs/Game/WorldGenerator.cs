// Stand-in for the game's WorldGenerator: which biome lies where; here one biome for the whole world.
public class WorldGenerator
{
    public static WorldGenerator instance;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;

    public Heightmap.Biome GetBiome(float wx, float wy) => m_biome;
}

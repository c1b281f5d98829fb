// Stand-in for Valheim's world: Heightmap.Biome (the biome flags), WorldGenerator (which biome lies
// where, from the world's seed: rings of biomes outward from the centre, varied per region) and
// EnvMan (the environment's sun light). No terrain is generated.
using UnityEngine;

public class Heightmap
{
    [System.Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16,
        AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512,
    }
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    private readonly int m_seed;

    private WorldGenerator(World world) { m_seed = world.m_seed; }

    public static void Initialize(World world) => instance = new WorldGenerator(world);

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        float distance = new Vector2(point.x, point.z).magnitude;
        int pick = RegionHash(Mathf.FloorToInt(point.x / 800f), Mathf.FloorToInt(point.z / 800f)) % 3;
        if (distance > 10000f) return Heightmap.Biome.Ocean;
        if (distance < 1000f) return Heightmap.Biome.Meadows;
        if (distance < 3000f) return new[] { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp }[pick];
        if (distance < 5000f) return new[] { Heightmap.Biome.BlackForest, Heightmap.Biome.Mountain, Heightmap.Biome.Plains }[pick];
        if (distance < 7000f) return new[] { Heightmap.Biome.Plains, Heightmap.Biome.Mountain, Heightmap.Biome.Mistlands }[pick];
        return point.z > 4000f ? Heightmap.Biome.DeepNorth : point.z < -4000f ? Heightmap.Biome.AshLands : Heightmap.Biome.Mistlands;
    }

    private int RegionHash(int x, int z)
    {
        unchecked
        {
            int h = m_seed;
            h = h * 486187739 + x;
            h = h * 486187739 + z;
            h ^= h >> 13;
            return (h & 0x7fffffff);
        }
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public Light m_dirLight;
}

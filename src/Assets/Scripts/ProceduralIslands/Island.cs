/*
 * Holds one generated island: its generation settings, the top and bottom mesh data built from
 * them, the game objects those meshes end up on, a grid coordinate and a biome looked up from the
 * color map. The island is created with mesh data only, and the game object fields stay null until
 * something assigns them; OnDequeue hands the island to
 * ProceduralIslands.instance.InstantiateIsland for that, and until then the public show and hide
 * methods do nothing.
 */
using UnityEngine;

public class Island : IChunkObject
{
    /// <summary>
    /// Settings is a class, so this setter changes the settings object itself, and anything else
    /// holding that object sees the new seed.
    /// </summary>
    public int Seed { get { return settings.seed; } set { settings.seed = value; } }

    /// <summary>
    /// Point density per unit of size: the vertex count is the length of the size vector times
    /// this, rounded.
    /// </summary>
    public const int verticesPerMeter = 15;

    public readonly Settings settings;

    public IslandGenerator.MeshData topMeshData, bottomMeshData;

    public GameObject topGameObject, bottomGameObject;

    public Vector2Int Coordinate { get; set; }

    public Biomes.Biome biome;

    /// <summary>
    /// Leaves bottomMeshData null; the generator builds islands with the four-argument constructor
    /// instead.
    /// </summary>
    public Island(Settings settings, IslandGenerator.MeshData topMeshData, Vector2Int coordinate)
    {
        Coordinate = coordinate;
        this.settings = settings;
        this.topMeshData = topMeshData;
        biome = Biomes.GetBiome(settings.colorMap);
    }

    public Island(Settings settings, IslandGenerator.MeshData topMeshData, IslandGenerator.MeshData bottomMeshData, Vector2Int coordinate)
    {
        Coordinate = coordinate;
        this.settings = settings;
        this.topMeshData = topMeshData;
        this.bottomMeshData = bottomMeshData;
        biome = Biomes.GetBiome(settings.colorMap);
    }

    /// <summary>
    /// Only topGameObject is checked, so once the top exists the bottom must exist too.
    /// </summary>
    public void SetActive(bool active)
    {
        if (topGameObject != null)
        {
            topGameObject.SetActive(active);
            bottomGameObject.SetActive(active);
        }
    }

    public void Load()
    {
        if (topGameObject != null)
        {
            topGameObject.SetActive(true);
            bottomGameObject.SetActive(true);
        }
    }

    public void Unload()
    {
        if (topGameObject != null)
        {
            topGameObject.SetActive(false);
            bottomGameObject.SetActive(false);
        }
    }

    public void OnDequeue()
    {
        ProceduralIslands.instance.InstantiateIsland(this);
    }

    public Biomes.Biome GetBiome()
    {
        return biome;
    }

    public GameObject GetGameObject()
    {
        return topGameObject;
    }

    /// <summary>
    /// Calls made through an IChunkObject reference run this body instead of the public SetActive,
    /// and it has no null guard, so both game objects must already exist.
    /// </summary>
    void IChunkObject.SetActive(bool active)
    {
        topGameObject.SetActive(active);
        bottomGameObject.SetActive(active);
    }

    [System.Serializable]
    public class Settings
    {
        public float topHeight, bottomHeight;
        public ColorMap colorMap;
        public int vertices;
        public Vector2Int size;
        public int seed;
        public float scale;
        public int octaves;
        public float persistence;
        public float lacunarity;
        public float ridgeWeight;

        /// <summary>
        /// Both curves are evaluated at the normalized distance from the centre: this weight falls
        /// from 1 at the centre to .05 at the rim, while the falloff rises from 0 to 1.
        /// </summary>
        public static AnimationCurve heightMapWeight = new AnimationCurve(new Keyframe(0f, 1f, -.95f, -.95f), new Keyframe(1f, .05f, -2.304931f, -2.304931f));
        public static readonly AnimationCurve falloffCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f, 2.6100984f, 2.6100984f));

        public Settings(int seed, int size, float scale, float topHeight, float bottomHeight, int octaves, float persistence, float lacunarity, float ridgeWeight, ColorMap colorMap)
        {
            this.seed = seed;
            this.size = new Vector2Int(size, size);
            this.scale = scale;
            this.topHeight = topHeight;
            this.bottomHeight = bottomHeight;

            // Example: size 10 gives a (10, 10) vector of length about 14.14; times 15 that is
            // 212.1, rounded to 212 points. Size 0 gives 0, which is raised to 3.
            vertices = Mathf.RoundToInt(this.size.magnitude * verticesPerMeter);
            if (vertices < 3)
            {
                vertices = 3;
            }

            this.octaves = octaves;
            this.persistence = persistence;
            this.lacunarity = lacunarity;
            this.ridgeWeight = ridgeWeight;
            this.colorMap = colorMap;
        }

        /// <summary>
        /// The flag is never read and vertices stays 0 here, so the caller must assign it before
        /// generation, because GenerateMeshData scatters exactly that many points.
        /// </summary>
        public Settings(int seed, int size, float scale, float topHeight, float bottomHeight, int octaves, float persistence, float lacunarity, float ridgeWeight, ColorMap colorMap, bool verticesAlreadySet)
        {
            this.seed = seed;
            this.size = new Vector2Int(size, size);
            this.scale = scale;
            this.topHeight = topHeight;
            this.bottomHeight = bottomHeight;

            this.octaves = octaves;
            this.persistence = persistence;
            this.lacunarity = lacunarity;
            this.ridgeWeight = ridgeWeight;
            this.colorMap = colorMap;
        }

        [System.Serializable]
        public struct ColorMap
        {
            public Color a;
            public Color b;
            public Color c;

            public ColorMap(Color a, Color b, Color c)
            {
                this.a = a;
                this.b = b;
                this.c = c;
            }

            /// <summary>
            /// Splits the range at .5: time .25 blends a and b half-way, .75 blends b and c
            /// half-way, and exactly .5 returns b. Color.Lerp clamps, so values below 0 give a and
            /// values above 1 give c.
            /// </summary>
            public Color Evaluate(float time)
            {
                if (time > .5f)
                {
                    return Color.Lerp(b, c, (time * 2f) - 1f);
                }
                else if (time < .5f)
                {
                    return Color.Lerp(a, b, time * 2f);
                }

                return b;
            }
        }
    }
}

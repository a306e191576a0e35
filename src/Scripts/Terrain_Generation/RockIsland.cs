/*
 * Describes one floating rock island chunk and builds it in two phases. Generate picks a seed,
 * size and jitter, scatters the island's points on a background thread, then queues the island
 * with ProceduralIslands. Once dequeued, OnMeshGenerated turns the points into a mesh, colors it,
 * derives a biome from the color, registers the chunk, and fills it with rocks, trees and bushes.
 * Each phase reseeds UnityEngine.Random from the island's seed (plus 1 or 2 for trees and bushes),
 * so the draws after each reseed repeat for the same seed. tempThreadMesh carries the points
 * between the phases.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

public class RockIsland : IChunkObject
{
    private const float minSize = 10;
    private const float maxSize = 100;

    private const int minJitter = -10;
    private const int maxJitter = 10;

    private const int maxVertices = 5000;

    public GameObject gameObject;

    public int seed;

    public int Seed { get => seed; set => seed = value; }
    public Vector2Int Coordinate { get; set; }

    private Vector3 size;

    /// <summary>
    /// Holds the points sampled on the background thread until OnMeshGenerated consumes them and
    /// sets this to null.
    /// </summary>
    public RockGenerator.ThreadMesh tempThreadMesh;

    private Biomes.Biome biome;

    private const float objectAbundanceMultiplier = 0.06f;
    private const float rockIslandColorWeight = 0.8f;
    private const float rockDensity = 1;

    public void Load()
    {
        gameObject.SetActive(true);
    }

    public void SetActive(bool active)
    {
        gameObject.SetActive(active);
    }

    public void Unload()
    {
        gameObject.SetActive(false);
    }

    public void OnDequeue()
    {
        OnMeshGenerated();
    }

    public Biomes.Biome GetBiome()
    {
        return biome;
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }

    public static void Generate(Vector2Int coordinate)
    {
        // The seed is drawn from the global sequence as it stands, before the reseed below.
        RockIsland rockIsland = new RockIsland()
        {
            gameObject = new GameObject("Rock Island" + coordinate),
            seed = Random.Range(-100000, 100000),
            Coordinate = coordinate
        };

        // Reseeding before size and jitter makes both follow from the island's seed.
        Random.InitState(rockIsland.seed);

        RockGenerator.ThreadMesh rockMesh = RockGenerator.MeshToThreadMesh(RockGenerator.primitiveSphere);

        rockIsland.size = RandomSize();

        // minJitter and maxJitter are ints, so this uses the integer overload and yields a whole
        // number from -10 to 9. Negative values still give a usable range: both -4 and 4 produce
        // scale factors between -1 and 3.
        float jitter = Random.Range(minJitter, maxJitter);

        // Only arrays are touched on this thread. The Unity components are created later in
        // OnMeshGenerated, reached through OnDequeue once the island has been queued.
        Thread thread = new Thread(delegate ()
        {
            // Samples four points per meter of truncated size magnitude, capped at maxVertices,
            // from the primitive sphere.
            rockMesh = RockGenerator.GenerateRockThreadSafe(rockMesh, rockIsland.seed, 4, rockIsland.size, jitter, true, maxVertices);

            rockIsland.tempThreadMesh = rockMesh;
            ProceduralIslands.instance.QueueIsland(rockIsland);
        });

        thread.Start();
    }

    private void OnMeshGenerated()
    {
        Mesh mesh = MeshUtilities.FlattenMesh(RockGenerator.GenerateVoronoiMesh(tempThreadMesh.vertices, Vector3.zero));
        tempThreadMesh = null;

        // Reseeding makes the color and the other draws below repeat for the same seed.
        Random.InitState(seed);

        gameObject.AddComponent<MeshFilter>().mesh = mesh;

        MeshRenderer mr = gameObject.AddComponent<MeshRenderer>();

        mr.material = ProceduralRocks.rockMaterial;

        Color rockColor = Color.HSVToRGB(Random.value, Pigeon.EaseFunctions.EaseInQuartic(Random.value), Random.value);

        // Reading mr.material gives this renderer its own material instance, so these colors do
        // not change the shared rockMaterial.
        mr.material.SetColor("MainColor", rockColor);
        mr.material.SetColor("ShadowColor", ProceduralIslands.SetColorSV(rockColor));

        // The biome is derived from the rock color and later decides which trees and bushes may
        // grow.
        biome = Biomes.GetBiome(rockColor);

        gameObject.transform.parent = FloatingWorldOrigin.origin;
        gameObject.transform.localPosition = ProceduralIslands.RandomPositionInChunk(Coordinate);

        gameObject.AddComponent<MeshCollider>().convex = true;

        // The chunk is registered, and hidden at once if activeChunks does not contain its
        // coordinate when generation finishes.
        ProceduralIslands.chunks[Coordinate] = this;
        if (!ProceduralIslands.instance.activeChunks.Contains(Coordinate))
            SetActive(false);

        ProceduralIslands.instance.proceduralRocks.GenerateRocksOnIsland(this, mesh, rockColor, rockIslandColorWeight, rockDensity, size.magnitude);

        // Different seed offsets give trees and bushes their own repeatable sequences.
        GenerateObjects(mesh, ProceduralIslands.instance.trees, 1, rockColor);
        GenerateObjects(mesh, ProceduralIslands.instance.bushes, 2, rockColor);
    }

    /// <summary>
    /// Picks one of the given objects that lists this island's biome, then spawns several size
    /// subtypes of it over random triangles of the mesh, deriving colors and masses for each
    /// instance.
    /// </summary>
    public void GenerateObjects(Mesh mesh, ProceduralObject[] proceduralObjects, int seedIncrease, Color meshColor)
    {
        Random.InitState(seed + seedIncrease);

        ProceduralObject proceduralObject = null;

        List<int> indices = Enumerable.Range(0, proceduralObjects.Length).ToList();
        bool collided = false;

        while (!collided && indices.Count > 0)
        {
            int random = indices[Random.Range(0, indices.Count)];

            for (int i = 0; i < proceduralObjects[random].biomes.Length; i++)
            {
                if (proceduralObjects[random].biomes[i].biome == biome)
                {
                    proceduralObject = proceduralObjects[random];
                    collided = true;
                    break;
                }
            }

            // Removing each tried index ends the loop after at most one try per object. If none
            // matches the biome, proceduralObject stays null and nothing is spawned.
            indices.Remove(random);
        }

        if (proceduralObject == null)
            return;

        // Integer overload, so maxObjectSubtypes itself is never drawn.
        int count = UnityEngine.Random.Range(ProceduralIslands.instance.minObjectSubtypes, ProceduralIslands.instance.maxObjectSubtypes);

        float abundance = proceduralObject.abundanceCurve.Evaluate(1) * objectAbundanceMultiplier;
        Color randColor = Random.ColorHSV();
        List<int> trianglesBase = Enumerable.Range(0, mesh.triangles.Length / 3).ToList();
        List<int> triangles = trianglesBase.ToList();

        float weightScore = 0;
        float maxWeight;
        float size = this.size.magnitude;

        for (int i = 0; i < count; i++)
        {
            maxWeight = ProceduralIslands.instance.objectWeightingCurve.Evaluate(UnityEngine.Random.value);

            // Caps the running total of weights at 1. Draws of 0.7 then 0.5 become 0.7 and 0.3,
            // and every later subtype gets 0 and spawns nothing.
            if (weightScore + maxWeight > 1)
            {
                maxWeight = 1 - weightScore;
            }

            weightScore += maxWeight;

            float maxSize = GetBiome() == Biomes.Biome.Exotic ? proceduralObject.maxSizeExtreme : proceduralObject.maxSize;

            float maxScale = ProceduralIslands.instance.objectScaleCurve.Evaluate(Random.value) * (maxSize - proceduralObject.minSize) + proceduralObject.minSize;
            float massRange = proceduralObject.maxMass - proceduralObject.minMass;

            // The spawn count per subtype: weight 0.3, abundance 0.06, 600 vertices and size 80
            // give 0.3·0.06·600·80·0.01 = 8.64, truncated to 8.
            for (int j = 0; j < (int)(maxWeight * abundance * mesh.vertices.Length * size * 0.01f); j++)
            {
                // Triangles are used without repeats until the pool empties, then the full set is
                // restored.
                if (triangles.Count == 0)
                {
                    triangles = trianglesBase.ToList();
                }

                int index = triangles[UnityEngine.Random.Range(0, triangles.Count)];

                triangles.Remove(index);
                // From here, index addresses vertices directly, taking triangle t's corners as
                // vertices 3t, 3t+1 and 3t+2. The mesh must therefore store each triangle's three
                // vertices consecutively and in order.
                index *= 3;

                // Taking the square root of r1 spreads points uniformly over the triangle's area
                // rather than bunching them toward the first corner.
                float r1 = Mathf.Sqrt(Random.value);
                float r2 = Random.value;
                Vector3 spawnPoint = (1 - r1) * mesh.vertices[index] + r1 * (1 - r2) * mesh.vertices[index + 1] + r2 * r1 * mesh.vertices[index + 2];

                spawnPoint.y += proceduralObject.yDisplacement;

                // Tilts the object's up axis onto the triangle's normal. A random whole-degree
                // spin about that normal is added when instantiating.
                Quaternion rotation = Quaternion.FromToRotation(Vector3.up, Vector3.Cross(mesh.vertices[index + 1] - mesh.vertices[index], mesh.vertices[index + 2] - mesh.vertices[index]));

                Transform transform = Object.Instantiate(proceduralObject.variants[UnityEngine.Random.Range(0, proceduralObject.variants.Length)], Vector3.zero, rotation * Quaternion.Euler(0, UnityEngine.Random.Range(-360, 360), 0), gameObject.transform).transform;

                // Set as a local position, so the point stays in the island mesh's space under its
                // transform.
                transform.localPosition = spawnPoint;

                // Scale varies by up to objectScaleJitter on either side of this subtype's
                // maxScale.
                float scale = maxScale + (Random.value * 2 - 1) * ProceduralIslands.instance.objectScaleJitter;

                transform.localScale *= scale;

                // Maps scale linearly from [minSize, maxSize] onto [minMass, maxMass]: with sizes
                // 1–3 and masses 10–30, scale 2 gives mass 20. The spawned variant must carry an
                // Extractable.
                if (massRange > 0)
                {
                    transform.GetComponent<Extractable>().mass = ((scale - proceduralObject.minSize) / (proceduralObject.maxSize - proceduralObject.minSize)) * massRange + proceduralObject.minMass;
                }

                // Foliage takes the shared random color, jitters it per channel, and blends it
                // toward the island color. Wood does the same with its own jitter and weighting,
                // then blends from woodBaseColor toward that result.
                Color foliageColor = Color.Lerp(new Color(randColor.r + (Random.value * 2 - 1) * ProceduralIslands.instance.foliageColorJitter, randColor.g + (Random.value * 2 - 1) * ProceduralIslands.instance.foliageColorJitter, randColor.b + (Random.value * 2 - 1) * ProceduralIslands.instance.foliageColorJitter), meshColor, ProceduralIslands.instance.foliageVertexColorWeighting);

                Color woodColor = Color.Lerp(ProceduralIslands.instance.woodBaseColor, (Color.Lerp(new Color(randColor.r + (Random.value * 2 - 1) * ProceduralIslands.instance.woodColorJitter, randColor.g + (Random.value * 2 - 1) * ProceduralIslands.instance.woodColorJitter, randColor.b + (Random.value * 2 - 1) * ProceduralIslands.instance.woodColorJitter), meshColor, ProceduralIslands.instance.woodVertexColorWeighting)), ProceduralIslands.instance.woodBaseColorWeight);

                Material material = transform.GetComponent<Renderer>().material;

                // color1IsLeaf chooses whether the main renderer shows foliage or wood. A first
                // child with a Renderer always gets foliage.
                Color color1 = proceduralObject.color1IsLeaf ? foliageColor : woodColor;

                material.SetColor("MainColor", color1);
                material.SetColor("ShadowColor", ProceduralIslands.SetColorSV(color1));

                if (transform.childCount > 0)
                {
                    if (transform.GetChild(0).TryGetComponent<Renderer>(out Renderer rend))
                    {
                        rend.material.SetColor("MainColor", foliageColor);
                        rend.material.SetColor("ShadowColor", ProceduralIslands.SetColorSV(foliageColor));
                    }
                }
            }
        }
    }

    private static Vector3 RandomSize()
    {
        Vector3 size = new Vector3()
        {
            x = Random.Range(minSize, maxSize),
            y = Random.Range(minSize, maxSize),
            z = Random.Range(minSize, maxSize)
        };

        // Pulls y and z toward x by an eased random amount: x 20, y 80 and an eased value of 0.25
        // give y = 35.
        size.y = Mathf.Lerp(size.x, size.y, Pigeon.EaseFunctions.EaseInQuadratic(Random.value));
        size.z = Mathf.Lerp(size.x, size.z, Pigeon.EaseFunctions.EaseInQuadratic(Random.value));

        return size;
    }
}

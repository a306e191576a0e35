/*
 * Scatters stone rocks over a chunk's mesh as children of the chunk's object. Awake must run
 * first, since it sets the static material and readies the generator's cube mesh. The coroutine
 * overload spreads the work over frames, while the Immediately variant drains the same iterator in
 * one call. Each rock gets its own mesh, a tinted material, a convex collider and an Extractable
 * stone whose extraction time follows its mass.
 */
using System.Collections;
using UnityEngine;

public class ProceduralRocks : MonoBehaviour
{
    /// <summary>
    /// Shared by every instance, so the last instance to wake decides it.
    /// </summary>
    public static Material rockMaterial;

    public Material material;
    public float rockExtractTimeMultiplier = 0.5f;
    /// <summary>
    /// The rock count is density × size × this, rounded: a chunk of size 50 at density 1 gets 5
    /// rocks.
    /// </summary>
    public float rocksPerMeter = 0.1f;
    public float minRockSize = 0.6f;
    public float maxRockSize = 2.5f;
    public float rockJitter = 0.4f;
    [Range(0f, 1f)]
    public float islandColorWeight = 0.5f;

    private void Awake()
    {
        rockMaterial = material;
        RockGenerator.InitializeCubeMesh();
    }

    public void GenerateRocksOnIsland(Island island, Mesh mesh)
    {
        // The colour map's blue channel is the fallback tint for meshes without vertex colours,
        // and the length of the island's size vector sets the count.
        GenerateRocksOnIsland(island, mesh, island.settings.colorMap.b, islandColorWeight, 1, island.settings.size.magnitude);
    }

    public void GenerateRocksOnIsland(IChunkObject chunk, Mesh mesh, Color color, float colorWeight, float density, float size)
    {
        StartCoroutine(GenerateRocks(chunk, mesh, color, colorWeight, density, size));
    }

    public void GenerateRocksOnIslandImmediately(Island island, Mesh mesh)
    {
        IEnumerator generation = GenerateRocks(island, mesh, island.settings.colorMap.b, islandColorWeight, 1, island.settings.size.magnitude);
        // Each MoveNext makes one rock and the yielded nulls are ignored, so every rock exists
        // before this returns.
        while (generation.MoveNext())
        {
        }
    }

    // One rock a frame, at area-weighted points of the chunk's mesh, coloured between grey stone and the surface under it.
    private IEnumerator GenerateRocks(IChunkObject chunk, Mesh mesh, Color color, float colorWeight, float density, float size)
    {
        Transform parent = chunk.GetGameObject().transform;
        int[] triangles = mesh.triangles;
        Color[] colors = mesh.colors;
        System.Random random = new System.Random(chunk.Seed);
        int count = triangles.Length == 0 ? 0 : Mathf.RoundToInt(density * size * rocksPerMeter);

        // The parent check ends the loop once the chunk's object has been destroyed between
        // frames.
        for (int i = 0; i < count && parent != null; i++)
        {
            int seed = random.Next(-100000, 100000);
            Vector3 rockSize = new Vector3(RandomSize(random), RandomSize(random), RandomSize(random));
            float grey = (float)random.NextDouble() * 0.3f + 0.35f;

            // Reseeds Unity's global Random with the rock's seed just before the mesh point is
            // picked, which also changes that generator's state for any other code drawing from
            // it.
            Random.InitState(seed);
            Vector3 position = MeshUtilities.GetRandomPointOnMesh(mesh, out int triangle);
            // The colour comes from the first vertex of the picked triangle: triangle 4 reads the
            // vertex index at triangles[12].
            Color rockColor = Color.Lerp(new Color(grey, grey, grey), colors != null && colors.Length > 0 ? colors[triangles[triangle * 3]] : color, colorWeight);

            GameObject rock = new GameObject("Rock");
            Mesh rockMesh = RockGenerator.GenerateRock(seed, RockGenerator.defaultVerticesPerMeter, rockSize, rockJitter);
            rock.AddComponent<MeshFilter>().mesh = rockMesh;

            MeshRenderer mr = rock.AddComponent<MeshRenderer>();
            mr.material = rockMaterial;
            // Reading material gives this renderer its own copy, so each rock's tint stays
            // separate.
            mr.material.SetColor("MainColor", rockColor);
            mr.material.SetColor("ShadowColor", ProceduralIslands.SetColorSV(rockColor));

            MeshCollider meshCollider = rock.AddComponent<MeshCollider>();
            meshCollider.sharedMesh = rockMesh;
            meshCollider.convex = true;

            rock.transform.parent = parent;
            // The point is in the mesh's space, so it is set as a local position after parenting.
            rock.transform.localPosition = position;
            rock.transform.localRotation = Quaternion.Euler((float)random.NextDouble() * 360f, (float)random.NextDouble() * 360f, (float)random.NextDouble() * 360f);

            Extractable extractable = rock.AddComponent<Extractable>();
            extractable.mass = Mathf.RoundToInt(rockSize.magnitude * RockGenerator.massPerMeter);
            extractable.type = Resource.Type.Stone;
            extractable.extractionTime = extractable.mass * rockExtractTimeMultiplier;

            yield return null;
        }
    }

    private float RandomSize(System.Random random)
    {
        return (float)random.NextDouble() * (maxRockSize - minRockSize) + minRockSize;
    }
}

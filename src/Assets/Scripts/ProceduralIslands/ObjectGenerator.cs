using System;
using UnityEngine;

/// <summary>
/// Places prefabs on an island's top mesh, one chance per triangle.
/// </summary>
public static class ObjectGenerator
{
    /// <summary>
    /// Same as GenerateRigidbodies, but rotates and colors objects
    /// </summary>
    public static void GenerateObjects(Island island, int seedIncrease, GameObject prefab, float density)
    {
        // A triangle is kept when the roll exceeds 1 - density. Density 0.3 keeps rolls above 0.7,
        // about 30% of triangles.
        density = 1f - density;

        // The same island seed and seedIncrease choose the same triangles every time. The tint and
        // spin use UnityEngine.Random, so they vary between runs.
        System.Random random = new System.Random(island.settings.seed + seedIncrease);

        // A color to be added to vegetation, to give some vegetation (or different types of vegetation) colour differences
        Color colorToLerp = UnityEngine.Random.ColorHSV();

        for (int i = 0; i < island.topMeshData.triangles.Length; i += 3) // Top
        {
            if (random.NextDouble() > density)
            {
                Vector3 vertexWorldPos = (island.topMeshData.vertices[i] + island.topMeshData.vertices[i + 1] + island.topMeshData.vertices[i + 2]) / 3f; // Center of the triangle
                vertexWorldPos.y -= .5f;
                Vector3 normal = Vector3.Cross(island.topMeshData.vertices[i + 1] - island.topMeshData.vertices[i], island.topMeshData.vertices[i + 2] - island.topMeshData.vertices[i]);

                // Euler's random Y spin is applied first, then the prefab's up axis tilts onto the
                // triangle normal.
                Transform vegetation = UnityEngine.Object.Instantiate(prefab, Vector3.zero, 
                    Quaternion.FromToRotation(Vector3.up, normal * .5f) * Quaternion.Euler(0f, UnityEngine.Random.Range(-360, 360), 0f), 
                    island.topGameObject.transform).transform;

                // localPosition because mesh vertices are in the island's local space.
                vegetation.localPosition = vertexWorldPos;

                // The prefab's first child must carry a MeshRenderer. Reading .material gives each
                // object its own material instance.
                MeshRenderer meshRenderer = vegetation.GetChild(0).GetComponent<MeshRenderer>();
                meshRenderer.material.color = Color.Lerp(colorToLerp, island.topMeshData.colors[i], .75f);
            }
        }
    }

    /// <summary>
    /// Creates one rigidbody, such as a rock or vegetation, for every triangle of an island's mesh, with a chance 
    /// to not exist based on the density.
    /// </summary>
    public static void GenerateRigidbodies(Island island, int seedIncrease, GameObject prefab, float density)
    {
        density = 1f - density;

        // Places the prefab half its height above the triangle's highest corner, so a
        // centre-pivoted object rests on top.
        float halfYScale = prefab.transform.localScale.y * .5f;

        System.Random random = new System.Random(island.settings.seed + seedIncrease);
        for (int i = 0; i < island.topMeshData.triangles.Length; i+=3) // Top
        {
            if (random.NextDouble() > density)
            {
                Vector3 worldPos = (island.topMeshData.vertices[i] + island.topMeshData.vertices[i + 1] + island.topMeshData.vertices[i + 2]) / 3f; // Center of the triangle
                float highestPointHeight = island.topMeshData.vertices[i].y;
                if (island.topMeshData.vertices[i + 1].y > highestPointHeight)
                {
                    highestPointHeight = island.topMeshData.vertices[i + 1].y;
                }
                if (island.topMeshData.vertices[i + 2].y > highestPointHeight)
                {
                    highestPointHeight = island.topMeshData.vertices[i + 2].y;
                }
                worldPos.y = highestPointHeight + halfYScale;

                Transform rigidbody = UnityEngine.Object.Instantiate(prefab, Vector3.zero, Quaternion.identity, island.topGameObject.transform).transform;
                rigidbody.localPosition = worldPos;
            }
        }
    }
}

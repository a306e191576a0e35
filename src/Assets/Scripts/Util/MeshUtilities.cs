/*
 * Samples random surface points and rebuilds meshes with unshared vertices.
 */
using UnityEngine;

public static class MeshUtilities
{
    public static Vector3 GetRandomPointOnMesh(Mesh mesh)
    {
        return GetRandomPointOnMesh(mesh, out _);
    }

    // Area-weighted: picks a triangle by its share of the surface, then a uniform point on it.
    public static Vector3 GetRandomPointOnMesh(Mesh mesh, out int triangle)
    {
        Vector3[] vertices = mesh.vertices;
        int[] triangles = mesh.triangles;
        // One running total per triangle, so the list is sorted and its last entry is the whole
        // area.
        float[] cumulativeAreas = new float[triangles.Length / 3];
        float totalArea = 0;

        for (int i = 0; i < cumulativeAreas.Length; i++)
        {
            Vector3 a = vertices[triangles[i * 3]];
            totalArea += Vector3.Cross(vertices[triangles[i * 3 + 1]] - a, vertices[triangles[i * 3 + 2]] - a).magnitude * 0.5f;
            cumulativeAreas[i] = totalArea;
        }

        // The first running total at or above the draw wins. Areas 1, 3 and 2 give totals 1, 4 and
        // 6, and a draw of 1.8 picks triangle 1. The last triangle is the fallback; a mesh with no
        // triangles leaves -1 and the indexing below fails.
        float randomArea = Random.value * totalArea;
        triangle = cumulativeAreas.Length - 1;
        for (int i = 0; i < cumulativeAreas.Length; i++)
        {
            if (randomArea <= cumulativeAreas[i])
            {
                triangle = i;
                break;
            }
        }

        float r1 = Random.value, r2 = Random.value;
        // A pair past the diagonal lies in the other half of the parallelogram; mirroring both
        // values maps it back into the triangle so the points stay uniform.
        if (r1 + r2 >= 1)
        {
            r1 = 1 - r1;
            r2 = 1 - r2;
        }

        Vector3 corner = vertices[triangles[triangle * 3]];
        return corner + r1 * (vertices[triangles[triangle * 3 + 1]] - corner) + r2 * (vertices[triangles[triangle * 3 + 2]] - corner);
    }

    // Three own vertices per triangle, in triangle order (vertex i belongs to triangle i / 3).
    public static Mesh FlattenMesh(Mesh mesh)
    {
        Vector3[] vertices = mesh.vertices;
        int[] triangles = mesh.triangles;
        Vector3[] flatVertices = new Vector3[triangles.Length];
        int[] flatTriangles = new int[triangles.Length];

        for (int i = 0; i < triangles.Length; i++)
        {
            flatVertices[i] = vertices[triangles[i]];
            flatTriangles[i] = i;
        }

        Mesh flatMesh = new Mesh()
        {
            vertices = flatVertices,
            triangles = flatTriangles
        };
        // No vertex is shared, so each face gets its own normal and shades flat.
        flatMesh.RecalculateNormals();

        return flatMesh;
    }
}

/*
 * Builds rock meshes by scattering random points over a scaled cube or sphere primitive, pushing
 * each point in or out by a random factor, and wrapping the result through a Voronoi step into a
 * convex hull. GenerateRock does all of this with Unity meshes and the global UnityEngine.Random.
 * GenerateRockThreadSafe does only the scattering, on plain arrays held in ThreadMesh with its own
 * System.Random, and GenerateVoronoiMesh is run on its result later. The primitives stay null
 * until InitializeCubeMesh loads them.
 */
using MIConvexHull;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class RockGenerator
{
    /// <summary>
    /// Holds a mesh as plain arrays, so vertex work can run off Unity's main thread, where the Mesh
    /// API cannot be used.
    /// </summary>
    public class ThreadMesh
    {
        public Vector3[] vertices;
        public int[] triangles;
    }

    public const int defaultVerticesPerMeter = 20;
    private const int maxVertices = 200;

    public static Mesh primitiveCube;
    public static Mesh primitiveSphere;

    public const float massPerMeter = 2.5f;

    public static void InitializeCubeMesh()
    {
        // Checks only the cube, so both meshes load together on the first call and later calls do
        // nothing.
        if (primitiveCube == null)
        {
            primitiveCube = Resources.Load("Meshes/Cube", typeof(Mesh)) as Mesh;
            primitiveSphere = Resources.Load("Meshes/Sphere", typeof(Mesh)) as Mesh;
        }
    }

    public static ThreadMesh GenerateRockThreadSafe(ThreadMesh mesh, int seed, int verticesPerMeter, Vector3 size, float jitter, bool sphere = false, int maxVertices = 200)
    {
        // The count scales with the truncated size magnitude and is clamped to [10, maxVertices].
        // For example, 4 per meter on a 50×50×50 size (magnitude 86.6, truncated to 86) gives 344.
        // A cap of 5000 leaves that as is, while a cap of 200 cuts it to 200.
        verticesPerMeter *= (int)size.magnitude;
        if (verticesPerMeter < 10)
        {
            verticesPerMeter = 10;
        }
        else if (verticesPerMeter > maxVertices)
        {
            verticesPerMeter = maxVertices;
        }

        // Scales the given mesh's vertex array in place, per axis, before sampling from it.
        for (int i = 0; i < mesh.vertices.Length; i++)
        {
            mesh.vertices[i] = new Vector3(mesh.vertices[i].x * size.x, mesh.vertices[i].y * size.y, mesh.vertices[i].z * size.z);
        }

        System.Random random = new System.Random(seed);

        Vector3[] vertices = new Vector3[verticesPerMeter];

        for (int i = 0; i < verticesPerMeter; i++)
        {
            Vector3 randomPoint = GetRandomPointOnMesh(mesh, random);

            float min = 1 - jitter * 0.5f;
            float max = 1 + jitter * 0.5f;

            // With jitter 0.4, each point is scaled by a factor in [0.8, 1.2]. A jitter above 2
            // lets the factor go negative, mirroring the point through the origin.
            randomPoint *= (float)random.NextDouble() * (max - min) + min;
            vertices[i] = randomPoint;
        }

        // The vertex array is replaced by the sampled point cloud while the triangles stay as they
        // were, so only the vertices are meaningful afterwards.
        mesh.vertices = vertices;

        return mesh;
    }

    public static Vector3 GetRandomPointOnMesh(ThreadMesh mesh, System.Random random)
    {
        // Recomputes every triangle's area on each call, then picks a triangle with probability
        // proportional to its area. With areas [1, 3] the running sums are [1, 4], so a draw of
        // 2.5 selects triangle 1.
        int triangleCount = mesh.triangles.Length / 3;
        float[] areas = new float[triangleCount];

        for (int i = 0; i < triangleCount; i++)
        {
            Vector3 p0 = mesh.vertices[mesh.triangles[i * 3]];
            Vector3 p1 = mesh.vertices[mesh.triangles[i * 3 + 1]];
            Vector3 p2 = mesh.vertices[mesh.triangles[i * 3 + 2]];
            areas[i] = 0.5f * Vector3.Cross(p1 - p0, p2 - p0).magnitude;
        }

        float[] cumulativeAreas = new float[areas.Length];
        float totalArea = 0;

        for (int i = 0; i < areas.Length; i++)
        {
            totalArea += areas[i];
            cumulativeAreas[i] = totalArea;
        }

        float randomArea = (float)random.NextDouble() * totalArea;
        // This stays -1 only when the mesh has no triangles, so the mesh needs at least one.
        int selectedTriangle = -1;

        for (int i = 0; i < areas.Length; i++)
        {
            if (randomArea <= cumulativeAreas[i])
            {
                selectedTriangle = i;
                break;
            }
        }

        Vector3 corner1 = mesh.vertices[mesh.triangles[selectedTriangle * 3]];
        Vector3 corner2 = mesh.vertices[mesh.triangles[selectedTriangle * 3 + 1]];
        Vector3 corner3 = mesh.vertices[mesh.triangles[selectedTriangle * 3 + 2]];

        float r1 = (float)random.NextDouble();
        float r2 = (float)random.NextDouble();
        // Folding pairs that fall past the diagonal back inside keeps the point uniformly spread
        // within the triangle.
        if (r1 + r2 >= 1)
        {
            r1 = 1 - r1;
            r2 = 1 - r2;
        }

        return corner1 + r1 * (corner2 - corner1) + r2 * (corner3 - corner1);
    }

    public static ThreadMesh MeshToThreadMesh(Mesh mesh)
    {
        return new ThreadMesh()
        {
            vertices = mesh.vertices,
            triangles = mesh.triangles
        };
    }

    public static Mesh GenerateRock(int seed, int verticesPerMeter, Vector3 size, float jitter, bool sphere = false, int maxVertices = 200)
    {
        verticesPerMeter *= (int)size.magnitude;
        if (verticesPerMeter < 10)
        {
            verticesPerMeter = 10;
        }
        else if (verticesPerMeter > maxVertices)
        {
            verticesPerMeter = maxVertices;
        }

        Mesh mesh = DuplicateMesh(sphere ? primitiveSphere : RockGenerator.primitiveCube);

        Vector3[] vertices = mesh.vertices;

        for (int i = 0; i < vertices.Length; i++)
        {
            vertices[i] = new Vector3(vertices[i].x * size.x, vertices[i].y * size.y, vertices[i].z * size.z);
        }

        mesh.vertices = vertices;

        // Reseeds the global UnityEngine.Random, so after this call every later draw in the caller
        // continues from this seed's sequence.
        UnityEngine.Random.InitState(seed);

        vertices = new Vector3[verticesPerMeter];

        for (int i = 0; i < verticesPerMeter; i++)
        {
            Vector3 randomPoint = MeshUtilities.GetRandomPointOnMesh(mesh);
            float min = 1 - jitter * 0.5f;
            float max = 1 + jitter * 0.5f;

            randomPoint *= UnityEngine.Random.Range(min, max);
            vertices[i] = randomPoint;
        }

        // The scaled primitive copy serves only as a sampling surface and is destroyed once the
        // points are taken.
        UnityEngine.Object.Destroy(mesh);
        mesh = GenerateVoronoiMesh(vertices, Vector3.zero);

        return mesh;
    }

    public static Mesh GenerateVoronoiMesh(Vector3[] points, Vector3 origin)
    {
        Vertex3[] vertices = new Vertex3[points.Length + 1];

        for (int i = 0; i < points.Length; i++)
        {
            vertices[i] = new Vertex3(points[i] + origin);
        }
        // The origin itself is added as one more site beside the offset points.
        vertices[vertices.Length - 1] = new Vertex3(origin);

        var voronoiMesh = VoronoiMesh.Create<Vertex3, Cell3>(vertices, 1e-10);

        List<Vector3> polyhedronPoints = new List<Vector3>();

        // Collects the Center of each edge's source cell. Distinct then drops exact duplicates
        // before the convex hull is built from what remains.
        foreach (var edge in voronoiMesh.Edges)
        {
            Vector3 position = edge.Source.Center;
            polyhedronPoints.Add(position);
        }

        polyhedronPoints = polyhedronPoints.Distinct().ToList();

        return ConvexHull.GenerateMesh(polyhedronPoints.ToArray());
    }

    public static Mesh DuplicateMesh(Mesh mesh)
    {
        // Vertices are set before triangles because Unity rejects triangle indices beyond the
        // current vertex count.
        return new Mesh()
        {
            vertices = mesh.vertices,
            triangles = mesh.triangles,
            normals = mesh.normals
        };
    }
}

/*
 * Builds island meshes from a seed. GenerateIsland starts a thread that makes top and bottom mesh
 * data and passes the finished island to the supplied callback. Each half scatters the same seeded
 * points in a disc, triangulates them with Triangle.NET and smooths them. MeshData then gives each
 * point a height from fractal noise minus a radial falloff, unshares vertices per triangle, pins
 * the rim to the lowest height and colors each triangle by steepness and height. CreateMesh, kept
 * separate from the constructor, copies the arrays into a Unity Mesh.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading;
using UnityEngine;
using TriangleNet.Geometry;
using TriangleNet.Meshing;
using TriangleNet.Topology;

public static class IslandGenerator
{
    /// <summary>
    /// The two weights sum to 1, so a color input built from two values in 0 to 1 also stays in 0
    /// to 1.
    /// </summary>
    const float colorMapSteepnessWeighting = .65f;
    const float colorMapHeightWeighting = .35f;

    #region Generate Mesh
    /// <summary>
    /// Returns at once; the island reaches QueueIsland on the new thread, so the callback must cope
    /// with being called off the caller's thread.
    /// </summary>
    public static void GenerateIsland(Island.Settings settings, Vector2Int coordinate, Action<IChunkObject> QueueIsland)
    {
        new Thread(() => GenerateIslandOnNewThread(settings, coordinate, QueueIsland)).Start();
    }

    static void GenerateIslandOnNewThread(Island.Settings settings, Vector2Int coordinate, Action<IChunkObject> QueueIsland)
    {
        Island island = new Island(settings,
            GenerateMeshData(settings, true), 
            GenerateMeshData(settings, false), 
            coordinate);
        QueueIsland(island);
    }

    /// <summary>
    /// The point cloud depends only on the seed, vertex count and size, so the top and bottom calls
    /// scatter the same points and both halves share one outline; only their heights differ.
    /// </summary>
    public static MeshData GenerateMeshData(Island.Settings settings, bool top)
    {
        Polygon polygon = new Polygon();

        System.Random random = new System.Random(settings.seed);

        for (int i = 0; i < settings.vertices; i++)
        {
            double angle = random.NextDouble() * System.Math.PI * 2f;
            // Taking the square root of a uniform value spreads points evenly over the disc's
            // area, where a plain uniform radius would crowd them near the centre. Points land
            // within size.x and size.y of the origin.
            double r = System.Math.Sqrt(random.NextDouble());
            double x = r * System.Math.Cos(angle);
            double y = r * System.Math.Sin(angle);
            polygon.Add(new Vertex(x * settings.size.x, y * settings.size.y));
        }

        ConstraintOptions constraintOptions = new ConstraintOptions()
        {
            ConformingDelaunay = true
        };

        TriangleNet.Mesh mesh = (TriangleNet.Mesh)polygon.Triangulate(constraintOptions);
        // Relaxation runs before MeshData reads positions, so noise, falloff and the final shape
        // all use the smoothed points.
        RelaxVertices(ref mesh);

        return new MeshData(mesh, settings, top);
    }

    /// <summary>
    /// Moves each vertex to the average of the midpoints of its incident edges, pulling it toward
    /// its neighbours. Updates happen in place in index order, so later vertices average against
    /// neighbours that have already moved. Every vertex scans every edge, so the cost grows with
    /// vertices times edges.
    /// </summary>
    static void RelaxVertices(ref TriangleNet.Mesh mesh)
    {
        Edge[] edges = mesh.Edges.ToArray();

        for (int i = 0; i < mesh.vertices.Count; i++)
        {
            List<Vector2> neighborMidpoints = new List<Vector2>();

            for (int j = edges.Length - 1; j >= 0; j--)
            {
                if (edges[j].P0 == i || edges[j].P1 == i)
                {
                    Vector2 midpoint = new Vector2(
                        (float)(mesh.vertices[edges[j].P0].x + mesh.vertices[edges[j].P1].x) * .5f, 
                        (float)(mesh.vertices[edges[j].P0].y + mesh.vertices[edges[j].P1].y) * .5f);
                    neighborMidpoints.Add(midpoint);
                }
            }

            Vector2 centroid = Centroid(neighborMidpoints);
            mesh.vertices[i].X = centroid.x;
            mesh.vertices[i].Y = centroid.y;
        }
    }

    /// <summary>
    /// With no midpoints the count is zero and the division yields NaN components.
    /// </summary>
    static Vector2 Centroid(List<Vector2> vertices)
    {
        Vector2 result = Vector2.zero;

        for (int i = 0; i < vertices.Count; i++)
        {
            result += vertices[i];
        }

        result /= vertices.Count;
        return result;
    }

    #endregion

    /// <summary>
    /// Flat arrays ready for a Unity Mesh. Every triangle owns three consecutive vertices, so
    /// triangles[i] equals i, and colors line up index for index with vertices.
    /// </summary>
    public class MeshData
    {
        public readonly Vector3[] vertices;
        public readonly int[] triangles;
        public readonly Color32[] colors;
        /// <summary>
        /// Set in the constructor: the highest height after clamping and scaling, and its negation,
        /// which is also the height the rim is pinned to.
        /// </summary>
        public float MinVertexHeight { get; private set; }
        public float MaxVertexHeight { get; private set; }

        public MeshData(TriangleNet.Mesh mesh, Island.Settings settings, bool top)
        {
            var enumerator = mesh.triangles.GetEnumerator();

            List<Vector3> verticesList = new List<Vector3>();
            List<int> trianglesList = new List<int>();

            float[] falloffMap;
            // The noise pass also reports the largest distance of any point from the origin, which
            // the falloff map and the edge pass reuse.
            float[] elevations = GenerateNoiseMap(mesh, settings, top, out float largestDistance);
            falloffMap = GenerateFalloffMap(mesh, Island.Settings.falloffCurve, largestDistance);

            MaxVertexHeight = float.MinValue;

            #region Get Vertex
            // Height is the noise elevation minus the falloff, clamped to [-1, 1] and then scaled
            // by topHeight or bottomHeight. Example: elevation .8 and falloff .1 give .7, which
            // becomes 14 with a topHeight of 20. At the farthest point the elevation weight is .05
            // and the falloff is 1, so the height there is at most -.95 before scaling.
            Vector3 GetVertex(int vertexIndex)
            {
                float height = -falloffMap[vertexIndex] + elevations[vertexIndex];
                if (height > 1f)
                {
                    height = 1f;
                }
                else if (height < -1f)
                {
                    height = -1f;
                }
                height *= top ? settings.topHeight : settings.bottomHeight;

                if (height > MaxVertexHeight)
                {
                    MaxVertexHeight = height;
                }

                return new Vector3((float)mesh.vertices[vertexIndex].x, height, (float)mesh.vertices[vertexIndex].y);
            } 
            #endregion

            // Corners are taken in reverse order, flipping each triangle's winding. Every triangle
            // gets three new vertices, so a shared point is copied once for each triangle it
            // touches.
            while (enumerator.MoveNext())
            {
                Triangle triangle = enumerator.Current;

                Vector3 a = GetVertex(triangle.vertices[2].id);
                Vector3 b = GetVertex(triangle.vertices[1].id);
                Vector3 c = GetVertex(triangle.vertices[0].id);

                trianglesList.Add(verticesList.Count);
                trianglesList.Add(verticesList.Count + 1);
                trianglesList.Add(verticesList.Count + 2);

                verticesList.Add(a);
                verticesList.Add(b);
                verticesList.Add(c);
            }

            vertices = verticesList.ToArray();
            triangles = trianglesList.ToArray();

            // Must run after the arrays are built and before MinVertexHeight and the colors are
            // set, since both read the pinned rim heights.
            SetEdgeVertices(MaxVertexHeight, largestDistance);
            MinVertexHeight = -MaxVertexHeight;

            #region Vertex Colors
            colors = new Color32[vertices.Length];
            float[] steepnessMap = new float[triangles.Length];

            float minSteepness = float.MaxValue;
            float maxSteepness = float.MinValue;
            for (int i = 0; i < triangles.Length; i += 3)
            {
                // Normals come from verticesList, which ToArray copied before SetEdgeVertices
                // changed the array, so steepness uses the unpinned positions.
                Vector3 normal = Vector3.Cross(verticesList[i + 1] - verticesList[i], verticesList[i + 2] - verticesList[i]);
                normal /= normal.magnitude;
                // One minus the cosine of the angle to up: 0 for a flat upward face and 1 for a
                // vertical one. Only every third slot is used, one per triangle.
                steepnessMap[i] = 1 - Vector3.Dot(normal, Vector3.up);

                if (steepnessMap[i] < minSteepness)
                {
                    minSteepness = steepnessMap[i];
                }
                if (steepnessMap[i] > maxSteepness)
                {
                    maxSteepness = steepnessMap[i];
                }
            }

            // This second pass rescales steepness to 0 to 1 using the island's own extremes, so
            // the flattest face gets 0 and the steepest gets 1.
            for (int i = 0; i < triangles.Length; i += 3)
            {
                steepnessMap[i] = Mathf.InverseLerp(minSteepness, maxSteepness, steepnessMap[i]);
                // Height is read from the triangle's first corner. Example: steepness .4 and
                // height .8 give .4 × .65 + .8 × .35 = .54, which ColorMap turns into b blended 8%
                // toward c; all three corners get that color.
                float heightTime = Mathf.InverseLerp(MinVertexHeight, MaxVertexHeight, vertices[i].y);
                Color32 color = settings.colorMap.Evaluate(steepnessMap[i] * colorMapSteepnessWeighting + heightTime * colorMapHeightWeighting);
                colors[i] = color;
                colors[i + 1] = color;
                colors[i + 2] = color;
            }
            #endregion
        }

        #region Edge Vertices
        private static List<Edge> GetEdges(int[] triangles, Vector3[] vertices)
        {
            List<Edge> edges = new List<Edge>();
            for (int i = 0; i < triangles.Length; i += 3)
            {
                int vertexIndexA = triangles[i];
                int vertexIndexB = triangles[i + 1];
                int vertexIndexC = triangles[i + 2];

                edges.Add(new Edge(vertices[vertexIndexA], vertices[vertexIndexB], vertexIndexA, vertexIndexB));
                edges.Add(new Edge(vertices[vertexIndexB], vertices[vertexIndexC], vertexIndexB, vertexIndexC));
                edges.Add(new Edge(vertices[vertexIndexC], vertices[vertexIndexA], vertexIndexC, vertexIndexA));
            }
            return edges;
        }

        /// <summary>
        /// Pins the rim to -maxHeight. An edge used by only one triangle lies on the outline;
        /// positions are compared because vertices are unshared. Every other copy of a rim point,
        /// found by exact position, is pinned too so neighbouring triangles meet, and any remaining
        /// vertex lower than -maxHeight is raised to it.
        /// </summary>
        void SetEdgeVertices(float maxHeight, float largestDistance)
        {
            // Multiplying by zero makes the distance test below pass for every vertex away from
            // the origin.
            largestDistance *= 0f;

            List<Edge> edges = GetEdges(triangles, vertices);
            List<int> perimeterVertexIndices = new List<int>();
            List<Edge> perimeterEdges = edges
                .GroupBy(entry => entry, new EdgeComparer())
                .Where(grp => grp.Count() == 1)
                .Select(grp => grp.Key)
                .ToList();

            for (int i = 0; i < perimeterEdges.Count; i++)
            {
                perimeterVertexIndices.Add(perimeterEdges[i].indexA);
                perimeterVertexIndices.Add(perimeterEdges[i].indexB);
            }

            for (int i = 0; i < vertices.Length; i++)
            {
                if (new Vector2(vertices[i].x, vertices[i].z).magnitude > largestDistance)
                {
                    for (int j = 0; j < perimeterVertexIndices.Count; j++)
                    {
                        if (i != perimeterVertexIndices[j] && vertices[i] == vertices[perimeterVertexIndices[j]])
                        {
                            vertices[i].y = -maxHeight;
                            break;
                        }
                    }

                    if (vertices[i].y < -maxHeight)
                    {
                        vertices[i].y = -maxHeight;
                    }
                }
            }

            for (int i = 0; i < perimeterVertexIndices.Count; i++)
            {
                vertices[perimeterVertexIndices[i]].y = -maxHeight;
            }
        }

        /// <summary>
        /// Matches edges by their endpoint positions in either direction, so the two copies of an
        /// edge shared by adjacent triangles group together. The constant hash puts every edge in
        /// one bucket, which leaves the grouping to Equals.
        /// </summary>
        private class EdgeComparer : IEqualityComparer<Edge>
        {
            public bool Equals(Edge x, Edge y)
            {
                return (x.vertexA == y.vertexA && x.vertexB == y.vertexB) || (x.vertexB == y.vertexA && x.vertexA == y.vertexB);
            }

            public int GetHashCode(Edge obj)
            {
                return 0;
            }
        }

        private struct Edge
        {
            public Vector3 vertexA;
            public Vector3 vertexB;
            public int indexA;
            public int indexB;

            public Edge(Vector3 vertexA, Vector3 vertexB, int indexA, int indexB)
            {
                this.vertexA = vertexA;
                this.vertexB = vertexB;
                this.indexA = indexA;
                this.indexB = indexB;
            }
        }


        #endregion

        #region Noise Maps

        /// <summary>
        /// Computes fractal noise for each vertex. Octave j samples at frequency lacunarity^j with
        /// weight persistence^j; with persistence .5 and lacunarity 2, octave 2 has frequency 4 and
        /// weight .25. Results are rescaled so the lowest vertex gets 0 and the highest 1, then
        /// multiplied by heightMapWeight at the normalized distance, so the centre keeps its value
        /// and the farthest point keeps at most .05.
        /// </summary>
        static float[] GenerateNoiseMap(TriangleNet.Mesh mesh, Island.Settings settings, bool top, out float largestDistance)
        {
            float[] noiseMap = new float[mesh.Vertices.Count];

            #region Region
            float frequency, amplitude, noise, noiseMax, noiseMin, halfWidth, halfDepth;

            // Both sources take the island seed, so the same settings give the same heights.
            FastNoise fastNoise = new FastNoise(settings.seed);
            System.Random random = new System.Random(settings.seed);

            // Octaves offset
            Vector2[] octavesOffset = new Vector2[settings.octaves];

            float persistenceSpan = 0f;
            amplitude = 1f;
            for (int i = 0; i < settings.octaves; i++)
            {
                // Each octave gets its own random offset, which shifts that layer to a different
                // region of the noise field.
                float xOffset = random.Next(-100000, 100000);
                float yOffset = random.Next(-100000, 100000);
                octavesOffset[i] = new Vector2(xOffset, yOffset);
                persistenceSpan += amplitude;
                amplitude *= settings.persistence;
            }

            noiseMax = float.MinValue;
            noiseMin = float.MaxValue;
            halfWidth = settings.size.x * 0.5f;
            halfDepth = settings.size.y * 0.5f;

            largestDistance = 0f;
            for (int i = 0; i < noiseMap.Length; i++)
            {
                float xFinal = (float)mesh.vertices[i].X, yFinal = (float)mesh.vertices[i].Y;
                float magSqr;

                amplitude = 1f;
                frequency = 1f;
                noise = 0f;

                for (int j = 0; j < settings.octaves; j++)
                {
                    float xSample = ((xFinal - halfWidth) + octavesOffset[j].x) / settings.scale * frequency;
                    float ySample = ((yFinal - halfDepth) + octavesOffset[j].y) / settings.scale * frequency;

                    // The top blends cellular and simplex noise by ridgeWeight, where 0 gives pure
                    // simplex and 1 pure cellular; the bottom uses simplex alone. Either result is
                    // then doubled and shifted down by 1.
                    float perlinValue = top ?
                        (fastNoise.GetCellular(xSample, ySample) * settings.ridgeWeight +
                        fastNoise.GetSimplex(xSample, ySample) * (1 - settings.ridgeWeight)) * 2 - 1 :
                        fastNoise.GetSimplex(xSample, ySample) * 2f - 1;

                    noise += perlinValue * amplitude;

                    amplitude *= settings.persistence;
                    frequency *= settings.lacunarity;
                }

                if (noise > noiseMax)
                {
                    noiseMax = noise;
                }
                if (noise < noiseMin)
                {
                    noiseMin = noise;
                }

                // Comparing squared distances saves a square root per vertex; one Sqrt after the
                // loop gives the true largest distance.
                magSqr = new Vector2((float)mesh.vertices[i].x, (float)mesh.vertices[i].y).sqrMagnitude;
                if (magSqr > largestDistance)
                {
                    largestDistance = magSqr;
                }

                noiseMap[i] = noise;
            }

            largestDistance = Mathf.Sqrt(largestDistance);
            #endregion

            // Normalizing & height map weighting
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                // Normalizing
                noiseMap[i] = Mathf.InverseLerp(noiseMin, noiseMax, noiseMap[i]);

                float normalizedDistance = new Vector2((float)mesh.vertices[i].x, (float)mesh.vertices[i].y).magnitude / largestDistance;
                noiseMap[i] *= Island.Settings.heightMapWeight.Evaluate(normalizedDistance);
            }

            return noiseMap;
        }

        /// <summary>
        /// Falloff rises with distance from the origin: the farthest point gets distance 1 and a
        /// curve value of 1, and the centre gets 0. InverseLerp(0, 1, x) clamps the ratio to that
        /// range.
        /// </summary>
        static float[] GenerateFalloffMap(TriangleNet.Mesh mesh, AnimationCurve falloffCurve, float largestDistance)
        {
            float[] falloffMap = new float[mesh.Vertices.Count];

            for (int i = 0; i < falloffMap.Length; i++)
            {
                Vector2 v = new Vector2((float)mesh.vertices[i].x, (float)mesh.vertices[i].y);
                float distance = v.magnitude / largestDistance;
                float time = Mathf.InverseLerp(0, 1, distance);
                falloffMap[i] = falloffCurve.Evaluate(time);
            }

            return falloffMap;
        }
        #endregion

        /// <summary>
        /// Unlike the constructor, this uses the Unity API. Vertices are assigned before triangles
        /// so the indices are valid when they are set, and RecalculateNormals gives flat shading
        /// because no vertex is shared.
        /// </summary>
        public Mesh CreateMesh()
        {
            Mesh mesh = new Mesh() //https://answers.unity.com/questions/1270126/in-unity-54-how-do-i-use-trygetcolors-instead-of.html
            {
                vertices = vertices,
                triangles = triangles,
                colors32 = colors
            };
            mesh.RecalculateNormals();

            return mesh;
        }
    }
}

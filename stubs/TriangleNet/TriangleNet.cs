// Stand-in for Triangle.NET: 2-D Delaunay triangulation of a point set (Bowyer-Watson, x-sorted sweep).
using System;
using System.Collections.Generic;
using TriangleNet.Geometry;
using TriangleNet.Meshing;
using TriangleNet.Topology;

namespace TriangleNet.Geometry
{
    public class Vertex
    {
        public double x, y;
        public int id;

        public Vertex(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public double X { get { return x; } set { x = value; } }
        public double Y { get { return y; } set { y = value; } }
    }

    public class Edge
    {
        public int P0 { get; }
        public int P1 { get; }

        public Edge(int p0, int p1)
        {
            P0 = p0;
            P1 = p1;
        }
    }

    public class Polygon
    {
        readonly List<Vertex> points = new List<Vertex>();

        public void Add(Vertex vertex)
        {
            points.Add(vertex);
        }

        public IMesh Triangulate(ConstraintOptions options)
        {
            // The options, including ConformingDelaunay, are ignored: the result is the plain
            // Delaunay triangulation of the added points, whereas Triangle.NET reads these options
            // when it meshes.
            return new Mesh(points);
        }
    }
}

namespace TriangleNet.Meshing
{
    public interface IMesh
    {
    }

    public class ConstraintOptions
    {
        public bool ConformingDelaunay { get; set; }
    }
}

namespace TriangleNet.Topology
{
    public class Triangle
    {
        public readonly Vertex[] vertices = new Vertex[3];
    }
}

namespace TriangleNet
{
    public class Mesh : IMesh
    {
        public readonly List<Vertex> vertices;
        public readonly List<Triangle> triangles = new List<Triangle>();

        public ICollection<Vertex> Vertices { get { return vertices; } }

        public IEnumerable<Edge> Edges
        {
            get
            {
                HashSet<long> seen = new HashSet<long>();
                foreach (Triangle t in triangles)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        int a = t.vertices[k].id, b = t.vertices[(k + 1) % 3].id;
                        if (seen.Add(Math.Min(a, b) * (long)int.MaxValue + Math.Max(a, b)))
                        {
                            yield return new Edge(Math.Min(a, b), Math.Max(a, b));
                        }
                    }
                }
            }
        }

        public Mesh(List<Vertex> points)
        {
            vertices = new List<Vertex>(points);
            int n = vertices.Count;
            for (int i = 0; i < n; i++)
            {
                vertices[i].id = i;
            }
            if (n < 3)
            {
                return;
            }

            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (Vertex v in vertices)
            {
                minX = Math.Min(minX, v.x); maxX = Math.Max(maxX, v.x);
                minY = Math.Min(minY, v.y); maxY = Math.Max(maxY, v.y);
            }
            double d = Math.Max(Math.Max(maxX - minX, maxY - minY), 1e-9) * 100000, cx = (minX + maxX) * 0.5, cy = (minY + maxY) * 0.5;
            double[] px = new double[n + 3], py = new double[n + 3];
            for (int i = 0; i < n; i++)
            {
                px[i] = vertices[i].x;
                py[i] = vertices[i].y;
            }
            px[n] = cx - d; py[n] = cy - d;
            px[n + 1] = cx + d; py[n + 1] = cy - d;
            px[n + 2] = cx; py[n + 2] = cy + d;

            int[] order = new int[n];
            for (int i = 0; i < n; i++)
            {
                order[i] = i;
            }
            Array.Sort(order, (a, b) => px[a].CompareTo(px[b]));

            List<Tri> open = new List<Tri> { new Tri(n, n + 1, n + 2, px, py) };
            List<Tri> closed = new List<Tri>();
            Dictionary<long, int[]> boundary = new Dictionary<long, int[]>();

            foreach (int p in order)
            {
                boundary.Clear();
                for (int i = open.Count - 1; i >= 0; i--)
                {
                    Tri t = open[i];
                    double dx = px[p] - t.cx, dy = py[p] - t.cy;
                    if (dx > 0 && dx * dx > t.r2)
                    {
                        closed.Add(t);
                    }
                    else if (dx * dx + dy * dy < t.r2)
                    {
                        for (int k = 0; k < 3; k++)
                        {
                            int a = t.v[k], b = t.v[(k + 1) % 3];
                            long key = Math.Min(a, b) * (long)int.MaxValue + Math.Max(a, b);
                            if (!boundary.Remove(key))
                            {
                                boundary.Add(key, new[] { a, b });
                            }
                        }
                    }
                    else
                    {
                        continue;
                    }
                    open[i] = open[open.Count - 1];
                    open.RemoveAt(open.Count - 1);
                }
                foreach (int[] e in boundary.Values)
                {
                    open.Add(new Tri(e[0], e[1], p, px, py));
                }
            }
            closed.AddRange(open);

            foreach (Tri t in closed)
            {
                if (t.v[0] < n && t.v[1] < n && t.v[2] < n)
                {
                    Triangle triangle = new Triangle();
                    for (int k = 0; k < 3; k++)
                    {
                        triangle.vertices[k] = vertices[t.v[k]];
                    }
                    triangles.Add(triangle);
                }
            }
        }

        class Tri
        {
            public readonly int[] v;
            public readonly double cx, cy, r2;

            public Tri(int a, int b, int c, double[] px, double[] py)
            {
                int low = Math.Min(a, Math.Min(b, c)), high = Math.Max(a, Math.Max(b, c));
                b = a + b + c - low - high;
                a = low;
                c = high;
                double ax = px[a], ay = py[a], bx = px[b] - ax, by = py[b] - ay, qx = px[c] - ax, qy = py[c] - ay;
                double det = bx * qy - by * qx;
                v = det > 0 ? new[] { a, b, c } : new[] { a, c, b };
                double b2 = bx * bx + by * by, q2 = qx * qx + qy * qy, ux = (qy * b2 - by * q2) / (2 * det), uy = (bx * q2 - qx * b2) / (2 * det);
                cx = ax + ux;
                cy = ay + uy;
                r2 = ux * ux + uy * uy;
            }
        }
    }
}

// Stand-in for MIConvexHull: 3-D convex hull (incremental) and 3-D Delaunay cells with their Voronoi edges (Bowyer-Watson).
using System;
using System.Collections.Generic;

namespace MIConvexHull
{
    public interface IVertex
    {
        double[] Position { get; }
    }

    public abstract class ConvexFace<TVertex, TFace> where TVertex : IVertex where TFace : ConvexFace<TVertex, TFace>
    {
        /// <summary>
        /// Only Vertices is declared and filled here; MIConvexHull's faces also carry Normal and
        /// Adjacency, which this stub does not provide.
        /// </summary>
        public TVertex[] Vertices;
    }

    public abstract class TriangulationCell<TVertex, TCell> : ConvexFace<TVertex, TCell> where TVertex : IVertex where TCell : ConvexFace<TVertex, TCell>
    {
    }

    public class ConvexHull<TVertex, TFace> where TVertex : IVertex where TFace : ConvexFace<TVertex, TFace>, new()
    {
        public List<TVertex> Points = new List<TVertex>();
        public List<TFace> Faces = new List<TFace>();
    }

    public class ConvexHullCreationResult<TVertex, TFace> where TVertex : IVertex where TFace : ConvexFace<TVertex, TFace>, new()
    {
        public ConvexHull<TVertex, TFace> Result = new ConvexHull<TVertex, TFace>();
    }

    public static class ConvexHull
    {
        // Faces wind so that Cross(v1 - v0, v2 - v0) points out of the hull.
        public static ConvexHullCreationResult<TVertex, TFace> Create<TVertex, TFace>(IList<TVertex> data)
            where TVertex : IVertex where TFace : ConvexFace<TVertex, TFace>, new()
        {
            ConvexHullCreationResult<TVertex, TFace> creation = new ConvexHullCreationResult<TVertex, TFace>();
            double[][] p = new double[data.Count][];
            for (int i = 0; i < p.Length; i++)
            {
                p[i] = data[i].Position;
            }
            List<int[]> faces = Hull(p);
            HashSet<int> used = new HashSet<int>();
            foreach (int[] f in faces)
            {
                creation.Result.Faces.Add(new TFace { Vertices = new[] { data[f[0]], data[f[1]], data[f[2]] } });
                foreach (int i in f)
                {
                    if (used.Add(i))
                    {
                        creation.Result.Points.Add(data[i]);
                    }
                }
            }
            return creation;
        }

        /// <summary>
        /// Only the first three coordinates of each position are read, so this stub builds 3-D
        /// hulls only, whereas MIConvexHull works in any dimension, including 2-D.
        /// </summary>
        static List<int[]> Hull(double[][] p)
        {
            List<int[]> faces = new List<int[]>();
            int n = p.Length;
            if (n < 4)
            {
                return faces;
            }
            int i0 = 0, i1 = -1, i2 = -1, i3 = -1;
            for (int i = 1; i < n; i++)
            {
                if (p[i][0] < p[i0][0])
                {
                    i0 = i;
                }
            }
            double best = 0;
            for (int i = 0; i < n; i++)
            {
                double d = Length(Sub(p[i], p[i0]));
                if (d > best)
                {
                    best = d;
                    i1 = i;
                }
            }
            double scale = Math.Max(best, 1e-30), eps = Math.Max(1e-10, 1e-12 * scale);
            best = eps * scale;
            for (int i = 0; i < n && i1 >= 0; i++)
            {
                double d = Length(Cross(Sub(p[i1], p[i0]), Sub(p[i], p[i0])));
                if (d > best)
                {
                    best = d;
                    i2 = i;
                }
            }
            best = eps * scale * scale;
            for (int i = 0; i < n && i2 >= 0; i++)
            {
                double d = Math.Abs(Dot(Cross(Sub(p[i1], p[i0]), Sub(p[i2], p[i0])), Sub(p[i], p[i0])));
                if (d > best)
                {
                    best = d;
                    i3 = i;
                }
            }
            if (i3 < 0)
            {
                return faces;
            }
            if (Dot(Cross(Sub(p[i1], p[i0]), Sub(p[i2], p[i0])), Sub(p[i3], p[i0])) > 0)
            {
                int t = i1; i1 = i2; i2 = t;
            }
            faces.Add(new[] { i0, i1, i2 });
            faces.Add(new[] { i0, i3, i1 });
            faces.Add(new[] { i1, i3, i2 });
            faces.Add(new[] { i2, i3, i0 });

            Dictionary<long, int[]> horizon = new Dictionary<long, int[]>();
            for (int i = 0; i < n; i++)
            {
                if (i == i0 || i == i1 || i == i2 || i == i3)
                {
                    continue;
                }
                horizon.Clear();
                for (int f = faces.Count - 1; f >= 0; f--)
                {
                    int[] face = faces[f];
                    double[] normal = Cross(Sub(p[face[1]], p[face[0]]), Sub(p[face[2]], p[face[0]]));
                    if (Dot(normal, Sub(p[i], p[face[0]])) > eps * Length(normal))
                    {
                        for (int k = 0; k < 3; k++)
                        {
                            int a = face[k], b = face[(k + 1) % 3];
                            if (!horizon.Remove((long)b * n + a))
                            {
                                horizon.Add((long)a * n + b, new[] { a, b });
                            }
                        }
                        faces[f] = faces[faces.Count - 1];
                        faces.RemoveAt(faces.Count - 1);
                    }
                }
                foreach (int[] e in horizon.Values)
                {
                    faces.Add(new[] { e[0], e[1], i });
                }
            }
            return faces;
        }

        internal static double[] Sub(double[] a, double[] b)
        {
            return new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        }

        internal static double[] Cross(double[] a, double[] b)
        {
            return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }

        internal static double Dot(double[] a, double[] b)
        {
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        }

        internal static double Length(double[] a)
        {
            return Math.Sqrt(Dot(a, a));
        }
    }

    public class VoronoiEdge<TVertex, TCell> where TVertex : IVertex where TCell : TriangulationCell<TVertex, TCell>, new()
    {
        public TCell Source;
        public TCell Target;
    }

    public class VoronoiMesh<TVertex, TCell> where TVertex : IVertex where TCell : TriangulationCell<TVertex, TCell>, new()
    {
        public List<VoronoiEdge<TVertex, TCell>> Edges = new List<VoronoiEdge<TVertex, TCell>>();
    }

    public static class VoronoiMesh
    {
        // Delaunay tetrahedra are the Voronoi vertices; an edge joins two tetrahedra that share a face.
        public static VoronoiMesh<TVertex, TCell> Create<TVertex, TCell>(IList<TVertex> data, double tolerance)
            where TVertex : IVertex where TCell : TriangulationCell<TVertex, TCell>, new()
        {
            VoronoiMesh<TVertex, TCell> mesh = new VoronoiMesh<TVertex, TCell>();
            List<int[]> tets = Delaunay(data, tolerance);
            Dictionary<long, TCell> faceOwner = new Dictionary<long, TCell>();
            int n = data.Count;
            foreach (int[] t in tets)
            {
                TCell cell = new TCell { Vertices = new[] { data[t[0]], data[t[1]], data[t[2]], data[t[3]] } };
                for (int k = 0; k < 4; k++)
                {
                    int[] f = { t[(k + 1) % 4], t[(k + 2) % 4], t[(k + 3) % 4] };
                    Array.Sort(f);
                    long key = ((long)f[0] * n + f[1]) * n + f[2];
                    if (faceOwner.Remove(key, out TCell other))
                    {
                        mesh.Edges.Add(new VoronoiEdge<TVertex, TCell> { Source = other, Target = cell });
                    }
                    else
                    {
                        faceOwner.Add(key, cell);
                    }
                }
            }
            return mesh;
        }

        /// <summary>
        /// The cells are found by a 3-D Bowyer-Watson sweep over the first three coordinates only,
        /// unlike MIConvexHull, whose Delaunay works in any dimension. The tolerance here only
        /// drops finished cells whose volume is at most tolerance times the box size cubed.
        /// </summary>
        static List<int[]> Delaunay<TVertex>(IList<TVertex> data, double tolerance) where TVertex : IVertex
        {
            int n = data.Count;
            List<int[]> result = new List<int[]>();
            if (n < 4)
            {
                return result;
            }
            double[][] p = new double[n + 4][];
            double[] min = { double.MaxValue, double.MaxValue, double.MaxValue }, max = { double.MinValue, double.MinValue, double.MinValue };
            for (int i = 0; i < n; i++)
            {
                p[i] = data[i].Position;
                for (int k = 0; k < 3; k++)
                {
                    min[k] = Math.Min(min[k], p[i][k]);
                    max[k] = Math.Max(max[k], p[i][k]);
                }
            }
            double size = Math.Max(Math.Max(max[0] - min[0], max[1] - min[1]), Math.Max(max[2] - min[2], 1e-9));
            // A tiny fixed jitter keeps exactly coplanar input from making flat cells; cells flat in the given points are dropped.
            double[][] exact = (double[][])p.Clone();
            Random jitter = new Random(1);
            for (int i = 0; i < n; i++)
            {
                p[i] = new[] { p[i][0] + (jitter.NextDouble() - 0.5) * 1e-5 * size, p[i][1] + (jitter.NextDouble() - 0.5) * 1e-5 * size, p[i][2] + (jitter.NextDouble() - 0.5) * 1e-5 * size };
            }
            double[] c = { (min[0] + max[0]) * 0.5, (min[1] + max[1]) * 0.5, (min[2] + max[2]) * 0.5 };
            double d = size * 100000;
            p[n] = new[] { c[0] - d, c[1] - d, c[2] - d };
            p[n + 1] = new[] { c[0] + 3 * d, c[1] - d, c[2] - d };
            p[n + 2] = new[] { c[0] - d, c[1] + 3 * d, c[2] - d };
            p[n + 3] = new[] { c[0] - d, c[1] - d, c[2] + 3 * d };

            int[] order = new int[n];
            for (int i = 0; i < n; i++)
            {
                order[i] = i;
            }
            Array.Sort(order, (a, b) => p[a][0].CompareTo(p[b][0]));

            List<Tet> open = new List<Tet> { new Tet(n, n + 1, n + 2, n + 3, p) };
            List<Tet> closed = new List<Tet>();
            Dictionary<long, int[]> boundary = new Dictionary<long, int[]>();
            long m = n + 4;
            foreach (int q in order)
            {
                boundary.Clear();
                for (int i = open.Count - 1; i >= 0; i--)
                {
                    Tet t = open[i];
                    double dx = p[q][0] - t.c[0], dy = p[q][1] - t.c[1], dz = p[q][2] - t.c[2];
                    if (dx > 0 && dx * dx > t.r2)
                    {
                        closed.Add(t);
                    }
                    else if (dx * dx + dy * dy + dz * dz < t.r2)
                    {
                        for (int k = 0; k < 4; k++)
                        {
                            int[] f = { t.v[(k + 1) % 4], t.v[(k + 2) % 4], t.v[(k + 3) % 4] };
                            int[] s = (int[])f.Clone();
                            Array.Sort(s);
                            long key = (s[0] * m + s[1]) * m + s[2];
                            if (!boundary.Remove(key))
                            {
                                boundary.Add(key, f);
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
                foreach (int[] f in boundary.Values)
                {
                    open.Add(new Tet(f[0], f[1], f[2], q, p));
                }
            }
            closed.AddRange(open);

            foreach (Tet t in closed)
            {
                if (t.v[0] < n && t.v[1] < n && t.v[2] < n && t.v[3] < n)
                {
                    double[] a = exact[t.v[0]];
                    double volume = ConvexHull.Dot(ConvexHull.Cross(ConvexHull.Sub(exact[t.v[1]], a), ConvexHull.Sub(exact[t.v[2]], a)), ConvexHull.Sub(exact[t.v[3]], a));
                    if (Math.Abs(volume) > tolerance * size * size * size)
                    {
                        result.Add(t.v);
                    }
                }
            }
            return result;
        }

        class Tet
        {
            public readonly int[] v;
            public readonly double[] c;
            public readonly double r2;

            public Tet(int a, int b, int d, int e, double[][] p)
            {
                v = new[] { a, b, d, e };
                Array.Sort(v);
                a = v[0];
                b = v[1];
                d = v[2];
                e = v[3];
                double[] u = ConvexHull.Sub(p[b], p[a]), w = ConvexHull.Sub(p[d], p[a]), z = ConvexHull.Sub(p[e], p[a]);
                double[] wz = ConvexHull.Cross(w, z), zu = ConvexHull.Cross(z, u), uw = ConvexHull.Cross(u, w);
                double det = 2 * ConvexHull.Dot(u, wz), u2 = ConvexHull.Dot(u, u), w2 = ConvexHull.Dot(w, w), z2 = ConvexHull.Dot(z, z);
                double[] o = new double[3];
                for (int k = 0; k < 3; k++)
                {
                    o[k] = (u2 * wz[k] + w2 * zu[k] + z2 * uw[k]) / det;
                }
                r2 = ConvexHull.Dot(o, o);
                c = new[] { p[a][0] + o[0], p[a][1] + o[1], p[a][2] + o[2] };
            }
        }
    }
}

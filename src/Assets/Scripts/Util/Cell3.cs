using MIConvexHull;
using UnityEngine;

public class Cell3 : TriangulationCell<Vertex3, Cell3>
{
    private bool centerFound;
    private Vector3 center;

    // The circumcentre of the cell's tetrahedron: the Voronoi vertex it stands for.
    public Vector3 Center
    {
        get
        {
            if (!centerFound)
            {
                Vertex3 a = Vertices[0], b = Vertices[1], c = Vertices[2], d = Vertices[3];
                double ux = b.x - a.x, uy = b.y - a.y, uz = b.z - a.z;
                double vx = c.x - a.x, vy = c.y - a.y, vz = c.z - a.z;
                double wx = d.x - a.x, wy = d.y - a.y, wz = d.z - a.z;
                double vwx = vy * wz - vz * wy, vwy = vz * wx - vx * wz, vwz = vx * wy - vy * wx;
                double wux = wy * uz - wz * uy, wuy = wz * ux - wx * uz, wuz = wx * uy - wy * ux;
                double uvx = uy * vz - uz * vy, uvy = uz * vx - ux * vz, uvz = ux * vy - uy * vx;
                double u2 = ux * ux + uy * uy + uz * uz, v2 = vx * vx + vy * vy + vz * vz, w2 = wx * wx + wy * wy + wz * wz;
                double det = 2 * (ux * vwx + uy * vwy + uz * vwz);
                center = new Vector3(
                    (float)(a.x + (u2 * vwx + v2 * wux + w2 * uvx) / det),
                    (float)(a.y + (u2 * vwy + v2 * wuy + w2 * uvy) / det),
                    (float)(a.z + (u2 * vwz + v2 * wuz + w2 * uvz) / det));
                centerFound = true;
            }
            return center;
        }
    }
}

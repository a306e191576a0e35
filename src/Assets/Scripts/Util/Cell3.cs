using MIConvexHull;
using UnityEngine;

public class Cell3 : TriangulationCell<Vertex3, Cell3>
{
    private bool centerFound;
    private Vector3 center;

    // The centroid of the cell's tetrahedron (the mean of its four vertices): it stays inside the points, so rocks keep their size.
    public Vector3 Center
    {
        get
        {
            if (!centerFound)
            {
                double x = 0, y = 0, z = 0;
                for (int i = 0; i < 4; i++)
                {
                    x += Vertices[i].x;
                    y += Vertices[i].y;
                    z += Vertices[i].z;
                }
                center = new Vector3((float)(x / 4), (float)(y / 4), (float)(z / 4));
                centerFound = true;
            }
            return center;
        }
    }
}

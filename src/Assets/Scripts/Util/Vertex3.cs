/*
 * Copies a Vector3 into doubles for MIConvexHull; Position builds a new array on each read.
 */
using MIConvexHull;
using UnityEngine;

public class Vertex3 : IVertex
{
    public double x, y, z;

    public Vertex3(Vector3 position)
    {
        x = position.x;
        y = position.y;
        z = position.z;
    }

    public double[] Position => new[] { x, y, z };
}

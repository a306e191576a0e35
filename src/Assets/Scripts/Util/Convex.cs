/*
 * Builds a Unity mesh that encloses a point cloud, using the MIConvexHull library. GenerateMesh
 * wraps each Vector3 as a Vertex3 and computes the hull. It turns each triangular face into three
 * indices into the hull's point list and passes them to GetMesh. GetMesh shares vertices and gives
 * them normals pointing away from the mesh origin. GetFlatMesh takes the same inputs but gives
 * each triangle its own vertices and face normal.
 */
using System.Collections.Generic;
using System.Linq;
using MIConvexHull;
using UnityEngine;
 
/// <summary>
	/// Generates a mesh convex hull.
	/// </summary>
	public static class ConvexHull
	{
		/// <summary>
		/// Generate a convex hull from a point cloud.
		/// </summary>
		/// <param name="vertices">Vertices to generate hull from.</param>
		public static Mesh GenerateMesh(Vector3[] vertices)
		{
			var vertexList = new Vertex3[vertices.Length];
			List<Vertex3> convexHullPoints;
			List<int> convexHullIndices;
			for (int i = 0; i < vertices.Length; i++)
			{
				vertexList[i] = new Vertex3(vertices[i]);
			}
			// Fully qualified because this static class is also named ConvexHull.
			var convexHull = MIConvexHull.ConvexHull.Create<Vertex3, Face3>(vertexList);

			convexHullPoints = new List<Vertex3>(convexHull.Result.Points);
			List<Face3> faces = new List<Face3>(convexHull.Result.Faces);
			convexHullIndices = new List<int>();
			foreach (Face3 face in faces)
			{
				// IndexOf finds each face corner in the hull point list, giving three indices per
				// face in face order.
				convexHullIndices.Add(convexHullPoints.IndexOf(face.Vertices[0]));
				convexHullIndices.Add(convexHullPoints.IndexOf(face.Vertices[1]));
				convexHullIndices.Add(convexHullPoints.IndexOf(face.Vertices[2]));
			}
			return GetMesh(convexHullPoints.ToArray(), convexHullIndices.ToArray());
		}
 
		/// <summary>
		/// Gives each triangle its own vertices i, i+1 and i+2, all carrying that face's normal for
		/// hard shading; the vertex count is three times the face count.
		/// </summary>
		private static Mesh GetFlatMesh(Vertex3[] convexHullVertices, int[] convexHullIndices)
		{
			Mesh convexHullMesh = new Mesh();
			List<Vector3> vertices = new List<Vector3>();
			List<Vector3> normals = new List<Vector3>();
			List<int> triangles = new List<int>();
			for (int i = 0; i < convexHullIndices.Length; i += 3)
			{
				int index0 = convexHullIndices[i];
				int index1 = convexHullIndices[i + 1];
				int index2 = convexHullIndices[i + 2];
 
				Vector3 vert0 = new Vector3((float)convexHullVertices[index0].x, (float)convexHullVertices[index0].y, (float)convexHullVertices[index0].z);
				Vector3 vert1 = new Vector3((float)convexHullVertices[index1].x, (float)convexHullVertices[index1].y, (float)convexHullVertices[index1].z);
				Vector3 vert2 = new Vector3((float)convexHullVertices[index2].x, (float)convexHullVertices[index2].y, (float)convexHullVertices[index2].z);
 
				// Cross(v0−v1, v0−v2) equals Cross(v1−v0, v2−v0), so the normal's direction
				// follows the triangle's winding.
				Vector3 normal = Vector3.Cross(vert0 - vert1, vert0 - vert2);
				normal.Normalize();
 
				triangles.Add(i);
				triangles.Add(i + 1);
				triangles.Add(i + 2);
 
				vertices.Add(vert0);
				vertices.Add(vert1);
				vertices.Add(vert2);
 
				normals.Add(normal);
				normals.Add(normal);
				normals.Add(normal);
			}
 
			convexHullMesh.vertices = vertices.ToArray();
			convexHullMesh.triangles = triangles.ToArray();
			convexHullMesh.normals = normals.ToArray();
 
			convexHullMesh.RecalculateBounds();
			convexHullMesh.RecalculateTangents();
 
			return convexHullMesh;
		}
		
		/// <summary>
		/// Keeps one vertex per hull point and rebuilds the triangle indices by position lookup,
		/// which gives smooth shading.
		/// </summary>
		private static Mesh GetMesh(Vertex3[] convexHullVertices, int[] convexHullIndices)
		{
			Mesh convexHullMesh = new Mesh();
			List<Vector3> vertices = new List<Vector3>();
			List<Vector3> normals = new List<Vector3>();
			List<int> triangles = new List<int>();

			for (int i = 0; i < convexHullVertices.Length; i++)
			{
				Vector3 vert = new Vector3((float)convexHullVertices[i].x, (float)convexHullVertices[i].y, (float)convexHullVertices[i].z);
				vertices.Add(vert);
                
				// Normals point from the mesh origin through each vertex, so (0,2,0) gets (0,1,0);
				// a vertex at the origin gets a zero normal.
				Vector3 normal = vert.normalized;
				normals.Add(normal);
			}
			
			for (int i = 0; i < convexHullIndices.Length; i = i + 3)
			{
				int index0 = convexHullIndices[i];
				int index1 = convexHullIndices[i + 1];
				int index2 = convexHullIndices[i + 2];
 
				Vector3 vert0 = new Vector3((float)convexHullVertices[index0].x, (float)convexHullVertices[index0].y, (float)convexHullVertices[index0].z);
				Vector3 vert1 = new Vector3((float)convexHullVertices[index1].x, (float)convexHullVertices[index1].y, (float)convexHullVertices[index1].z);
				Vector3 vert2 = new Vector3((float)convexHullVertices[index2].x, (float)convexHullVertices[index2].y, (float)convexHullVertices[index2].z);
				
				// Each lookup copies the list and scans it, so the time taken grows with points ×
				// faces.
				triangles.Add(GetVerticeIndex(vert0,vertices.ToArray()));
				triangles.Add(GetVerticeIndex(vert1,vertices.ToArray()));
				triangles.Add(GetVerticeIndex(vert2,vertices.ToArray()));
			}
 
			convexHullMesh.vertices = vertices.ToArray();
			convexHullMesh.triangles = triangles.ToArray();
			convexHullMesh.normals = normals.ToArray();
 
			convexHullMesh.RecalculateBounds();
			convexHullMesh.RecalculateTangents();
 
			return convexHullMesh;
		}
 
		/// <summary>
		/// Returns the first vertex whose components all equal v's under Vector3.Equals, or 0 if
		/// none matches.
		/// </summary>
		private static int GetVerticeIndex(Vector3 v, Vector3[] vertices)
		{
			int result = 0;
			for (int i = 0; i < vertices.Length; i++)
			{
				if (v.Equals(vertices[i]))
				{
					result = i;
					break;
				}
			}
			return result;
		}
	}

	/// <summary>
	/// Supplies the face type that the library's generic Create call needs; its type parameter
	/// refers back to this class.
	/// </summary>
	public class Face3 : ConvexFace<Vertex3, Face3>
	{
		
	}

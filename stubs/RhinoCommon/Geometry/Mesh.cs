// Stand-in for RhinoCommon's polygon mesh (Rhino.Geometry.Mesh and its Rhino.Geometry.Collections lists): vertices, faces, normals, texture coordinates.
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
	public class Mesh : GeometryBase
	{
		public Mesh()
		{
			Normals = new MeshVertexNormalList(this);
		}

		public MeshVertexList Vertices { get; private set; } = new();
		public MeshFaceList Faces { get; private set; } = new();
		public MeshVertexNormalList Normals { get; private set; }
		public MeshTextureCoordinateList TextureCoordinates { get; private set; } = new();

		private protected override void CopyContentFrom(GeometryBase source)
		{
			var mesh = (Mesh)source;
			Vertices = new MeshVertexList();
			Vertices.Items.AddRange(mesh.Vertices);
			Faces = new MeshFaceList();
			Faces.Items.AddRange(mesh.Faces);
			Normals = new MeshVertexNormalList(this);
			Normals.Items.AddRange(mesh.Normals);
			TextureCoordinates = new MeshTextureCoordinateList();
			TextureCoordinates.Items.AddRange(mesh.TextureCoordinates);
		}

		public override bool Transform(Transform xform)
		{
			for (int i = 0; i < Vertices.Items.Count; i++)
			{
				var v = Vertices.Items[i];
				var p = xform * new Point3d(v.X, v.Y, v.Z);
				Vertices.Items[i] = new Point3f((float)p.X, (float)p.Y, (float)p.Z);
			}
			for (int i = 0; i < Normals.Items.Count; i++)
			{
				var n = Normals.Items[i];
				var m = TransformVector(xform, new Vector3d(n.X, n.Y, n.Z));
				m.Unitize();
				Normals.Items[i] = new Vector3f((float)m.X, (float)m.Y, (float)m.Z);
			}
			return true;
		}

		public override BoundingBox GetBoundingBox(Transform xform)
		{
			var box = BoundingBox.Empty;
			foreach (var v in Vertices)
				box.Union(xform * new Point3d(v.X, v.Y, v.Z));
			return box;
		}
	}

	public struct MeshFace
	{
		public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
		public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }

		public int A { get; set; }
		public int B { get; set; }
		public int C { get; set; }
		public int D { get; set; }

		public bool IsQuad => C != D;
	}
}

namespace Rhino.Geometry.Collections
{
	public class MeshVertexList : IEnumerable<Point3f>
	{
		internal readonly List<Point3f> Items = new();

		public int Count => Items.Count;

		/// <summary>
		/// This stub's indexer only reads; RhinoCommon's vertex list indexer can also set a vertex.
		/// </summary>
		public Point3f this[int index] => Items[index];

		public int Add(double x, double y, double z)
		{
			Items.Add(new Point3f((float)x, (float)y, (float)z));
			return Items.Count - 1;
		}

		public int[] AddVertices(IEnumerable<Point3d> vertices) =>
			vertices.Select(v => Add(v.X, v.Y, v.Z)).ToArray();

		public IEnumerator<Point3f> GetEnumerator() => Items.GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class MeshFaceList : IEnumerable<MeshFace>
	{
		internal readonly List<MeshFace> Items = new();

		public int Count => Items.Count;

		public int AddFace(int a, int b, int c)
		{
			Items.Add(new MeshFace(a, b, c));
			return Items.Count - 1;
		}

		public int AddFace(int a, int b, int c, int d)
		{
			Items.Add(new MeshFace(a, b, c, d));
			return Items.Count - 1;
		}

		public IEnumerator<MeshFace> GetEnumerator() => Items.GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class MeshVertexNormalList : IEnumerable<Vector3f>
	{
		internal readonly List<Vector3f> Items = new();
		private readonly Mesh _mesh;

		internal MeshVertexNormalList(Mesh mesh) => _mesh = mesh;

		public int Count => Items.Count;

		public int Add(double x, double y, double z)
		{
			Items.Add(new Vector3f((float)x, (float)y, (float)z));
			return Items.Count - 1;
		}

		/// <summary>Each vertex normal is the unitized sum of the normals of the faces around it.</summary>
		public bool ComputeNormals()
		{
			var sums = new Vector3d[_mesh.Vertices.Count];
			foreach (var face in _mesh.Faces)
			{
				var corners = face.IsQuad ? new[] { face.A, face.B, face.C, face.D } : new[] { face.A, face.B, face.C };
				var p = corners.Select(i => _mesh.Vertices[i]).Select(v => new Point3d(v.X, v.Y, v.Z)).ToArray();
				var n = Vector3d.CrossProduct(p[1] - p[0], p[2] - p[0]);
				if (face.IsQuad)
				{
					var n2 = Vector3d.CrossProduct(p[2] - p[0], p[3] - p[0]);
					n = new Vector3d(n.X + n2.X, n.Y + n2.Y, n.Z + n2.Z);
				}
				foreach (var i in corners.Distinct())
					sums[i] = new Vector3d(sums[i].X + n.X, sums[i].Y + n.Y, sums[i].Z + n.Z);
			}
			Items.Clear();
			foreach (var sum in sums)
			{
				var n = sum;
				n.Unitize();
				Add(n.X, n.Y, n.Z);
			}
			return sums.Length > 0;
		}

		public IEnumerator<Vector3f> GetEnumerator() => Items.GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class MeshTextureCoordinateList : IEnumerable<Point2f>
	{
		internal readonly List<Point2f> Items = new();

		public int Count => Items.Count;

		public int Add(double u, double v)
		{
			Items.Add(new Point2f((float)u, (float)v));
			return Items.Count - 1;
		}

		public IEnumerator<Point2f> GetEnumerator() => Items.GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}
}

// Stand-in for RhinoCommon's 4x4 transformation (Rhino.Geometry.Transform): row-major Mrc entries, translation in M03/M13/M23.
namespace Rhino.Geometry;

public struct Transform
{
	public Transform(double diagonalValue) : this()
	{
		M00 = M11 = M22 = M33 = diagonalValue;
	}

	public static Transform Identity => new(1.0);

	public double M00 { get; set; }
	public double M01 { get; set; }
	public double M02 { get; set; }
	public double M03 { get; set; }
	public double M10 { get; set; }
	public double M11 { get; set; }
	public double M12 { get; set; }
	public double M13 { get; set; }
	public double M20 { get; set; }
	public double M21 { get; set; }
	public double M22 { get; set; }
	public double M23 { get; set; }
	public double M30 { get; set; }
	public double M31 { get; set; }
	public double M32 { get; set; }
	public double M33 { get; set; }

	/// <summary>
	/// Here a row or column outside 0 to 3 does not throw, unlike RhinoCommon, which throws
	/// IndexOutOfRangeException: the getter falls back to the last row or column, so [5, -1] reads
	/// M33, and the setter picks its entry from row * 4 + column.
	/// </summary>
	public double this[int row, int column]
	{
		get => row switch
		{
			0 => column switch { 0 => M00, 1 => M01, 2 => M02, _ => M03 },
			1 => column switch { 0 => M10, 1 => M11, 2 => M12, _ => M13 },
			2 => column switch { 0 => M20, 1 => M21, 2 => M22, _ => M23 },
			_ => column switch { 0 => M30, 1 => M31, 2 => M32, _ => M33 },
		};
		set
		{
			switch (row * 4 + column)
			{
				case 0: M00 = value; break;
				case 1: M01 = value; break;
				case 2: M02 = value; break;
				case 3: M03 = value; break;
				case 4: M10 = value; break;
				case 5: M11 = value; break;
				case 6: M12 = value; break;
				case 7: M13 = value; break;
				case 8: M20 = value; break;
				case 9: M21 = value; break;
				case 10: M22 = value; break;
				case 11: M23 = value; break;
				case 12: M30 = value; break;
				case 13: M31 = value; break;
				case 14: M32 = value; break;
				default: M33 = value; break;
			}
		}
	}

	public static Transform Translation(double dx, double dy, double dz)
	{
		var t = Identity;
		t.M03 = dx;
		t.M13 = dy;
		t.M23 = dz;
		return t;
	}

	/// <summary>a * b applies b first, then a.</summary>
	public static Transform operator *(Transform a, Transform b)
	{
		var result = new Transform();
		for (int r = 0; r < 4; r++)
			for (int c = 0; c < 4; c++)
				result[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
		return result;
	}

	public static Point3d operator *(Transform t, Point3d p)
	{
		double w = t.M30 * p.X + t.M31 * p.Y + t.M32 * p.Z + t.M33;
		if (w == 0)
			w = 1;
		return new Point3d(
			(t.M00 * p.X + t.M01 * p.Y + t.M02 * p.Z + t.M03) / w,
			(t.M10 * p.X + t.M11 * p.Y + t.M12 * p.Z + t.M13) / w,
			(t.M20 * p.X + t.M21 * p.Y + t.M22 * p.Z + t.M23) / w);
	}

	public override string ToString()
	{
		var values = new double[16];
		for (int i = 0; i < 16; i++)
			values[i] = this[i / 4, i % 4];
		return string.Join(",", values.Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
	}
}

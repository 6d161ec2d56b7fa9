// Stand-in for RhinoCommon's point picking (Rhino.Input.GetResult, Rhino.Input.Custom.GetPoint): the point is typed as "x,y,z" on the host's input.
using System.Globalization;
using Rhino.Geometry;

namespace Rhino.Input
{
	public enum GetResult
	{
		NoResult = 0,
		Cancel = 1,
		Point = 12,
	}
}

namespace Rhino.Input.Custom
{
	public class GetPoint
	{
		private Point3d _point;

		/// <summary>Reads one input line: "x,y,z" gives Point; an empty line, "cancel" or the end of input gives Cancel; anything else NoResult.</summary>
		public GetResult Get(bool onMouseUp)
		{
			RhinoApp.WriteLine("Point as x,y,z (empty line cancels):");
			var line = RhinoApp.ReadInputLine()?.Trim();
			if (string.IsNullOrEmpty(line) || line.Equals("cancel", StringComparison.OrdinalIgnoreCase))
				return GetResult.Cancel;
			var parts = line.Split(',');
			if (parts.Length != 3)
				return GetResult.NoResult;
			var values = new double[3];
			for (int i = 0; i < 3; i++)
				if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
					return GetResult.NoResult;
			_point = new Point3d(values[0], values[1], values[2]);
			return GetResult.Point;
		}

		public Point3d Point() => _point;
	}
}

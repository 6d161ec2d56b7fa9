// Stand-in for RhinoCommon's camera description and named-view snapshot (Rhino.DocObjects.ViewportInfo, ViewInfo): camera frame, frustum, perspective/parallel projection, 35 mm lens.
using Rhino.Geometry;

namespace Rhino.DocObjects
{
	public class ViewportInfo
	{
		/// <summary>Width over height of the screen port the frustum is made for.</summary>
		private const double DefaultAspect = 16.0 / 9.0;

		public ViewportInfo()
		{
			SetCameraLocation(new Point3d(60, -80, 45));
			SetCameraDirection(new Vector3d(-60, 80, -45));
			SetCameraUp(new Vector3d(0, 0, 1));
			SetFrustum(-DefaultAspect, DefaultAspect, -1, 1, 0.1, 10000);
			Camera35mmLensLength = 50;
		}

		internal ViewportInfo(ViewportInfo other) => CopyFrom(other, true);

		public Guid Id { get; internal set; } = Guid.NewGuid();

		public Point3d CameraLocation { get; private set; }
		public Vector3d CameraDirection { get; private set; }
		public Vector3d CameraUp { get; private set; }

		public bool IsPerspectiveProjection { get; set; } = true;
		public bool IsTwoPointPerspectiveProjection { get; set; }

		public double FrustumLeft { get; private set; }
		public double FrustumRight { get; private set; }
		public double FrustumBottom { get; private set; }
		public double FrustumTop { get; private set; }
		public double FrustumNear { get; private set; }
		public double FrustumFar { get; private set; }

		public bool SetCameraLocation(Point3d location)
		{
			CameraLocation = location;
			return true;
		}

		public bool SetCameraDirection(Vector3d direction)
		{
			if (direction.Length <= 0)
				return false;
			CameraDirection = direction;
			return true;
		}

		public bool SetCameraUp(Vector3d up)
		{
			if (up.Length <= 0)
				return false;
			CameraUp = up;
			return true;
		}

		public bool SetFrustum(double left, double right, double bottom, double top, double nearDistance, double farDistance)
		{
			if (!(left < right && bottom < top && nearDistance > 0 && nearDistance < farDistance))
				return false;
			FrustumLeft = left;
			FrustumRight = right;
			FrustumBottom = bottom;
			FrustumTop = top;
			FrustumNear = nearDistance;
			FrustumFar = farDistance;
			return true;
		}

		private double Aspect => (FrustumRight - FrustumLeft) / (FrustumTop - FrustumBottom);

		/// <summary>
		/// Lens length of a 35 mm camera (24 mm film height, 36 mm width) with the same view: the shorter frustum
		/// side spans 24 mm at the lens length, so half of it subtends atan(12 / length). Setting it makes the
		/// frustum symmetric and keeps its aspect.
		/// </summary>
		public double Camera35mmLensLength
		{
			get
			{
				double halfShortSide = Math.Min(FrustumRight - FrustumLeft, FrustumTop - FrustumBottom) / 2;
				return 12.0 * FrustumNear / halfShortSide;
			}
			set
			{
				if (!(value > 0))
					return;
				double aspect = Aspect;
				double halfShortSide = 12.0 * FrustumNear / value;
				double halfWidth = aspect >= 1 ? halfShortSide * aspect : halfShortSide;
				double halfHeight = aspect >= 1 ? halfShortSide : halfShortSide / aspect;
				SetFrustum(-halfWidth, halfWidth, -halfHeight, halfHeight, FrustumNear, FrustumFar);
			}
		}

		/// <summary>Half angles of a perspective view; false for a parallel one.</summary>
		public bool GetCameraAngles(out double halfDiagonalAngle, out double halfVerticalAngle, out double halfHorizontalAngle)
		{
			double halfWidth = Math.Max(Math.Abs(FrustumLeft), Math.Abs(FrustumRight));
			double halfHeight = Math.Max(Math.Abs(FrustumBottom), Math.Abs(FrustumTop));
			halfHorizontalAngle = Math.Atan(halfWidth / FrustumNear);
			halfVerticalAngle = Math.Atan(halfHeight / FrustumNear);
			halfDiagonalAngle = Math.Atan(Math.Sqrt(halfWidth * halfWidth + halfHeight * halfHeight) / FrustumNear);
			return IsPerspectiveProjection;
		}

		/// <summary>Camera frame: X to the right, Y up (the up vector made perpendicular to the direction), looking along the direction.</summary>
		private (Vector3d X, Vector3d Y, Vector3d Direction) CameraFrame()
		{
			var direction = CameraDirection;
			direction.Unitize();
			var x = Vector3d.CrossProduct(direction, CameraUp);
			x.Unitize();
			var y = Vector3d.CrossProduct(x, direction);
			y.Unitize();
			return (x, y, direction);
		}

		/// <summary>Centre of the frustum's cross section at the given distance along the view direction.</summary>
		public Point3d FrustumCenterPoint(double targetDistance)
		{
			var (x, y, direction) = CameraFrame();
			double scale = IsPerspectiveProjection ? targetDistance / FrustumNear : 1.0;
			double dx = (FrustumLeft + FrustumRight) / 2 * scale;
			double dy = (FrustumBottom + FrustumTop) / 2 * scale;
			return CameraLocation + direction * targetDistance + x * dx + y * dy;
		}

		/// <summary>
		/// Switches to a parallel view that shows, at the target distance (where the view axis passes closest to the
		/// world origin, at least the near distance), what the perspective view showed there.
		/// </summary>
		public bool ChangeToParallelProjection(bool symmetricFrustum)
		{
			if (IsPerspectiveProjection)
			{
				var (_, _, direction) = CameraFrame();
				var toOrigin = Point3d.Origin - CameraLocation;
				double target = Math.Max(FrustumNear, toOrigin.X * direction.X + toOrigin.Y * direction.Y + toOrigin.Z * direction.Z);
				double s = target / FrustumNear;
				SetFrustum(FrustumLeft * s, FrustumRight * s, FrustumBottom * s, FrustumTop * s, FrustumNear, FrustumFar);
				IsPerspectiveProjection = false;
				IsTwoPointPerspectiveProjection = false;
			}
			if (symmetricFrustum)
			{
				double halfWidth = (FrustumRight - FrustumLeft) / 2, halfHeight = (FrustumTop - FrustumBottom) / 2;
				SetFrustum(-halfWidth, halfWidth, -halfHeight, halfHeight, FrustumNear, FrustumFar);
			}
			return true;
		}

		internal void CopyFrom(ViewportInfo other, bool withId)
		{
			if (withId)
				Id = other.Id;
			CameraLocation = other.CameraLocation;
			CameraDirection = other.CameraDirection;
			CameraUp = other.CameraUp;
			IsPerspectiveProjection = other.IsPerspectiveProjection;
			IsTwoPointPerspectiveProjection = other.IsTwoPointPerspectiveProjection;
			SetFrustum(other.FrustumLeft, other.FrustumRight, other.FrustumBottom, other.FrustumTop, other.FrustumNear, other.FrustumFar);
		}
	}

	public class ViewInfo
	{
		/// <summary>A snapshot of the viewport's current projection.</summary>
		public ViewInfo(Rhino.Display.RhinoViewport viewport)
		{
			Name = "";
			Viewport = new ViewportInfo(viewport.Info);
		}

		internal ViewInfo(string name, ViewportInfo viewport)
		{
			Name = name;
			Viewport = viewport;
		}

		public string Name { get; internal set; }
		public ViewportInfo Viewport { get; }
	}
}

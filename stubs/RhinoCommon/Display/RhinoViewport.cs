// Stand-in for RhinoCommon's display types (Rhino.Display.RhinoView, RhinoViewport, Color4f, DisplayPipelineAttributes): a view owns one viewport whose projection can be set, pushed and popped.
using System.Drawing;
using Rhino.DocObjects;

namespace Rhino.Display
{
	public class RhinoView
	{
		internal RhinoView(RhinoDoc document, string name)
		{
			Document = document;
			ActiveViewport = new RhinoViewport(this, name);
		}

		public RhinoDoc Document { get; }
		public RhinoViewport ActiveViewport { get; }
		/// <summary>Nothing is drawn in the stand-in.</summary>
		public void Redraw() { }
	}

	public class RhinoViewport : IDisposable
	{
		private readonly Stack<ViewportInfo> _projectionStack = new();

		/// <summary>A free-standing viewport that belongs to no view.</summary>
		public RhinoViewport() => Info = new ViewportInfo();

		internal RhinoViewport(RhinoView parent, string name) : this()
		{
			ParentView = parent;
			Name = name;
		}

		/// <summary>Raised (for the render change queue) when the projection of a viewport that belongs to a view changes.</summary>
		internal static event Action<RhinoViewport> ProjectionChanged;

		internal ViewportInfo Info { get; }

		public Guid Id => Info.Id;
		public string Name { get; } = "";
		public RhinoView ParentView { get; }

		public void PushViewProjection() => _projectionStack.Push(new ViewportInfo(Info));

		public bool PopViewProjection()
		{
			if (_projectionStack.Count == 0)
				return false;
			Info.CopyFrom(_projectionStack.Pop(), false);
			OnProjectionChanged();
			return true;
		}

		/// <summary>Takes the camera and frustum of the given projection; the viewport keeps its id.</summary>
		public bool SetViewProjection(ViewportInfo projection, bool updateTargetLocation)
		{
			Info.CopyFrom(projection, false);
			OnProjectionChanged();
			return true;
		}

		/// <summary>Takes a named view; a free-standing viewport also takes the id of the viewport the view was saved from.</summary>
		internal void Restore(ViewInfo view)
		{
			Info.CopyFrom(view.Viewport, ParentView == null);
			OnProjectionChanged();
		}

		private void OnProjectionChanged()
		{
			if (ParentView != null)
				ProjectionChanged?.Invoke(this);
		}

		public void Dispose() { }
	}

	public struct Color4f
	{
		public Color4f(Color color) : this(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f) { }

		public Color4f(float red, float green, float blue, float alpha)
		{
			R = red;
			G = green;
			B = blue;
			A = alpha;
		}

		public float R { get; }
		public float G { get; }
		public float B { get; }
		public float A { get; }

		public Color AsSystemColor() => Color.FromArgb(ToByte(A), ToByte(R), ToByte(G), ToByte(B));

		private static int ToByte(float value) => (int)Math.Round(Math.Max(0, Math.Min(1, value)) * 255);
	}

	/// <summary>Display settings handed to a change queue; the stand-in has none.</summary>
	public class DisplayPipelineAttributes
	{
	}
}

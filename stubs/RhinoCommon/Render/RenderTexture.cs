// Stand-in for RhinoCommon's render texture (Rhino.Render.RenderTexture): a render content with a projection mode, a
// repeat and a rotation, that simulates itself as a legacy bitmap texture.
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Render;

public abstract class RenderTexture : RenderContent
{
	public enum TextureGeneration
	{
		Skip,
	}

	private TextureProjectionMode _projectionMode = TextureProjectionMode.MappingChannel;
	private bool _repeatLocked = true;
	private Vector3d _repeat = new(1, 1, 1);
	private Vector3d _rotation;

	/// <summary>The mapping as set (for the document file writer).</summary>
	internal TextureProjectionMode ProjectionMode => _projectionMode;
	internal bool RepeatLocked => _repeatLocked;
	internal Vector3d Repeat => _repeat;
	internal Vector3d Rotation => _rotation;

	public void SetProjectionMode(TextureProjectionMode value, ChangeContexts changeContext)
	{
		if (_projectionMode == value)
			return;
		_projectionMode = value;
		Changed(changeContext);
	}

	public void SetRepeatLocked(bool value, ChangeContexts changeContext)
	{
		if (_repeatLocked == value)
			return;
		_repeatLocked = value;
		Changed(changeContext);
	}

	/// <summary>While the repeat is locked, V repeats as often as U.</summary>
	public void SetRepeat(Vector3d value, ChangeContexts changeContext)
	{
		if (_repeatLocked)
			value = new Vector3d(value.X, value.X, value.Z);
		_repeat = value;
		Changed(changeContext);
	}

	/// <summary>Degrees about the U, V and W axes.</summary>
	public void SetRotation(Vector3d value, ChangeContexts changeContext)
	{
		_rotation = value;
		Changed(changeContext);
	}

	private protected override string HashedState =>
		$"{_projectionMode}|{_repeatLocked}|{_repeat}|{_rotation}";

	/// <summary>The bitmap file this texture shows itself (null when it only wraps another texture).</summary>
	private protected virtual string BitmapFileName => null;

	/// <summary>The texture whose image this one passes on (the source of a mask, the first factor of a multiply).</summary>
	private protected virtual RenderTexture ImageSource => null;

	/// <summary>Repeat, then rotation about W.</summary>
	private Transform LocalUvw
	{
		get
		{
			double angle = _rotation.Z * Math.PI / 180.0;
			double cos = Math.Cos(angle), sin = Math.Sin(angle);
			return new Transform(1.0)
			{
				M00 = cos * _repeat.X,
				M01 = -sin * _repeat.Y,
				M10 = sin * _repeat.X,
				M11 = cos * _repeat.Y,
				M22 = _repeat.Z,
			};
		}
	}

	/// <summary>
	/// The legacy texture: the bitmap at the end of the wrapping chain, with the UVW transforms of the chain composed
	/// (outer after inner) and the projection of the bitmap; null when the chain holds no bitmap file.
	/// </summary>
	internal Texture ToSimulatedTexture(bool enabled, double amount)
	{
		var uvw = Transform.Identity;
		for (var texture = this; texture != null; texture = texture.ImageSource)
		{
			uvw = uvw * texture.LocalUvw;
			if (string.IsNullOrEmpty(texture.BitmapFileName))
				continue;

			var simulated = new Texture
			{
				FileName = texture.BitmapFileName,
				Enabled = enabled,
				UvwTransform = uvw,
				WcsProjected = texture._projectionMode == TextureProjectionMode.Wcs,
				WcsBoxProjected = texture._projectionMode == TextureProjectionMode.WcsBox,
			};
			simulated.SetAlphaBlendValues(amount, 0, 0, 0, 0);
			return simulated;
		}
		return null;
	}
}

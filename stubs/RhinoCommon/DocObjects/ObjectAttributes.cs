// Stand-in for RhinoCommon's object attributes, layers, block definitions, bitmaps and earth anchor point (Rhino.DocObjects.ObjectAttributes, Layer, InstanceDefinition, BitmapEntry, EarthAnchorPoint).
using Rhino.Geometry;

namespace Rhino.DocObjects;

public class ObjectAttributes : Runtime.CommonObject
{
	public Guid ObjectId { get; internal set; }
	public string Name { get; set; } = "";
	public int LayerIndex { get; set; }
	/// <summary>Index in the document's material table; -1 takes the layer's material.</summary>
	public int MaterialIndex { get; set; } = -1;
	public bool Visible { get; set; } = true;
	public ActiveSpace Space { get; set; } = ActiveSpace.ModelSpace;
	public bool IsInstanceDefinitionObject { get; internal set; }

	public ObjectAttributes Duplicate() => (ObjectAttributes)CopyWithUserStrings();
}

public enum ActiveSpace
{
	ModelSpace = 1,
}

public class Layer
{
	public int Index { get; internal set; } = -1;
	public string Name { get; set; } = "";
	public bool IsVisible { get; set; } = true;
	/// <summary>Index in the document's material table used by objects on this layer; -1 for the default material.</summary>
	public int RenderMaterialIndex { get; set; } = -1;

	public override string ToString() => $"Layer {Name}";
}

public class InstanceDefinition
{
	internal InstanceDefinition(int index, string name, string description, RhinoObject[] objects)
	{
		Index = index;
		Name = name;
		Description = description;
		Objects = objects;
	}

	public int Index { get; }
	public string Name { get; }
	public string Description { get; }
	internal RhinoObject[] Objects { get; }
	public bool IsDeleted { get; internal set; }
	public int ObjectCount => Objects.Length;

	public RhinoObject[] GetObjects() => (RhinoObject[])Objects.Clone();

	public override string ToString() => $"Block {Name}";
}

public class BitmapEntry
{
	internal BitmapEntry(string fileName) => FileName = fileName;

	public string FileName { get; }
}

public class EarthAnchorPoint
{
	private bool _latitudeSet, _longitudeSet;
	private double _latitude, _longitude;

	/// <summary>Degrees.</summary>
	public double EarthBasepointLatitude
	{
		get => _latitude;
		set { _latitude = value; _latitudeSet = true; }
	}

	/// <summary>Degrees.</summary>
	public double EarthBasepointLongitude
	{
		get => _longitude;
		set { _longitude = value; _longitudeSet = true; }
	}

	public Vector3d ModelNorth { get; set; } = new(0, 1, 0);

	public bool EarthLocationIsSet() => _latitudeSet && _longitudeSet;
}

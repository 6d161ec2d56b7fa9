// Stand-in for Rhino's .3dm reading and writing: the stand-in's own plain text document format, writable by hand.
// Format (see stubs/Rhino/samples/house.txt):
//   A record is a line "keyword [name] key=value ..." (keys as written here, in lower case). Lines indented below a record belong to it. '#' starts a comment
//   line. Tokens are separated by blanks; "double quotes" keep blanks (\" and \\ inside). Vectors and colours are
//   comma-separated numbers without blanks: 1,2,3.
//   units Millimeters                                        model units (UnitSystem name)
//   earth latitude=47.37 longitude=8.54 north=0,1,0          earth anchor point (degrees, model north)
//   groundplane altitude=-0.5 auto=false
//   sun enabled=true manual=false azimuth=120 altitude=40 north=90 latitude=47.37 longitude=8.54 timezone=1 time=2024-06-21T14:00:00
//   bitmap "tex/oak.png"                                     path relative to the document's folder
//   rendermaterial "Oak" id=oak type=pbr                     type: pbr, double-sided, bitmap, mask, multiply, the type id
//     field pbr-base-color color=200,150,100                   or class name of a registered content; fields: int= double= float=
//     child pbr-base-color type=bitmap on=true amount=100      bool= string= color=r,g,b[,a] vector2=x,y; an empty slot:
//                                                              slot <name> on= amount=
//       field filename string="tex/oak.png"
//       mapping projection=MappingChannel repeat=2,2,1 rotation=0,0,0 locked=true
//   material "Red paint" id=red diffuse=200,30,30 transparency=0 shine=128 reflectivity=0.1 ior=1.5 render=oak
//     texture Bitmap file="tex/brick.png" enabled=true      (Bitmap, Bump, Transparency, PBR_Roughness, Emap)
//   layer "Walls" material=red visible=true current=true
//   mesh "Floor" layer=Walls material=red visible=true     (objects may carry id=<guid>, kept unless already in use)
//     v 0,0,0 10,0,0 10,10,0 0,10,0                          vertices; f: faces (3 or 4 vertex indices); n: normals
//     f 0,1,2,3                                              (computed when absent); uv: texture coordinates
//     user key=value                                         object (attribute) user strings
//     geometry-user key=value                                mesh user strings
//   block "Chair" description="..."                          block definition: indented mesh/light/instance records
//   instance "Chair" name="Chair 1" move=1,2,0 rotatez=90 scale=1   (or xform=16 row-major values)
//   light "Lamp" style=point location=0,0,3 direction=0,0,-1 color=255,240,220 intensity=0.6 spotangle=30 length=1,0,0 width=0,1,0
//   clippingplane "Cut" origin=0,0,2 normal=0,0,-1 depth=1 enabled=true views=Perspective
//   view "Perspective" id=<guid> location=60,-80,45 target=0,0,0 up=0,0,1 lens=50   (or direction=, projection=parallel,
//   namedview "Entry" viewport=Perspective location=... target=...                   frustum=l,r,b,t[,near,far])
//   plugin "Namespace.PlugInClass"                           data written by a plug-in's WriteDocument
//     data <base64>
// References (material=, render=, layer=, block names) name an id= first, then a name.
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Render;

namespace Rhino;

internal sealed class DocumentFile
{
	private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	private readonly string _folder;
	private readonly List<Record> _records;

	private DocumentFile(string folder, List<Record> records)
	{
		_folder = folder;
		_records = records;
	}

	/// <summary>One line of the file with the lines indented below it.</summary>
	private sealed class Record
	{
		public string Keyword = "";
		public readonly List<string> Args = new();
		public readonly List<KeyValuePair<string, string>> Values = new();
		public readonly List<Record> Children = new();
		public int Line;
		public int Indent;

		public string Name => Args.Count > 0 ? Args[0] : "";
		public string Get(string key) => Values.LastOrDefault(v => v.Key == key).Value;
		public bool Has(string key) => Values.Any(v => v.Key == key);
	}

	private sealed class FileFormatException : Exception
	{
		public FileFormatException(Record record, string message) : base($"line {record.Line}: {message}") { }
	}

	// ---------------------------------------------------------------- reading

	/// <summary>Reads and checks the whole file; on failure writes the reason and answers false.</summary>
	public static bool TryParse(string path, out DocumentFile file)
	{
		file = null;
		try
		{
			var lines = File.ReadAllLines(path);
			var roots = new List<Record>();
			var open = new Stack<Record>();
			for (int i = 0; i < lines.Length; i++)
			{
				var text = lines[i];
				var trimmed = text.Trim();
				if (trimmed.Length == 0 || trimmed.StartsWith("#"))
					continue;
				var record = Tokenize(trimmed, i + 1);
				record.Indent = text.Length - text.TrimStart().Length;
				while (open.Count > 0 && open.Peek().Indent >= record.Indent)
					open.Pop();
				(open.Count > 0 ? open.Peek().Children : roots).Add(record);
				open.Push(record);
			}
			file = new DocumentFile(Path.GetDirectoryName(path), roots);
			file.Check();
			return true;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or FileFormatException or FormatException)
		{
			RhinoApp.WriteLine($"Cannot read {path}: {e.Message}");
			file = null;
			return false;
		}
	}

	private static Record Tokenize(string line, int lineNumber)
	{
		var record = new Record { Line = lineNumber };
		var tokens = new List<(string Text, int EqualsAt)>();
		var token = new StringBuilder();
		int equalsAt = -1;
		bool inQuotes = false, any = false;
		for (int i = 0; i < line.Length; i++)
		{
			char c = line[i];
			if (inQuotes)
			{
				if (c == '\\' && i + 1 < line.Length)
					token.Append(line[++i]);
				else if (c == '"')
					inQuotes = false;
				else
					token.Append(c);
			}
			else if (c == '"')
			{
				inQuotes = any = true;
			}
			else if (char.IsWhiteSpace(c))
			{
				if (any)
					tokens.Add((token.ToString(), equalsAt));
				token.Clear();
				equalsAt = -1;
				any = false;
			}
			else
			{
				if (c == '=' && equalsAt < 0)
					equalsAt = token.Length;
				token.Append(c);
				any = true;
			}
		}
		if (inQuotes)
			throw new FileFormatException(record, "unclosed quote");
		if (any)
			tokens.Add((token.ToString(), equalsAt));

		record.Keyword = tokens[0].Text.ToLowerInvariant();
		foreach (var (text, equals) in tokens.Skip(1))
		{
			if (equals > 0)
				record.Values.Add(new KeyValuePair<string, string>(text.Substring(0, equals), text.Substring(equals + 1)));
			else
				record.Args.Add(text);
		}
		return record;
	}

	/// <summary>Converts every value once, so that a bad file fails before the document is touched.</summary>
	private void Check()
	{
		var scratch = new Scratch();
		foreach (var record in _records)
		{
			switch (record.Keyword)
			{
				case "units": ParseEnum<UnitSystem>(record, record.Name); break;
				case "earth": case "groundplane": case "sun": ApplySettings(record, null); break;
				case "bitmap": case "layer": case "plugin": break;
				case "rendermaterial": ReadContent(record); break;
				case "material": ReadMaterial(record); break;
				case "mesh": case "light": case "clippingplane": case "instance": ReadObject(record, scratch); break;
				case "block": foreach (var child in record.Children) ReadObject(child, scratch); break;
				case "view": case "namedview":
					ReadViewport(record);
					if (record.Get("id") is { } id && !Guid.TryParse(id, out _))
						throw new FileFormatException(record, "id is not a guid");
					break;
				default: throw new FileFormatException(record, $"unknown record '{record.Keyword}'");
			}
		}
	}

	/// <summary>Marks a check run of ReadObject: references are not resolved.</summary>
	private sealed class Scratch { }

	/// <summary>Adds the file's content to the document; a document being opened (not imported) also takes its settings.</summary>
	public void ApplyTo(RhinoDoc doc, FileReadOptions options)
	{
		var context = new Context(doc);
		bool import = options.ImportMode;
		foreach (var record in _records)
		{
			switch (record.Keyword)
			{
				// An import leaves units, earth anchor, ground plane, sun and view alone and takes
				// coordinates exactly as written. Rhino instead scales geometry it imports from a
				// file in other units.
				case "units" when !import: doc.ModelUnitSystem = ParseEnum<UnitSystem>(record, record.Name); break;
				case "earth" or "groundplane" or "sun" when !import: ApplySettings(record, doc); break;
				case "bitmap": doc.Bitmaps.Add(Path.GetFullPath(Path.Combine(_folder, record.Name))); break;
				case "view" when !import: ApplyView(record, doc); break;
			}
		}
		foreach (var record in _records.Where(r => r.Keyword == "rendermaterial"))
		{
			var content = (RenderMaterial)ReadContent(record);
			doc.RenderMaterials.Add(content);
			if (!context.RenderMaterials.ContainsKey(record.Name))
				context.RenderMaterials[record.Name] = content;
			context.RenderMaterials[record.Get("id") ?? record.Name] = content;
		}
		foreach (var record in _records.Where(r => r.Keyword == "material"))
		{
			var material = ReadMaterial(record);
			if (record.Get("render") is { } render && context.RenderMaterial(record, render) is { } renderMaterial)
				material.RenderMaterialInstanceId = renderMaterial.Id;
			int index = doc.Materials.Add(material);
			if (!context.Materials.ContainsKey(record.Name))
				context.Materials[record.Name] = index;
			context.Materials[record.Get("id") ?? record.Name] = index;
		}
		foreach (var record in _records.Where(r => r.Keyword == "layer"))
		{
			var layer = doc.Layers.FindName(record.Name);
			if (layer == null)
			{
				layer = new Layer { Name = record.Name, IsVisible = Bool(record, "visible", true) };
				if (record.Get("material") is { } material)
					layer.RenderMaterialIndex = context.MaterialIndex(record, material);
				doc.Layers.Add(layer);
			}
			if (Bool(record, "current", false) && !import)
				doc.Layers.CurrentLayerIndex = layer.Index;
		}
		foreach (var record in _records.Where(r => r.Keyword == "block"))
		{
			if (doc.InstanceDefinitions.Find(record.Name) != null)
				continue;
			var objects = record.Children.Select(child => ReadObject(child, context)).Where(o => o != null).ToArray();
			doc.InstanceDefinitions.Add(record.Name, record.Get("description") ?? "", objects);
		}
		foreach (var record in _records.Where(r => r.Keyword is "mesh" or "light" or "clippingplane" or "instance"))
		{
			if (ReadObject(record, context) is { } obj)
				doc.Objects.Add(obj);
		}
		foreach (var record in _records.Where(r => r.Keyword == "namedview"))
		{
			var viewport = ReadViewport(record);
			if (record.Get("viewport") is { } reference && context.ViewportId(record, reference) is { } id)
				viewport.Id = id;
			doc.NamedViews.Add(new ViewInfo(record.Name, viewport));
		}
		foreach (var record in _records.Where(r => r.Keyword == "plugin"))
		{
			// A line ending in base64 padding ("==") reads as a key=value token: it is put back together.
			var data = Convert.FromBase64String(string.Concat(record.Children.Where(c => c.Keyword == "data")
				.SelectMany(c => c.Args.Concat(c.Values.Select(v => v.Key + "=" + v.Value)))));
			// A plug-in gets its data as the decoded bytes through ReadDocumentData, where Rhino
			// hands PlugIn.ReadDocument a BinaryArchiveReader. On import, the data of a plug-in
			// that is not loaded is dropped rather than kept in UnknownPlugInData.
			var plugIn = PlugIn.Loaded.FirstOrDefault(p => p.Key == record.Name);
			if (plugIn != null)
				plugIn.ReadDocumentData(doc, data, options);
			else if (!import)
				doc.UnknownPlugInData[record.Name] = data;
		}
	}

	/// <summary>Resolves the file's references (ids first, then names) in the document being filled; a missing one is reported and left out.</summary>
	private sealed class Context
	{
		public readonly RhinoDoc Doc;
		public readonly Dictionary<string, RenderMaterial> RenderMaterials = new();
		public readonly Dictionary<string, int> Materials = new();

		public Context(RhinoDoc doc) => Doc = doc;

		private static void Missing(Record record, string what) => RhinoApp.WriteLine($"Document line {record.Line}: no {what}; left out.");

		public RenderMaterial RenderMaterial(Record record, string reference)
		{
			var found = RenderMaterials.TryGetValue(reference, out var content) ? content : Doc.RenderMaterials.FirstOrDefault(m => m.Name == reference);
			if (found == null)
				Missing(record, $"render material '{reference}'");
			return found;
		}

		/// <summary>A material of the file or the document; a render material gets a material linked to it; -1 when there is none.</summary>
		public int MaterialIndex(Record record, string reference)
		{
			if (Materials.TryGetValue(reference, out int index))
				return index;
			index = Doc.Materials.Find(reference);
			if (index >= 0)
				return index;
			if (RenderMaterial(record, reference) is not { } renderMaterial)
				return -1;
			index = Doc.Materials.Add(new Material { Name = renderMaterial.Name, RenderMaterialInstanceId = renderMaterial.Id });
			Materials[reference] = index;
			return index;
		}

		public int LayerIndex(Record record, string name)
		{
			if (Doc.Layers.FindName(name) is { } layer)
				return layer.Index;
			Missing(record, $"layer '{name}'");
			return Doc.Layers.CurrentLayerIndex;
		}

		public InstanceDefinition Block(Record record, string name)
		{
			var definition = Doc.InstanceDefinitions.Find(name);
			if (definition == null)
				Missing(record, $"block '{name}'");
			return definition;
		}

		public Guid? ViewportId(Record record, string reference)
		{
			if (Guid.TryParse(reference, out var id))
				return id;
			var viewport = Doc.Views.ActiveView.ActiveViewport;
			if (viewport.Name == reference)
				return viewport.Id;
			Missing(record, $"viewport '{reference}'");
			return null;
		}
	}

	private static void ApplySettings(Record record, RhinoDoc doc)
	{
		switch (record.Keyword)
		{
			case "earth":
			{
				double latitude = Number(record, "latitude", 0), longitude = Number(record, "longitude", 0);
				var north = Vector(record, "north", new Vector3d(0, 1, 0));
				if (doc == null)
					return;
				if (record.Has("latitude") || record.Has("longitude"))
				{
					doc.EarthAnchorPoint.EarthBasepointLatitude = latitude;
					doc.EarthAnchorPoint.EarthBasepointLongitude = longitude;
				}
				doc.EarthAnchorPoint.ModelNorth = north;
				return;
			}
			case "groundplane":
			{
				bool auto = Bool(record, "auto", !record.Has("altitude"));
				double altitude = Number(record, "altitude", 0);
				if (doc == null)
					return;
				doc.RenderSettings.GroundPlane.AutoAltitude = auto;
				doc.RenderSettings.GroundPlane.Altitude = altitude;
				return;
			}
			default:
			{
				var sun = doc?.Lights.Sun;
				bool enabled = Bool(record, "enabled", true), manual = Bool(record, "manual", false);
				double azimuth = Number(record, "azimuth", 0), altitude = Number(record, "altitude", 0), north = Number(record, "north", 90);
				double latitude = Number(record, "latitude", 0), longitude = Number(record, "longitude", 0), timeZone = Number(record, "timezone", 0);
				var time = record.Get("time") is { } text
					? DateTime.Parse(text, Inv, DateTimeStyles.None)
					: new DateTime(2024, 6, 21, 12, 0, 0);
				if (sun == null)
					return;
				sun.Enabled = enabled;
				sun.ManualControlOn = manual;
				sun.Azimuth = azimuth;
				sun.Altitude = altitude;
				sun.North = north;
				sun.Latitude = latitude;
				sun.Longitude = longitude;
				sun.TimeZone = timeZone;
				sun.SetDateTime(time, DateTimeKind.Local);
				return;
			}
		}
	}

	private static void ApplyView(Record record, RhinoDoc doc)
	{
		var viewport = doc.Views.ActiveView.ActiveViewport;
		if (record.Get("id") is { } id)
			viewport.Info.Id = Guid.Parse(id);
		viewport.SetViewProjection(ReadViewport(record), true);
	}

	private static ViewportInfo ReadViewport(Record record)
	{
		var info = new ViewportInfo();
		var location = Point(record, "location", info.CameraLocation);
		info.SetCameraLocation(location);
		if (record.Has("target"))
			info.SetCameraDirection(Point(record, "target", Point3d.Origin) - location);
		if (record.Has("direction"))
			info.SetCameraDirection(Vector(record, "direction", info.CameraDirection));
		info.SetCameraUp(Vector(record, "up", new Vector3d(0, 0, 1)));
		if (record.Has("lens"))
			info.Camera35mmLensLength = Number(record, "lens", 50);
		switch (record.Get("projection") ?? "perspective")
		{
			case "perspective": break;
			case "twopoint": info.IsTwoPointPerspectiveProjection = true; break;
			case "parallel": info.ChangeToParallelProjection(true); break;
			default: throw new FileFormatException(record, "projection is perspective, twopoint or parallel");
		}
		if (record.Get("frustum") is { } frustumText)
		{
			var f = Numbers(record, frustumText);
			if (f.Length is not (4 or 6) || !info.SetFrustum(f[0], f[1], f[2], f[3], f.Length == 6 ? f[4] : info.FrustumNear, f.Length == 6 ? f[5] : info.FrustumFar))
				throw new FileFormatException(record, "frustum is left,right,bottom,top[,near,far] with left<right, bottom<top, 0<near<far");
		}
		return info;
	}

	private static Material ReadMaterial(Record record)
	{
		var material = new Material
		{
			Name = record.Name,
			DiffuseColor = Colour(record, "diffuse", Color.White),
			SpecularColor = Colour(record, "specular", Color.White),
			ReflectionColor = Colour(record, "reflection", Color.White),
			TransparentColor = Colour(record, "transparentcolor", Color.White),
			EmissionColor = Colour(record, "emission", Color.Black),
			Transparency = Number(record, "transparency", 0),
			Shine = Number(record, "shine", 0),
			Reflectivity = Number(record, "reflectivity", 0),
			IndexOfRefraction = Number(record, "ior", 1),
			AlphaTransparency = Bool(record, "alphatransparency", false),
		};
		foreach (var child in record.Children)
		{
			if (child.Keyword != "texture")
				throw new FileFormatException(child, "a material holds texture records");
			material.SetTexture(new Texture
			{
				FileName = child.Get("file") ?? "",
				Enabled = Bool(child, "enabled", true),
				WcsProjected = child.Get("projection") == "wcs",
				WcsBoxProjected = child.Get("projection") == "wcsbox",
			}, ParseEnum<TextureType>(child, child.Name));
		}
		return material;
	}

	private static readonly (string Alias, Guid Id)[] ContentAliases =
	{
		("pbr", ContentUuids.PhysicallyBasedMaterialType),
		("double-sided", ContentUuids.DoubleSidedMaterialType),
		("bitmap", ContentUuids.BitmapTextureType),
		("mask", ContentUuids.MaskTextureType),
		("multiply", ContentUuids.MultiplyTextureType),
	};

	/// <summary>A free-standing content of the record's type with its fields, children and mapping.</summary>
	private static RenderContent ReadContent(Record record)
	{
		var type = record.Get("type") ?? throw new FileFormatException(record, "type= is missing");
		var content = NewContent(type) ?? throw new FileFormatException(record, $"unknown content type '{type}'");
		if (record.Keyword == "rendermaterial" && content is not RenderMaterial)
			throw new FileFormatException(record, $"'{type}' is not a material");
		if (record.Keyword == "rendermaterial")
			content.Name = record.Name;
		else if (record.Get("name") is { } name)
			content.Name = name;
		foreach (var child in record.Children)
		{
			switch (child.Keyword)
			{
				case "field": SetField(content, child); break;
				case "child":
				case "slot":
					if (child.Keyword == "child")
						content.SetChild(ReadContent(child), child.Name);
					content.SetChildSlotOn(child.Name, Bool(child, "on", true), RenderContent.ChangeContexts.Program);
					content.SetChildSlotAmount(child.Name, Number(child, "amount", 100), RenderContent.ChangeContexts.Program);
					break;
				case "mapping" when content is RenderTexture texture:
					texture.SetProjectionMode(ParseEnum<TextureProjectionMode>(child, child.Get("projection") ?? "MappingChannel"), RenderContent.ChangeContexts.Program);
					texture.SetRepeatLocked(Bool(child, "locked", true), RenderContent.ChangeContexts.Program);
					texture.SetRepeat(Vector(child, "repeat", new Vector3d(1, 1, 1)), RenderContent.ChangeContexts.Program);
					texture.SetRotation(Vector(child, "rotation", new Vector3d(0, 0, 0)), RenderContent.ChangeContexts.Program);
					break;
				default: throw new FileFormatException(child, "a render content holds field, child, slot and (textures) mapping records");
			}
		}
		return content;
	}

	private static RenderContent NewContent(string type)
	{
		var alias = ContentAliases.FirstOrDefault(a => a.Alias == type);
		var id = alias.Alias != null ? alias.Id : Guid.TryParse(type, out var parsed) ? parsed : Guid.Empty;
		if (id != Guid.Empty)
			return RenderContentType.NewContentFromTypeId(id);
		var registered = RenderContent.RegisteredTypes.FirstOrDefault(t => t.Name == type || t.FullName == type);
		return registered == null ? null : RenderContentType.NewContentFromTypeId(registered.GUID);
	}

	private static void SetField(RenderContent content, Record record)
	{
		if (record.Values.Count != 1)
			throw new FileFormatException(record, "a field is 'field <name> <kind>=<value>'");
		var (kind, text) = (record.Values[0].Key, record.Values[0].Value);
		var fields = content.Fields;
		switch (kind)
		{
			case "int": fields.Set(record.Name, int.Parse(text, Inv)); break;
			case "double": fields.Set(record.Name, double.Parse(text, Inv)); break;
			// A float field that the content already has keeps its identity (a content may hold on to it).
			case "float" when fields.GetField(record.Name) is Rhino.Render.Fields.FloatField floatField: floatField.Value = float.Parse(text, Inv); break;
			case "float": fields.Add(record.Name, float.Parse(text, Inv)); break;
			case "bool": fields.Set(record.Name, ParseBool(record, text)); break;
			case "string": fields.Set(record.Name, text); break;
			case "color": fields.Set(record.Name, ParseColour(record, text)); break;
			case "vector2":
				var v = Numbers(record, text);
				if (v.Length != 2)
					throw new FileFormatException(record, "vector2 is x,y");
				fields.Set(record.Name, new Vector2d(v[0], v[1]));
				break;
			default: throw new FileFormatException(record, $"unknown field kind '{kind}'");
		}
	}

	/// <summary>A new object of the record (not yet in the document). While checking (context is a Scratch) references are not resolved.</summary>
	private RhinoObject ReadObject(Record record, object context)
	{
		var resolve = context as Context;
		var id = record.Get("id") is { } idText ? Guid.TryParse(idText, out var parsed) ? parsed : throw new FileFormatException(record, "id is not a guid") : Guid.Empty;
		if (id == Guid.Empty || resolve?.Doc.Objects.FindId(id) != null)
			id = Guid.NewGuid();
		var attributes = new ObjectAttributes { ObjectId = id, Visible = Bool(record, "visible", true) };
		attributes.Name = record.Keyword == "instance" ? record.Get("name") ?? "" : record.Name;
		if (record.Get("layer") is { } layer && resolve != null)
			attributes.LayerIndex = resolve.LayerIndex(record, layer);
		else if (resolve != null)
			attributes.LayerIndex = resolve.Doc.Layers.CurrentLayerIndex;
		if (record.Get("material") is { } material && resolve != null)
			attributes.MaterialIndex = resolve.MaterialIndex(record, material);
		foreach (var child in record.Children.Where(c => c.Keyword == "user"))
			foreach (var pair in child.Values)
				attributes.SetUserString(pair.Key, pair.Value);

		switch (record.Keyword)
		{
			case "mesh":
				var mesh = ReadMesh(record);
				foreach (var child in record.Children.Where(c => c.Keyword == "geometry-user"))
					foreach (var pair in child.Values)
						mesh.SetUserString(pair.Key, pair.Value);
				return new MeshObject(mesh, attributes);
			case "light":
				var light = new Light
				{
					Id = attributes.ObjectId,
					Name = record.Name,
					LightStyle = LightStyles.FirstOrDefault(s => s.Name == (record.Get("style") ?? "point")).Style,
					Location = Point(record, "location", Point3d.Origin),
					Direction = Vector(record, "direction", new Vector3d(0, 0, -1)),
					Length = Vector(record, "length", new Vector3d(0, 0, 0)),
					Width = Vector(record, "width", new Vector3d(0, 0, 0)),
					Diffuse = Colour(record, "color", Color.White),
					Intensity = Number(record, "intensity", 1),
					SpotAngleRadians = RhinoMath.ToRadians(Number(record, "spotangle", 45)),
					IsEnabled = Bool(record, "enabled", true),
				};
				if (light.LightStyle == LightStyle.None)
					throw new FileFormatException(record, "style is point, spot, directional, linear or rectangular");
				return new LightObject(light, attributes);
			case "clippingplane":
				var surface = new ClippingPlaneSurface(new Plane(Point(record, "origin", Point3d.Origin), Vector(record, "normal", new Vector3d(0, 0, -1))))
				{
					Enabled = Bool(record, "enabled", true),
					PlaneDepthEnabled = record.Has("depth"),
					PlaneDepth = Number(record, "depth", 0),
				};
				foreach (var view in (record.Get("views") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
				{
					if (resolve?.ViewportId(record, view) is { } viewportId)
						surface.AddClipViewport(viewportId);
				}
				return new ClippingPlaneObject(surface, attributes);
			case "instance":
				var xform = ReadXform(record);
				return resolve?.Block(record, record.Name) is { } definition ? new InstanceObject(definition, xform, attributes) : null;
			default:
				throw new FileFormatException(record, $"'{record.Keyword}' is not an object (mesh, light, clippingplane, instance)");
		}
	}

	private static readonly (string Name, LightStyle Style)[] LightStyles =
	{
		("point", LightStyle.WorldPoint), ("spot", LightStyle.WorldSpot), ("directional", LightStyle.WorldDirectional),
		("linear", LightStyle.WorldLinear), ("rectangular", LightStyle.WorldRectangular),
	};

	private static Mesh ReadMesh(Record record)
	{
		var mesh = new Mesh();
		foreach (var child in record.Children)
		{
			foreach (var arg in child.Args)
			{
				var n = Numbers(child, arg);
				switch (child.Keyword)
				{
					case "v" when n.Length == 3: mesh.Vertices.Add(n[0], n[1], n[2]); break;
					case "n" when n.Length == 3: mesh.Normals.Add(n[0], n[1], n[2]); break;
					case "uv" when n.Length == 2: mesh.TextureCoordinates.Add(n[0], n[1]); break;
					case "f" when n.Length == 3: mesh.Faces.AddFace((int)n[0], (int)n[1], (int)n[2]); break;
					case "f" when n.Length == 4: mesh.Faces.AddFace((int)n[0], (int)n[1], (int)n[2], (int)n[3]); break;
					default: throw new FileFormatException(child, $"bad '{child.Keyword}' value {arg}");
				}
			}
		}
		if (mesh.Faces.Any(f => new[] { f.A, f.B, f.C, f.D }.Any(i => i < 0 || i >= mesh.Vertices.Count)))
			throw new FileFormatException(record, "a face refers to a missing vertex");
		if (mesh.Normals.Count != mesh.Vertices.Count)
			mesh.Normals.ComputeNormals();
		return mesh;
	}

	private static Transform ReadXform(Record record)
	{
		if (record.Get("xform") is { } text)
		{
			var m = Numbers(record, text);
			if (m.Length != 16)
				throw new FileFormatException(record, "xform has 16 values (row by row)");
			var xform = new Transform();
			for (int i = 0; i < 16; i++)
				xform[i / 4, i % 4] = m[i];
			return xform;
		}
		var move = Vector(record, "move", new Vector3d(0, 0, 0));
		double angle = RhinoMath.ToRadians(Number(record, "rotatez", 0)), scale = Number(record, "scale", 1);
		return new Transform(1.0)
		{
			M00 = Math.Cos(angle) * scale, M01 = -Math.Sin(angle) * scale, M03 = move.X,
			M10 = Math.Sin(angle) * scale, M11 = Math.Cos(angle) * scale, M13 = move.Y,
			M22 = scale, M23 = move.Z,
		};
	}

	// ---------------------------------------------------------------- value parsing

	private static double[] Numbers(Record record, string text)
	{
		var parts = text.Split(',');
		var values = new double[parts.Length];
		for (int i = 0; i < parts.Length; i++)
			if (!double.TryParse(parts[i], NumberStyles.Float, Inv, out values[i]))
				throw new FileFormatException(record, $"'{text}' is not a number list");
		return values;
	}

	private static double Number(Record record, string key, double fallback) =>
		record.Get(key) is { } text ? Numbers(record, text) is { Length: 1 } n ? n[0] : throw new FileFormatException(record, $"{key} is one number") : fallback;

	private static Vector3d Vector(Record record, string key, Vector3d fallback)
	{
		if (record.Get(key) is not { } text)
			return fallback;
		var n = Numbers(record, text);
		return n.Length == 3 ? new Vector3d(n[0], n[1], n[2]) : throw new FileFormatException(record, $"{key} is x,y,z");
	}

	private static Point3d Point(Record record, string key, Point3d fallback) => new(Vector(record, key, new Vector3d(fallback.X, fallback.Y, fallback.Z)));

	private static Color Colour(Record record, string key, Color fallback) => record.Get(key) is { } text ? ParseColour(record, text) : fallback;

	private static Color ParseColour(Record record, string text)
	{
		var n = Numbers(record, text);
		if (n.Length is not (3 or 4) || n.Any(c => c < 0 || c > 255))
			throw new FileFormatException(record, $"'{text}' is not a colour r,g,b[,a] (0..255)");
		return Color.FromArgb(n.Length == 4 ? (int)n[3] : 255, (int)n[0], (int)n[1], (int)n[2]);
	}

	private static bool Bool(Record record, string key, bool fallback) => record.Get(key) is { } text ? ParseBool(record, text) : fallback;

	private static bool ParseBool(Record record, string text) => text switch
	{
		"true" or "yes" or "on" or "1" => true,
		"false" or "no" or "off" or "0" => false,
		_ => throw new FileFormatException(record, $"'{text}' is not true or false"),
	};

	private static T ParseEnum<T>(Record record, string text) where T : struct =>
		Enum.TryParse<T>(text, true, out var value) && Enum.IsDefined(typeof(T), value) ? value
			: throw new FileFormatException(record, $"'{text}' is not one of {string.Join(", ", Enum.GetNames(typeof(T)))}");

	// ---------------------------------------------------------------- writing

	/// <summary>Writes the document and the data of the loaded plug-ins that want to write (and data kept from plug-ins that are not loaded).</summary>
	public static void Write(RhinoDoc doc, string path, FileWriteOptions options)
	{
		// The whole document is built as text in memory and written with a single
		// File.WriteAllText call at the end, which replaces any existing file; Rhino's own writer
		// produces a binary .3dm archive instead.
		var folder = Path.GetDirectoryName(path);
		var w = new StringBuilder();
		w.AppendLine("# Rhino stand-in document");
		w.AppendLine($"units {doc.ModelUnitSystem}");
		var eap = doc.EarthAnchorPoint;
		w.AppendLine(eap.EarthLocationIsSet()
			? $"earth latitude={N(eap.EarthBasepointLatitude)} longitude={N(eap.EarthBasepointLongitude)} north={V(eap.ModelNorth)}"
			: $"earth north={V(eap.ModelNorth)}");
		if (doc.RenderSettings.GroundPlane is { } ground)
			w.AppendLine($"groundplane altitude={N(ground.Altitude)} auto={B(ground.AutoAltitude)}");
		var sun = doc.Lights.Sun;
		w.AppendLine($"sun enabled={B(sun.Enabled)} manual={B(sun.ManualControlOn)} azimuth={N(sun.Azimuth)} altitude={N(sun.Altitude)} north={N(sun.North)} "
			+ $"latitude={N(sun.Latitude)} longitude={N(sun.Longitude)} timezone={N(sun.TimeZone)} time={sun.GetDateTime(DateTimeKind.Local).ToString("s", Inv)}");
		// Only the active view's viewport is saved, and reading applies the one view record to the
		// active viewport again. A .3dm file stores every view of the document.
		var viewport = doc.Views.ActiveView.ActiveViewport;
		w.AppendLine($"view {Q(viewport.Name)} id={viewport.Id} {Camera(viewport.Info)}");
		foreach (var bitmap in doc.Bitmaps.Entries)
			w.AppendLine($"bitmap {Q(Relative(folder, bitmap.FileName))}");

		var renderIds = new Dictionary<RenderMaterial, string>();
		foreach (var content in doc.RenderMaterials.Where(m => m.TypeId != ContentUuids.BasicMaterialType))
		{
			// Render materials are written under file-local ids rm0, rm1 and so on, and their own
			// instance ids are not written at all. A .3dm file keeps each render content's
			// instance id.
			renderIds[content] = $"rm{renderIds.Count}";
			WriteContent(w, "rendermaterial", content, $"{Q(content.Name)} id={renderIds[content]}", "");
		}
		for (int i = 0; i < doc.Materials.Count; i++)
		{
			// Materials are written as m plus their table index, and layers and objects refer to
			// them by that index. The material's own id is not written, unlike in a .3dm file.
			var m = doc.Materials[i];
			var render = RenderContent.FromId(doc, m.RenderMaterialInstanceId) is RenderMaterial rm && renderIds.TryGetValue(rm, out var rid) ? $" render={rid}" : "";
			w.AppendLine($"material {Q(m.Name)} id=m{i} diffuse={C(m.DiffuseColor)} specular={C(m.SpecularColor)} reflection={C(m.ReflectionColor)} "
				+ $"transparentcolor={C(m.TransparentColor)} emission={C(m.EmissionColor)} transparency={N(m.Transparency)} shine={N(m.Shine)} "
				+ $"reflectivity={N(m.Reflectivity)} ior={N(m.IndexOfRefraction)} alphatransparency={B(m.AlphaTransparency)}{render}");
			foreach (var t in m.Textures)
				w.AppendLine($"  texture {t.TextureType} file={Q(t.FileName)} enabled={B(t.Enabled)}"
					+ (t.WcsProjected ? " projection=wcs" : t.WcsBoxProjected ? " projection=wcsbox" : ""));
		}
		foreach (var layer in doc.Layers)
			w.AppendLine($"layer {Q(layer.Name)} visible={B(layer.IsVisible)} current={B(layer.Index == doc.Layers.CurrentLayerIndex)}"
				+ (layer.RenderMaterialIndex >= 0 ? $" material=m{layer.RenderMaterialIndex}" : ""));
		foreach (var definition in doc.InstanceDefinitions.Where(d => !d.IsDeleted))
		{
			w.AppendLine($"block {Q(definition.Name)} description={Q(definition.Description)}");
			foreach (var obj in definition.Objects)
				WriteObject(w, doc, obj, "  ");
		}
		foreach (var obj in doc.Objects)
			WriteObject(w, doc, obj, "");
		foreach (var view in doc.NamedViews)
		{
			var from = view.Viewport.Id == viewport.Id ? Q(viewport.Name) : view.Viewport.Id.ToString();
			w.AppendLine($"namedview {Q(view.Name)} viewport={from} {Camera(view.Viewport)}");
		}

		var plugInData = new Dictionary<string, byte[]>(doc.UnknownPlugInData);
		foreach (var plugIn in PlugIn.Loaded)
		{
			// Every loaded plug-in is asked, and it writes a record only when it returns at least
			// one byte; its new data replaces what was kept under its key. Rhino instead asks
			// ShouldCallWriteDocument first and then passes WriteDocument a BinaryArchiveWriter.
			if (plugIn.WriteDocumentData(doc, options) is { Length: > 0 } data)
				plugInData[plugIn.Key] = data;
		}
		foreach (var entry in plugInData)
		{
			w.AppendLine($"plugin {Q(entry.Key)}");
			var base64 = Convert.ToBase64String(entry.Value);
			for (int i = 0; i < base64.Length; i += 76)
				w.AppendLine("  data " + base64.Substring(i, Math.Min(76, base64.Length - i)));
		}
		File.WriteAllText(path, w.ToString());
	}

	/// <summary>Writes a render content: its type, fields, child slots (with their children) and a texture's mapping.</summary>
	private static void WriteContent(StringBuilder w, string keyword, RenderContent content, string head, string indent)
	{
		var alias = ContentAliases.FirstOrDefault(a => a.Id == content.TypeId).Alias;
		var type = alias ?? (content.GetType().GUID == content.TypeId ? content.GetType().FullName : content.TypeId.ToString());
		w.AppendLine($"{indent}{keyword} {head} type={Q(type)}");
		foreach (var field in content.Fields)
		{
			var value = field.ValueAsObject() switch
			{
				int i => $"int={i.ToString(Inv)}",
				double d => $"double={N(d)}",
				float f => $"float={f.ToString("R", Inv)}",
				bool b => $"bool={B(b)}",
				string s => $"string={Q(s)}",
				Color4f c => $"color={C(c.AsSystemColor())}",
				Vector2d v => $"vector2={N(v.X)},{N(v.Y)}",
				var other => throw new InvalidOperationException($"field {field.Name} holds a {other?.GetType().Name}"),
			};
			w.AppendLine($"{indent}  field {Q(field.Name)} {value}");
		}
		foreach (var slot in content.ChildSlots)
		{
			var state = $"on={B(slot.On)} amount={N(slot.Amount)}";
			if (slot.Child != null)
				WriteContent(w, "child", slot.Child, $"{Q(slot.Name)} {state}" + (slot.Child.Name.Length > 0 ? $" name={Q(slot.Child.Name)}" : ""), indent + "  ");
			else
				w.AppendLine($"{indent}  slot {Q(slot.Name)} {state}");
		}
		if (content is RenderTexture texture)
			w.AppendLine($"{indent}  mapping projection={texture.ProjectionMode} repeat={V(texture.Repeat)} rotation={V(texture.Rotation)} locked={B(texture.RepeatLocked)}");
	}

	private static void WriteObject(StringBuilder w, RhinoDoc doc, RhinoObject obj, string indent)
	{
		var a = obj.Attributes;
		var layer = a.LayerIndex >= 0 && a.LayerIndex < doc.Layers.Count ? doc.Layers[a.LayerIndex].Name : doc.Layers[0].Name;
		var common = $"id={obj.Id} layer={Q(layer)} visible={B(a.Visible)}" + (a.MaterialIndex >= 0 ? $" material=m{a.MaterialIndex}" : "");
		switch (obj)
		{
			case MeshObject meshObject:
				var mesh = meshObject.MeshGeometry;
				w.AppendLine($"{indent}mesh {Q(a.Name)} {common}");
				w.AppendLine($"{indent}  v {string.Join(" ", mesh.Vertices.Select(p => $"{N(p.X)},{N(p.Y)},{N(p.Z)}"))}");
				w.AppendLine($"{indent}  f {string.Join(" ", mesh.Faces.Select(f => f.IsQuad ? $"{f.A},{f.B},{f.C},{f.D}" : $"{f.A},{f.B},{f.C}"))}");
				if (mesh.Normals.Count > 0)
					w.AppendLine($"{indent}  n {string.Join(" ", mesh.Normals.Select(p => $"{N(p.X)},{N(p.Y)},{N(p.Z)}"))}");
				if (mesh.TextureCoordinates.Count > 0)
					w.AppendLine($"{indent}  uv {string.Join(" ", mesh.TextureCoordinates.Select(p => $"{N(p.X)},{N(p.Y)}"))}");
				if (mesh.UserStrings.Count > 0)
					w.AppendLine($"{indent}  geometry-user {string.Join(" ", mesh.UserStrings.Select(u => $"{Q(u.Key)}={Q(u.Value)}"))}");
				break;
			case InstanceObject instance:
				w.AppendLine($"{indent}instance {Q(instance.InstanceDefinition.Name)} name={Q(a.Name)} {common} xform={instance.InstanceXform}");
				break;
			case LightObject lightObject:
				var l = lightObject.LightGeometry;
				w.AppendLine($"{indent}light {Q(a.Name)} {common} style={LightStyles.FirstOrDefault(s => s.Style == l.LightStyle).Name ?? "point"} "
					+ $"location={P(l.Location)} direction={V(l.Direction)} length={V(l.Length)} width={V(l.Width)} color={C(l.Diffuse)} "
					+ $"intensity={N(l.Intensity)} spotangle={N(l.SpotAngleRadians * 180 / Math.PI)} enabled={B(l.IsEnabled)}");
				break;
			case ClippingPlaneObject clippingPlane:
				var s = clippingPlane.ClippingPlaneGeometry;
				var views = s.ViewportIds().Select(id => doc.Views.FindViewport(id) is { } v ? v.Name : id.ToString());
				w.AppendLine($"{indent}clippingplane {Q(a.Name)} {common} origin={P(s.Plane.Origin)} normal={V(s.Plane.Normal)} enabled={B(s.Enabled)}"
					+ (s.PlaneDepthEnabled ? $" depth={N(s.PlaneDepth)}" : "") + $" views={Q(string.Join(",", views))}");
				break;
		}
		if (a.UserStrings.Count > 0)
			w.AppendLine($"{indent}  user {string.Join(" ", a.UserStrings.Select(u => $"{Q(u.Key)}={Q(u.Value)}"))}");
	}

	private static string Camera(ViewportInfo v) =>
		$"location={P(v.CameraLocation)} direction={V(v.CameraDirection)} up={V(v.CameraUp)} "
		+ $"projection={(!v.IsPerspectiveProjection ? "parallel" : v.IsTwoPointPerspectiveProjection ? "twopoint" : "perspective")} "
		+ $"frustum={N(v.FrustumLeft)},{N(v.FrustumRight)},{N(v.FrustumBottom)},{N(v.FrustumTop)},{N(v.FrustumNear)},{N(v.FrustumFar)}";

	private static string Relative(string folder, string file)
	{
		var prefix = folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		return file.StartsWith(prefix, StringComparison.Ordinal) ? file.Substring(prefix.Length) : file;
	}

	private static string N(double value) => value.ToString("R", Inv);
	private static string N(float value) => value.ToString("R", Inv);
	private static string V(Vector3d v) => $"{N(v.X)},{N(v.Y)},{N(v.Z)}";
	private static string P(Point3d p) => $"{N(p.X)},{N(p.Y)},{N(p.Z)}";
	private static string C(Color c) => c.A == 255 ? $"{c.R},{c.G},{c.B}" : $"{c.R},{c.G},{c.B},{c.A}";
	private static string B(bool value) => value ? "true" : "false";

	/// <summary>Quotes a value when it is empty or holds blanks, quotes, '=' or '#'.</summary>
	private static string Q(string text)
	{
		text ??= "";
		if (text.Length > 0 && !text.Any(c => char.IsWhiteSpace(c) || c is '"' or '\\' or '=' or '#'))
			return text;
		return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
	}
}

// Stand-in for RhinoCommon's field dictionary (Rhino.Render.Fields.FieldDictionary): the ordered, typed fields of a render content.
// The Add/Set/TryGetValue overloads are exact-typed and non-generic because the plug-in binds them by reflection.
using System.Collections;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.Render.Fields;

/// <summary>
/// Keeps a content's fields in one list searched by name, so lookups are linear and enumeration
/// follows the order fields were first added. Each Add, each new or replaced field from Set, and
/// each changed value calls back to the owning RenderContent, which raises its field and change
/// events. Typed reads also convert between int, double and float: an int field holding 3 read as
/// double gives 3.0.
/// </summary>
public sealed class FieldDictionary : IEnumerable<Field>
{
	private readonly List<Field> _fields = new();

	internal FieldDictionary(RenderContent owner)
	{
		Owner = owner;
	}

	internal RenderContent Owner { get; }

	public Field Add(string key, int value) => AddField(new ValueField(this, key, value));
	public Field Add(string key, double value) => AddField(new ValueField(this, key, value));
	public Field Add(string key, bool value) => AddField(new ValueField(this, key, value));
	public Field Add(string key, string value) => AddField(new ValueField(this, key, value));
	public Field Add(string key, Vector2d value) => AddField(new ValueField(this, key, value));
	public FloatField Add(string key, float value) => AddField(new FloatField(this, key, value));
	public Color4fField Add(string key, Color value) => AddField(new Color4fField(this, key, new Color4f(value)));

	public void Set(string key, int value) => SetValue(key, value);
	public void Set(string key, double value) => SetValue(key, value);
	public void Set(string key, bool value) => SetValue(key, value);
	public void Set(string key, string value) => SetValue(key, value);
	public void Set(string key, Vector2d value) => SetValue(key, value);
	public void Set(string key, Color value) => SetValue(key, new Color4f(value));
	public void Set(string key, Color4f value) => SetValue(key, value);

	public bool TryGetValue(string key, out int value) => TryGet(key, out value);
	public bool TryGetValue(string key, out double value) => TryGet(key, out value);
	public bool TryGetValue(string key, out bool value) => TryGet(key, out value);
	public bool TryGetValue(string key, out string value) => TryGet(key, out value);
	public bool TryGetValue(string key, out Vector2d value) => TryGet(key, out value);

	public bool TryGetValue(string key, out Color value)
	{
		if (GetField(key) is Color4fField field)
		{
			value = field.SystemColorValue;
			return true;
		}
		value = default;
		return false;
	}

	/// <summary>Null when no field has that name.</summary>
	public Field GetField(string key) => _fields.Find(f => f.Name == key);

	public IEnumerator<Field> GetEnumerator() => _fields.GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

	internal void OnFieldChanged(Field field) => Owner.OnFieldChanged(field.Name);

	/// <summary>A second Add of the same name replaces the earlier field in place.</summary>
	private T AddField<T>(T field) where T : Field
	{
		var index = _fields.FindIndex(f => f.Name == field.Name);
		if (index >= 0)
			_fields[index] = field;
		else
			_fields.Add(field);
		Owner.OnFieldChanged(field.Name);
		return field;
	}

	/// <summary>
	/// A missing field is added. An existing field keeps its type: numbers are converted to it, and a value of
	/// another kind replaces the field.
	/// </summary>
	private void SetValue(string key, object value)
	{
		var field = GetField(key);
		if (field == null)
		{
			AddField(NewField(key, value));
			return;
		}

		var current = field.Value;
		if (current != null && value != null && current.GetType() != value.GetType())
		{
			if (IsNumber(current) && IsNumber(value))
				value = Convert.ChangeType(value, current.GetType(), System.Globalization.CultureInfo.InvariantCulture);
			else
			{
				AddField(NewField(key, value));
				return;
			}
		}
		field.SetValue(value);
	}

	private Field NewField(string key, object value) => value switch
	{
		float f => new FloatField(this, key, f),
		Color4f c => new Color4fField(this, key, c),
		_ => new ValueField(this, key, value),
	};

	private bool TryGet<T>(string key, out T value)
	{
		var stored = GetField(key)?.Value;
		switch (stored)
		{
			case T typed:
				value = typed;
				return true;
			case null when GetField(key) != null && default(T) == null:
				value = default;
				return true;
			case not null when IsNumber(stored) && IsNumberType(typeof(T)):
				value = (T)Convert.ChangeType(stored, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
				return true;
			default:
				value = default;
				return false;
		}
	}

	private static bool IsNumber(object value) => value is int or double or float;

	private static bool IsNumberType(Type type) => type == typeof(int) || type == typeof(double) || type == typeof(float);
}

// Stand-in for RhinoCommon's render content fields (Rhino.Render.Fields.Field, FloatField, Color4fField): one named, typed value of a content.
using System.Drawing;
using Rhino.Display;

namespace Rhino.Render.Fields;

public abstract class Field
{
	private object _value;

	private protected Field(FieldDictionary owner, string name, object value)
	{
		Owner = owner;
		Name = name;
		_value = value;
	}

	internal FieldDictionary Owner { get; }

	public string Name { get; }

	/// <summary>The value boxed with the CLR type it was added with (int, double, float, bool, string, Vector2d; Color4f for colours).</summary>
	public object ValueAsObject() => _value;

	internal object Value => _value;

	/// <summary>Stores the value and tells the owning content when it differs from the old one.</summary>
	internal void SetValue(object value)
	{
		if (Equals(_value, value))
			return;
		_value = value;
		Owner.OnFieldChanged(this);
	}
}

public sealed class FloatField : Field
{
	internal FloatField(FieldDictionary owner, string name, float value) : base(owner, name, value) { }

	public float Value
	{
		get => (float)base.Value;
		set => SetValue(value);
	}
}

public sealed class Color4fField : Field
{
	internal Color4fField(FieldDictionary owner, string name, Color4f value) : base(owner, name, value) { }

	public Color SystemColorValue => ((Color4f)Value).AsSystemColor();
}

/// <summary>The fields of the other value types (int, double, bool, string, Vector2d).</summary>
internal sealed class ValueField : Field
{
	internal ValueField(FieldDictionary owner, string name, object value) : base(owner, name, value) { }
}

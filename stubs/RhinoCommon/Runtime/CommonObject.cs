// Stand-in for RhinoCommon's base of document data (Rhino.Runtime.CommonObject): the user strings that geometry and object attributes carry.
namespace Rhino.Runtime;

public abstract class CommonObject
{
	internal Dictionary<string, string> UserStrings { get; private set; } = new();

	public string GetUserString(string key) => UserStrings.TryGetValue(key, out var value) ? value : null;

	/// <summary>A null value removes the key.</summary>
	public bool SetUserString(string key, string value)
	{
		if (string.IsNullOrEmpty(key))
			return false;
		if (value == null)
			UserStrings.Remove(key);
		else
			UserStrings[key] = value;
		return true;
	}

	/// <summary>A memberwise copy with user strings of its own.</summary>
	private protected CommonObject CopyWithUserStrings()
	{
		var copy = (CommonObject)MemberwiseClone();
		copy.UserStrings = new Dictionary<string, string>(UserStrings);
		return copy;
	}
}

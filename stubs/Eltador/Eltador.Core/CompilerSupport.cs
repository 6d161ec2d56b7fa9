// Stand-in: compiler support types that .NET Framework 4.8 lacks (init-only setters, records, nullable flow attributes, index from end, pair deconstruction).
namespace System.Runtime.CompilerServices
{
	public static class IsExternalInit
	{
	}
}

namespace System.Diagnostics.CodeAnalysis
{
	[AttributeUsage(AttributeTargets.Parameter)]
	public sealed class NotNullWhenAttribute(bool returnValue) : Attribute
	{
		public bool ReturnValue { get; } = returnValue;
	}
}

namespace System
{
	public readonly struct Index(int value, bool fromEnd)
	{
		public int GetOffset(int length) => fromEnd ? length - value : value;
	}
}

namespace System.Collections.Generic
{
	public static class KeyValuePairExtensions
	{
		public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
		{
			key = pair.Key;
			value = pair.Value;
		}
	}
}

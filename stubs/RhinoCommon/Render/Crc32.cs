// Part of the Rhino.Render stand-in: the CRC-32 (IEEE) that render hashes are made of.
using System.Text;

namespace Rhino.Render;

internal sealed class Crc32
{
	private static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
	{
		var c = (uint)n;
		for (int k = 0; k < 8; k++)
			c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
		return c;
	}).ToArray();

	private uint _crc = 0xFFFFFFFFu;

	public uint Value => ~_crc;

	/// <summary>Adds the text and a separator, so that ("ab", "c") and ("a", "bc") differ.</summary>
	public void Add(string text)
	{
		foreach (var b in Encoding.UTF8.GetBytes(text ?? ""))
			_crc = Table[(_crc ^ b) & 0xFF] ^ (_crc >> 8);
		_crc = Table[(_crc ^ 0) & 0xFF] ^ (_crc >> 8);
	}
}

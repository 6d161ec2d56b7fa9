// Stand-in for RhinoCommon's archive I/O (Rhino.FileIO.BinaryArchiveWriter/Reader, BinaryArchiveException, FileReadOptions, FileWriteOptions): dictionaries written to and read back from a byte stream.
using System.IO;
using System.Text;
using Rhino.Collections;

namespace Rhino.FileIO
{
	public class BinaryArchiveWriter
	{
		internal const int DictionaryMarker = 0x44494354; // "DICT"
		private readonly BinaryWriter _writer;

		public BinaryArchiveWriter(Stream stream) => _writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);

		/// <summary>Writes the name and the entries; values are written as their invariant text.</summary>
		public void WriteDictionary(ArchivableDictionary dictionary)
		{
			_writer.Write(DictionaryMarker);
			_writer.Write(dictionary.Name ?? "");
			var entries = dictionary.ToList();
			_writer.Write(entries.Count);
			foreach (var entry in entries)
			{
				_writer.Write(entry.Key);
				_writer.Write(Convert.ToString(entry.Value, System.Globalization.CultureInfo.InvariantCulture) ?? "");
			}
			_writer.Flush();
		}
	}

	public class BinaryArchiveReader
	{
		private readonly BinaryReader _reader;

		public BinaryArchiveReader(Stream stream) => _reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);

		public bool AtEnd() => _reader.BaseStream.Position >= _reader.BaseStream.Length;

		/// <summary>Reads the next dictionary; throws BinaryArchiveException on bad or truncated data.</summary>
		public ArchivableDictionary ReadDictionary()
		{
			try
			{
				if (_reader.ReadInt32() != BinaryArchiveWriter.DictionaryMarker)
					throw new BinaryArchiveException("No dictionary at this position of the archive.");
				var dictionary = new ArchivableDictionary { Name = _reader.ReadString() };
				int count = _reader.ReadInt32();
				if (count < 0)
					throw new BinaryArchiveException("Bad dictionary size.");
				for (int i = 0; i < count; i++)
					dictionary.Set(_reader.ReadString(), _reader.ReadString());
				return dictionary;
			}
			catch (EndOfStreamException e)
			{
				throw new BinaryArchiveException("The archive ends inside a dictionary.", e);
			}
		}
	}

	public class BinaryArchiveException : Exception
	{
		public BinaryArchiveException(string message, Exception inner = null) : base(message, inner) { }
	}

	public class FileReadOptions
	{
		/// <summary>The file's content is added to an open document (import).</summary>
		public bool ImportMode { get; set; }
		/// <summary>The file is inserted as a block.</summary>
		public bool InsertMode { get; set; }
	}

	public class FileWriteOptions
	{
	}
}

namespace Rhino.Collections
{
	public class ArchivableDictionary : IEnumerable<KeyValuePair<string, object>>
	{
		private readonly List<KeyValuePair<string, object>> _entries = new();
		private readonly Dictionary<string, int> _indexOfKey = new();

		public string Name { get; set; } = "";

		/// <summary>Sets (or adds) the entry; a null value is kept as an empty string.</summary>
		public bool Set(string key, string value)
		{
			if (key == null)
				return false;
			var entry = new KeyValuePair<string, object>(key, value ?? "");
			if (_indexOfKey.TryGetValue(key, out int index))
			{
				_entries[index] = entry;
			}
			else
			{
				_indexOfKey[key] = _entries.Count;
				_entries.Add(entry);
			}
			return true;
		}

		public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _entries.GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}
}

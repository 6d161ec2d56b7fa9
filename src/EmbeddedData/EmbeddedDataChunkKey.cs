/*
 * Builds and parses the string key of a numbered chunk of embedded data: a GUID, optionally
 * followed by a separator and an index.
 */
using Rhino;
using Eltador.Exceptions.Developer;

namespace Eltador.Rhino.Plugin.EmbeddedData
{
    public class EmbeddedDataChunkKey
    {
        private const char Separator = '|';

        public Guid Id { get; init; }
        public int Index { get; init; }

        public override string ToString()
        {
            // Example: Index 3 gives "<guid>|3", while Index 0 gives the bare GUID, which Parse
            // reads back as index 0.
            if (Index == 0)
            {
                // Special case: Index 0 is stored without separator for backwards compatibility
                return Id.ToString();
            }

            return $"{Id}{Separator}{Index}";
        }

        /// <summary>
        /// Parse the format "&lt;guid>|&lt;number>".
        /// Can also parse a single GUID (without separator) to support backwards compatibility.
        /// </summary>
        public static EmbeddedDataChunkKey Parse(string key)
        {
            // Anything after a second separator is ignored. A malformed GUID or index makes
            // Guid.Parse or int.Parse throw.
            var parts = key.Split(Separator);
            return new EmbeddedDataChunkKey { Id = Guid.Parse(parts[0]), Index = parts.Length > 1 ? int.Parse(parts[1]) : 0 };
        }
    }
}

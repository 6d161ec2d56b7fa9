/*
 * Formats and parses a three-part chunk key made of GUID, index and scope. It also converts an
 * unscoped chunk key into one with an empty scope.
 */
using Rhino;
using Eltador.Exceptions.Developer;

namespace Eltador.Rhino.Plugin.EmbeddedData
{
    /// <summary>
    /// Identifies a chunk of data stored in embedded data in a rhino document.
    /// All parts of this key are used to identify a chunk, but they don't have to be combined into a single string.
    /// The scope is supposed to to come at the end of a storage name, similar to what Rhino does with layer tables, etc.
    /// </summary>
    public class EmbeddedDataChunkScopeKey
    {
        private const char Separator = '|';

        public Guid Id { get; init; }
        public int Index { get; init; }
        public string Scope { get; init; }

        public override string ToString()
        {
            // Index and scope are always written, so index 0 with an empty scope gives
            // "<guid>|0|". EmbeddedDataChunkKey, by contrast, writes a bare GUID for index 0.
            return $"{Id}{Separator}{Index}{Separator}{Scope}";
        }

        public static EmbeddedDataChunkScopeKey Parse(string key)
        {
            // Splitting into at most three parts keeps any separators inside the scope, so
            // "<guid>|2|a|b" yields the scope "a|b". An input with fewer than two separators lacks
            // the indexed parts and throws.
            var parts = key.Split(new[] { Separator }, 3);

            return new EmbeddedDataChunkScopeKey
            {
                Id = Guid.Parse(parts[0]),
                Index = int.Parse(parts[1]),
                Scope = parts[2],
            };
        }

        /// <summary>
        /// Id and Index carry over and the scope is empty, so ToString of the result ends with the
        /// separator.
        /// </summary>
        public static explicit operator EmbeddedDataChunkScopeKey (EmbeddedDataChunkKey key)
        {
            return new EmbeddedDataChunkScopeKey
            {
                Id = key.Id,
                Index = key.Index,
                Scope = string.Empty,
            };
        }
    }
}

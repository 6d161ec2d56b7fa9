using System;

namespace Eltador.Rhino.Plugin.EmbeddedData
{
    /// <summary>
    /// Id and chunk index of either a chunks string or the chunks string itself.
    /// </summary>
    public class EmbeddedDataChunkKey
    {
        private const char Separator = '|';

        public Guid Id { get; init; }
        public int Index { get; init; }

        public override string ToString()
        {
            return Index == 0
                ? Id.ToString()
                : $"{Id}{Separator}{Index}";
        }

        public static EmbeddedDataChunkKey Parse(string key)
        {
            string[] parts = key.Split(Separator);

            return new EmbeddedDataChunkKey
            {
                Id = Guid.Parse(parts[0]),
                Index = parts.Length > 1 ? int.Parse(parts[1]) : 0
            };
        }
    }

    /// <summary>
    /// Id, chunk index and scope of the chunks string.
    /// </summary>
    public class EmbeddedDataChunkScopeKey
    {
        private const char Separator = '|';

        public Guid Id { get; init; }
        public int Index { get; init; }
        public string Scope { get; init; }

        public override string ToString()
        {
            return $"{Id}{Separator}{Index}{Separator}{Scope}";
        }

        public static EmbeddedDataChunkScopeKey Parse(string key)
        {
            string[] parts = key.Split(new[] { Separator }, 3);

            return new EmbeddedDataChunkScopeKey
            {
                Id = Guid.Parse(parts[0]),
                Index = int.Parse(parts[1]),
                Scope = parts[2]
            };
        }

        public static explicit operator EmbeddedDataChunkScopeKey(EmbeddedDataChunkKey key)
        {
            return new EmbeddedDataChunkScopeKey
            {
                Id = key.Id,
                Index = key.Index,
                Scope = string.Empty
            };
        }
    }
}

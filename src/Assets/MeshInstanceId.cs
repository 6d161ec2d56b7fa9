/*
 * Identifies a mesh by a numeric id, optionally paired with the Guid of its owning instance
 * object; the one-argument constructor leaves ParentId as Guid.Empty.
 */
using System;

namespace Eltador.Rhino.Plugin.Assets
{
    /// <summary>
    /// Reference to a mesh inside the geometry of an instance object.
    /// </summary>
    public readonly struct MeshInstanceId : IEquatable<MeshInstanceId>
    {
        public uint Id { get; }

        public Guid ParentId { get; }

        public MeshInstanceId(uint meshInstanceId, Guid parentId)
        {
            Id = meshInstanceId;
            ParentId = parentId;
        }

        public MeshInstanceId(uint meshInstanceId)
        {
            Id = meshInstanceId;
            ParentId = Guid.Empty;
        }

        public override string ToString()
        {
            return $"MeshInstanceId {Id} {ParentId}";
        }

        /// <summary>
        /// Equality and hashing use only Id, so two values that differ only in ParentId compare
        /// equal and share a hash.
        /// </summary>
        public bool Equals(MeshInstanceId other)
        {
            return Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            return obj is MeshInstanceId other && Equals(other);
        }

        public override int GetHashCode()
        {
            return (int)Id;
        }
    }
}

/*
 * Mutable grouping of an instance definition with its element contents keyed by Guid and the set
 * of operation indices associated with it.
 */
using System;
using System.Collections.Generic;
using Rhino.DocObjects;

namespace Eltador.Rhino.Plugin.Assets
{
    /// <summary>
    /// Dynamic structure to incrementally serve operations related to the creation, deletion and modification of elements and attributes related to an instance object.
    /// </summary>
    public class MutableInstanceDefinition
    {
        /// <summary>
        /// The instance definition the elements belong to.
        /// </summary>
        public InstanceDefinition Definition { get; init; }

        /// <summary>
        /// Both collections are created empty with the object and, having no setter, are only
        /// filled in place.
        /// </summary>
        public Dictionary<Guid, InstanceDefinitionContent> Elements { get; } = new();

        public HashSet<int> OperationIndices { get; } = new();
    }
}

/*
 * Holder whose three properties can only be set in an object initializer: one geometry, its object
 * attributes and its parametric options string.
 */
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Eltador.Rhino.Plugin.Assets
{
    /// <summary>
    /// Model containing a geometry of an instance definition together with its attributes and parametric options data.
    /// </summary>
    public class InstanceDefinitionContent
    {
        public GeometryBase Geometry { get; init; }
        public ObjectAttributes Attributes { get; init; }
        public string ParametricOptionsData { get; init; }
    }
}

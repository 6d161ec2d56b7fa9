/*
 * Maps the shared WorldCoordinateSystemType onto Rhino's two texture projection enums, with one
 * method for each enum.
 */
using Eltador.Cad.Materials;
using Rhino.DocObjects;
using Rhino.Render;

namespace Eltador.Rhino.Plugin.Materials
{
    public static class WorldCoordinateSystemTypeExtensions
    {
        /// <summary>
        /// Get texture projection mode for the world coordinates system type
        /// </summary>
        /// <param name="worldCoordinateSystemType">World coordinate system type</param>
        public static TextureProjectionMode ConvertToProjectionMode(this WorldCoordinateSystemType worldCoordinateSystemType)
        {
            // Neither method throws for values outside the three named cases, so both must be kept
            // in step when a new WorldCoordinateSystemType value is added.
            switch (worldCoordinateSystemType)
            {
                case WorldCoordinateSystemType.Object:
                    return TextureProjectionMode.MappingChannel;
                case WorldCoordinateSystemType.World:
                    return TextureProjectionMode.Wcs;
                case WorldCoordinateSystemType.Camera:
                    return TextureProjectionMode.WcsBox;
                default:
                    // Unknown values fall back to MappingChannel, the same result as Object.
                    return TextureProjectionMode.MappingChannel;
            }
        }

        /// <summary>
        /// Get texture projection mode for the world coordinates system type
        /// </summary>
        /// <param name="worldCoordinateSystemType">World coordinate system type</param>
        public static TextureProjectionModes GetProjectionMode(this WorldCoordinateSystemType worldCoordinateSystemType)
        {
            // Takes the same input as ConvertToProjectionMode but returns the
            // TextureProjectionModes enum. Camera maps to CameraSpace here, while
            // ConvertToProjectionMode gives WcsBox.
            switch (worldCoordinateSystemType)
            {
                case WorldCoordinateSystemType.Object:
                    return TextureProjectionModes.SurfaceIntersection;
                case WorldCoordinateSystemType.World:
                    return TextureProjectionModes.Local;
                case WorldCoordinateSystemType.Camera:
                    return TextureProjectionModes.CameraSpace;
                default:
                    // Unknown values fall back to SurfaceIntersection, the same result as Object.
                    return TextureProjectionModes.SurfaceIntersection;
            }
        }
    }
}

/*
 * The baseplane strategy's pick, placed on the surface found there instead, seen from above: the
 * highest face of a visible mesh object under the picked point. Each successful placement is
 * announced through AssetPlaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eltador.Cad.Assets;
using Eltador.Threading;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoStrings = Eltador.Localization.Rhino;

namespace Eltador.Rhino.Plugin.Assets
{
    public class SurfacePlacementStrategy : BaseplanePlacementStrategy
    {
        private const string SurfacePlacementType = "Surface";

        public SurfacePlacementStrategy(AssetPlacement assetPlacement, ICadDispatcher dispatcher)
            : base(assetPlacement, dispatcher)
        {
        }

        public override string DisplayName => RhinoStrings.Assets_Placement_Surface;

        public override string PlacementMode => SurfacePlacementType;

        protected override AssetPlacementResult PlaceAssetInActiveDocument(PlaceableAsset asset, string parametricOptionsData, Point3d picked)
        {
            var heights = RhinoDoc.ActiveDoc.Objects
                .OfType<MeshObject>()
                .Where(meshObject => meshObject.Attributes.Visible)
                .SelectMany(meshObject => GetHeightsOfFacesAt(meshObject.MeshGeometry, picked))
                .ToList();
            if (heights.Count == 0)
            {
                return AssetPlacementResult.CreateFailed(isHandled: true, reason: "No surface under the picked point");
            }

            return base.PlaceAssetInActiveDocument(asset, parametricOptionsData, new Point3d(picked.X, picked.Y, heights.Max()));
        }

        /// <summary>
        /// Heights of the mesh's triangles (a quad counts as two) at the point's X and Y, for the
        /// triangles whose top view contains it.
        /// </summary>
        private static IEnumerable<double> GetHeightsOfFacesAt(Mesh mesh, Point3d point)
        {
            foreach (var face in mesh.Faces)
            {
                var triangles = face.IsQuad
                    ? new[] { (face.A, face.B, face.C), (face.A, face.C, face.D) }
                    : new[] { (face.A, face.B, face.C) };
                foreach (var (a, b, c) in triangles)
                {
                    if (TryGetHeightAt(mesh.Vertices[a], mesh.Vertices[b], mesh.Vertices[c], point, out var height))
                    {
                        yield return height;
                    }
                }
            }
        }

        /// <summary>
        /// Barycentric weights of the point in the triangle's top view; all three are non-negative
        /// when the point lies inside, and then weigh the corners' heights.
        /// </summary>
        private static bool TryGetHeightAt(Point3f a, Point3f b, Point3f c, Point3d p, out double height)
        {
            double determinant = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
            double weightA = ((b.Y - c.Y) * (p.X - c.X) + (c.X - b.X) * (p.Y - c.Y)) / determinant;
            double weightB = ((c.Y - a.Y) * (p.X - c.X) + (a.X - c.X) * (p.Y - c.Y)) / determinant;
            double weightC = 1 - weightA - weightB;
            height = weightA * a.Z + weightB * b.Z + weightC * c.Z;
            return weightA >= 0 && weightB >= 0 && weightC >= 0;
        }
    }
}

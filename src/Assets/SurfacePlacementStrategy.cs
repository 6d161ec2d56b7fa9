/*
 * Lets the user pick a point on the command line and places the asset on the surface found there,
 * seen from above: the highest face of a visible mesh object under the picked point. Each successful
 * placement is announced through AssetPlaced. As with the baseplane strategy, the prompt, the pick,
 * the placement and the event all run inside one callback on the CAD dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Eltador.Cad.Assets;
using Eltador.Threading;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoStrings = Eltador.Localization.Rhino;

namespace Eltador.Rhino.Plugin.Assets
{
    public class SurfacePlacementStrategy : IAssetPlacementStrategy
    {
        private const string SurfacePlacementType = "Surface";

        private readonly AssetPlacement _assetPlacement;
        private readonly ICadDispatcher _dispatcher;

        public SurfacePlacementStrategy(AssetPlacement assetPlacement, ICadDispatcher dispatcher)
        {
            _assetPlacement = assetPlacement;
            _dispatcher = dispatcher;
        }

        public event EventHandler<AssetPlacedEventArgs> AssetPlaced;

        public string DisplayName => RhinoStrings.Assets_Placement_Surface;

        public string PlacementMode => SurfacePlacementType;

        public async Task<AssetPlacementResult> PlaceAssetAsync(PlaceableAsset asset, string parametricOptionsData)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                MacOsApplication.Activate();
            }

            return await _dispatcher.InvokeAsync(() =>
            {
                RhinoApp.SetCommandPrompt(RhinoStrings.AssetPlacement_TargetPoint_HelpText);

                var point = new GetPoint();
                var result = point.Get(true);
                switch (result)
                {
                    case GetResult.Cancel:
                        return AssetPlacementResult.CreateCanceled(isHandled: true);
                    case GetResult.Point:
                        return PlaceAssetOnSurface(asset, parametricOptionsData, point.Point());
                    default:
                        return AssetPlacementResult.CreateFailed(isHandled: true, reason: $"{nameof(GetPoint)}.{nameof(point.Get)} returned {result}");
                }
            }, DispatchSource.PreviewWindow);
        }

        private AssetPlacementResult PlaceAssetOnSurface(PlaceableAsset asset, string parametricOptionsData, Point3d picked)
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

            var point = new Point3d(picked.X, picked.Y, heights.Max());
            var result = _assetPlacement.PlaceAssetInActiveDocument(asset, parametricOptionsData, point);
            if (result.HasFailed == false)
            {
                AssetPlaced?.Invoke(this, new AssetPlacedEventArgs
                {
                    AssetId = asset.Id,
                    AssetSource = asset.AssetSource,
                    Strategy = this
                });
            }

            return result;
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

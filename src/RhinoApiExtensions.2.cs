using System.Collections.Generic;
using Rhino;
using Rhino.Render;

namespace Eltador.Rhino.Plugin
{
    public static class RhinoApiExtensions
    {
        public static IEnumerable<T> GetChildren<T>(this RenderContent renderContent) where T : RenderContent
        {
            var currentChild = renderContent.FirstChild;

            while (currentChild != null)
            {
                if (currentChild is T typed)
                {
                    yield return typed;
                }

                currentChild = currentChild.NextSibling;
            }
        }

        public static RhinoDoc GetDocumentOwner(this RenderMaterial material)
        {
            return material.DocumentOwner;
        }

        public static ContentUndoHelper CreateUndoHelper(this RhinoDoc document, string description)
        {
            return new ContentUndoHelper(document);
        }

        public static GroundPlane GetGroundPlane(this RhinoDoc rhinoDoc)
        {
            return rhinoDoc.RenderSettings.GroundPlane;
        }

        public static bool IsManualControlOn(this Sun sun)
        {
            return sun.ManualControlOn;
        }

        public static global::Rhino.DocObjects.Material GetSimulatedMaterial(this RenderMaterial renderMaterial)
        {
            return renderMaterial.ToMaterial(RenderTexture.TextureGeneration.Skip);
        }
    }
}

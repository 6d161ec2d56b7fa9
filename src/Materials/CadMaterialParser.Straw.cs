/*
 * Copies a straw setting's height and height variation onto the render material's grass fields;
 * EltadorRenderMaterialParser.ParseStrawSettings reads them back.
 */
using System;
using System.Drawing;
using Eltador.Cad.Materials;
using Eltador.Materials;

namespace Eltador.Rhino.Plugin.Materials
{
    public partial class CadMaterialParser
    {
        private void UpdateFromStrawSettings(EltadorRenderMaterial target, StrawSettings strawSettings)
        {
            target.GrassHeight = strawSettings.Height;
            target.GrassHeightVariation = strawSettings.HeightVariation;
        }
    }
}

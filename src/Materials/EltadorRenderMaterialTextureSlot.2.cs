using GlmSharp;

namespace Eltador.Rhino.Plugin.Materials
{
    public class EltadorRenderMaterialTextureSlot
    {
        public static EltadorRenderMaterialTextureSlot Default
            => new()
            {
                FilePath = string.Empty,
                Brightness = 1.0,
                IsInverted = false,
                UseExplicitTransformation = false,
                Transform = dmat3.Identity
            };

        public bool IsActive => !string.IsNullOrEmpty(FilePath);

        public string FilePath { get; init; }

        public double Brightness { get; init; }

        public bool IsInverted { get; init; }

        public bool UseExplicitTransformation { get; init; }

        public dmat3 Transform { get; init; }
    }
}

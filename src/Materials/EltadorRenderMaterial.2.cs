using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Eltador.Extensions;
using Eltador.ExtensionMethods;
using Eltador.Materials;
using Eltador.Materials.Textures;
using Eltador.Rhino.Plugin.DependencyInjection;
using Eltador.Rhino.Plugin.ExtensionMethods;
using GlmSharp;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Render.Fields;
using Slot = Eltador.Rhino.Plugin.Materials.EltadorRenderMaterialTextureSlot;

namespace Eltador.Rhino.Plugin.Materials;

[Guid(TypeIdentifier)]
public class EltadorRenderMaterial : RenderMaterial
{
    private const string TypeIdentifier = "a040e9d1-853f-435f-bfb8-5cc4fd88c617";

    private const string DiffuseSlotName = "Diffuse";
    private const string TransparencySlotName = "Transparency";
    private const string BumpSlotName = "Bump";
    private const string RoughnessSlotName = "Roughness";

    private static readonly string[] SlotNames =
    [
        DiffuseSlotName,
        TransparencySlotName,
        BumpSlotName,
        RoughnessSlotName
    ];

    private const string TexturePathProperty = "TexturePath";
    private const string TextureBrightnessProperty = "TextureBrightness";
    private const string TextureIsInvertedProperty = "TextureIsInverted";
    private const string TextureUseExplicitTransformationProperty = "TextureUseExplicitTransformation";
    private const string TextureSizeProperty = "TextureSize";
    private const string TextureRotationProperty = "TextureRotation";

    private static readonly Dictionary<string, RenderMaterialFieldDefinition> FieldDefinitions;

    public const int CurrentVersion = 4;
    private const string VersionProperty = "Version";
    private readonly FloatField _versionField;

    private static readonly RenderMaterialFieldDefinition<int> MaterialTypeDefinition = new("MaterialType", 0);
        
    private static readonly RenderMaterialFieldDefinition<Color> DiffuseColorDefinition = new(
        "DiffuseColor",
        MaterialConstants.AlbedoColorFallback.ToSolidDrawingColor());
    private static readonly RenderMaterialFieldDefinition<double> ImageFadeDefinition = new("ImageFade", 1.0);
        
    private static readonly RenderMaterialFieldDefinition<Color> TintColorDefinition = new(
        "TintColor",
        MaterialConstants.TintColorFallback.ToSolidDrawingColor());
        
    private static readonly RenderMaterialFieldDefinition<double> EmissiveStrengthDefinition = new("EmissiveStrength", 0.0);
    private static readonly RenderMaterialFieldDefinition<Color> EmissiveColorDefinition = new(
        "EmissiveColor",
        MaterialConstants.EmissiveColorFallback.ToSolidDrawingColor());
        
    private static readonly RenderMaterialFieldDefinition<double> OpacityDefinition = new("Opacity", 1.0);
        
    private static readonly RenderMaterialFieldDefinition<double> IndexOfRefractionDefinition = new("IndexOfRefraction", 1.5);
    private static readonly RenderMaterialFieldDefinition<bool> IsSolidGlassDefinition = new("IsSolidGlass", false);

    private static readonly RenderMaterialFieldDefinition<double> BumpAmountDefinition = new("BumpAmount", 3.0);
    private static readonly RenderMaterialFieldDefinition<double> NormalMapIntensityDefinition = new("NormalMapIntensity", 1.0);

    private static readonly RenderMaterialFieldDefinition<double> BumpMapTypeDefinition = new("BumpMapType", 0.0);

    private static readonly RenderMaterialFieldDefinition<double> RoughnessDefinition = new("Roughness", 0.9);

    private static readonly RenderMaterialFieldDefinition<double> MetallicDefinition = new("Metallic", 0.0);

    private static readonly RenderMaterialFieldDefinition<double> SpecularDefinition = new("Specular", 0.5);

    private static readonly RenderMaterialFieldDefinition<Color> WaterColorDefinition = new("WaterColor", Color.White);
    private static readonly RenderMaterialFieldDefinition<bool> WaterOverrideWindSettingsDefinition = new(
        "WaterOverrideWindSettings",
        false);
    private static readonly RenderMaterialFieldDefinition<double> WaterWindDirectionXDefinition = new(
        "WaterWindDirectionX",
        MaterialConstants.WindDirectionFallback.x);
    private static readonly RenderMaterialFieldDefinition<double> WaterWindDirectionYDefinition = new(
        "WaterWindDirectionY",
        MaterialConstants.WindDirectionFallback.y);
    private static readonly RenderMaterialFieldDefinition<double> WaterWaveHeightDefinition = new(
        "WaterWaveHeight",
        MaterialKeywordConstants.WaterMaterial.WaveHeight);
    private static readonly RenderMaterialFieldDefinition<double> WaterWaveScaleDefinition = new(
        "WaterWaveScale",
        MaterialKeywordConstants.WaterMaterial.WaveScale);
    private static readonly RenderMaterialFieldDefinition<double> CausticsIntensityDefinition = new(
        "WaterCausticsIntensity",
        MaterialKeywordConstants.WaterMaterial.CausticsIntensity);

    private static readonly RenderMaterialFieldDefinition<double> GrassHeightDefinition = new(
        "GrassHeight",
        MaterialKeywordConstants.GrassStrawSettings.Height);
    private static readonly RenderMaterialFieldDefinition<double> GrassHeightVariationDefinition = new(
        "GrassHeightVariation",
        MaterialKeywordConstants.GrassStrawSettings.HeightVariation);

    private static readonly RenderMaterialFieldDefinition<string> VideoPathDefinition = new("VideoPath", string.Empty);

    public override string TypeName => "Eltador";

    public override string TypeDescription => Localization.Rhino.RenderMaterial_HelpText;

    static EltadorRenderMaterial()
    {
        var definitions = typeof(EltadorRenderMaterial)
            .GetFields(BindingFlags.Static | BindingFlags.NonPublic)
            .Where(f => f.FieldType.IsSubclassOf(typeof(RenderMaterialFieldDefinition)))
            .Select(f => f.GetValue(null))
            .Cast<RenderMaterialFieldDefinition>()
            .ToList();

        foreach (string textureSlot in SlotNames)
        {
            definitions.Add(new RenderMaterialFieldDefinition<string>(
                textureSlot + TexturePathProperty,
                string.Empty));
            definitions.Add(new RenderMaterialFieldDefinition<double>(
                textureSlot + TextureBrightnessProperty,
                1.0));
            definitions.Add(new RenderMaterialFieldDefinition<bool>(
                textureSlot + TextureIsInvertedProperty,
                false));
            definitions.Add(new RenderMaterialFieldDefinition<bool>(
                textureSlot + TextureUseExplicitTransformationProperty,
                false));
            definitions.Add(new RenderMaterialFieldDefinition<Vector2d>(
                textureSlot + TextureSizeProperty,
                new Vector2d(1.0, 1.0)));
            definitions.Add(new RenderMaterialFieldDefinition<double>(
                textureSlot + TextureRotationProperty,
                0.0));
        }

        FieldDefinitions = definitions.ToDictionary(f => f.Name, f => f);
    }

    public int Version => (int)_versionField.Value;

    public void UpdateVersion() => _versionField.Value = CurrentVersion;

    public EltadorRenderMaterial()
    {
        var version = Fields.Add(VersionProperty, (float)CurrentVersion);
        _versionField = version;

        FieldDefinitions.Values.ForEach(f => f.AddWithDefaultValue(this));
    }

    public EltadorRenderMaterial(RenderMaterial renderMaterial)
    {
        Name = renderMaterial.Name;

        var version = (FloatField)renderMaterial.Fields.GetField(VersionProperty);
        _versionField = Fields.Add(VersionProperty, version.Value);
            
        FieldDefinitions.Values.ForEach(f => f.AddWithDefaultValue(this));

        using var enumerator = renderMaterial.Fields.GetEnumerator();
        while (enumerator.MoveNext())
        {
            Field source = enumerator.Current;
            RenderMaterialFieldDefinition? correspondingDefinition = FieldDefinitions
                .Select(x => x.Value)
                .FirstOrDefault(x => x.InternalName == source.Name);
            if (correspondingDefinition is not null)
            {
                if (source is Color4fField colorField)
                {
                    correspondingDefinition.SetValue(this, colorField.SystemColorValue);
                }
                else
                {
                    correspondingDefinition.SetValue(this, source.ValueAsObject());
                }
            }
        }
    }
        
    public EltadorMaterialType MaterialType
    {
        get => (EltadorMaterialType)MaterialTypeDefinition.GetTypedValue(this);
        set => MaterialTypeDefinition.SetTypedValue(this, (int)value);
    }
        
    public Color DiffuseColor
    {
        get => DiffuseColorDefinition.GetTypedValue(this);
        set => DiffuseColorDefinition.SetTypedValue(this, value);
    }
        
    public double ImageFade
    {
        get => ImageFadeDefinition.GetTypedValue(this);
        set => ImageFadeDefinition.SetTypedValue(this, value);
    }

    public Color TintColor
    {
        get => TintColorDefinition.GetTypedValue(this);
        set => TintColorDefinition.SetTypedValue(this, value);
    }
        
    public double EmissiveStrength
    {
        get => EmissiveStrengthDefinition.GetTypedValue(this);
        set => EmissiveStrengthDefinition.SetTypedValue(this, value);
    }
        
    public Color EmissiveColor
    {
        get => EmissiveColorDefinition.GetTypedValue(this);
        set => EmissiveColorDefinition.SetTypedValue(this, value);
    }
        
    public double Opacity
    {
        get => OpacityDefinition.GetTypedValue(this);
        set => OpacityDefinition.SetTypedValue(this, value);
    }

    public double IndexOfRefraction
    {
        get => IndexOfRefractionDefinition.GetTypedValue(this);
        set => IndexOfRefractionDefinition.SetTypedValue(this, value);
    }
        
    public bool IsSolidGlass
    {
        get => IsSolidGlassDefinition.GetTypedValue(this);
        set => IsSolidGlassDefinition.SetTypedValue(this, value);
    }

    public double BumpAmount
    {
        get => BumpAmountDefinition.GetTypedValue(this);
        set => BumpAmountDefinition.SetTypedValue(this, value);
    }

    public double NormalMapIntensity
    {
        get => NormalMapIntensityDefinition.GetTypedValue(this);
        set => NormalMapIntensityDefinition.SetTypedValue(this, value);
    }
        
    public BumpMapKind BumpMapType
    {
        get => (BumpMapKind)(int)BumpMapTypeDefinition.GetTypedValue(this);
        set => BumpMapTypeDefinition.SetTypedValue(this, (int)value);
    }

    public double Roughness
    {
        get => RoughnessDefinition.GetTypedValue(this);
        set => RoughnessDefinition.SetTypedValue(this, value);
    }

    public double Metallic
    {
        get => MetallicDefinition.GetTypedValue(this);
        set => MetallicDefinition.SetTypedValue(this, value);
    }

    public double Specular
    {
        get => SpecularDefinition.GetTypedValue(this);
        set => SpecularDefinition.SetTypedValue(this, value);
    }

    public Color WaterColor
    {
        get => WaterColorDefinition.GetTypedValue(this);
        set => WaterColorDefinition.SetTypedValue(this, value);
    }
        
    public bool WaterOverrideWindSettings
    {
        get => WaterOverrideWindSettingsDefinition.GetTypedValue(this);
        set => WaterOverrideWindSettingsDefinition.SetTypedValue(this, value);
    }

    public double WaterWindDirectionX
    {
        get => WaterWindDirectionXDefinition.GetTypedValue(this);
        set => WaterWindDirectionXDefinition.SetTypedValue(this, value);
    }

    public double WaterWindDirectionY
    {
        get => WaterWindDirectionYDefinition.GetTypedValue(this);
        set => WaterWindDirectionYDefinition.SetTypedValue(this, value);
    }

    public double WaterWaveHeight
    {
        get => WaterWaveHeightDefinition.GetTypedValue(this);
        set => WaterWaveHeightDefinition.SetTypedValue(this, value);
    }

    public double WaterWaveScale
    {
        get => WaterWaveScaleDefinition.GetTypedValue(this);
        set => WaterWaveScaleDefinition.SetTypedValue(this, value);
    }

    public double WaterCausticsIntensity
    {
        get => CausticsIntensityDefinition.GetTypedValue(this);
        set => CausticsIntensityDefinition.SetTypedValue(this, value);
    }
        
    public double GrassHeight
    {
        get => GrassHeightDefinition.GetTypedValue(this);
        set => GrassHeightDefinition.SetTypedValue(this, value);
    }

    public double GrassHeightVariation
    {
        get => GrassHeightVariationDefinition.GetTypedValue(this);
        set => GrassHeightVariationDefinition.SetTypedValue(this, value);
    }

    public string VideoPath
    {
        get => VideoPathDefinition.GetTypedValue(this);
        set => VideoPathDefinition.SetTypedValue(this, value);
    }

    public Slot? DiffuseTexture
    {
        get => GetTexture(DiffuseSlotName);
        set => SetTexture(DiffuseSlotName, value);
    }

    public Slot? TransparencyTexture
    {
        get => GetTexture(TransparencySlotName);
        set => SetTexture(TransparencySlotName, value);
    }

    public Slot? BumpTexture
    {
        get => GetTexture(BumpSlotName);
        set => SetTexture(BumpSlotName, value);
    }

    public Slot? RoughnessTexture
    {
        get => GetTexture(RoughnessSlotName);
        set => SetTexture(RoughnessSlotName, value);
    }

    public override IEnumerable<string> FilesToEmbed
    {
        get
        {
            var files = new List<string>();
            IFileFinderSession fileFinderSession = RenderMaterialDependencies.Instance.FileFinderSessionFactory.CreateSession(this.GetDocumentOwner());
            foreach (string textureSlot in SlotNames)
            {
                var texFilePath = (string)GetValue(textureSlot + TexturePathProperty);
                string? embeddedFile = fileFinderSession.FindEmbeddedFile(texFilePath);
                if (!string.IsNullOrEmpty(embeddedFile))
                {
                    files.Add(embeddedFile);
                }
            }
            return files;
        }
    }

    public override MatchDataResult MatchData(RenderContent oldContent)
    {
        if (oldContent is RenderMaterial oldMaterial)
        {
            global::Rhino.DocObjects.Material simulatedMaterial = oldMaterial.GetSimulatedMaterial();
            simulatedMaterial.Name = oldContent.Name;
            Name = oldContent.Name;
            NativeMaterialParser materialParser = RenderMaterialDependencies.Instance.NativeMaterialParser;
            IFileFinderSession fileFinderSession = RenderMaterialDependencies.Instance.FileFinderSessionFactory.CreateSession(this.GetDocumentOwner());
            materialParser.UpdateRenderMaterial(simulatedMaterial, this, fileFinderSession);
            return MatchDataResult.Some;
        }
        return base.MatchData(oldContent);
    }

    private EltadorRenderMaterialTextureSlot GetTexture(string slotName)
    {
        var size = (Vector2d)GetValue(slotName + TextureSizeProperty);
        var rotation = (double)GetValue(slotName + TextureRotationProperty);
        var useExplicitTransformation = (bool)GetValue(slotName + TextureUseExplicitTransformationProperty);
        dmat3 transform = useExplicitTransformation
            ? TextureTransformationHelper.GetTransformationDouble(size.X, size.Y, rotation)
            : dmat3.Identity;
        return new Slot
        {
            FilePath = (string)GetValue(slotName + TexturePathProperty),
            Brightness = (double)GetValue(slotName + TextureBrightnessProperty),
            IsInverted = (bool)GetValue(slotName + TextureIsInvertedProperty),
            UseExplicitTransformation = useExplicitTransformation,
            Transform = transform
        };
    }

    private void SetTexture(string slotName, Slot? slot)
    {
        Vector2d? size = null;
        double? rotation = null;
        if (slot is not null)
        {
            DecomposedTransformation decomposed = TextureTransformationHelper.DecomposeTransformation(slot.Transform);
            size = new Vector2d(decomposed.Width, decomposed.Height);
            rotation = decomposed.RotationAngle;
        }
        SetValue(slotName + TexturePathProperty, slot?.FilePath);
        SetValue(slotName + TextureBrightnessProperty, slot?.Brightness);
        SetValue(slotName + TextureIsInvertedProperty, slot?.IsInverted);
        SetValue(slotName + TextureUseExplicitTransformationProperty, slot?.UseExplicitTransformation);
        SetValue(slotName + TextureSizeProperty, size);
        SetValue(slotName + TextureRotationProperty, rotation);
    }

    private object GetValue(string fieldName) => FieldDefinitions[fieldName].GetValue(this);

    private void SetValue(string fieldName, object? val) => FieldDefinitions[fieldName].SetValue(this, val);
        
    // this is called whenever the EltadorRenderMaterial is to be turned into a Rhino.DocObjects.Material - 
    // we create a PhysicallyBasedMaterial that contains all the data the EltadorRenderMaterial would contain
    public override void SimulateMaterial(ref global::Rhino.DocObjects.Material simulatedMaterial, RenderTexture.TextureGeneration textureGeneration)
    {
        PhysicallyBasedMaterial material = RenderMaterialDependencies.Instance.EltadorRenderMaterialParser.ParseToPhysicallyBased(this);
            
        material.SimulateMaterial(ref simulatedMaterial, textureGeneration);
    }

    public bool IsTransparent() => Opacity < 1.0;

    public bool IsEmissive() => EmissiveStrength > 0.0 && EmissiveColor.ToDvec3() != dvec3.Zero;
        
    protected override uint CalculateRenderHash2(CrcRenderHashFlags flags, string[] excludeParameterNames)
    {
        // for some reason, GetHashCode() is called after Dispose() so we account for this here
        return base.CalculateRenderHash2(flags, excludeParameterNames) ^ (uint)(Name?.GetHashCode() ?? 0);
    }
}

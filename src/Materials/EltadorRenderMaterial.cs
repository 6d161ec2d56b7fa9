/*
 * Defines a host render material whose settings live as named fields on the instance, each
 * described by a static field definition that carries a name and a default. The static constructor
 * uses reflection to collect every static definition. It then adds seven texture definitions for
 * each of the four slots and indexes them all by name; both instance constructors register every
 * indexed definition on the new material. Typed properties read and write through those
 * definitions, and texture slots are built from, and split back into, their seven fields. Copying
 * from another material, listing files to embed and producing a preview material all go through
 * services from RenderMaterialDependencies.Instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Eltador.Cad.Materials;
using Eltador.Localization;
using Eltador.Materials;
using Eltador.Materials.Textures;
using Eltador.Rhino.Plugin.DependencyInjection;
using GlmSharp;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Render.Fields;
using Material = Rhino.DocObjects.Material;

namespace Eltador.Rhino.Plugin.Materials
{
    [Guid(TypeIdentifier)]
    public class EltadorRenderMaterial : RenderMaterial
    {
        //Don't change this value - it must always correspond to UUID in Eltador Serialization!
        private const string TypeIdentifier = "a040e9d1-853f-435f-bfb8-5cc4fd88c617";
        public override string TypeName => "Eltador";
        public override string TypeDescription => Localization.Rhino.RenderMaterial_HelpText;

        private const string DiffuseSlotName = "Diffuse";
        private const string TransparencySlotName = "Transparency";
        private const string BumpSlotName = "Bump";
        private const string RoughnessSlotName = "Roughness";
        /// <summary>
        /// This order fixes the order in which slot definitions are added in the static constructor
        /// and the order of paths returned by FilesToEmbed.
        /// </summary>
        private static readonly string[] SlotNames = { DiffuseSlotName, TransparencySlotName, BumpSlotName, RoughnessSlotName };

        /// <summary>
        /// These suffixes are appended to a slot name to form a field name; for example, Diffuse
        /// plus TexturePath gives DiffuseTexturePath.
        /// </summary>
        private const string TexturePathProperty = "TexturePath";
        private const string TextureBrightnessProperty = "TextureBrightness";
        private const string TextureIsInvertedProperty = "TextureIsInverted";
        private const string TextureUseExplicitTransformationProperty = "TextureUseExplicitTransformation";
        private const string TextureSizeProperty = "TextureSize";
        private const string TextureRotationProperty = "TextureRotation";
        private const string TextureWorldCoordinateSystemType = "TextureWorldCoordinateSystemType";

        #region Legacy fields definitions
        /// <summary>
        /// Both material type fields start as Default, which both encodings store as 0. Internal
        /// static fields count as non-public to reflection, so the static constructor collects
        /// these two as well.
        /// </summary>
        internal static readonly RenderMaterialFieldDefinition<int> MaterialTypeDefinitionV4 = new RenderMaterialFieldDefinition<int>("MaterialType", SerializeMaterialTypeV4(MaterialType.Default));
        internal static readonly RenderMaterialFieldDefinition<int> MaterialTypeDefinitionV5 = new RenderMaterialFieldDefinition<int>("MaterialTypeV5", SerializeMaterialType(MaterialType.Default));

        // Start - Note [PBR-Defaults]
        private static readonly RenderMaterialFieldDefinition<Color> DiffuseColorDefinition = new RenderMaterialFieldDefinition<Color>("DiffuseColor", MaterialConstants.AlbedoColorFallback.ToSolidDrawingColor());
        private static readonly RenderMaterialFieldDefinition<double> ImageFadeDefinition = new RenderMaterialFieldDefinition<double>("ImageFade", 1);
        private static readonly RenderMaterialFieldDefinition<Color> TintColorDefinition = new RenderMaterialFieldDefinition<Color>("TintColor", MaterialConstants.TintColorFallback.ToSolidDrawingColor());
        private static readonly RenderMaterialFieldDefinition<double> EmissiveStrengthDefinition = new RenderMaterialFieldDefinition<double>("EmissiveStrength", 0);
        private static readonly RenderMaterialFieldDefinition<Color> EmissiveColorDefinition = new RenderMaterialFieldDefinition<Color>("EmissiveColor", MaterialConstants.EmissiveColorFallback.ToSolidDrawingColor());
        private static readonly RenderMaterialFieldDefinition<double> OpacityDefinition = new RenderMaterialFieldDefinition<double>("Opacity", 1);
        private static readonly RenderMaterialFieldDefinition<double> IndexOfRefractionDefinition = new RenderMaterialFieldDefinition<double>("IndexOfRefraction", 1.5);
        private static readonly RenderMaterialFieldDefinition<bool> IsSolidGlassDefinition = new RenderMaterialFieldDefinition<bool>("IsSolidGlass", false);
        private static readonly RenderMaterialFieldDefinition<double> BumpAmountDefinition = new RenderMaterialFieldDefinition<double>("BumpAmount", 3);
        private static readonly RenderMaterialFieldDefinition<double> NormalMapIntensityDefinition = new RenderMaterialFieldDefinition<double>("NormalMapIntensity", 1);
        /// <summary>
        /// The bump map type is stored as a double, and BumpMapType casts through int in both
        /// directions, so enum value 2 is kept as 2.0.
        /// </summary>
        private static readonly RenderMaterialFieldDefinition<double> BumpMapTypeDefinition = new RenderMaterialFieldDefinition<double>("BumpMapType", 0);
        /// <summary>
        /// This field reuses the slot name, so it is called Roughness; the roughness slot's fields
        /// all carry a suffix, such as RoughnessTexturePath, so the names do not collide.
        /// </summary>
        private static readonly RenderMaterialFieldDefinition<double> RoughnessDefinition = new RenderMaterialFieldDefinition<double>(RoughnessSlotName, 0.9);
        private static readonly RenderMaterialFieldDefinition<double> MetallicDefinition = new RenderMaterialFieldDefinition<double>("Metallic", 0);
        private static readonly RenderMaterialFieldDefinition<double> SpecularDefinition = new RenderMaterialFieldDefinition<double>("Specular", 0.5);

        private static readonly RenderMaterialFieldDefinition<Color> WaterColorDefinition = new RenderMaterialFieldDefinition<Color>("WaterColor", Color.White);
        private static readonly RenderMaterialFieldDefinition<bool> WaterOverrideWindSettingsDefinition = new RenderMaterialFieldDefinition<bool>("WaterOverrideWindSettings", false);
        /// <summary>
        /// The wind direction is stored as two separate doubles, taken from the x and y components
        /// of the fallback vector.
        /// </summary>
        private static readonly RenderMaterialFieldDefinition<double> WaterWindDirectionXDefinition = new RenderMaterialFieldDefinition<double>("WaterWindDirectionX", MaterialConstants.WindDirectionFallback.x);
        private static readonly RenderMaterialFieldDefinition<double> WaterWindDirectionYDefinition = new RenderMaterialFieldDefinition<double>("WaterWindDirectionY", MaterialConstants.WindDirectionFallback.y);
        private static readonly RenderMaterialFieldDefinition<double> WaterWaveHeightDefinition = new RenderMaterialFieldDefinition<double>("WaterWaveHeight", MaterialKeywordConstants.WaterMaterial.WaveHeight);
        private static readonly RenderMaterialFieldDefinition<double> WaterWaveScaleDefinition = new RenderMaterialFieldDefinition<double>("WaterWaveScale", MaterialKeywordConstants.WaterMaterial.WaveScale);
        private static readonly RenderMaterialFieldDefinition<double> CausticsIntensityDefinition = new RenderMaterialFieldDefinition<double>("WaterCausticsIntensity", MaterialKeywordConstants.WaterMaterial.CausticsIntensity);

        private static readonly RenderMaterialFieldDefinition<double> GrassHeightDefinition = new RenderMaterialFieldDefinition<double>("GrassHeight", 0.3);
        private static readonly RenderMaterialFieldDefinition<double> GrassHeightVariationDefinition = new RenderMaterialFieldDefinition<double>("GrassHeightVariation", 0.3);
        private static readonly RenderMaterialFieldDefinition<string> VideoPathDefinition = new RenderMaterialFieldDefinition<string>("VideoPath", string.Empty);
        // End - Note [PBR-Defaults]

        private static readonly Dictionary<string, RenderMaterialFieldDefinition> FieldDefinitions;
        /// <summary>
        /// C# runs all static field initializers before this body, so every definition above
        /// already exists when reflection reads it. Names must be unique: ToDictionary throws on a
        /// repeated Name, and an exception here makes the type unusable.
        /// </summary>
        static EltadorRenderMaterial()
        {
            // This keeps every static non-public field whose type derives from the non-generic
            // RenderMaterialFieldDefinition; FieldDefinitions and SlotNames fail that test.
            // GetValue(null) reads a static field.
            List<RenderMaterialFieldDefinition> fieldDefinitions = typeof(EltadorRenderMaterial)
                .GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                .Where(f => f.FieldType.IsSubclassOf(typeof(RenderMaterialFieldDefinition)))
                .Select(f => f.GetValue(null))
                .Cast<RenderMaterialFieldDefinition>()
                .ToList();

            // Each slot adds seven definitions, so the four slots add twenty-eight.
            foreach (var slotName in SlotNames)
                AddFieldDefinitionsForTextureSlot(fieldDefinitions, slotName);

            // The dictionary is keyed by Name. The GetValue and SetValue helpers index it
            // directly, so a name with no definition throws KeyNotFoundException.
            FieldDefinitions = fieldDefinitions.ToDictionary(f => f.Name, f => f);
        }

        /// <summary>
        /// With these defaults an untouched slot reads back through GetTexture with an empty path
        /// and an identity transform, because UseExplicitTransformation starts false and the stored
        /// size and rotation are then ignored.
        /// </summary>
        private static void AddFieldDefinitionsForTextureSlot(List<RenderMaterialFieldDefinition> fieldDefinitions, string slotName)
        {
            fieldDefinitions.Add(new RenderMaterialFieldDefinition<string>(slotName + TexturePathProperty, string.Empty));
            fieldDefinitions.Add(new RenderMaterialFieldDefinition<double>(slotName + TextureBrightnessProperty, 1));
            fieldDefinitions.Add(new RenderMaterialFieldDefinition<bool>(slotName + TextureIsInvertedProperty, false));
            fieldDefinitions.Add(new RenderMaterialFieldDefinition<bool>(slotName + TextureUseExplicitTransformationProperty, false));
            // The coordinate system is stored as an int; GetTexture unboxes the value straight to
            // the enum, and SetTexture casts it back to int.
            fieldDefinitions.Add(new RenderMaterialFieldDefinition<int>(slotName + TextureWorldCoordinateSystemType, (int)WorldCoordinateSystemType.Object));
            fieldDefinitions.Add(new RenderMaterialFieldDefinition<Vector2d>(slotName + TextureSizeProperty, new Vector2d(1, 1)));
            fieldDefinitions.Add(new RenderMaterialFieldDefinition<double>(slotName + TextureRotationProperty, 0));
        }
        #endregion

        #region API methods
        /// <summary>
        /// The version is held in a float field, and the int cast truncates it; for example, 5.0f
        /// gives 5.
        /// </summary>
        public int Version => (int)_versionField.Value;
        public const int CurrentVersion = 5;
        private const string VersionProperty = "Version";
        /// <summary>
        /// This holds the handle returned by Fields.Add, which Version reads and UpdateVersion
        /// writes without looking the field up by name.
        /// </summary>
        private readonly FloatField _versionField;

        /// <summary>
        /// This only changes the stored number and converts no field values; the material type is
        /// moved separately by UpgradeMaterialTypeV4ToV5.
        /// </summary>
        public void UpdateVersion()
        {
            _versionField.Value = CurrentVersion;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// A new material is stamped with CurrentVersion, and every definition is registered with
        /// its default.
        /// </summary>
        public EltadorRenderMaterial()
        {
            _versionField = Fields.Add(VersionProperty, (float)CurrentVersion);
            foreach (RenderMaterialFieldDefinition fieldDef in FieldDefinitions.Values)
            {
                fieldDef.AddWithDefaultValue(this);
            }
        }

        /// <summary>
        /// Copies the name and version number of another material and registers every definition
        /// with its default. It then overwrites each definition whose internal name matches a field
        /// of the source; source fields with no matching definition are skipped. The source must
        /// carry a Version field that can be cast to FloatField.
        /// </summary>
        public EltadorRenderMaterial(RenderMaterial renderMaterial)
        {
            Name = renderMaterial.Name;
            FloatField oldVersionField = (FloatField)renderMaterial.Fields.GetField(VersionProperty);
            // The source's version is kept rather than CurrentVersion, so a copied older material
            // still reports its older version.
            _versionField = Fields.Add(VersionProperty, oldVersionField.Value);
            // Defaults are registered first so that fields the source lacks still exist with their
            // default values.
            foreach (RenderMaterialFieldDefinition fieldDef in FieldDefinitions.Values)
            {
                fieldDef.AddWithDefaultValue(this);
            }

            foreach (Field field in renderMaterial.Fields)
            {
                // This does a linear search over all definitions, comparing InternalName with the
                // source field's name.
                RenderMaterialFieldDefinition fieldDefinition = FieldDefinitions
                    .Select(x => x.Value)
                    .FirstOrDefault(x => x.InternalName == field.Name);
                if (fieldDefinition == null)
                    continue;
                // Colour fields are handed over as System.Drawing colours through
                // SystemColorValue, which matches the Color-typed definitions; every other field
                // passes its boxed value.
                if (field is Color4fField color)
                {
                    fieldDefinition.SetValue(this, color.SystemColorValue);
                }
                else
                {
                    fieldDefinition.SetValue(this, field.ValueAsObject());
                }
            }
        }
        #endregion

        #region Properties
        public MaterialType MaterialType
        {
            get
            {
                // Only the V5 field is read here. A stored integer outside 0 to 7 makes
                // DeserializeMaterialType throw ArgumentOutOfRangeException.
                return DeserializeMaterialType(MaterialTypeDefinitionV5.GetTypedValue(this));
            }
            set
            {
                //Serialize into v5 and v4 for backwards compatibility
                int serializedV5 = SerializeMaterialType(value);
                MaterialTypeDefinitionV5.SetTypedValue(this, serializedV5);

                // Glass writes 7 to the V5 field but 0 to the V4 field, so code that reads only
                // V4 sees Default.
                int serializedV4 = SerializeMaterialTypeV4(value);
                MaterialTypeDefinitionV4.SetTypedValue(this, serializedV4);
            }
        }

        /// <summary>
        /// Each property below reads and writes its own definition on this instance, and the
        /// definition's default applies until a value is set.
        /// </summary>
        public Color DiffuseColor
        {
            get { return DiffuseColorDefinition.GetTypedValue(this); }
            set { DiffuseColorDefinition.SetTypedValue(this, value);}
        }

        public double ImageFade
        {
            get { return ImageFadeDefinition.GetTypedValue(this); }
            set { ImageFadeDefinition.SetTypedValue(this, value); }
        }

        public Color TintColor
        {
            get { return TintColorDefinition.GetTypedValue(this); }
            set { TintColorDefinition.SetTypedValue(this, value); }
        }

        public double EmissiveStrength
        {
            get { return EmissiveStrengthDefinition.GetTypedValue(this); }
            set { EmissiveStrengthDefinition.SetTypedValue(this, value); }
        }

        public Color EmissiveColor
        {
            get { return EmissiveColorDefinition.GetTypedValue(this); }
            set { EmissiveColorDefinition.SetTypedValue(this, value); }
        }

        public double Opacity
        {
            get { return OpacityDefinition.GetTypedValue(this); }
            set { OpacityDefinition.SetTypedValue(this, value); }
        }

        public double IndexOfRefraction
        {
            get { return IndexOfRefractionDefinition.GetTypedValue(this); }
            set { IndexOfRefractionDefinition.SetTypedValue(this, value); }
        }

        public bool IsSolidGlass
        {
            get { return IsSolidGlassDefinition.GetTypedValue(this); }
            set { IsSolidGlassDefinition.SetTypedValue(this, value); }
        }

        public double BumpAmount
        {
            get { return BumpAmountDefinition.GetTypedValue(this); }
            set { BumpAmountDefinition.SetTypedValue(this, value); }
        }

        public double NormalMapIntensity
        {
            get { return NormalMapIntensityDefinition.GetTypedValue(this); }
            set { NormalMapIntensityDefinition.SetTypedValue(this, value); }
        }

        public BumpMapKind BumpMapType
        {
            // The stored double is truncated by the int cast before it becomes the enum, so 1.0
            // gives 1. Integers that match no enum member still cast without an error.
            get { return (BumpMapKind)(int)BumpMapTypeDefinition.GetTypedValue(this); }
            set { BumpMapTypeDefinition.SetTypedValue(this, (int)value); }
        }

        public double Roughness
        {
            get { return RoughnessDefinition.GetTypedValue(this); }
            set { RoughnessDefinition.SetTypedValue(this, value); }
        }

        public double Metallic
        {
            get { return MetallicDefinition.GetTypedValue(this); }
            set { MetallicDefinition.SetTypedValue(this, value); }
        }

        public double Specular
        {
            get { return SpecularDefinition.GetTypedValue(this); }
            set { SpecularDefinition.SetTypedValue(this, value); }
        }

        public Color WaterColor
        {
            get { return WaterColorDefinition.GetTypedValue(this); }
            set { WaterColorDefinition.SetTypedValue(this, value); }
        }

        public bool WaterOverrideWindSettings
        {
            get { return WaterOverrideWindSettingsDefinition.GetTypedValue(this); }
            set { WaterOverrideWindSettingsDefinition.SetTypedValue(this, value); }
        }

        public double WaterWindDirectionX
        {
            get { return WaterWindDirectionXDefinition.GetTypedValue(this); }
            set { WaterWindDirectionXDefinition.SetTypedValue(this, value); }
        }

        public double WaterWindDirectionY
        {
            get { return WaterWindDirectionYDefinition.GetTypedValue(this); }
            set { WaterWindDirectionYDefinition.SetTypedValue(this, value); }
        }

        public double WaterWaveHeight
        {
            get { return WaterWaveHeightDefinition.GetTypedValue(this); }
            set { WaterWaveHeightDefinition.SetTypedValue(this, value); }
        }

        public double WaterWaveScale
        {
            get { return WaterWaveScaleDefinition.GetTypedValue(this); }
            set { WaterWaveScaleDefinition.SetTypedValue(this, value); }
        }

        public double WaterCausticsIntensity
        {
            get { return CausticsIntensityDefinition.GetTypedValue(this); }
            set { CausticsIntensityDefinition.SetTypedValue(this, value); }
        }

        public double GrassHeight
        {
            get { return GrassHeightDefinition.GetTypedValue(this); }
            set { GrassHeightDefinition.SetTypedValue(this, value); }
        }

        public double GrassHeightVariation
        {
            get { return GrassHeightVariationDefinition.GetTypedValue(this); }
            set { GrassHeightVariationDefinition.SetTypedValue(this, value); }
        }

        public string VideoPath
        {
            get { return VideoPathDefinition.GetTypedValue(this); }
            set { VideoPathDefinition.SetTypedValue(this, value); }
        }

        /// <summary>
        /// Each get builds a new slot object from the seven stored fields, so changing the returned
        /// object has no effect until it is assigned back through the setter.
        /// </summary>
        public EltadorRenderMaterialTextureSlot DiffuseTexture
        {
            get { return GetTexture(DiffuseSlotName); }
            set { SetTexture(DiffuseSlotName, value); }
        }

        public EltadorRenderMaterialTextureSlot TransparencyTexture
        {
            get { return GetTexture(TransparencySlotName); }
            set { SetTexture(TransparencySlotName, value); }
        }

        public EltadorRenderMaterialTextureSlot BumpTexture
        {
            get { return GetTexture(BumpSlotName); }
            set { SetTexture(BumpSlotName, value); }
        }

        public EltadorRenderMaterialTextureSlot RoughnessTexture
        {
            get { return GetTexture(RoughnessSlotName); }
            set { SetTexture(RoughnessSlotName, value); }
        }

        /// <summary>
        /// For each slot, a file finder session created for the owning document resolves the stored
        /// path, and slots for which the finder returns null or empty are left out. The result
        /// therefore holds at most four paths, in slot order, and lists a path twice when two slots
        /// share it.
        /// </summary>
        public override IEnumerable<string> FilesToEmbed
        {
            get
            {
                List<string> filePaths = new List<string>();
                var fileFinder =
                    RenderMaterialDependencies.Instance.FileFinderSessionFactory.CreateSession(
                        this.GetDocumentOwner());

                foreach (string slotName in SlotNames)
                {
                    // An unset slot holds an empty string, which is passed to the finder
                    // unchanged.
                    string filePath = (string)GetValue(slotName + TexturePathProperty);

                    var optionalFilePath = fileFinder.FindEmbeddedFile(filePath);

                    if(!string.IsNullOrEmpty(optionalFilePath))
                        filePaths.Add(optionalFilePath);
                }
                return filePaths;
            }
        }
        #endregion

        /// <summary>
        /// When the old content is a render material, this converts it through its simulated host
        /// material. It gives that material and this one the old content's name, then lets the
        /// native parser fill this material's fields using a file finder and the document's unit
        /// system, and reports Some. Any other content falls back to the base behaviour.
        /// </summary>
        public override MatchDataResult MatchData(RenderContent oldContent)
        {
            if (oldContent is RenderMaterial rm)
            {

                Material mat = rm.GetSimulatedMaterial();
                //Copy the name to the simulated Material
                mat.Name = oldContent.Name;
                Name = oldContent.Name;
                
                var nativeMaterialParser = RenderMaterialDependencies.Instance.NativeMaterialParser;
                // The old material's document is preferred, then the one this material is
                // associated with. The result is dereferenced for ModelUnitSystem, so one of the
                // two must be set.
                var document = rm.GetDocumentOwner() ?? DocumentAssoc;
                var fileFinderSession = RenderMaterialDependencies.Instance.FileFinderSessionFactory.CreateSession(document);
                nativeMaterialParser.UpdateRenderMaterial(mat, this, fileFinderSession, document.ModelUnitSystem);
                return MatchDataResult.Some;             
            }
            return base.MatchData(oldContent);
        }

        #region Helper methods
        private object GetValue(string fieldName)
        {
            // Indexing throws KeyNotFoundException for a name that no definition registered.
            return FieldDefinitions[fieldName].GetValue(this);
        }


        private void SetValue(string fieldName, object val)
        {
            FieldDefinitions[fieldName].SetValue(this, val);
        }

        /// <summary>
        /// Maps each material type to the fixed integer stored in the V5 field.
        /// DeserializeMaterialType reverses this mapping, so the two switches must stay in step; a
        /// value not listed throws.
        /// </summary>
        private static int SerializeMaterialType(MaterialType materialType)
        {
            switch (materialType)
            {
                case MaterialType.Default:
                    return 0;
                case MaterialType.Grass:
                    return 1;
                case MaterialType.Water:
                    return 2;
                case MaterialType.Foliage:
                    return 3;
                case MaterialType.Clearcoat:
                    return 4;
                case MaterialType.Carpet:
                    return 5;
                case MaterialType.SelfIlluminated:
                    return 6;
                case MaterialType.Glass:
                    return 7;
                default:
                    throw new ArgumentOutOfRangeException(nameof(materialType), materialType, null);
            }
        }

        /// <summary>
        /// This matches the V5 mapping for every type except Glass, so no value written by it
        /// ever reads back as Glass.
        /// </summary>
        private static int SerializeMaterialTypeV4(MaterialType materialType)
        {
            switch (materialType)
            {
                case MaterialType.Default:
                    return 0;
                case MaterialType.Grass:
                    return 1;
                case MaterialType.Water:
                    return 2;
                case MaterialType.Foliage:
                    return 3;
                case MaterialType.Clearcoat:
                    return 4;
                case MaterialType.Carpet:
                    return 5;
                case MaterialType.SelfIlluminated:
                    return 6;
                case MaterialType.Glass:
                    // Glass is stored as Default in the V4 field.
                    return 0;
                default:
                    throw new ArgumentOutOfRangeException(nameof(materialType), materialType, null);
            }
        }

        /// <summary>
        /// This is the inverse of SerializeMaterialType. It also decodes V4 numbers correctly,
        /// because 0 to 6 mean the same in both encodings.
        /// </summary>
        public static MaterialType DeserializeMaterialType(int materialType)
        {
            switch (materialType)
            {
                case 0:
                    return MaterialType.Default;
                case 1:
                    return MaterialType.Grass;
                case 2:
                    return MaterialType.Water;
                case 3:
                    return MaterialType.Foliage;
                case 4:
                    return MaterialType.Clearcoat;
                case 5:
                    return MaterialType.Carpet;
                case 6:
                    return MaterialType.SelfIlluminated;
                case 7:
                    return MaterialType.Glass;
                default:
                    throw new ArgumentOutOfRangeException(nameof(materialType), materialType, null);
            }
        }
        
        /// <summary>
        /// Copies the raw V4 integer into the V5 field unchanged and leaves the V4 field as it is.
        /// A Glass material upgraded this way becomes Default, since its V4 field holds 0.
        /// </summary>
        public void UpgradeMaterialTypeV4ToV5()
        {
            int materialTypeV4 = MaterialTypeDefinitionV4.GetTypedValue(this);

            MaterialTypeDefinitionV5.SetTypedValue(this, materialTypeV4);
        }

        /// <summary>
        /// The transform is rebuilt only when explicit transformation is on; otherwise the stored
        /// size and rotation are ignored. For example, size 2 by 2 with the flag off gives
        /// dmat3.Identity.
        /// </summary>
        private EltadorRenderMaterialTextureSlot GetTexture(string slotName)
        {
            var size = (Vector2d)GetValue(slotName + TextureSizeProperty);
            var rotation = (double)GetValue(slotName + TextureRotationProperty);
            var useExplicitTransformation = (bool)GetValue(slotName + TextureUseExplicitTransformationProperty);

            return new EltadorRenderMaterialTextureSlot()
            {
                FilePath = (string)GetValue(slotName + TexturePathProperty),
                Brightness = (double)GetValue(slotName + TextureBrightnessProperty),
                IsInverted = (bool)GetValue(slotName + TextureIsInvertedProperty),
                UseExplicitTransformation = useExplicitTransformation,
                WorldCoordinateSystemType = (WorldCoordinateSystemType)GetValue(slotName + TextureWorldCoordinateSystemType),
                Transform = useExplicitTransformation
                    ? TextureTransformationHelper.GetTransformationDouble(size.X, size.Y, rotation)
                    : dmat3.Identity
            };
        }

        /// <summary>
        /// Splits the slot's transform into width, height and rotation angle, then writes all seven
        /// fields. A null slot writes null to every field, leaving the definitions to handle it.
        /// </summary>
        private void SetTexture(string slotName, EltadorRenderMaterialTextureSlot slot)
        {
            // Note: Typing required to prevent unwanted auto-casting.
            Vector2d? size = null;
            double? rotation = null;
            int? worldCoordinateSystemType = null;

            if (slot != null)
            {
                // The transform is decomposed whatever UseExplicitTransformation says, so size and
                // rotation are stored even when GetTexture will ignore them.
                var decomposedTransformation = TextureTransformationHelper.DecomposeTransformation(slot.Transform);

                size = new Vector2d(
                    decomposedTransformation.Width,
                    decomposedTransformation.Height);
                rotation = decomposedTransformation.RotationAngle;
                worldCoordinateSystemType = (int)slot.WorldCoordinateSystemType;
            }

            SetValue(slotName + TexturePathProperty, slot?.FilePath);
            SetValue(slotName + TextureBrightnessProperty, slot?.Brightness);
            SetValue(slotName + TextureIsInvertedProperty, slot?.IsInverted);
            SetValue(slotName + TextureUseExplicitTransformationProperty, slot?.UseExplicitTransformation);
            // The int value written here matches the int type of this definition.
            SetValue(slotName + TextureWorldCoordinateSystemType, worldCoordinateSystemType);
            SetValue(slotName + TextureSizeProperty, size);
            SetValue(slotName + TextureRotationProperty, rotation);
        }

        /// <summary>
        /// The preview is produced by first parsing this material into a physically based one, then
        /// letting that material fill the host material with the same texture generation setting.
        /// </summary>
        public override void SimulateMaterial(ref Material simulatedMaterial, RenderTexture.TextureGeneration textureGeneration)
        {
            var material = RenderMaterialDependencies.Instance.EltadorRenderMaterialParser.ParseToPhysicallyBased(this);
            material.SimulateMaterial(ref simulatedMaterial, textureGeneration);
        }

        public bool IsTransparent()
        {
            // The test is strictly below 1, so the default opacity of 1 is opaque and 0.99 is
            // transparent.
            return Opacity < 1;
        }

        public bool IsEmissive()
        {
            // Both conditions are required: a strength of 2 with a colour that converts to the
            // zero vector is not emissive, and neither is a coloured material with strength 0.
            return EmissiveStrength > 0 && EmissiveColor.ToDvec3() != dvec3.Zero;
        }

        /// <summary>
        /// Mixing the name's hash into the base hash makes a rename change the render hash. A null
        /// name contributes 0, leaving the base hash unchanged.
        /// </summary>
        protected override uint CalculateRenderHash2(CrcRenderHashFlags flags, String[] excludeParameterNames)
        {
            return base.CalculateRenderHash2(flags, excludeParameterNames) ^
                   (uint)(this.Name?.GetHashCode() ?? 0);
        }

        #endregion Helper methods
    }
}

/*
 * Gathers seventeen host service implementations behind a single ICad object, so code that
 * receives an ICad can reach configuration, documents, views, materials and the rest through one
 * reference.
 */
using Eltador.Cad;
using Eltador.Cad.Assets;
using Eltador.Cad.CustomObjects;
using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;
using Eltador.Cad.Materials;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.SiteLocations;
using Eltador.Cad.Sounds;
using Eltador.Cad.Views;

namespace Eltador.Rhino.Plugin;

/// <summary>
/// Each constructor argument is stored unchanged in a matching get-only property. Nothing is
/// created, checked or replaced here, so a null argument stays null and the set of services is
/// fixed for the object's lifetime.
/// </summary>
public partial class RhinoCad(
	ICadConfiguration configuration,
	ICadLicense license,
	ICadEnvironment environment,
	ICadAssets assets,
	ICadSound sound,
	ICadUploadManagement uploadManagement,
	ICadSettings settings,
	ICadFeedbackDialog feedbackDialog,
	ICadAboutDialog aboutDialog,
	ICadRenderingSync renderingSync,
	ICadDocuments documents,
	ICadEmbeddedData embeddedData,
	ICadViews views,
	ICadStoredRenderings storedRenderings,
	ICadMaterials materials,
	ICadSiteLocations siteLocations,
	ICadCustomObjects customObjects) : ICad
{
	/// <summary>
	/// Dependencies arrive only through the primary constructor, so whatever builds this object
	/// decides which implementation each property exposes.
	/// </summary>
	public ICadConfiguration Configuration { get; } = configuration;
	public ICadLicense License { get; } = license;
	public ICadEnvironment Environment { get; } = environment;
	public ICadAssets Assets { get; } = assets;
	public ICadSound Sound { get; } = sound;
	public ICadUploadManagement UploadManagement { get; } = uploadManagement;
	public ICadSettings Settings { get; } = settings;
	public ICadFeedbackDialog FeedbackDialog { get; } = feedbackDialog;
	public ICadAboutDialog AboutDialog { get; } = aboutDialog;
	public ICadRenderingSync RenderingSync { get; } = renderingSync;
	public ICadDocuments Documents { get; } = documents;
	public ICadEmbeddedData EmbeddedData { get; } = embeddedData;
	public ICadViews Views { get; } = views;
	public ICadStoredRenderings StoredRenderings { get; } = storedRenderings;
	public ICadMaterials Materials { get; } = materials;
	public ICadSiteLocations SiteLocations { get; } = siteLocations;
	public ICadCustomObjects CustomObjects { get; } = customObjects;
}

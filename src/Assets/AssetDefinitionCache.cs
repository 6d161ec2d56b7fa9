/*
 * Keeps, for each open host document, a map from asset Guid to its placed block definition, so
 * placement can reuse a definition instead of building it again. The constructor subscribes to the
 * host's static document events. A new document starts with an empty map, an opened document is
 * scanned in full, and a closed one is dropped. Deleted instance definitions trigger
 * RefreshAssetDefinitionsCache. Lookups fill a missing document's map lazily, so documents that
 * raised no event are still handled.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Eltador.Threading;
using Rhino;
using Rhino.DocObjects.Tables;

namespace Eltador.Rhino.Plugin.Assets
{
    public partial class AssetDefinitionCache : IAssetDefinitionCache
    {
        private readonly ICadDispatcher _dispatcher;
        private readonly ILogger _logger;
        private Task _deleteTask;
        /// <summary>
        /// The outer key is the document's RuntimeSerialNumber and the inner key is the asset id.
        /// </summary>
        internal Dictionary<uint, Dictionary<Guid, RhinoAssetDefinition>> AssetDefinitions { get; } =
            new Dictionary<uint, Dictionary<Guid, RhinoAssetDefinition>>();

        public AssetDefinitionCache(ICadDispatcher dispatcher, ILogger logger)
        {
            _dispatcher = dispatcher;
            _logger = logger;
            RhinoDoc.EndOpenDocument += OnEndOpenDocument;
            RhinoDoc.NewDocument += OnNewDocument;
            RhinoDoc.CloseDocument += OnCloseDocument;
            RhinoDoc.InstanceDefinitionTableEvent += OnDefinitionDeleted;
        }

        private void OnDefinitionDeleted(object sender, InstanceDefinitionTableEventArgs e)
        {
            // Only deletions trigger a refresh; added, modified and all other table events are
            // ignored.
            if(e.EventType == InstanceDefinitionTableEventType.Deleted)
                RefreshAssetDefinitionsCache(e.Document);
        }

        private void OnNewDocument(object sender, DocumentEventArgs e)
        {
            // A brand-new document has no asset definitions to scan, so an empty map is stored,
            // replacing any earlier entry under that serial number.
            AssetDefinitions[e.Document.RuntimeSerialNumber] = new Dictionary<Guid, RhinoAssetDefinition>();
        }

        private void OnEndOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            // A full scan replaces whatever map was stored for this serial number, including an
            // empty one left by OnNewDocument.
            CacheAssetDefinitions(e.Document);
        }

        private void OnCloseDocument(object sender, DocumentEventArgs e)
        {
            // Remove does nothing when the document was never cached.
            AssetDefinitions.Remove(e.Document.RuntimeSerialNumber);
        }

        public RhinoAssetDefinition GetRhinoAssetDefinition(RhinoDoc rhinoDoc, Eltador.Cad.Assets.PlaceableAsset asset)
        {
            var definitions = GetCache(rhinoDoc);
            // On a miss the definition is created in the document and stored under its own
            // AssetId, so a later lookup with that id reuses it.
            if (!definitions.TryGetValue(asset.Id, out var definition))
            {
                definition = EltadorAssetManager.CreateAssetDefinition(rhinoDoc, asset);
                definitions[definition.AssetId] = definition;
            }

            return definition;
        }

        /// <summary>
        /// A run of deletions, such as a purge, leads to one rescan of the document once the
        /// current work on the dispatcher is done.
        /// </summary>
        private void RefreshAssetDefinitionsCache(RhinoDoc document)
        {
            if (_deleteTask is { IsCompleted: false })
            {
                return;
            }

            _deleteTask = _dispatcher.InvokeAsync(() => CacheAssetDefinitions(document));
        }

        private void CacheAssetDefinitions(RhinoDoc document)
        {
            var definitions = EltadorAssetManager.GetAllAssetDefinitions(document);
            AssetDefinitions[document.RuntimeSerialNumber] = definitions;
        }

        private Dictionary<Guid, RhinoAssetDefinition> GetCache(RhinoDoc document)
        {
            // A document first seen here gets a full scan, and the fresh map is then read back
            // from the dictionary.
            if (!AssetDefinitions.TryGetValue(document.RuntimeSerialNumber, out var definitions))
            {
                CacheAssetDefinitions(document);
                definitions = AssetDefinitions[document.RuntimeSerialNumber];
            }

            return definitions;
        }
    }
}

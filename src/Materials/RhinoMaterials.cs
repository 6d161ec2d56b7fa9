/*
 * Mirrors the Eltador render materials of each open Rhino document as RhinoMaterial wrappers,
 * keyed by document and by material id. Document open and close events build and drop each
 * document's map and name cache. Static RenderContent events are filtered down to Eltador
 * materials, and their adds, changes and deletes are recorded into the transaction returned by
 * GetTransaction. ProcessTransaction later applies such a batch to the maps and queues
 * MaterialAdded, MaterialChanged and MaterialRemoved events on _eventQueue. Public queries and
 * imports run through _dispatcher and verify the document before touching the maps.
 */
using Eltador.Async;
using Eltador.Menu;
using Eltador.Reporting;
using Eltador.Reporting.DataCollection;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Localization;
using Eltador.Rhino.Plugin.DependencyInjection;
using Eltador.Rhino.Plugin.RenderingSync;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eltador.Cad.Documents;
using Eltador.Cad.Materials;
using Eltador.Threading;
using Eltador.Cad.Threading;
using Eltador.Cad.Utilities.Imaging;
using Rhino;
using Rhino.Commands;
using Rhino.Render;

namespace Eltador.Rhino.Plugin.Materials
{
    public partial class RhinoMaterials : Disposable, ICadMaterials
    {
        private readonly IRhinoMaterialFactory _rhinoMaterialFactory;
        private readonly CadMaterialParser _cadMaterialParser;
        private readonly ICadDispatcher _dispatcher;
        private readonly ISynchronizedEventQueue _eventQueue;
        private readonly IEltadorRenderMaterialNameCache _nameCache;
        private readonly ILogger _logger;
        private readonly IRhinoDocuments _documents;

        /// <summary>
        /// Guards AddEventBindings and RemoveEventBindings, so the static handlers are attached at
        /// most once and detached only if they were attached.
        /// </summary>
        private bool _eventsAreBound;
        private RhinoTransactionPart<EltadorRenderMaterial> _currentTransaction;
        /// <summary>
        /// Holds one map per open document, from material id to wrapper. OnDocumentOpening fills
        /// it, OnDocumentClosing removes it, and ProcessTransaction and CreateMaterial update it.
        /// Lookups index it directly, so a document missing from it throws KeyNotFoundException.
        /// </summary>
        private Dictionary<ICadDocument, Dictionary<Guid, RhinoMaterial>> _allMaterials = new Dictionary<ICadDocument, Dictionary<Guid, RhinoMaterial>>();

        public RhinoMaterials(IRhinoMaterialFactory rhinoMaterialFactory, CadMaterialParser cadMaterialParser, ICadDispatcher dispatcher, IRhinoDocuments documents, ISynchronizedEventQueue eventQueue, IEltadorRenderMaterialNameCache nameCache, ILogger logger)
        {
            _rhinoMaterialFactory = rhinoMaterialFactory;
            _cadMaterialParser = cadMaterialParser;
            _dispatcher = dispatcher;
            _eventQueue = eventQueue;
            _nameCache = nameCache;
            _logger = logger;
            _documents = documents;

            // The content events are static on RenderContent and fire for every document, so the
            // handlers sort them by document themselves.
            AddEventBindings();
            RhinoDoc.BeginOpenDocument += OnBeginOpenDocument;

            documents.DocumentOpening += OnDocumentOpening;
            documents.DocumentClosing += OnDocumentClosing;
        }

        protected override void Dispose(bool disposing)
        {
            // Because the RenderContent and document events are static or outlive this instance,
            // they keep it reachable and keep calling it while bound; unbinding here stops that.
            RemoveEventBindings();
            RhinoDoc.BeginOpenDocument -= OnBeginOpenDocument;
            _documents.DocumentOpening -= OnDocumentOpening;
            _documents.DocumentClosing -= OnDocumentClosing;
        }

        private void AddEventBindings()
        {
            if (_eventsAreBound)
            {
                return;
            }

            _eventsAreBound = true;

            RenderContent.ContentAdded += OnContentAdded;
            RenderContent.ContentChanged += OnContentChanged;
            RenderContent.ContentDeleted += OnContentDeleted;
            RenderContent.ContentUpdatePreview += OnContentUpdatePreview;
        }

        private void RemoveEventBindings()
        {
            if (!_eventsAreBound)
            {
                return;
            }

            _eventsAreBound = false;

            RenderContent.ContentAdded -= OnContentAdded;
            RenderContent.ContentChanged -= OnContentChanged;
            RenderContent.ContentDeleted -= OnContentDeleted;
            RenderContent.ContentUpdatePreview -= OnContentUpdatePreview;
        }

        /// <summary>
        /// Applies one batch of recorded changes in three passes: additions, then modifications,
        /// then deletions. Each pass queues its events on _eventQueue instead of raising them
        /// directly.
        /// </summary>
        private void ProcessTransaction(RhinoTransactionPart<EltadorRenderMaterial> transaction)
        {
            foreach (var eltadorRenderMaterial in transaction.Added.Values)
            {
                // Not readded if it was already there (see the comment in AddEltadorRenderMaterial)
                if (!TryGetMaterial(eltadorRenderMaterial, out var rhinoMaterial, out var rhinoDocument))
                {
                    // TryGetMaterial fills rhinoDocument even when it returns false, so the new
                    // wrapper lands in the owning document's map. A material whose document is not
                    // open throws DocumentClosedException instead.
                    rhinoMaterial = _rhinoMaterialFactory.CreateCadMaterial(rhinoDocument, eltadorRenderMaterial);
                    _allMaterials[rhinoDocument][eltadorRenderMaterial.Id] = rhinoMaterial;
                }

                // The added event is raised whether the wrapper is new or was already registered,
                // for example by CreateMaterial during an import.
                var eventArgs = new MaterialAddedEventArgs { Material = rhinoMaterial };
                _eventQueue.Invoke(MaterialAdded, this, eventArgs);
            }

            foreach (var modifiedMaterial in transaction.Modified.Values)
            {
                // Modifications for ids that are not tracked are skipped, and no event is raised
                // for them.
                if (TryGetMaterial(modifiedMaterial, out var existingRhinoMaterial, out var _))
                {
                    existingRhinoMaterial.Update(modifiedMaterial);
                    var eventArgs = new MaterialChangedEventArgs { Material = existingRhinoMaterial };
                    _eventQueue.Invoke(MaterialChanged, this, eventArgs);
                }
            }

            foreach (var deleted in transaction.Deleted)
            {
                // A deleted id carries no owning document, so every document's map is searched.
                // The first match is removed and the search stops; an id found nowhere is dropped
                // silently.
                foreach (var (key, value) in _allMaterials)
                {
                    if (value.TryGetValue(deleted, out var material))
                    {
                        // Only the inner map changes, and the loop breaks right after, so the
                        // enumeration of _allMaterials is left undisturbed.
                        _allMaterials[key].Remove(deleted);
                        var eventArgs = new MaterialRemovedEventArgs { Material = material };
                        _eventQueue.Invoke(MaterialRemoved, this, eventArgs);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The first change after a processed batch opens a new transaction and schedules its
        /// processing once on the dispatcher, so all changes recorded until then form one batch.
        /// </summary>
        private RhinoTransactionPart<EltadorRenderMaterial> GetTransaction()
        {
            if (_currentTransaction == null)
            {
                _currentTransaction = new RhinoTransactionPart<EltadorRenderMaterial>();
                // Staged from the thread pool, because on the UI thread the dispatcher would run the
                // work at once, before the change that opened the transaction is recorded.
                Task.Run(() => _dispatcher.InvokeAsync(() =>
                {
                    var transaction = _currentTransaction;
                    _currentTransaction = null;
                    ProcessTransaction(transaction);
                }, DispatchSource.Logic));
            }

            return _currentTransaction;
        }

        public bool AreMaterialEventsSupported => true;
        public TextureTransformationUnit TextureTransformationUnit => TextureTransformationUnit.Inches;

        public Task<ICadMaterial[]> GetAllMaterialsAsync(ICadDocument document)
        {
            return _dispatcher.InvokeAsync(() =>
            {
                // The returned array is a snapshot, so later additions or removals do not change
                // it.
                var rhinoDocument = GetVerifiedDocument(document);
                return _allMaterials[rhinoDocument].Values.ToArray<ICadMaterial>();
            });
        }

        public Task<(ICadMaterial, MaterialImportResult result)> ImportMaterialAsync(ICadDocument document, string name, Material material)
        {
            return _dispatcher.InvokeAndFlushAsync(_eventQueue, () =>
            {
                var rhinoDocument = GetVerifiedDocument(document);

                var rhinoRenderDocument = rhinoDocument.Document;
                // Eltador materials nested inside double-sided materials are not top-level, so
                // they are collected separately and matched by name as well.
                var renderMaterials = rhinoRenderDocument
                    .RenderMaterials
                    .Where(r => r.TypeId == ContentUuids.DoubleSidedMaterialType)
                    .SelectMany(r => r.GetChildren<EltadorRenderMaterial>())
                    .ToList();

                // Top-level materials come first, so a top-level match wins over a nested one with
                // the same name. Names match ignoring case, so "steel" finds "Steel".
                var existingMaterial = rhinoRenderDocument.RenderMaterials
                    .Concat(renderMaterials)
                    .FirstOrDefault(r => name.Equals(r.Name, StringComparison.OrdinalIgnoreCase));

                // A Eltador match is updated in place and reported as Replaced. No match creates
                // a new material, reported as New. A match of any other material type, such as a
                // stock Rhino material with that name, throws ArgumentException.
                switch (existingMaterial)
                {
                    case EltadorRenderMaterial eltadorRenderMaterial:
                    {
                        var cadMaterial = UpdateMaterial(rhinoDocument, material, eltadorRenderMaterial);
                        return (cadMaterial, MaterialImportResult.Replaced);
                    }
                    case null:
                    {
                        var cadMaterial = CreateMaterial(rhinoDocument, material, name);
                        return (cadMaterial, MaterialImportResult.New);
                    }
                    default:
                        throw new ArgumentException($"Material with name {name} already exists.");
                }
            });
        }

        private ICadMaterial UpdateMaterial(RhinoDocument rhinoDocument, Material material,
            EltadorRenderMaterial eltadorRenderMaterial)
        {
            // The undo step is named after the incoming material's Name, whereas CreateMaterial
            // uses the requested name.
            var undoName = string.Format(Localization.Rhino.MaterialEditor_Import_UndoStep_Name, material.Name);
            RhinoUndo.ExecuteMaterialModificationWithUndo(rhinoDocument.Document, eltadorRenderMaterial, undoName, () =>
            {
                _cadMaterialParser.UpdateRenderMaterial(eltadorRenderMaterial, material);
            });

            // Expects the material to be tracked already for this document, and returns the
            // existing wrapper instead of creating a new one.
            var cadMaterial = _allMaterials[rhinoDocument][eltadorRenderMaterial.Id];
            return cadMaterial;
        }

        private ICadMaterial CreateMaterial(RhinoDocument rhinoDocument, Material material, string name)
        {
            var undoName = string.Format(Localization.Rhino.MaterialEditor_Import_UndoStep_Name, name);
            var newRenderMaterial = RhinoUndo.CreateMaterialWithUndo(rhinoDocument.Document, undoName, newMaterial =>
            {
                newMaterial.Name = name;
                _cadMaterialParser.UpdateRenderMaterial(newMaterial, material);
            });

            // The wrapper is registered right away so the caller gets it. When the matching
            // content-added change is later processed, TryGetMaterial finds this entry and
            // ProcessTransaction does not create a second wrapper.
            var cadMaterial = _rhinoMaterialFactory.CreateCadMaterial(rhinoDocument, newRenderMaterial);
            _allMaterials[rhinoDocument][newRenderMaterial.Id] = cadMaterial;
            return cadMaterial;
        }

        /// <summary>
        /// Returns true only when the owning document is open and has a tracked wrapper for the
        /// material's id. It returns false, with rhinoDocument still set, when the document is open
        /// but the id is unknown.
        /// </summary>
        private bool TryGetMaterial(RenderMaterial renderMaterial, out RhinoMaterial rhinoMaterial, out RhinoDocument rhinoDocument)
        {
            var owningRhinoDoc = renderMaterial.GetDocumentOwner();
            rhinoMaterial = null;

            if (!_documents.TryGetDocument(owningRhinoDoc, out rhinoDocument))
            {
                // We have a wrapper in case somebody needs more information about the closed document (i.e., filepath).
                // However, we want to update the filepath while the document is still open; otherwise we have no way of
                // accessing this path while the document is already closing.
                var rhinoDocumentHack = new RhinoDocument(owningRhinoDoc);
                rhinoDocumentHack.UpdateFilepath();
                rhinoDocumentHack.Close();
                // Callers such as ProcessTransaction get this exception, not a false result, for
                // materials whose document is not open.
                throw new DocumentClosedException(rhinoDocumentHack);
            }

            // Both lookups must succeed, so an open document that is absent from _allMaterials
            // also yields false.
            if (_allMaterials.TryGetValue(rhinoDocument, out var materials) && materials.TryGetValue(renderMaterial.Id, out var rhinoMat))
            {
                rhinoMaterial = rhinoMat;
                return true;
            }

            return false;
        }

        #region Name validation
        public Task<string> SanitizeMaterialNameAsync(string materialName)
        {
            return Task.FromResult(SanitizeMaterialName(materialName));
        }

        private string SanitizeMaterialName(string materialName)
        {
            const int maxMaterialNameLength = 288;
            // Names longer than 288 characters are cut to their first 288; for example, a
            // 300-character name loses its last 12. Shorter names come back unchanged, and a null
            // name throws NullReferenceException.
            var length = Math.Min(materialName.Length, maxMaterialNameLength);
            return materialName.Substring(0, length);
        }

        public Task<MaterialNameValidationResult> ValidateMaterialNameAsync(ICadDocument document, string materialName)
        {
            return _dispatcher.InvokeAsync(() =>
            {
                var rhinoDocument = GetVerifiedDocument(document);
                return ValidateMaterialName(rhinoDocument.Document, materialName);
            });
        }

        private MaterialNameValidationResult ValidateMaterialName(RhinoDoc rhinoDoc, string materialName)
        {
            // Reads every document material's RenderMaterial before counting. The value is
            // discarded, so the read matters only for its effect on the render material list
            // counted below.
            InitializeRendererMaterials(rhinoDoc);

            // Counts case-insensitive matches: "Red" with "red" and "RED" present gives 2. The
            // name is always reported valid, and the duplicate count is left for the caller to
            // weigh.
            var numberOfNameDuplicates = rhinoDoc.RenderMaterials.Count(m =>
                materialName.Equals(m.Name, StringComparison.OrdinalIgnoreCase));

            return new MaterialNameValidationResult
            {
                IsNameValid = true,
                NumberOfNameDuplicates = numberOfNameDuplicates
            };
        }

        private static void InitializeRendererMaterials(RhinoDoc rhinoDoc)
        {
            foreach (var material in rhinoDoc.Materials)
            {
                _ = material.RenderMaterial;
            }
        }
        #endregion

        #region MaterialAPI
        public Task<ICadMaterial[]> GetAppearanceGroupAsync(ICadMaterial material)
        {
            // Eltador tries to cache/group materials which are considered the same. This can happen when subelements like
            // faces or materials share a Rhino material. In Rhino, each object has its own material (RenderMaterial) despite
            // it looking like the same material. Multiple materials can refer to the same Rhino material and DisplayAttributes
            // (i.e., the Rhino.DocObjects.Material)

            // If you implement this method, there are additional tests that start appearing (i.e. the subelement appearance properties
            // get actually tested and the materials used by these subelements get compared).
            return Task.FromResult(new[] { material });
        }

        public Task SelectMaterialAsync(ICadMaterial material)
        {
            return Task.FromResult(0);
        }

        public event EventHandler<MaterialAddedEventArgs> MaterialAdded;
        public event EventHandler<MaterialRemovedEventArgs> MaterialRemoved;
        public event EventHandler<MaterialChangedEventArgs> MaterialChanged;
        public event EventHandler<SelectedMaterialChangedEventArgs> SelectedMaterialChanged;

        public event EventHandler<MaterialEditorOpenEventArgs> OpenMaterialEditorRequested;
        public event EventHandler<AsyncEventArgs> OpenMaterialLibraryRequested;
        public async Task RequestOpenMaterialLibraryAsync()
        {
            await OpenMaterialLibraryRequested.InvokeAsync(this, new AsyncEventArgs());
        }

        public async Task RequestOpenMaterialEditorAsync()
        {
            await OpenMaterialEditorRequested.InvokeAsync(this, new MaterialEditorOpenEventArgs());
        }
        #endregion

        #region Documents
        private void OnDocumentOpening(object sender, DocumentOpeningEventArgs e)
        {
            // The cast throws if the document is not a RhinoDocument. The map holds every
            // top-level Eltador material plus the Eltador children of any document material.
            // ToDictionary throws ArgumentException if one id appears twice.
            var rhinoDocument = (RhinoDocument)e.Document;
            // Bound again after OnBeginOpenDocument unbound them while the file was read.
            AddEventBindings();
            _allMaterials[rhinoDocument] = rhinoDocument.Document.RenderMaterials
                .SelectMany(x => GetMaterialDocumentPairs(x, rhinoDocument))
                .ToDictionary(x => x.guid, x => x.material);
            _nameCache.Load(rhinoDocument.Document);
        }

        private void OnDocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            var rhinoDocument = (RhinoDocument)e.Document;
            _allMaterials.Remove(rhinoDocument);
            _nameCache.Clear(rhinoDocument.Document);
        }

        /// <summary>
        /// A top-level Eltador material yields itself, and any material yields its Eltador
        /// children. For example, a double-sided material with two Eltador sides yields two pairs
        /// and none for itself.
        /// </summary>
        private IEnumerable<(Guid guid, RhinoMaterial material)> GetMaterialDocumentPairs(RenderMaterial documentRenderMaterial, RhinoDocument rhinoDocument)
        {
            if (documentRenderMaterial is EltadorRenderMaterial eltadorRenderMaterial
                && documentRenderMaterial.TopLevel)
            {
                yield return EltadorMaterialDocumentPair(eltadorRenderMaterial, rhinoDocument);
            }

            foreach (var child in documentRenderMaterial.GetChildren<EltadorRenderMaterial>())
            {
                yield return EltadorMaterialDocumentPair(child, rhinoDocument);
            }
        }

        private (Guid guid, RhinoMaterial material) EltadorMaterialDocumentPair(EltadorRenderMaterial eltadorRenderMaterial, RhinoDocument rhinoDocument)
        {
            // Each pair gets a fresh wrapper from the factory.
            return (eltadorRenderMaterial.Id, _rhinoMaterialFactory.CreateCadMaterial(rhinoDocument, eltadorRenderMaterial));
        }
        #endregion

        #region Rhino Events
        private void OnContentAdded(object sender, RenderContentEventArgs e)
        {
            OnContentTemplate(e.Document, e.Content, AddEltadorRenderMaterial);
        }

        private void AddEltadorRenderMaterial(RhinoDoc document, EltadorRenderMaterial renderMaterial)
        {
            // We don't check if the material was already there - in _currentTransaction, it's ensured that
            // adding doesn't override existing materials.

            if (EltadorRenderMaterialNameCache.IsDefaultName(renderMaterial.Name))
            {
                // A material that still has a default name is renamed from the name cache's
                // proposal before it is recorded, so the transaction and the cache both see the
                // final name.
                renderMaterial.Name = _nameCache.GetNameProposal(document);
            }

            GetTransaction()
                .Add(renderMaterial.Id, renderMaterial, _logger)
               ;

            _nameCache.Add(document, renderMaterial);
        }

        private void OnContentChanged(object sender, RenderContentChangedEventArgs e)
        {
            OnContentTemplate(e.Document, e.Content, ChangeEltadorRenderMaterial);
        }

        /// <summary>
        /// Preview updates are handled exactly like changes, so they also reach the transaction as
        /// modifications and the name cache as changes.
        /// </summary>
        private void OnContentUpdatePreview(object sender, RenderContentEventArgs e)
        {
            OnContentTemplate(e.Document, e.Content, ChangeEltadorRenderMaterial);
        }

        private void ChangeEltadorRenderMaterial(RhinoDoc document, EltadorRenderMaterial renderMaterial)
        {
            GetTransaction()
                .Modify(renderMaterial.Id, renderMaterial, _logger)
               ;

            _nameCache.Change(document, renderMaterial);
        }

        private void OnContentDeleted(object sender, RenderContentEventArgs e)
        {
            OnContentTemplate(e.Document, e.Content, DeleteEltadorRenderMaterial);
        }

        private void DeleteEltadorRenderMaterial(RhinoDoc document, EltadorRenderMaterial renderMaterial)
        {
            // Deletions only record the id; nothing is removed from the name cache here.
            GetTransaction()
                .Delete(renderMaterial.Id, _logger)
               ;
        }

        /// <summary>
        /// Runs action on the considered material if it is a Eltador material, and on each of its
        /// Eltador children, so a non-Eltador parent still passes its Eltador children through.
        /// A top-level double-sided material with two Eltador children leads to two calls, one per
        /// child.
        /// </summary>
        private void OnContentTemplate(RhinoDoc document, RenderContent content, Action<RhinoDoc, EltadorRenderMaterial> action)
        {
            // Somehow, Rhino forwards for documents closures some events without the document. Don't know why.
            if (document == null)
            {
                return;
            }

            // We don't care about materials events that are not considered a material (e.g., color)
            if (IsMaterialConsidered(content, out var renderMaterial))
            {
                if (renderMaterial is EltadorRenderMaterial eltadorRenderMaterial)
                {
                    action(document, eltadorRenderMaterial);
                }
                foreach (var eltador in renderMaterial.GetChildren<EltadorRenderMaterial>())
                {
                    action(document, eltador);
                }
            }
        }

        /// <summary>
        /// Accepts a render material that is top-level or whose parent is top-level. Deeper nesting
        /// and non-material content such as textures return false with a null out value.
        /// </summary>
        private bool IsMaterialConsidered(RenderContent renderContent, out RenderMaterial renderMaterial)
        {
            // Example: geometryRenderMaterial in Rhino.DocObjects.Material.RenderMaterial
            if (renderContent is RenderMaterial directMaterial && renderContent.TopLevel)
            {
                renderMaterial = directMaterial;
                return true;
            }

            // Example: surfaceTranslucentMaterial in Rhino.DocObjects.Material.RenderMaterial.Children
            if (renderContent.Parent is { TopLevel: true } && renderContent is RenderMaterial indirectMaterial)
            {
                renderMaterial = indirectMaterial;
                return true;
            }

            renderMaterial = null;
            return false;
        }

        #endregion

        private RhinoDocument GetVerifiedDocument(ICadDocument document)
        {
            // The cast throws InvalidCastException for any other ICadDocument implementation, and
            // VerifyAccess runs before any map lookup.
            var rhinoDocument = (RhinoDocument)document;
            rhinoDocument.VerifyAccess();
            return rhinoDocument;
        }
    }
}

/*
 * Exposes a render material in a Rhino document through the CAD material interface, holding only
 * its instance id and looking the material up again on every access. Lookups go through
 * GetVerifiedMaterial, which checks thread access and throws ObjectInvalidException when the id no
 * longer resolves to this material type. Reads and writes run on the CAD dispatcher. Writes apply
 * the parsed data inside one undo record and then await a second dispatch that flushes the event
 * queue. Name and Preview are cached copies, set by the constructor and refreshed only when Update
 * is called.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Eltador.Cad.Documents;
using Eltador.Cad.Materials;
using Eltador.Localization;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;
using Eltador.Materials;
using Eltador.Materials.Colors;
using Eltador.Materials.Textures;
using Eltador.Rhino.Plugin.DependencyInjection;
using Eltador.Rhino.Plugin.FileSystem;
using Eltador.Threading;
using GlmSharp;
using Rhino.UI;
using static Eltador.Materials.Textures.ComposedTextureMaskChannels;
using Strings = Eltador.Localization.Rhino;

namespace Eltador.Rhino.Plugin.Materials
{
    public class RhinoMaterial : IRhinoMaterial
    {
        private readonly EltadorRenderMaterialParser _materialParser;
        private readonly CadMaterialParser _cadMaterialParser;
        private readonly IFileFinderSessionFactory _fileFinderSessionFactory;
        private readonly ICadDispatcher _dispatcher;

        private readonly ISynchronizedEventQueue _eventQueue;
        private readonly ILogger _logger;
        
        public ICadDocument Document => RhinoDocument;

        public string Name { get; private set; }
        public MaterialPreview Preview { get; private set; }
        
        public Documents.RhinoDocument RhinoDocument { get; }

        /// <summary>
        /// The id is stored instead of the material object, so a deleted or replaced material is
        /// detected on the next access rather than used stale.
        /// </summary>
        public Guid EltadorRenderMaterialInstanceId { get; }

        public RhinoMaterial(
            Documents.RhinoDocument document,
            EltadorRenderMaterial eltadorRenderMaterial,
            EltadorRenderMaterialParser materialParser,
            CadMaterialParser cadMaterialParser,
            IFileFinderSessionFactory fileFinderSessionFactory,
            ICadDispatcher dispatcher,
            ISynchronizedEventQueue eventQueue,
            ILogger logger)
        {
            _materialParser = materialParser;
            _cadMaterialParser = cadMaterialParser;
            _fileFinderSessionFactory = fileFinderSessionFactory;
            _dispatcher = dispatcher;
            _eventQueue = eventQueue;
            _logger = logger;

            RhinoDocument = document;
            EltadorRenderMaterialInstanceId = eltadorRenderMaterial.Id;
            
            // Called here so Name and Preview are set before the object is handed out.
            Update(eltadorRenderMaterial);
        }

        public void Update(EltadorRenderMaterial eltadorRenderMaterial)
        {
            // The name lookup is not guarded, so a failure here propagates; only the preview falls
            // back.
            Name = _materialParser.GetMaterialName(eltadorRenderMaterial);

            try
            {
                Preview = _materialParser.ParseToMaterialPreview(eltadorRenderMaterial);
            }
            catch (Exception e)
            {
                _logger.LogException(e, $"Failed to parse material preview for material \"{Name}\". Using the fallback preview instead.");
                Preview = MaterialConstants.FallbackMaterialPreview;
            }
        }

        public Task<Material> ReadAsync(TextureSourceOption textureSourceOptions = TextureSourceOption.Normal)
        {
            return _dispatcher.InvokeAsync(() =>
            {
                var eltadorRenderMaterial = GetVerifiedMaterial();
                // A new file finder session is created for each read, bound to the current
                // document.
                var fileFinderSession = _fileFinderSessionFactory.CreateSession(RhinoDocument.Document);
                return _materialParser.ParseToCadMaterial(eltadorRenderMaterial, fileFinderSession);
            }, DispatchSource.ExternalApi);
        }

        public async Task WriteAsync(Material data)
        {
            await _dispatcher.InvokeAsync(() =>
            {
                var eltadorRenderMaterial = GetVerifiedMaterial();
                var undoRecordDescription =
                    string.Format(Strings.MaterialEditor_UndoStep_Name, eltadorRenderMaterial.Name);
                // The parser runs inside the undo callback, so all its field changes land in one
                // undo step named after the material.
                RhinoUndo.ExecuteMaterialModificationWithUndo(RhinoDocument.Document, eltadorRenderMaterial,
                    undoRecordDescription, () =>
                    {
                        _cadMaterialParser.UpdateRenderMaterial(eltadorRenderMaterial, data);
                    });
            }, DispatchSource.ExternalApi);

            // The empty action only carries the event queue into InvokeAndFlushAsync; the returned
            // task completes after that flush, not right after the edit.
            await _dispatcher.InvokeAndFlushAsync(_eventQueue, () => { }, DispatchSource.ExternalApi);
        }

        private EltadorRenderMaterial GetVerifiedMaterial()
        {
            RhinoDocument.VerifyAccess();
            // The as cast yields null both for an unknown id and for content of another type, and
            // both cases throw below.
            var material = RenderContent.FromId(RhinoDocument.Document, EltadorRenderMaterialInstanceId) as EltadorRenderMaterial;
            if (material == null)
                throw new Cad.ObjectInvalidException(this);
            return material;
        }

        public void VerifyAccess()
        {
            // The material is discarded; only the access check and the lookup's exceptions matter.
            GetVerifiedMaterial();
        }

        [SuppressMessage("ReSharper", "ConvertToUsingDeclaration")]
        public uint GetEltadorRenderMaterialHash()
        {
            var material = GetVerifiedMaterial();
            // Read fresh on each call, so it reflects edits made since construction.
            return material.RenderHash;
        }
    }
}

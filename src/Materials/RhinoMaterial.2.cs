using System.Threading.Tasks;
using Eltador.Base;
using Eltador.Cad;
using Eltador.Cad.Documents;
using Eltador.Cad.Materials;
using Eltador.Localization;
using Eltador.Rhino.Plugin.Documents;
using Rhino.Render;

namespace Eltador.Rhino.Plugin.Materials
{
    public class RhinoMaterial : IRhinoMaterial
    {
        private readonly EltadorRenderMaterialParser _materialParser;
        private readonly CadMaterialParser _cadNativeMaterialParser;
        private readonly IFileFinderSessionFactory _fileFinderSessionFactory;
        private readonly ICadDispatcher _cadDispatcher;

        public ICadDocument Document => RhinoDocument;

        public string Name
        {
            get;
            private set;
        }

        public MaterialPreview Preview
        {
            get;
            private set;
        }

        public RhinoDocument RhinoDocument
        {
            get;
        }

        public System.Guid EltadorRenderMaterialInstanceId
        {
            get;
        }

        public RhinoMaterial(
            RhinoDocument document,
            EltadorRenderMaterial eltadorRenderMaterial,
            EltadorRenderMaterialParser materialParser,
            CadMaterialParser cadNativeMaterialParser, 
            IFileFinderSessionFactory fileFinderSessionFactory, 
            ICadDispatcher cadDispatcher)
        {
            _materialParser = materialParser;
            _cadNativeMaterialParser = cadNativeMaterialParser;
            _fileFinderSessionFactory = fileFinderSessionFactory;
            _cadDispatcher = cadDispatcher;
            RhinoDocument = document;
            EltadorRenderMaterialInstanceId = eltadorRenderMaterial.Id;
            this.Update(eltadorRenderMaterial);
        }

        public void Update(EltadorRenderMaterial eltadorRenderMaterial)
        {
            this.Preview = this._materialParser.ParseToMaterialPreview(eltadorRenderMaterial);
            this.Name = _materialParser.GetMaterialName(eltadorRenderMaterial);
        }

        public Task<Material> ReadAsync()
        {
            return _cadDispatcher.InvokeAsync(() =>
            {
                EltadorRenderMaterial eltadorRenderMaterial = GetVerifiedMaterial();
                IFileFinderSession fileFinderSession = _fileFinderSessionFactory.CreateSession(RhinoDocument.Document);
                Material material = _materialParser.ParseToCadMaterial(eltadorRenderMaterial, fileFinderSession);
                return material;
            });
        }

        public Task WriteAsync(Material data)
        {
            return _cadDispatcher.InvokeAsync(() =>
            {
                EltadorRenderMaterial eltadorRenderMaterial = GetVerifiedMaterial();

                string undoStepName = string.Format(Eltador.Localization.Rhino.MaterialEditor_UndoStep_Name, eltadorRenderMaterial.Name);
                RhinoUndo.ExecuteWithUndo(RhinoDocument.Document, eltadorRenderMaterial, undoStepName, () =>
                {
                    this._cadNativeMaterialParser.UpdateRenderMaterial(eltadorRenderMaterial, data);
                });
            });
        }

        private EltadorRenderMaterial GetVerifiedMaterial()
        {
            RhinoDocument.VerifyAccess();
            EltadorRenderMaterial eltadorRenderMaterial = RenderContent.FromId(RhinoDocument.Document, EltadorRenderMaterialInstanceId) as EltadorRenderMaterial;
            if (eltadorRenderMaterial == null)
            {
                throw new ObjectInvalidException(this);
            }

            return eltadorRenderMaterial;
        }

        public uint GetEltadorRenderMaterialHash()
        {
            EltadorRenderMaterial eltadorRenderMaterial = GetVerifiedMaterial();
            uint eltadorRenderMaterialHash = eltadorRenderMaterial.RenderHash;
            return eltadorRenderMaterialHash;
        }

        public void VerifyAccess()
        {
            this.GetVerifiedMaterial();
        }
    }
}

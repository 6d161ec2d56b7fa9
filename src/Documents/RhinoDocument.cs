/*
 * Wraps one Rhino document together with its embedded data store, its display name and file path,
 * and a closed flag. VerifyAccess checks that flag before the document is used.
 */
using Eltador.Rhino.Plugin.EmbeddedData;
using System.IO;

namespace Eltador.Rhino.Plugin.Documents
{
    public class RhinoDocument : Cad.Documents.ICadDocument
    {
        /// <summary>
        /// Created with the wrapper and released by Close.
        /// </summary>
        public RhinoEmbeddedDataForDocument EmbeddedData { get; } = new();

        public RhinoDocument(global::Rhino.RhinoDoc document)
        {
            Document = document;
        }

        public global::Rhino.RhinoDoc Document { get; }

        public string Name { get; private set; }

        public string Filepath { get; private set; }

        public bool SupportsEmbeddedData => true;

        public bool IsAccessible => true;

        public bool IsClosed { get; private set; }

        /// <summary>
        /// Wrappers of the document's named views; RhinoViews sets this when the document opens.
        /// </summary>
        public Views.RhinoDocumentViews Views { get; set; }

        /// <summary>
        /// Nothing here clears the flag again, so VerifyAccess throws for this instance from then
        /// on.
        /// </summary>
        public void Close()
        { 
            // This doc does not exist anymore. This happens before the CloseDoc event, so we can mark that doc is closed internally:
            IsClosed = true;

            // EmbeddedData still holds huge data in memory. Now that the doc is losing its active status, all previous data should be freed from memory.
            EmbeddedData.Dispose();
        }

        public void UpdateFilepath()
        {
            // An unsaved document gets the localised untitled name and a null Filepath. A path
            // such as models/chair.3dm gives the Name chair.
            if (string.IsNullOrEmpty(Document.Path))
            {
                Name = Localization.Miscellaneous.Untitled_Name;
                Filepath = null;
            }
            else
            {
                Name = Path.GetFileNameWithoutExtension(Document.Path);
                Filepath = Document.Path;
            }
        }

        public void VerifyAccess()
        {
            if (IsClosed)
            {
                throw new Cad.Documents.DocumentClosedException(this);
            }
        }
    }
}

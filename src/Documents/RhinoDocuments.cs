/*
 * Tracks Rhino documents by RuntimeSerialNumber and turns Rhino's static document events into the
 * add-in's own events. A document opened from file enters _loadingDocuments at BeginOpenDocument
 * and joins _documents at EndOpenDocument. It leaves the loading map when it first becomes
 * active, or when it is closed before that; DocumentOpening and DocumentOpened fire on that
 * activation, so handlers see a fully loaded document. New documents enter both maps at once.
 * Closing removes the document, clears ActiveDocument if needed and raises the closing events,
 * while ActivateDocument drives the same activation path on macOS.
 */
using Eltador.Async;
using Eltador.Cad.Documents;
using Eltador.Localization;
using Eltador.Threading;
using Eltador.Utils;
using Microsoft.Extensions.Logging;
using Rhino;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Eltador.Rhino.Plugin.Documents
{
    public partial class RhinoDocuments : IRhinoDocuments, ICadDocuments
    {
        private readonly ILogger _logger;
        private readonly ICadDispatcher _dispatcher;
        private readonly ISynchronizedEventQueue _eventQueue;
        public RhinoDocument ActiveDocument { get; private set; }
        /// <summary>
        /// Every registered document, keyed by RuntimeSerialNumber; GetAllDocuments returns a copy
        /// of these.
        /// </summary>
        private readonly Dictionary<uint, RhinoDocument> _documents = new();
        /// <summary>
        /// Documents whose open events have not fired yet; a document can be in both maps at once.
        /// </summary>
        private readonly Dictionary<uint, RhinoDocument> _loadingDocuments = new();

        public RhinoDocuments(ILogger logger, ICadDispatcher dispatcher, ISynchronizedEventQueue eventQueue)
        {
            _logger = logger;
            _dispatcher = dispatcher;
            _eventQueue = eventQueue;

            // These handlers are attached to Rhino's static events, so every instance receives
            // every document's notifications.
            RhinoDoc.ActiveDocumentChanged += RhinoDocActiveDocumentChanged;
            RhinoDoc.CloseDocument += RhinoDocOnCloseDocument;
            RhinoDoc.NewDocument += RhinoDocOnNewDocument;
            RhinoDoc.BeginOpenDocument += RhinoDocOnBeginOpenDocument;
            RhinoDoc.EndOpenDocument += RhinoDocOnEndOpenDocument;
            RhinoDoc.EndSaveDocument += RhinoDocOnEndSaveDocument;
        }

        ICadDocument ICadDocuments.ActiveDocument => ActiveDocument;

        public event EventHandler<ActiveDocumentChangedEventArgs> ActiveDocumentChanged;

        ICadDocument[] ICadDocuments.GetAllDocuments()
        {
            return GetAllDocuments().OfType<ICadDocument>().ToArray();
        }

        public RhinoDocument[] GetAllDocuments()
        {
            return _documents.Values.ToArray();
        }

        public event EventHandler<DocumentOpeningEventArgs> DocumentOpening;

        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;

        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;

        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;


        public event EventHandler<DocumentRenamedEventArgs> DocumentRenamed;

        public event EventHandler<DocumentAccessChangedEventArgs> DocumentAccessChanged;

        private void RhinoDocActiveDocumentChanged(object sender, DocumentEventArgs e)
        {
            if (e.Document == null)
            {
                //Dont do anything, if there is no active document
                return;
            }

            ProcessActiveDocumentChange(e.Document);
        }

        private void ProcessActiveDocumentChange(RhinoDoc rhinoDoc)
        {
            uint newDocumentRuntimeNumber = rhinoDoc.RuntimeSerialNumber;

            // Documents not yet registered, for example before EndOpenDocument, are ignored, and
            // so is the document that is already active.
            if (!_documents.TryGetValue(newDocumentRuntimeNumber, out RhinoDocument newDocument)
                || newDocument == ActiveDocument)
            {
                return;
            }

            // Refreshes Name and Filepath because the path may have changed since the document was
            // registered.
            newDocument.UpdateFilepath();

            if (_loadingDocuments.ContainsKey(newDocumentRuntimeNumber))
            {
                // The doc is still in loading state. Fire doc open events now that all data is ready:
                FireOpenEvents(newDocument);
                // Removing it after firing ensures the open events are raised only once per
                // document.
                _loadingDocuments.Remove(newDocumentRuntimeNumber);
            }

            // ActiveDocument is set after the open events, so their handlers still see the
            // previous active document.
            ActiveDocument = newDocument;
            
            _eventQueue.Invoke(ActiveDocumentChanged, this, new ActiveDocumentChangedEventArgs
            {
                ActiveDocument = newDocument
            });
        }

        private void RhinoDocOnBeginOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            if (e.Merge)
            {
                //Ignore Document when merging
                return;
            }

            // Merge opens were skipped above, so only full opens are recorded. Add throws if the
            // serial number is already loading.
            uint documentRuntimeNumber = e.Document.RuntimeSerialNumber;
            RhinoDocument newDocument = new(e.Document);
            _loadingDocuments.Add(documentRuntimeNumber, newDocument);
        }

        private void RhinoDocOnEndOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            uint documentRuntimeNumber = e.Document.RuntimeSerialNumber;
            if (e.Merge)
            {
                //Ignore Document when merging
                return;
            }
            if (!_loadingDocuments.TryGetValue(documentRuntimeNumber, out RhinoDocument newDocument))
            {
                // Reaching EndOpenDocument without a matching BeginOpenDocument is treated as an
                // error.
                throw new ArgumentException("There is no Loading Document");
            }
            // The document stays in _loadingDocuments until its first activation fires the open
            // events.
            _documents.Add(documentRuntimeNumber, newDocument);
        }

        private void RhinoDocOnNewDocument(object sender, DocumentEventArgs e)
        {
            // On macOS, new documents are not registered by this handler.
            if (EnvironmentSettings.IsMacOs)
            {
                // Rhino 8 Mac's does not provide DocumentEventArgs correctly: https://discourse.mcneel.com/t/documenteventargs-document-is-null-when-using-on-mac/191618
                return;
            }

            uint documentRuntimeNumber = e.Document.RuntimeSerialNumber;
            RhinoDocument newDocument = new(e.Document);

            // Add Document to both lists as there will be no RhinoDocOnBeginOpenDocument triggered:
            _loadingDocuments.Add(documentRuntimeNumber, newDocument);
            _documents.Add(documentRuntimeNumber, newDocument);
        }

        private void FireOpenEvents(RhinoDocument document)
        {
            document.UpdateFilepath();

            // DocumentOpening is raised directly through InvokeAndCatch with the logger, while
            // DocumentOpened goes through the event queue.
            DocumentOpening?.InvokeAndCatch(this, new DocumentOpeningEventArgs { Document = document }, _logger);

            _eventQueue.Invoke(DocumentOpened, this, new DocumentOpenedEventArgs
            {
                Document = document
            });
        }

        private void RhinoDocOnCloseDocument(object sender, DocumentEventArgs e)
        {
            var documentRuntimeNumber = e.Document.RuntimeSerialNumber;
            CloseExistingDocument(documentRuntimeNumber);
        }

        private void CloseExistingDocument(uint documentRuntimeNumber)
        {
            // Unregistered documents are ignored, including ones still only in _loadingDocuments.
            if(!_documents.TryGetValue(documentRuntimeNumber, out var document))
            {
                return;
            }
            _documents.Remove(documentRuntimeNumber);
            _loadingDocuments.Remove(documentRuntimeNumber);

            if(document == ActiveDocument)
            {
                ActiveDocument = null;
            }

            // Closing handlers still receive an open document with its embedded data; it is
            // closed before DocumentClosed is queued.
            DocumentClosing?.InvokeAndCatch(this, new DocumentClosingEventArgs { Document = document }, _logger);

            document.Close();

            _eventQueue.Invoke(DocumentClosed, this, new DocumentClosedEventArgs
            {
                Document = document
            });
        }

        public bool TryGetLoadingDocument(RhinoDoc doc, out RhinoDocument rhinoDocument)
        {
            // Returns true between BeginOpenDocument or NewDocument and the document's first
            // activation.
            return _loadingDocuments.TryGetValue(doc.RuntimeSerialNumber, out rhinoDocument);
        }

        public bool TryGetDocument(RhinoDoc doc, out RhinoDocument rhinoDocument)
        {
            return _documents.TryGetValue(doc.RuntimeSerialNumber, out rhinoDocument);
        }

        /// <summary>
        /// Position of the document in GetAllDocuments, or -1 when it is not registered.
        /// </summary>
        public int GetDocumentIndex(RhinoDocument rhinoDocument)
        {
            return Array.IndexOf(GetAllDocuments(), rhinoDocument);
        }

        public void InitializeActiveDocument(RhinoDoc rhinoDoc)
        {
            // A document that no event registered, such as one opened before the plugin loaded or
            // a new one on macOS, is registered here like a new document. Activating it fires its
            // open events.
            if (!_documents.ContainsKey(rhinoDoc.RuntimeSerialNumber))
            {
                RhinoDocument newDocument = new(rhinoDoc);
                _loadingDocuments.Add(rhinoDoc.RuntimeSerialNumber, newDocument);
                _documents.Add(rhinoDoc.RuntimeSerialNumber, newDocument);
            }

            ProcessActiveDocumentChange(rhinoDoc);
        }

        private void RhinoDocOnEndSaveDocument(object sender, DocumentSaveEventArgs e)
        {
            // Only a save under another path renames the document; a plain save changes nothing.
            if (!_documents.TryGetValue(e.Document.RuntimeSerialNumber, out var document)
                || document.Filepath == e.Document.Path)
            {
                return;
            }

            document.UpdateFilepath();
            _eventQueue.Invoke(DocumentRenamed, this, new DocumentRenamedEventArgs
            {
                Document = document
            });
        }

        public void ActivateDocument(RhinoDocument rhinoDocument)
        {
            // Only macOS allows explicit activation; every other platform gets
            // NotSupportedException.
            if (!EnvironmentSettings.IsMacOs)
            {
                throw new NotSupportedException("Not supported on Windows");
            }

            if (rhinoDocument == ActiveDocument)
            {
                // Nothing to do - document already active
                return;
            }

            string filepath = rhinoDocument.Filepath;
            if (!string.IsNullOrWhiteSpace(filepath))
            {
                // A saved document is reopened by its path and the returned Rhino document is
                // activated. Its serial number must be registered for this to take effect.
                RhinoDoc rhinoDoc = RhinoDoc.Open(filepath, out bool _);
                ProcessActiveDocumentChange(rhinoDoc);
            }
            else
            {
                // Document was just created. We can simply activate the rhino doc equivalent to this doc.
                RhinoDoc.ActiveDoc = rhinoDocument.Document;
                // Called directly as well, so ActiveDocument is updated before Rhino's event
                // arrives. If that event follows, it finds this document already active and
                // returns.
                ProcessActiveDocumentChange(rhinoDocument.Document);
            }

            // Do not update lists or fire an event - ProcessActiveDocumentChange will be triggered so everything is updated.
        }
    }
}

using System;
using System.Diagnostics;
using Eltador.Bootstrapping;
using Eltador.Cad;
using Eltador.Cad.EmbeddedData;
using Eltador.Logging;
using Eltador.Rhino.Plugin.Commands;
using Eltador.Rhino.Plugin.Debugging;
using Eltador.Rhino.Plugin.DependencyInjection;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.EmbeddedData;
using log4net.Appender;
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.PlugIns;
using Unity;
using Unity.Resolution;

namespace Eltador.Rhino.Plugin
{
    public class EltadorRhinoPlugin : PlugIn
    {
        public const string PluginIdentifier = "ad538828-dfb1-46da-8ace-55e7208ecdcd";

        public static Guid PluginGuidIdentifier { get; } = new Guid("ad538828-dfb1-46da-8ace-55e7208ecdcd");

        private readonly UnityContainer _container = new UnityContainer();

        private readonly IRhinoDocuments _documents;

        private IProxyPlugin _proxy;
        private ILogger _logger;
        
        public EltadorRhinoPlugin() : this (null, null)
        {
        }

        internal EltadorRhinoPlugin(IProxyPlugin proxyPlugin, Action<UnityContainer> containerOverrides)
        {
            RhinoApp.WriteLine("Load Eltador.Rhino.Plugin ...");

            var cadDispatcher = new CadDispatcher();
            
            try
            {
                if (proxyPlugin == null)
                {
                    ConfigureProxyPlugin();
                }
                else
                {
                    _proxy = proxyPlugin;
                }

                ConfigureLogging(cadDispatcher);
            }
            catch (Exception ex)
            {
                using (var logger = new BootErrorsLogger("Rhino"))
                {
                    logger.LogException(ex, "Error starting Rhino plugin", LogLevel.Critical);
                    throw;
                }
            }

            try
            {
                _logger.LogInformation("Rhino plugin starting...");

                _container.RegisterInstance<ICadDispatcher>(cadDispatcher);

                var bootstrapper = new Bootstrapper();
                bootstrapper.RegisterTypes(_container);
                containerOverrides?.Invoke(_container);
                bootstrapper.Load(_container);

                _documents = _container.Resolve<IRhinoDocuments>();

                _logger.LogInformation("Rhino plugin started.");

                StartProxy();
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, "Error starting Rhino plugin", LogLevel.Error);
                throw;
            }
        }

        private void ConfigureProxyPlugin()
        {
            _proxy = ProxyPluginFactory.Create("EltadorRhinoPlugin");
        }

        private void ConfigureLogging(ICadDispatcher cadDispatcher)
        {
            _container.AddNewExtension<LoggerUnityExtension>();
            _container.RegisterInstance(_proxy.LoggerFactory);
            _logger = _proxy.LoggerFactory.CreateLogger<EltadorRhinoPlugin>();

            ProcessPluginRegistration.RegisterPlugin("EltadorRhinoPlugin", _logger);

            #region RhinoConsoleAppender
            var logAdapter = _proxy.LoggerFactory as Log4NetLoggerFactory;
            logAdapter?.AddAppender(new RhinoConsoleAppender(cadDispatcher));
            #endregion
        }

        #region conditional AddDebugLogging
        [Conditional("DEBUG")]
        void AddDebugLogging()
        {
            _container.Resolve<RhinoEventLogger>();
        }
        #endregion

        private void StartProxy()
        {
            var cad = _container.Resolve<ICad>();
            _proxy.StartupAsync(cad).GetAwaiter().GetResult();
        }

        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        protected override void CreateCommands()
        {
            RegisterCommand(_container.Resolve<EltadorOpenGeneralSettingsCommand>());
            RegisterCommand(_container.Resolve<EltadorFeedbackCommand>());
            RegisterCommand(_container.Resolve<EltadorAboutCommand>());
            RegisterCommand(_container.Resolve<EltadorOpenUploadsManagerCommand>());
            RegisterCommand(_container.Resolve<EltadorOpenAssetLibraryBrowserCommand>());
            RegisterCommand(_container.Resolve<EltadorOpenMaterialLibraryCommand>());
            RegisterCommand(_container.Resolve<EltadorStartCommand>());
            RegisterCommand(_container.Resolve<EltadorEnableOrDisableCameraSyncCommand>());
            RegisterCommand(_container.Resolve<EltadorEnableOrDisableLiveUpdatesCommand>());
            RegisterCommand(_container.Resolve<EltadorOpenMaterialEditorCommand>());
            RegisterCommand(_container.Resolve<EltadorUserAreaCommand>());
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            var toolbarDeployment = _container.Resolve<ToolbarDeployment>(new DependencyOverride<PlugIn>(this));
            toolbarDeployment.Deploy();

            return LoadReturnCode.Success;
        }

        protected override void OnShutdown()
        {
            base.OnShutdown();

            _proxy.ShutdownAsync().GetAwaiter().GetResult();
            _container.Dispose();
        }

        protected override bool ShouldCallWriteDocument(FileWriteOptions options)
        {
            return true;
        }

        protected override void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options)
        {
            _logger.LogDebug("WriteDocument: " + doc.Name);

            var currentDocument = (RhinoDocument)_documents.ActiveDocument;

            if (!Equals(currentDocument.Document, doc))
            {
                _logger.LogError("WriteDocument didn't find document.");
                return;
            }

            var embeddedDataSerializer = new RhinoEmbeddedDataSerializer(currentDocument, RhinoEmbeddedData.Configurations, _logger);
            embeddedDataSerializer.WriteToDocument(archive);
        }

        protected override void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options)
        {
            _logger.LogDebug("ReadDocument: " + doc.Name);

            if (options.ImportMode || options.InsertMode)
            {
                return;
            }

            if (!Equals(_documents.LoadingDocument.Document, doc))
            {
                _logger.LogError("ReadDocument didn't find document.");
                return;
            }

            var embeddedDataSerializer = new RhinoEmbeddedDataSerializer(_documents.LoadingDocument, RhinoEmbeddedData.Configurations, _logger);
            embeddedDataSerializer.ReadFromDocument(archive);
        }
    }
}

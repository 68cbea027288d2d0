/*
 * Hooks the transfer handler into the CMS at startup. Initialize stores a delegate that, each time
 * transfer handlers are registered, adds a new DAMAssetDataTransferHandler built from services
 * taken from the container and bound to the sender as its transfer context. The delegate is kept
 * in a field so that Uninitialize removes the same instance that was added.
 */
using EPiServer.Core;
using EPiServer.Core.Transfer;
using EPiServer.DataAbstraction;
using EPiServer.Enterprise;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using System;

namespace EPiServer.Cms.WelcomeIntegration.Core.Internal
{
    [InitializableModule]
    public class DAMAssetDataTransferHandlerInitializer : IInitializableModule
    {
        private EventHandler<RegisterTransferHandlerEventArgs> _registerTransferHandlers;

        public void Initialize(InitializationEngine context)
        {
            _registerTransferHandlers = (sender, e) =>
            RegisterTransferHandler_RegisterTransferHandlers(sender, e,
                context.Locate.Advanced.GetInstance<IDataExportEvents>(),
                context.Locate.Advanced.GetInstance<IPermanentLinkMapper>(),
                context.Locate.Advanced.GetInstance<IdentityMappingService>());
            RegisterTransferHandler.RegisterTransferHandlers += _registerTransferHandlers;
        }

        public void Uninitialize(InitializationEngine context)
        {
            RegisterTransferHandler.RegisterTransferHandlers -= _registerTransferHandlers;
        }

        private static void RegisterTransferHandler_RegisterTransferHandlers(object sender, RegisterTransferHandlerEventArgs e,
            IDataExportEvents dataExportEvents,
            IPermanentLinkMapper permanentLinkMapper,
            IdentityMappingService identityMappingService)
        {
            // The sender becomes the handler's TransferContext; if it is not an ITransferContext
            // the value is null.
            e.RegisteredHandlers.Add(new DAMAssetDataTransferHandler(permanentLinkMapper, dataExportEvents, identityMappingService) { TransferContext = sender as Enterprise.Transfer.ITransferContext });
        }
    }
}

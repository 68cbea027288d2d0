/*
 * Moves links to assets in an external asset library through content export and import, alongside
 * the normal content transfer. During an export the event handlers pull content from the "dam"
 * provider out of the implicit content queue and keep their guids in DAMAssetExportedGuids; Write
 * then resolves each guid and serializes it as DAMAssetIdentityExportData inside an "objects"
 * element. Read takes the same XML on import and either reuses an identity that already exists for
 * the asset URL or creates a mapping under the imported content guid and saves its metadata. The
 * event subscriptions last from construction until Read starts or Write finishes.
 */
using EPiServer.Core.Transfer;
using EPiServer.DataAbstraction;
using EPiServer.Enterprise;
using EPiServer.Enterprise.Transfer;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Serialization;

namespace EPiServer.Cms.WelcomeIntegration.Core.Internal
{
    public class DAMAssetDataTransferHandler : TransferHandlerBase
    {
        /// <summary>
        /// Guids of asset content met during the current export, filled by the ContentExporting
        /// handler and read by Write; being a set, an asset referenced by several items is written
        /// once.
        /// </summary>
        internal HashSet<Guid> DAMAssetExportedGuids { get; set; } = new HashSet<Guid>();

        private static IPermanentLinkMapper _permanentLinkMapper;
        private IdentityMappingService _identityMappingService;
        private IDAMAssetIdentityResolver _identityResolver;
        private readonly IDataExportEvents _dataExportEvents;
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(DAMAssetDataTransferHandler));

        public DAMAssetDataTransferHandler(IPermanentLinkMapper permanentLinkMapper,
            IDataExportEvents dataExportEvents,
            IdentityMappingService identityMappingService)
        {
            _identityMappingService = identityMappingService;
            _permanentLinkMapper = permanentLinkMapper;
            _dataExportEvents = dataExportEvents;
            // Subscribing here means every instance listens to every export; the handlers filter
            // on TransferContext so that only the owning export changes this instance.
            SubscribeDataExportEvents();
        }

        public override TransferHandlerOrder Order => TransferHandlerOrder.Content;

        public override void Read(Stream reader)
        {
            // An importing handler never writes, so it stops listening to exports here.
            UnSubscribeDataExportEvents();
            using (var xmlReader = new XmlTextReader(reader))
            {
                xmlReader.DtdProcessing = DtdProcessing.Prohibit;
                xmlReader.MoveToContent();

                if (xmlReader.Read())
                {
                    do
                    {
                        // Write wraps all entries in an "objects" element, so meeting that name
                        // after the first child marks the closing tag and the end of the data.
                        if (xmlReader.Name.Equals("objects", StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }

                        var serializer = new XmlSerializer(typeof(DAMAssetIdentityExportData));
                        var exportData = serializer.Deserialize(xmlReader) as DAMAssetIdentityExportData;

                        // Entries without an asset URL are skipped, including ones written from a
                        // null identity, where every field is null.
                        if (exportData?.DAMAssetUri is not null)
                        {
                            if (!Guid.TryParse(exportData.ContentGuid, out var contentGuid))
                            {
                                throw new ArgumentException(nameof(exportData.ContentGuid));
                            }

                            // A mapping that already exists for the imported guid is left
                            // untouched, so importing the same package twice changes nothing.
                            if (_identityMappingService.Get(contentGuid) is null)
                            {
                                var mappedUrl = this.IdentityResolver.ToMappedIdentityUrl(exportData.DAMAssetUri);
                                var mappedIdentity = _identityMappingService.Get(mappedUrl);

                                // When the asset URL is already mapped to other content, the
                                // imported guid is redirected to that content's guid, so imported
                                // references point at the existing item and no duplicate mapping
                                // is made.
                                if (mappedIdentity is not null)
                                {
                                    TransferContentContext.LinkGuidMap[contentGuid] = mappedIdentity.ContentGuid;
                                    continue;
                                }

                                // No mapping exists yet for either the guid or the URL, so the
                                // asset gets a new one under the content guid from the package.
                                _identityMappingService.MapContent(mappedUrl, contentGuid);

                                DAMMetadata metadata = null;
                                if (exportData.Metadata is not null)
                                {
                                    metadata = new DAMMetadata(exportData.Metadata.Title,
                                    (DAMAssetType)exportData.Metadata.Type, null, null);
                                }

                                // The stored metadata is JSON, or an empty string when the package
                                // had no metadata.
                                _identityMappingService.SaveMetadata(contentGuid, metadata is not null ? JsonSerializer.Serialize(metadata) : "");
                            }
                        }
                    } while (!xmlReader.MoveToElement());
                }
            }
        }

        public override void Write(Stream writer)
        {
            try
            {
                using (var xmlWriter = new XmlTextWriter(writer, Encoding.UTF8))
                {
                    xmlWriter.WriteStartElement("objects");

                    XmlSerializer serializer = new XmlSerializer(typeof(DAMAssetIdentityExportData));
                    // Guids the resolver no longer knows are dropped without a log entry.
                    foreach (var guid in DAMAssetExportedGuids)
                    {
                        var asset = this.IdentityResolver.Get(guid);
                        if (asset is not null)
                        {
                            var exportData = (DAMAssetIdentityExportData)asset;
                            if (TransferContentContext is not null)
                            {
                                // The asset keeps its guid on export: each guid is mapped to
                                // itself.
                                TransferContentContext.LinkGuidMap[asset.ContentGuid] = asset.ContentGuid;
                            }

                            serializer.Serialize(xmlWriter, exportData);
                        }
                    }

                    xmlWriter.WriteEndElement();
                }
            }
            catch (Exception ex)
            {
                // A failure is reported to the transfer log, when there is a transfer context, and to
                // the application log; the export itself is not failed by this handler.
                TransferContentContext?.Log.Warning(ex.Message);
                Logger.Error(ex.Message, ex);
            }
            finally
            {
                // Runs even after a failure, so this instance stops reacting to later exports once
                // its data is written.
                UnSubscribeDataExportEvents();
            }
        }

        private void SubscribeDataExportEvents()
        {
            _dataExportEvents.Starting += DataExportEvents_Starting;
            _dataExportEvents.ContentExporting += DataExportEvents_ContentExporting;
        }

        private void UnSubscribeDataExportEvents()
        {
            try
            {
                _dataExportEvents.Starting -= DataExportEvents_Starting;
                _dataExportEvents.ContentExporting -= DataExportEvents_ContentExporting;
            }
            catch { }
        }

        internal IdentityMappingService IdentityMappingService
        {
            // Falls back to the service locator when nothing was set; note that Read and the
            // constructor use the field directly, not this property.
            get => _identityMappingService ??= ServiceLocator.Current.GetInstance<IdentityMappingService>();
            set => _identityMappingService = value;
        }

        internal IDAMAssetIdentityResolver IdentityResolver
        {
            get => _identityResolver ??= ServiceLocator.Current.GetInstance<IDAMAssetIdentityResolver>();
            set => _identityResolver = value;
        }

        internal ITransferContext TransferContext { get; set; }

        private void DataExportEvents_Starting(ITransferContext transferContext, DataExporterContextEventArgs e)
        {
            // Export events are shared by all transfers; this check limits each handler to the
            // context it was registered for.
            if (transferContext != TransferContext)
            {
                return;
            }

            // A new export starts with an empty set, so guids from an earlier run of the same
            // context are not written again.
            DAMAssetExportedGuids.Clear();
        }

        private void DataExportEvents_ContentExporting(ITransferContext transferContext, ContentExportingEventArgs e)
        {
            if (transferContext != TransferContext)
            {
                return;
            }

            // handle dam sources.
            var damSources = ((IContentTransferContext)transferContext).ImplicitContents.Where(exportSource => exportSource.ContentLink.IsExternalProvider && exportSource.ContentLink.ProviderName == DAMContentProvider.DAMProviderKey).ToList();

            // Only when asset items are present is the queue rebuilt: it is emptied and the other
            // items are put back in their earlier order, which leaves the asset items out of the
            // regular content export.
            if (damSources.Any())
            {
                var restOfTheSources = ((IContentTransferContext)transferContext).ImplicitContents.Where(exportSource => !exportSource.ContentLink.IsExternalProvider || exportSource.ContentLink.ProviderName != DAMContentProvider.DAMProviderKey).ToList();
                ((IContentTransferContext)transferContext).ImplicitContents.Clear();

                // put back restOfTheSources to the queue.
                foreach (var source in restOfTheSources)
                {
                    ((IContentTransferContext)transferContext).ImplicitContents.Enqueue(source);
                }

                // put asset guid to the queue.
                foreach (var source in damSources)
                {
                    if (source is not null && source.ContentLink is not null)
                    {
                        // The permanent link lookup turns each asset reference into its guid;
                        // references it cannot resolve give no guid and are not exported.
                        var assetGuid = _permanentLinkMapper?.Find(source.ContentLink)?.Guid;

                        if (assetGuid.HasValue)
                        {
                            DAMAssetExportedGuids.Add(assetGuid.Value);
                        }
                    }
                }
            }
        }
    }
}

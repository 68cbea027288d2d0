/*
 * Stand-in of the CMS host: content export and import with transfer handlers, and logging. The
 * package is a zip archive with a "contents" entry that lists the exported content links and one
 * entry for the data of each transfer handler, named by the handler's type.
 */
using System.Diagnostics;
using System.IO.Compression;
using EPiServer.Core;
using EPiServer.Core.Transfer;
using EPiServer.Enterprise.Transfer;
using EPiServer.Logging;

namespace EPiServer.Logging
{
    public interface ILogger
    {
        void Warning(string message);

        void Error(string message, Exception exception);
    }

    public static class LogManager
    {
        /// <summary>
        /// Messages go to System.Diagnostics.Trace in this stub rather than to the logging provider
        /// that the CMS is configured with.
        /// </summary>
        public static ILogger GetLogger(Type type) => new TraceLogger(type.FullName);

        private class TraceLogger(string name) : ILogger
        {
            public void Warning(string message) => Trace.TraceWarning($"{name}: {message}");

            public void Error(string message, Exception exception) => Trace.TraceError($"{name}: {message} {exception}");
        }
    }
}

namespace EPiServer.Enterprise.Transfer
{
    public interface ITransferContext
    {
    }

    public record ExportSource(ContentReference ContentLink);

    public interface IContentTransferContext : ITransferContext
    {
        Queue<ExportSource> ImplicitContents { get; }
        IDictionary<Guid, Guid> LinkGuidMap { get; }
        ILogger Log { get; }
    }

    public class ContentTransferContext : IContentTransferContext
    {
        public Queue<ExportSource> ImplicitContents { get; } = new();
        public IDictionary<Guid, Guid> LinkGuidMap { get; } = new Dictionary<Guid, Guid>();
        public ILogger Log { get; } = LogManager.GetLogger(typeof(ContentTransferContext));
    }
}

namespace EPiServer.Core.Transfer
{
    public enum TransferHandlerOrder
    {
        Content,
    }

    public abstract class TransferHandlerBase
    {
        public abstract TransferHandlerOrder Order { get; }

        /// <summary>Set by the host on each handler of a transfer.</summary>
        public IContentTransferContext TransferContentContext { get; set; }

        public abstract void Read(Stream reader);

        public abstract void Write(Stream writer);
    }

    public class RegisterTransferHandlerEventArgs : EventArgs
    {
        public IList<TransferHandlerBase> RegisteredHandlers { get; } = new List<TransferHandlerBase>();
    }

    public static class RegisterTransferHandler
    {
        public static event EventHandler<RegisterTransferHandlerEventArgs> RegisterTransferHandlers;

        /// <summary>Asks for the handlers of a transfer and binds each to its context.</summary>
        internal static IList<TransferHandlerBase> Register(IContentTransferContext context)
        {
            var args = new RegisterTransferHandlerEventArgs();
            RegisterTransferHandlers?.Invoke(context, args);
            foreach (var handler in args.RegisteredHandlers)
            {
                handler.TransferContentContext = context;
            }

            return args.RegisteredHandlers;
        }
    }
}

namespace EPiServer.Enterprise
{
    public class DataExporterContextEventArgs : EventArgs
    {
    }

    public class ContentExportingEventArgs : EventArgs
    {
    }

    public interface IDataExportEvents
    {
        event Action<ITransferContext, DataExporterContextEventArgs> Starting;
        event Action<ITransferContext, ContentExportingEventArgs> ContentExporting;
    }

    public class DataExportEvents : IDataExportEvents
    {
        public event Action<ITransferContext, DataExporterContextEventArgs> Starting;
        public event Action<ITransferContext, ContentExportingEventArgs> ContentExporting;

        internal void OnStarting(ITransferContext context) => Starting?.Invoke(context, new DataExporterContextEventArgs());

        internal void OnContentExporting(ITransferContext context) => ContentExporting?.Invoke(context, new ContentExportingEventArgs());
    }

    public class DataTransfer(DataExportEvents dataExportEvents, IContentSoftLinkRepository softLinkRepository)
    {
        /// <summary>
        /// Exports the given content: the content each item references goes into the implicit
        /// queue before ContentExporting is raised, and what is left in the queue is exported too.
        /// </summary>
        public IContentTransferContext Export(IEnumerable<ContentReference> contentLinks, Stream package)
        {
            // Only the list of content links and each handler's data are written; the content
            // items themselves are not serialized into the package, as the CMS's exporter does.
            var context = new ContentTransferContext();
            var handlers = RegisterTransferHandler.Register(context);
            dataExportEvents.OnStarting(context);
            var exported = contentLinks.ToList();
            foreach (var contentLink in exported)
            {
                foreach (var softLink in softLinkRepository.Load(contentLink))
                {
                    context.ImplicitContents.Enqueue(new ExportSource(softLink.ReferencedContentLink));
                }

                dataExportEvents.OnContentExporting(context);
            }

            using var archive = new ZipArchive(package, ZipArchiveMode.Create, leaveOpen: true);
            using (var contents = new StreamWriter(archive.CreateEntry("contents").Open()))
            {
                foreach (var contentLink in exported.Concat(context.ImplicitContents.Select(source => source.ContentLink)))
                {
                    contents.WriteLine(contentLink);
                }
            }

            foreach (var handler in handlers)
            {
                using var data = archive.CreateEntry(handler.GetType().FullName).Open();
                handler.Write(data);
            }

            return context;
        }

        /// <summary>Hands each registered handler its data from the package.</summary>
        public IContentTransferContext Import(Stream package)
        {
            // Nothing is created from the package's content list here: only the handler entries
            // are read, while the CMS's importer also imports the content items.
            var context = new ContentTransferContext();
            using var archive = new ZipArchive(package, ZipArchiveMode.Read, leaveOpen: true);
            foreach (var handler in RegisterTransferHandler.Register(context))
            {
                if (archive.GetEntry(handler.GetType().FullName) is { } entry)
                {
                    using var data = entry.Open();
                    handler.Read(data);
                }
            }

            return context;
        }
    }
}

/*
 * A blob whose bytes come from the asset library URL rather than local storage. Every read issues
 * a fresh HTTP GET, while the content type comes from one HEAD request and is then cached on the
 * instance. The id given to the base class only names the blob locally.
 */
using EPiServer.Framework.Blobs;
using Microsoft.Extensions.FileProviders;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace EPiServer.Cms.WelcomeIntegration.Core.Internal
{
    /// <summary>
    /// <see cref="Blob"/> customization for DAM assets
    /// </summary>
    internal class DAMBlob : Blob
    {
        private readonly HttpClient _client;
        /// <summary>
        /// The URL actually requested, separate from the blob id.
        /// </summary>
        private readonly Uri _externalUrl;

        /// <summary>
        /// Null means not yet resolved. An empty string means the HEAD response had no content
        /// type; it is cached too, so that request is not repeated.
        /// </summary>
        private string _contentType;

        internal DAMBlob(HttpClient client, Uri id, Uri externalUrl) : base(id)
        {
            _client = client;
            _externalUrl = externalUrl;
        }

        /// <summary>
        /// Download asset and return stream
        /// </summary>
        public override Stream OpenRead()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, _externalUrl);
            // ResponseHeadersRead returns as soon as headers arrive, so the stream reads the body
            // from the network instead of a buffer; non-success statuses release the response and
            // throw HttpRequestException.
            var response = _client.Send(request, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode)
            {
                response.Dispose();
            }

            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStream();
        }


        /// <inheritdoc/>
        public override async Task<IFileInfo> AsFileInfoAsync(DateTimeOffset? lastModified = default)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, _externalUrl);
            var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode)
            {
                response.Dispose();
            }

            response.EnsureSuccessStatusCode();
            var contentStream = await response.Content.ReadAsStreamAsync();

            // The name is the last segment of the blob id. The length is 0 when Content-Length is
            // absent. The last-modified time falls back to the argument, then to today's date.
            return new DAMFileInfo(
                ID.Segments.Last(),
                contentStream,
                response.Content.Headers.ContentLength.GetValueOrDefault(),
                response.Content.Headers.LastModified ?? lastModified ?? DateTime.Today);
        }

        /// <summary>
        /// Download asset header to resolve content-type
        /// </summary>
        /// <returns>Mime-type</returns>
        public async Task<string> ResolveContentType()
        {
            if (_contentType == null)
            {
                var request = new HttpRequestMessage(HttpMethod.Head, _externalUrl);
                var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                _contentType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
            }

            return _contentType;
        }
    }
}

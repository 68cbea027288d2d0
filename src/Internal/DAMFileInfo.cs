/*
 * Presents an already open HTTP response stream as a file that always exists, is not a directory
 * and has no physical path. CreateReadStream hands back that same stream on every call, so the
 * data can be consumed only once.
 */
using Microsoft.Extensions.FileProviders;
using System;
using System.IO;

namespace EPiServer.Cms.WelcomeIntegration.Core.Internal
{
    internal class DAMFileInfo : IFileInfo
    {
        public DAMFileInfo(string name, Stream readStream, long length, DateTimeOffset lastModified)
        {
            Name = name;
            _readStream = readStream;
            Length = length;
            LastModified = lastModified;
        }

        ///<inheritdoc/>
        public bool Exists => true;

        ///<inheritdoc/>
        public long Length { get; }

        ///<inheritdoc/>
        public string PhysicalPath => null;

        ///<inheritdoc/>
        public string Name { get; }

        ///<inheritdoc/>
        public DateTimeOffset LastModified { get; }

        ///<inheritdoc/>
        public bool IsDirectory => false;

        private readonly Stream _readStream;

        ///<inheritdoc/>
        public Stream CreateReadStream() => _readStream;
    }
}

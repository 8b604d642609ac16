using System;
using System.IO;

namespace AudioTagCore.Models
{
    /// <summary>
    /// Lets TagLib# read a file from an in-memory stream. The name carries the extension
    /// TagLib# picks the format by.
    /// </summary>
    public sealed class StreamFileAbstraction : TagLib.File.IFileAbstraction, IDisposable
    {
        private readonly Stream _stream;

        public StreamFileAbstraction(string name, Stream stream)
        {
            Name = name;
            _stream = stream;
        }

        public string Name { get; }
        public Stream ReadStream => _stream;
        public Stream WriteStream => _stream;

        // TagLib# closes the stream after each read; it stays open so that later reads work,
        // and goes with Dispose.
        public void CloseStream(Stream stream)
        {
        }

        public void Dispose() => _stream.Dispose();
    }
}

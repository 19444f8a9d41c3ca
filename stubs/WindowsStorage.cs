// Stand-in for the Windows Storage API (Windows.Storage, Windows.Storage.Streams) that
// src/OcrPdfTextExtractor.cs calls; compiled into the tests off Windows only.
using System.IO;
using System.Threading.Tasks;

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        private StorageFile(string path) => Path = path;

        public string Path { get; }

        public static Task<StorageFile> GetFileFromPathAsync(string path)
            => Task.FromResult(new StorageFile(System.IO.Path.GetFullPath(path)));
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>
    /// An in-memory byte stream: a rendered page is written to it and the decoder reads it back.
    /// </summary>
    public sealed class InMemoryRandomAccessStream : System.IDisposable
    {
        internal MemoryStream Buffer { get; } = new MemoryStream();

        public void Seek(ulong position) => Buffer.Position = (long)position;

        public void Dispose() => Buffer.Dispose();
    }
}

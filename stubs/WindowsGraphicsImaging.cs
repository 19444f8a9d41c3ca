// Stand-in for the Windows imaging API (Windows.Graphics.Imaging) that src/OcrPdfTextExtractor.cs
// calls; compiled into the tests off Windows only. The bitmap keeps the rendered PNG bytes for the
// OCR stand-in.
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public sealed class BitmapDecoder
    {
        private readonly byte[] png;

        private BitmapDecoder(byte[] png) => this.png = png;

        public static Task<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream)
        {
            using var copy = new System.IO.MemoryStream();
            stream.Buffer.CopyTo(copy);
            return Task.FromResult(new BitmapDecoder(copy.ToArray()));
        }

        public Task<SoftwareBitmap> GetSoftwareBitmapAsync() => Task.FromResult(new SoftwareBitmap(png));
    }

    public sealed class SoftwareBitmap : System.IDisposable
    {
        internal SoftwareBitmap(byte[] png) => Png = png;

        internal byte[] Png { get; }

        public void Dispose() { }
    }
}

// Stand-in for the Windows PDF rendering API (Windows.Data.Pdf) that src/OcrPdfTextExtractor.cs
// calls; compiled into the tests off Windows only. The page count comes from PdfPig and each page is
// rendered to PNG by Debian's pdftoppm (poppler-utils).
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf
{
    public sealed class PdfDocument
    {
        private readonly string path;

        private PdfDocument(string path, uint pageCount)
        {
            this.path = path;
            PageCount = pageCount;
        }

        public uint PageCount { get; }

        /// <summary>
        /// Unlike Windows, which loads the document asynchronously, this stub opens it with PdfPig
        /// at once, only to count its pages, and keeps just the path; each render reads the file
        /// again.
        /// </summary>
        public static Task<PdfDocument> LoadFromFileAsync(StorageFile file)
        {
            using var document = UglyToad.PdfPig.PdfDocument.Open(file.Path);
            return Task.FromResult(new PdfDocument(file.Path, (uint)document.NumberOfPages));
        }

        public PdfPage GetPage(uint pageIndex) => new PdfPage(path, pageIndex);
    }

    public sealed class PdfPage : System.IDisposable
    {
        private const int RenderDpi = 200;
        private readonly string path;
        private readonly uint pageIndex;

        internal PdfPage(string path, uint pageIndex)
        {
            this.path = path;
            this.pageIndex = pageIndex;
        }

        public async Task RenderToStreamAsync(InMemoryRandomAccessStream stream)
        {
            var outputPrefix = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var pageNumber = (pageIndex + 1).ToString();
            var startInfo = new ProcessStartInfo("pdftoppm") { RedirectStandardError = true };
            foreach (var argument in new[] { "-png", "-r", RenderDpi.ToString(), "-f", pageNumber, "-l", pageNumber, "-singlefile", path, outputPrefix })
                startInfo.ArgumentList.Add(argument);

            using (var process = Process.Start(startInfo)!)
            {
                var error = await process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                if (process.ExitCode != 0)
                    throw new IOException("pdftoppm failed: " + error);
            }

            var pngPath = outputPrefix + ".png";
            try
            {
                var png = await File.ReadAllBytesAsync(pngPath);
                stream.Buffer.SetLength(0);
                await stream.Buffer.WriteAsync(png);
            }
            finally
            {
                File.Delete(pngPath);
            }
        }

        public void Dispose() { }
    }
}

/*
 * Turns PDF pages into text using Windows PDF rendering and Windows OCR. Each page is rendered
 * into an in-memory image stream, decoded into a bitmap and passed to the OCR engine. One entry
 * point joins the first page's lines into one normalized string. The other records each recognized
 * line with its page and top-left position, then merges lines at similar heights into single rows.
 * Both public methods create the engine first and block until the async work finishes, so callers
 * get results synchronously.
 */
using System.Linq;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace Bank2Excel
{
    public static class OcrPdfTextExtractor
    {
        /// <summary>
        /// Throws when no OCR engine can be created. Returns an empty string for a PDF with no
        /// pages. GetAwaiter().GetResult() blocks the caller and rethrows the task's own exception
        /// instead of an AggregateException.
        /// </summary>
        public static string ExtractNormalizedFirstPageText(string pdfPath)
        {
            var engine = CreateOcrEngine();
            if (engine == null)
                throw new System.InvalidOperationException("No se pudo inicializar el motor OCR de Windows. Verifica que la app se ejecute en Windows 10/11 con paquetes de idioma OCR disponibles.");

            return ExtractNormalizedFirstPageTextInternalAsync(pdfPath, engine).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Covers every page. The result is ordered by page, then top to bottom, and each row may
        /// combine several OCR lines.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<OcrPageRow> ExtractRows(string pdfPath)
        {
            var engine = CreateOcrEngine();
            if (engine == null)
                throw new System.InvalidOperationException("No se pudo inicializar el motor OCR de Windows. Verifica que la app se ejecute en Windows 10/11 con paquetes de idioma OCR disponibles.");

            return ExtractRowsInternalAsync(pdfPath, engine).GetAwaiter().GetResult();
        }

        private static async System.Threading.Tasks.Task<string> ExtractNormalizedFirstPageTextInternalAsync(string pdfPath, OcrEngine engine)
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(pdfPath);
            var pdf = await PdfDocument.LoadFromFileAsync(file);
            if (pdf.PageCount == 0)
                return string.Empty;

            using var page = pdf.GetPage(0);
            using var renderStream = new InMemoryRandomAccessStream();
            await page.RenderToStreamAsync(renderStream);
            // Rendering leaves the stream position at its end, so the decoder would find no data
            // without rewinding.
            renderStream.Seek(0);

            var decoder = await BitmapDecoder.CreateAsync(renderStream);
            using var softwareBitmap = await decoder.GetSoftwareBitmapAsync();
            var ocrResult = await engine.RecognizeAsync(softwareBitmap);

            // Lines are joined with single spaces in OCR order, and a null line text counts as
            // empty, before Util.Normalize is applied.
            return Util.Normalize(string.Join(" ", ocrResult.Lines.Select(x => x.Text?.Trim() ?? string.Empty)));
        }

        private static async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<OcrPageRow>> ExtractRowsInternalAsync(string pdfPath, OcrEngine engine)
        {
            System.Collections.Generic.List<OcrPageRow> rawRows = new System.Collections.Generic.List<OcrPageRow>();

            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(pdfPath);
            var pdf = await PdfDocument.LoadFromFileAsync(file);

            for (uint pageIndex = 0; pageIndex < pdf.PageCount; pageIndex++)
            {
                using var page = pdf.GetPage(pageIndex);
                using var renderStream = new InMemoryRandomAccessStream();
                await page.RenderToStreamAsync(renderStream);
                renderStream.Seek(0);

                var decoder = await BitmapDecoder.CreateAsync(renderStream);
                using var softwareBitmap = await decoder.GetSoftwareBitmapAsync();
                var ocrResult = await engine.RecognizeAsync(softwareBitmap);

                foreach (var line in ocrResult.Lines)
                {
                    // The position of a line is the smallest top and the smallest left edge across
                    // its words, which may come from different words. Min needs the line to have
                    // at least one word.
                    var y = System.Math.Round(line.Words.Min(x => x.BoundingRect.Y));
                    var x = System.Math.Round(line.Words.Min(w => w.BoundingRect.X));

                    rawRows.Add(new OcrPageRow
                    {
                        PageNumber = (int)pageIndex + 1,
                        Y = (int)y,
                        X = (int)x,
                        Text = line.Text?.Trim() ?? string.Empty
                    });
                }
            }

            return MergeRows(rawRows);
        }

        private static OcrEngine CreateOcrEngine()
        {
            // Tries the user's profile languages first, then the first installed recognizer
            // language, and returns null when neither works.
            var engine = OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine != null)
                return engine;

            var available = OcrEngine.AvailableRecognizerLanguages;
            if (available.Count > 0)
                return OcrEngine.TryCreateFromLanguage(available[0]);

            return null;
        }

        /// <summary>
        /// Drops blank rows and sorts the rest by page, Y and X, so each page group is scanned top
        /// to bottom before bucketing.
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<OcrPageRow> MergeRows(System.Collections.Generic.IEnumerable<OcrPageRow> rawRows)
        {
            var result = new System.Collections.Generic.List<OcrPageRow>();

            foreach (var pageGroup in rawRows
                .Where(x => !string.IsNullOrWhiteSpace(x.Text))
                .OrderBy(x => x.PageNumber)
                .ThenBy(x => x.Y)
                .ThenBy(x => x.X)
                .GroupBy(x => x.PageNumber))
            {
                var pageRows = new System.Collections.Generic.List<System.Collections.Generic.List<OcrPageRow>>();

                foreach (var row in pageGroup)
                {
                    // A row joins the first bucket whose current average Y is within 6 of its own
                    // Y, and each added row shifts that average. For example, rows at Y 100, 104
                    // and 109 give: 104 joins 100 (difference 4, average 102), while 109 differs
                    // by 7 and starts a new bucket.
                    var bucket = pageRows.FirstOrDefault(x => System.Math.Abs(x.Average(y => y.Y) - row.Y) <= 6);
                    if (bucket == null)
                        pageRows.Add(new System.Collections.Generic.List<OcrPageRow> { row });
                    else
                        bucket.Add(row);
                }

                // Buckets are emitted by average Y. Within a bucket, pieces are sorted by X and
                // joined with " | ". The merged X is the leftmost piece's X, and Y is the rounded
                // average, so rows at 100 and 104 give 102.
                foreach (var bucket in pageRows.OrderBy(x => x.Average(y => y.Y)))
                {
                    var ordered = bucket.OrderBy(x => x.X).ToList();
                    result.Add(new OcrPageRow
                    {
                        PageNumber = pageGroup.Key,
                        X = ordered[0].X,
                        Y = (int)System.Math.Round(ordered.Average(x => x.Y)),
                        Text = string.Join(" | ", ordered.Select(x => x.Text.Trim()))
                    });
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Holds one OCR line or one merged row. It has a 1-based page number and coordinates taken
    /// from the rendered page bitmap.
    /// </summary>
    public sealed class OcrPageRow
    {
        public int PageNumber { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public string Text { get; set; } = string.Empty;
    }
}

// Stand-in for the Windows OCR API (Windows.Media.Ocr, Windows.Foundation.Rect,
// Windows.Globalization.Language) that src/OcrPdfTextExtractor.cs calls; compiled into the tests off
// Windows only. Recognition runs Debian's tesseract (tesseract-ocr) with its English model, which
// reads these statements' digits best, and turns its TSV word boxes into lines.
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Foundation
{
    /// <summary>
    /// Holds only X and Y, while the Windows Rect also has Width and Height.
    /// </summary>
    public readonly struct Rect
    {
        public Rect(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }
}

namespace Windows.Globalization
{
    public sealed class Language
    {
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrEngine
    {
        private const string TesseractLanguage = "eng";

        /// <summary>
        /// Always a single Language with no members, whatever is installed, whereas Windows lists
        /// the installed OCR languages.
        /// </summary>
        public static IReadOnlyList<Language> AvailableRecognizerLanguages { get; } = new[] { new Language() };

        /// <summary>
        /// Both factories ignore the language and always return an engine that runs tesseract's
        /// English model, whereas Windows returns null when the profile's or the given language
        /// cannot be recognized.
        /// </summary>
        public static OcrEngine TryCreateFromUserProfileLanguages() => new OcrEngine();

        public static OcrEngine TryCreateFromLanguage(Language language) => new OcrEngine();

        public async Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            var imagePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
            await File.WriteAllBytesAsync(imagePath, bitmap.Png);
            try
            {
                var startInfo = new ProcessStartInfo("tesseract") { RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (var argument in new[] { imagePath, "stdout", "-l", TesseractLanguage, "tsv" })
                    startInfo.ArgumentList.Add(argument);

                using var process = Process.Start(startInfo)!;
                var errorTask = process.StandardError.ReadToEndAsync();
                var tsv = await process.StandardOutput.ReadToEndAsync();
                await process.WaitForExitAsync();
                if (process.ExitCode != 0)
                    throw new IOException("tesseract failed: " + await errorTask);

                return new OcrResult(ReadLines(tsv));
            }
            finally
            {
                File.Delete(imagePath);
            }
        }

        /// <summary>
        /// Word rows of tesseract's TSV (level 5) grouped by their block, paragraph and line. A line
        /// is split where the gap between two words is wider than the words' height, so each table
        /// cell comes back as a line of its own.
        /// </summary>
        private static List<OcrLine> ReadLines(string tsv)
        {
            var words = tsv.Split('\n')
                .Skip(1)
                .Select(row => row.TrimEnd('\r').Split('\t'))
                .Where(cells => cells.Length >= 12 && cells[0] == "5" && !string.IsNullOrWhiteSpace(cells[11]))
                .Select(cells => new TesseractWord(
                    $"{cells[2]}.{cells[3]}.{cells[4]}",
                    int.Parse(cells[6], CultureInfo.InvariantCulture),
                    int.Parse(cells[7], CultureInfo.InvariantCulture),
                    int.Parse(cells[8], CultureInfo.InvariantCulture),
                    int.Parse(cells[9], CultureInfo.InvariantCulture),
                    cells[11].Trim()));

            var lines = new List<OcrLine>();
            foreach (var tesseractLine in words.GroupBy(word => word.LineKey))
            {
                var cell = new List<TesseractWord>();
                foreach (var word in tesseractLine.OrderBy(word => word.Left))
                {
                    var previous = cell.LastOrDefault();
                    if (previous != null && word.Left - (previous.Left + previous.Width) > System.Math.Max(previous.Height, word.Height))
                    {
                        lines.Add(new OcrLine(cell));
                        cell = new List<TesseractWord>();
                    }

                    cell.Add(word);
                }

                lines.Add(new OcrLine(cell));
            }

            return lines;
        }
    }

    internal sealed record TesseractWord(string LineKey, int Left, int Top, int Width, int Height, string Text);

    public sealed class OcrResult
    {
        internal OcrResult(IReadOnlyList<OcrLine> lines) => Lines = lines;

        public IReadOnlyList<OcrLine> Lines { get; }
    }

    public sealed class OcrLine
    {
        internal OcrLine(IReadOnlyList<TesseractWord> words)
        {
            Text = string.Join(" ", words.Select(word => word.Text));
            Words = words.Select(word => new OcrWord(new Windows.Foundation.Rect(word.Left, word.Top))).ToList();
        }

        public string Text { get; }

        public IReadOnlyList<OcrWord> Words { get; }
    }

    public sealed class OcrWord
    {
        internal OcrWord(Windows.Foundation.Rect boundingRect) => BoundingRect = boundingRect;

        public Windows.Foundation.Rect BoundingRect { get; }
    }
}

using System.Globalization;
using System.Linq;
using System.Text;
using UglyToad.PdfPig;

namespace Bank2Excel
{
    /// <summary>
    /// Base of the statement readers. Each reader answers for its own bank and statement type;
    /// this class only shares the first-page text that detection reads.
    /// </summary>
    public abstract class PdfStatementExtractorBase : IBankStatementExtractor
    {
        public abstract BankType BankType { get; }

        public abstract StatementType StatementType { get; }

        public abstract string BankName { get; }

        public abstract bool CanHandle(string pdfPath);

        public abstract List<Account> Extract(string pdfPath);

        /// <summary>
        /// The first page's words in reading order (rows by rounded bottom, top to bottom, then
        /// left to right), upper-cased, without accents and with whitespace collapsed, so
        /// DESCRIPCIÓN reads as DESCRIPCION. A file that is not a PDF throws from PdfPig.
        /// </summary>
        public static string ReadNormalizedFirstPageText(string pdfPath)
        {
            using var document = PdfDocument.Open(pdfPath);
            var rows = document.GetPage(1).GetWords()
                .GroupBy(word => Math.Round(word.BoundingBox.Bottom, 1))
                .OrderByDescending(group => group.Key)
                .Select(group => string.Join(" ", group.OrderBy(word => word.BoundingBox.Left).Select(word => word.Text)));

            var text = Util.Normalize(string.Join(" ", rows)).Normalize(NormalizationForm.FormD);
            var withoutAccents = new StringBuilder(text.Length);
            foreach (var character in text)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
                    withoutAccents.Append(character);
            }

            return withoutAccents.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}

/*
 * Turns an HSBC statement PDF into cleaned text rows and classifies those rows as a credit card or
 * checking statement. Rows come from HsbcCreditCardStatementExtractor.ReadRows, and OCR rows are
 * added when the text layer lacks the deferred-installments heading. Text-layer rows are then
 * decoded, and every row is normalized. The classifiers run case-sensitive phrase checks, so they
 * are meant for rows that have already been normalized, and the checking test rejects anything the
 * card test accepts.
 */
using System.Text.RegularExpressions;

namespace Bank2Excel.Extractors;

internal static class HsbcPdfSupport
{
    public static List<string> ReadNormalizedRows(string pdfPath)
    {
        var rows = ReadRows(pdfPath);

        // Only text-layer rows go through DecodeHsbcText; OCR rows are normalized as they are.
        // Rows that end up blank are dropped.
        return rows
            .Select(x => x.IsOcr ? NormalizeHsbcText(x.Text) : NormalizeHsbcText(DecodeHsbcText(x.Text)))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();
    }
    public static bool LooksLikeCreditCard(IEnumerable<string> rows)
    {
        var list = rows.ToList();

        // The movements-breakdown heading alone is not enough; at least one of three card-only
        // phrases must also appear.
        return list.Any(x => x.Contains("DESGLOSE DE MOVIMIENTOS")) &&
               (list.Any(x => x.Contains("TARJETA TITULAR")) ||
                list.Any(x => x.Contains("PAGO PARA NO GENERAR INTERESES")) ||
                list.Any(x => x.Contains("NIVEL DE USO DE TU TARJETA")));
    }

    public static bool LooksLikeCheckingAccount(IEnumerable<string> rows)
    {
        var list = rows.ToList();

        // The card check wins, so a document matching both patterns is never classed as checking.
        if (LooksLikeCreditCard(list))
            return false;

        var hasBank = list.Any(x => x.Contains("HSBC"));

        var hasAccountIdentity = list.Any(x =>
            x.Contains("CUENTA DE CHEQUES") ||
            x.Contains("SUPERCUENTA") ||
            x.Contains("SALDO FINAL DEL PERIODO") ||
            x.Contains("NUMERO DE CUENTA"));

        var hasMovementBreakdown = list.Any(x =>
            x.Contains("DESGLOSE DE MOVIMIENTOS") ||
            (x.Contains("FECHA") && x.Contains("DESCRIPCION") && x.Contains("SALDO")));

        return hasBank && hasAccountIdentity && hasMovementBreakdown;
    }

    public static List<HsbcCreditCardStatementExtractor.HsbcRow> ReadRows(string pdfPath)
    {
        var rows = HsbcCreditCardStatementExtractor.ReadRows(pdfPath);

        // OCR rows are appended after the text rows rather than replacing them, so the list can
        // hold both kinds. Any OCR exception is swallowed and the text rows are returned alone.
        if (!ContainsInstallmentsHeader(rows))
        {
            try
            {
                var ocrRows = OcrPdfTextExtractor.ExtractRows(pdfPath)
                    .Select(row => new HsbcCreditCardStatementExtractor.HsbcRow
                    {
                        PageNumber = row.PageNumber,
                        Text = row.Text,
                        IsOcr = true
                    })
                    .ToList();

                if (ocrRows.Count > 0)
                    rows.AddRange(ocrRows);
            }
            catch
            {
            }
        }

        return rows;
    }

    private static bool ContainsInstallmentsHeader(IEnumerable<HsbcCreditCardStatementExtractor.HsbcRow> rows)
    {
        foreach (var row in rows)
        {
            var line = row.IsOcr
                ? NormalizeHsbcText(row.Text)
                : NormalizeHsbcText(DecodeHsbcText(row.Text));

            // The regex branch also accepts "ESES" for a "MESES" that has lost its first letter.
            if (line.Contains("COMPRAS Y CARGOS DIFERIDOS A MESES SIN INTERESES", StringComparison.OrdinalIgnoreCase) ||
                (Regex.IsMatch(line, @"CARGOS\s+DIFERIDOS", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) &&
                 Regex.IsMatch(line, @"(MESES|ESES)\s+SIN\s+INTERESES", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)))
            {
                return true;
            }
        }

        return false;
    }
    public static string NormalizeHsbcText(string text)
    {
        return HsbcCreditCardStatementExtractor.NormalizeHsbcText(text);
    }

    public static string DecodeHsbcText(string rawText)
    {
        return HsbcCreditCardStatementExtractor.DecodeHsbcText(rawText);
    }
}

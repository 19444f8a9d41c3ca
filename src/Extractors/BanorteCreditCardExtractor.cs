/*
 * Turns a Banorte credit-card statement PDF into one account holding its parsed transactions.
 * CanHandle looks for bank and card-statement markers on the first page. Extract rebuilds text
 * rows from word positions on every page and ignores everything before the movements breakdown
 * heading. It then switches between an installment section and a regular section as their headings
 * appear, and parses each row with a regex for that section. A regular row that fails to parse but
 * looks like a currency or reference line is appended to the previous regular transaction's
 * description.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;

namespace Bank2Excel.Extractors;

public sealed class BanorteCreditCardExtractor : PdfStatementExtractorBase
{
    /// <summary>
    /// ParseDate indexes this map directly, so a month abbreviation missing from it throws
    /// KeyNotFoundException instead of failing quietly.
    /// </summary>
    private static readonly Dictionary<string, int> SpanishMonths = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ENE"] = 1,
        ["FEB"] = 2,
        ["MAR"] = 3,
        ["ABR"] = 4,
        ["MAY"] = 5,
        ["JUN"] = 6,
        ["JUL"] = 7,
        ["AGO"] = 8,
        ["SEP"] = 9,
        ["OCT"] = 10,
        ["NOV"] = 11,
        ["DIC"] = 12
    };

    public override BankType BankType => BankType.Banorte;

    public override StatementType StatementType => StatementType.CreditCardStatement;

    public override string BankName => "Banorte";

    public override bool CanHandle(string pdfPath)
    {
        var firstPageText = ReadNormalizedFirstPageText(pdfPath);
        // The first page must contain BANORTE plus at least one of the three credit-card phrases.
        // These Contains calls compare ordinally on the normalized text.
        return firstPageText.Contains("BANORTE")
               && (firstPageText.Contains("TARJETA DE CREDITO")
                   || firstPageText.Contains("PAGO PARA NO GENERAR INTERESES")
                   || firstPageText.Contains("PAGO MINIMO"));
    }

    public override List<Account> Extract(string pdfPath)
    {
        var rows = ReadRows(pdfPath);
        var transactions = new List<Transaction>();
        // The account name is read on its own from page 1, separately from the row list.
        var accountName = ExtractAccountName(pdfPath);

        // Rows are ignored until the breakdown heading appears. The heading row itself is skipped
        // by the continue below.
        var inSummary = false;
        var currentSection = BanorteCreditCardSection.None;
        Transaction? lastTransaction = null;

        foreach (var row in rows)
        {
            if (!inSummary)
            {
                if (row.NormalizedText.Contains("DESGLOSE DE MOVIMIENTOS", StringComparison.Ordinal))
                {
                    inSummary = true;
                }

                continue;
            }

            // TOTAL ABONOS ends parsing for the whole document, so rows after it on later pages
            // are never read. TOTAL CARGOS and NOTAS: only skip their own row.
            if (row.NormalizedText.StartsWith("TOTAL ABONOS", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            if (row.NormalizedText.StartsWith("TOTAL CARGOS", StringComparison.OrdinalIgnoreCase)
                || row.NormalizedText.StartsWith("NOTAS:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (row.NormalizedText.Contains("COMPRAS Y CARGOS DIFERIDOS A MESES SIN INTERESES", StringComparison.Ordinal))
            {
                currentSection = BanorteCreditCardSection.Installments;
                // Resetting lastTransaction stops a continuation row from attaching to a
                // transaction from the previous section.
                lastTransaction = null;
                continue;
            }

            if (row.NormalizedText.Contains("CARGOS, ABONOS Y COMPRAS REGULARES (NO A MESES)", StringComparison.Ordinal))
            {
                currentSection = BanorteCreditCardSection.Regular;
                lastTransaction = null;
                continue;
            }

            // Heading checks run first because the headings are found with Contains, while
            // ShouldSkipRow tests prefixes.
            if (ShouldSkipRow(row.NormalizedText))
            {
                continue;
            }

            // Rows in the None state, which fall between the breakdown heading and the first
            // section heading, are dropped.
            switch (currentSection)
            {
                case BanorteCreditCardSection.Installments:
                    if (TryParseInstallmentTransaction(row.NormalizedText, out var installmentTransaction))
                    {
                        // lastTransaction is not set here, so continuation rows can only extend
                        // regular transactions.
                        transactions.Add(installmentTransaction!);
                    }
                    break;

                case BanorteCreditCardSection.Regular:
                    if (TryParseRegularTransaction(row.NormalizedText, out var regularTransaction))
                    {
                        transactions.Add(regularTransaction!);
                        lastTransaction = regularTransaction;
                        break;
                    }

                    if (lastTransaction is not null && IsRegularContinuationRow(row.NormalizedText))
                    {
                        // The raw row text is appended, not the normalized form. For example, a
                        // following row "USD 65.00" adds that text to the previous purchase
                        // description.
                        lastTransaction.Description = (lastTransaction.Description + " " + row.Text).Trim();
                    }

                    break;
            }
        }

        return [new Account { Name = accountName, Transactions = transactions }];
    }

    private static string ExtractAccountName(string pdfPath)
    {
        using var document = PdfDocument.Open(pdfPath);
        var text = Util.Normalize(document.GetPage(1).Text);
        // The capture needs exactly 19 digits or hyphens, for example 1234-5678-9012-3456. Without
        // a match the name falls back to "Banorte Tarjeta".
        var match = Regex.Match(text, @"N[UÚ]MERO DE TARJETA:\s*([0-9\-]{19})", RegexOptions.CultureInvariant);
        return match.Success ? "Banorte " + match.Groups[1].Value : "Banorte Tarjeta";
    }

    private static bool ShouldSkipRow(string normalizedText)
    {
        // These prefixes match column-header fragments of the movement tables. Transaction rows
        // begin with a date, so they never match these prefixes.
        return string.IsNullOrWhiteSpace(normalizedText)
               || normalizedText.StartsWith("TARJETA TITULAR", StringComparison.OrdinalIgnoreCase)
               || normalizedText.StartsWith("FECHA DE", StringComparison.OrdinalIgnoreCase)
               || normalizedText.StartsWith("FECHA DELA", StringComparison.OrdinalIgnoreCase)
               || normalizedText.StartsWith("DESCRIPCION", StringComparison.OrdinalIgnoreCase)
               || normalizedText.StartsWith("MONTO", StringComparison.OrdinalIgnoreCase)
               || normalizedText.StartsWith("SALDO", StringComparison.OrdinalIgnoreCase)
               || normalizedText.StartsWith("PAGO", StringComparison.OrdinalIgnoreCase)
               || normalizedText.StartsWith("NUM.", StringComparison.OrdinalIgnoreCase)
               || normalizedText.StartsWith("TASA", StringComparison.OrdinalIgnoreCase)
               || normalizedText.Equals("INTERES APLICABLE", StringComparison.OrdinalIgnoreCase)
               || normalizedText.Equals("APLICABLE", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRegularContinuationRow(string normalizedText)
    {
        if (string.IsNullOrWhiteSpace(normalizedText))
        {
            return false;
        }

        // A row that starts with a date is treated as a new, unparsed transaction, not as extra
        // text.
        if (Regex.IsMatch(normalizedText, @"^\d{2}-[A-Z]{3}-\d{4}\b", RegexOptions.CultureInvariant))
        {
            return false;
        }

        // Only rows containing USD or "RT " count as continuations. Any other unparsed row is
        // dropped.
        return normalizedText.Contains("USD", StringComparison.OrdinalIgnoreCase)
               || normalizedText.Contains("RT ", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryParseInstallmentTransaction(string normalizedText, out Transaction? transaction)
    {
        transaction = null;
        // Example: "15-ENE-2024 TIENDA X $12,000.00 $8,000.00 $1,000.00 04/12 0.00%" gives date
        // 01-15-24, description "TIENDA X MSI 04/12", original 12000.00, pending 8000.00 and
        // payment 1000.00. The lazy description stops before the first run of three dollar
        // amounts.
        var match = Regex.Match(
            normalizedText,
            @"^(?<date>\d{2}-[A-Z]{3}-\d{4})\s+(?<description>.+?)\s+\$(?<original>[\d,]+\.\d{2})\s+\$(?<pending>[\d,]+\.\d{2})\s+\$(?<payment>[\d,]+\.\d{2})\s+(?<installment>\d{2}/\d{2})\s+(?<rate>[\d\.]+%)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        if (!match.Success)
        {
            return false;
        }

        var paymentNumber = match.Groups["installment"].Value;
        var description = CleanupDescription(match.Groups["description"].Value);
        var originalAmount = ParseMoney(match.Groups["original"].Value);
        var pendingAmount = ParseMoney(match.Groups["pending"].Value);
        var paymentAmount = ParseMoney(match.Groups["payment"].Value);

        // Amount, PaymentRequired and Debit all hold the monthly payment, not the original
        // purchase amount. Balance is fixed at zero.
        transaction = new Transaction
        {
            Date = ParseDate(match.Groups["date"].Value),
            Description = description + " MSI " + paymentNumber,
            Amount = paymentAmount,
            OriginalAmount = originalAmount,
            PendingAmount = pendingAmount,
            PaymentRequired = paymentAmount,
            PaymentNumber = paymentNumber,
            Debit = paymentAmount,
            Credit = null,
            Balance = decimal.Zero,
            Category = "Meses sin intereses"
        };

        return true;
    }

    private static bool TryParseRegularTransaction(string normalizedText, out Transaction? transaction)
    {
        transaction = null;
        // The amount must carry an explicit sign. For example, "03-FEB-2024 05-FEB-2024 PAGO
        // -$2,500.00" becomes a 2500.00 credit. The date comes from the operation date, and the
        // posting date is discarded.
        var match = Regex.Match(
            normalizedText,
            @"^(?<operation>\d{2}-[A-Z]{3}-\d{4})\s+(?<posting>\d{2}-[A-Z]{3}-\d{4})\s+(?<description>.+?)\s+(?<amount>[+-]\$[\d,]+\.\d{2})$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        if (!match.Success)
        {
            return false;
        }

        var description = CleanupDescription(match.Groups["description"].Value);
        var signedAmount = ParseSignedMoney(match.Groups["amount"].Value);
        var amount = Math.Abs(signedAmount);
        // A negative amount is recorded as a credit and a positive one as a debit. Amount always
        // holds the absolute value.
        var isPayment = signedAmount < decimal.Zero;

        transaction = new Transaction
        {
            Date = ParseDate(match.Groups["operation"].Value),
            Description = description,
            Amount = amount,
            Debit = isPayment ? null : amount,
            Credit = isPayment ? amount : null,
            Balance = decimal.Zero,
            Category = "No a meses"
        };

        return true;
    }

    private static string CleanupDescription(string description)
    {
        // Collapses runs of whitespace, including tabs, to single spaces.
        description = Regex.Replace(description, @"\s+", " ").Trim();
        return description.Trim();
    }

    private static decimal ParseMoney(string rawValue)
    {
        // "$12,000.00" becomes "12000.00" before parsing. The regexes only pass digits, commas and
        // a two-decimal point, so Parse receives that shape.
        return decimal.Parse(
            rawValue.Replace("$", string.Empty, StringComparison.Ordinal).Replace(",", string.Empty, StringComparison.Ordinal).Trim(),
            CultureInfo.InvariantCulture);
    }

    private static decimal ParseSignedMoney(string rawValue)
    {
        // Only a leading '-' makes the value negative, and '+' is treated as positive. Both signs
        // are removed before ParseMoney strips the $ and commas.
        var sign = rawValue.StartsWith("-", StringComparison.Ordinal) ? decimal.MinusOne : decimal.One;
        return ParseMoney(rawValue.TrimStart('+', '-')) * sign;
    }

    private static string ParseDate(string rawDate)
    {
        var match = Regex.Match(rawDate, @"^(?<day>\d{2})-(?<month>[A-Z]{3})-(?<year>\d{4})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success)
        {
            throw new FormatException($"String '{rawDate}' was not recognized as a valid DateTime.");
        }

        var day = int.Parse(match.Groups["day"].Value, CultureInfo.InvariantCulture);
        var month = SpanishMonths[match.Groups["month"].Value.ToUpperInvariant()];
        var year = int.Parse(match.Groups["year"].Value, CultureInfo.InvariantCulture);
        // An impossible day such as 31-FEB makes the DateTime constructor throw
        // ArgumentOutOfRangeException. Output example: 05-FEB-2024 becomes "02-05-24".
        var parsedDate = new DateTime(year, month, day);
        return parsedDate.ToString("MM-dd-yy", CultureInfo.InvariantCulture);
    }

    private static List<BanortePdfRow> ReadRows(string pdfPath)
    {
        var rows = new List<BanortePdfRow>();
        using var document = PdfDocument.Open(pdfPath);

        for (var pageNumber = 1; pageNumber <= document.NumberOfPages; pageNumber++)
        {
            var page = document.GetPage(pageNumber);
            // Words whose bottom edges round to the same tenth of a unit form one row. PDF y grows
            // upward, so descending order reads from the top of the page down. Words that differ
            // by more than the rounding end up on separate rows.
            var groups = page.GetWords()
                .GroupBy(word => Math.Round(word.BoundingBox.Bottom, 1))
                .OrderByDescending(group => group.Key);

            foreach (var group in groups)
            {
                // Sorting by left edge restores reading order within a row before the words are
                // joined with single spaces.
                var orderedWords = group.OrderBy(word => word.BoundingBox.Left).ToList();
                var text = string.Join(" ", orderedWords.Select(word => word.Text)).Trim();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // Both forms are kept: the normalized text drives all matching, and the raw
                    // text is what gets appended to descriptions.
                    rows.Add(new BanortePdfRow(text, Util.Normalize(text)));
                }
            }
        }

        return rows;
    }

    private enum BanorteCreditCardSection
    {
        None,
        Installments,
        Regular
    }

    private sealed record BanortePdfRow(string Text, string NormalizedText);
}

/*
 * Turns a BBVA checking-account statement PDF into one account with its transactions. CanHandle
 * and ExtractStatementPeriod read text from ReadNormalizedFirstPageText, and Extract reads OCR
 * rows sorted into page and vertical order. ParseTransactions walks those rows as a small state
 * machine: it waits for the movements header, starts a record on each "date | date |" line, and
 * appends other lines to the open record until a totals line. MaterializeTransactions then decides
 * debit, credit and balance for each record, carrying a running balance that starts from the
 * opening balance.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Bank2Excel.Extractors;

public sealed class BbvaCheckingAccountStatementExtractor : PdfStatementExtractorBase
{
    private static readonly Regex StatementPeriodRegex = new(
        @"PERIODO\s*DEL\s+(?<start>\d{2}/\d{2}/\d{4})\s+AL\s+(?<end>\d{2}/\d{2}/\d{4})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Day digits may be read by OCR as O or I, so both are accepted here and fixed in
    /// ParseStatementDate; for example "O3/ENE | 03/ENE | SPEI RECIBIDO | 1,500.00 | 9,000.00"
    /// matches with rest holding the description and amounts.
    /// </summary>
    private static readonly Regex OcrTransactionStartRegex = new(
        @"^(?<operation>[0-9OI]{2}/[A-Z]{3})\s*\|\s*(?<settlement>[0-9OI]{2}/[A-Z]{3})\s*\|\s*(?<rest>.+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// A value needs comma thousands groups and exactly two decimals: "1,234.56" matches, but
    /// "1234.56" and "12.5" do not.
    /// </summary>
    private static readonly Regex MoneyRegex = new(
        @"\b\d{1,3}(?:,\d{3})*\.\d{2}\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The indexer in ParseStatementDate throws KeyNotFoundException for any month token not listed
    /// here.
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

    public override BankType BankType => BankType.Bbva;
    public override StatementType StatementType => StatementType.AccountStatement;
    public override string BankName => "BBVA";

    public override bool CanHandle(string pdfPath)
    {
        var text = ReadNormalizedFirstPageText(pdfPath);
        // All three markers must appear, compared case-sensitively.
        return text.Contains("BBVA", StringComparison.Ordinal)
            && text.Contains("DETALLE DE MOVIMIENTOS REALIZADOS", StringComparison.Ordinal)
            && text.Contains("PERIODO", StringComparison.Ordinal);
    }

    public override List<Account> Extract(string pdfPath)
    {
        var (statementStart, statementEnd) = ExtractStatementPeriod(pdfPath);
        // Sorting by page and then Y puts the rows back into reading order, which the section
        // state machine depends on.
        var ocrRows = OcrPdfTextExtractor.ExtractRows(pdfPath)
            .Where(x => !string.IsNullOrWhiteSpace(x.Text))
            .OrderBy(x => x.PageNumber)
            .ThenBy(x => x.Y)
            .ToList();

        var openingBalance = ExtractOpeningBalance(ocrRows);
        var transactions = ParseTransactions(ocrRows, statementStart, statementEnd, openingBalance);

        return
        [
            new Account
            {
                Name = "BBVA Cuenta de Cheques",
                Transactions = transactions
            }
        ];
    }

    /// <summary>
    /// Throws if the period line is missing, and ParseExact throws if either date is malformed.
    /// </summary>
    private static (DateTime Start, DateTime End) ExtractStatementPeriod(string pdfPath)
    {
        var text = ReadNormalizedFirstPageText(pdfPath);
        var match = StatementPeriodRegex.Match(text);
        if (!match.Success)
            throw new InvalidOperationException("No se encontró el periodo del estado de cuenta de BBVA.");

        var start = DateTime.ParseExact(match.Groups["start"].Value, "dd/MM/yyyy", CultureInfo.InvariantCulture);
        var end = DateTime.ParseExact(match.Groups["end"].Value, "dd/MM/yyyy", CultureInfo.InvariantCulture);
        return (start, end);
    }

    private static decimal ExtractOpeningBalance(List<OcrPageRow> rows)
    {
        // Takes the first matching row anywhere in the document and its last money value, so
        // "Saldo Anterior 12,345.67" gives 12345.67; a missing row or amount yields 0.
        var balanceRow = rows.FirstOrDefault(x => x.Text.Contains("Saldo Anterior", StringComparison.OrdinalIgnoreCase));
        if (balanceRow is null)
            return 0m;

        var lastMoney = MoneyRegex.Matches(balanceRow.Text).Select(x => x.Value).LastOrDefault();
        return string.IsNullOrWhiteSpace(lastMoney) ? 0m : ParseMoney(lastMoney);
    }

    private static List<Transaction> ParseTransactions(
        List<OcrPageRow> rows,
        DateTime statementStart,
        DateTime statementEnd,
        decimal openingBalance)
    {
        var parsedTransactions = new List<ParsedBbvaTransaction>();
        ParsedBbvaTransaction? current = null;
        var inTransactionSection = false;
        // Starting at 0 means the first row always counts as a new page, and each new page resets
        // the flag, so the movements header must reappear on a page for that page's rows to be
        // read.
        var currentPage = 0;

        foreach (var row in rows)
        {
            if (row.PageNumber != currentPage)
            {
                currentPage = row.PageNumber;
                inTransactionSection = false;
            }

            var text = NormalizeOcrText(row.Text);
            if (string.IsNullOrWhiteSpace(text))
                continue;

            if (!inTransactionSection)
            {
                if (text.Contains("DETALLE DE MOVIMIENTOS REALIZADOS", StringComparison.OrdinalIgnoreCase))
                    inTransactionSection = true;
                // Every row up to and including the header is ignored.
                continue;
            }

            if (IsSectionEnd(text))
            {
                if (current is not null)
                    parsedTransactions.Add(current);
                // The totals line ends parsing for the whole document, including any later pages.
                break;
            }

            if (ShouldSkipRow(text))
                continue;

            var match = OcrTransactionStartRegex.Match(text);
            if (match.Success)
            {
                if (current is not null)
                    parsedTransactions.Add(current);

                current = CreateTransaction(match, statementStart, statementEnd);
                continue;
            }

            // Lines before the first transaction start are dropped because current is still null.
            current?.Append(text);
        }

        // ParsedBbvaTransaction does not override Equals, so Contains checks reference identity
        // and stops the record already added at a totals line from being added twice.
        if (current is not null && !parsedTransactions.Contains(current))
            parsedTransactions.Add(current);

        return MaterializeTransactions(parsedTransactions, openingBalance);
    }

    private static bool IsSectionEnd(string text)
    {
        return text.Contains("TOTAL DE MOVIMIENTOS", StringComparison.OrdinalIgnoreCase)
            || text.Contains("TOTAL MOVIMIENTOS", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ShouldSkipRow(string text)
    {
        return text.StartsWith("FECHA", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("OPER | LIQ", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("BBVA BANCOMER", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("AV. PASEO", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("ESTADO DE CUENTA", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("INVERSION LIBRETON", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("PAGINA ", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("NO. DE", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("NO. DE CLIENTE", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("INFORMACION FINANCIERA", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the operation date is used; the settlement column is matched but ignored.
    /// Pipe-separated pieces containing money go to the amount list in order, and the rest form the
    /// description.
    /// </summary>
    private static ParsedBbvaTransaction CreateTransaction(Match match, DateTime statementStart, DateTime statementEnd)
    {
        var operationDate = ParseStatementDate(match.Groups["operation"].Value, statementStart, statementEnd);
        var rest = match.Groups["rest"].Value;
        var parts = rest.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var descriptionParts = new List<string>();
        var amountTokens = new List<string>();

        foreach (var part in parts)
        {
            if (MoneyRegex.IsMatch(part))
            {
                amountTokens.AddRange(MoneyRegex.Matches(part).Select(x => x.Value));
                continue;
            }

            // Removes a trailing lone O or 0 left by an empty column, so "SPEI RECIBIDO O" becomes
            // "SPEI RECIBIDO".
            var cleaned = Regex.Replace(part, @"\b[O0]\b$", string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(cleaned))
                descriptionParts.Add(cleaned);
        }

        return new ParsedBbvaTransaction
        {
            OperationDate = operationDate,
            DescriptionParts = descriptionParts,
            AmountTokens = amountTokens
        };
    }

    private static List<Transaction> MaterializeTransactions(
        List<ParsedBbvaTransaction> parsedTransactions,
        decimal openingBalance)
    {
        var transactions = new List<Transaction>();
        var runningBalance = openingBalance;

        foreach (var parsed in parsedTransactions)
        {
            // Records with no amounts or no description never become transactions.
            if (parsed.AmountTokens.Count == 0)
                continue;

            var description = Regex.Replace(string.Join(" ", parsed.DescriptionParts.Concat(parsed.ContinuationParts)), @"\s+", " ").Trim();
            if (string.IsNullOrWhiteSpace(description))
                continue;

            // An account-opening line is kept only when at least two amounts were read.
            if (description.Contains("APERTURA DE CUENTA", StringComparison.OrdinalIgnoreCase) && parsed.AmountTokens.Count < 2)
                continue;

            // Only continuation lines mentioning REFERENCIA go into the memo; all continuation
            // lines also go into the description.
            var memo = string.Join(" ", parsed.ContinuationParts.Where(x => x.Contains("REFERENCIA", StringComparison.OrdinalIgnoreCase))).Trim();
            // With three or more amounts the last two are treated as balance columns and excluded:
            // ["1,500.00", "9,000.00", "9,000.00"] leaves one movement of 1500 and a balance of
            // 9000.
            var movementAmounts = parsed.AmountTokens.Count >= 3
                ? parsed.AmountTokens.Take(parsed.AmountTokens.Count - 2).ToList()
                : parsed.AmountTokens.ToList();

            decimal? debit = null;
            decimal? credit = null;
            decimal? balance = null;
            if (parsed.AmountTokens.Count >= 3)
                balance = ParseMoney(parsed.AmountTokens[^1]);

            // With two movement amounts the first is the debit and the second the credit; a zero
            // becomes null, so "0.00 | 1,500.00" is a credit of 1500.
            if (movementAmounts.Count >= 2)
            {
                debit = ParseOptionalMoney(movementAmounts[0]);
                credit = ParseOptionalMoney(movementAmounts[1]);
            }
            else if (movementAmounts.Count == 1)
            {
                var amount = ParseOptionalMoney(movementAmounts[0]);
                // A lone amount has no column position, so the description keywords decide its
                // side.
                if (LooksLikeCredit(description))
                    credit = amount;
                else
                    debit = amount;
            }

            // Skips records whose movement amounts were all zero.
            if (!debit.HasValue && !credit.HasValue)
                continue;

            // Amount is positive for both debits and credits; the sign lives in which of Debit or
            // Credit is set.
            var amountValue = credit ?? debit ?? 0m;
            // Without a printed balance it is derived: running 1,000 with a debit of 200 gives
            // 800.
            var balanceValue = balance ?? (runningBalance + (credit ?? 0m) - (debit ?? 0m));
            transactions.Add(new Transaction
            {
                Date = parsed.OperationDate.ToString("MM-dd-yy", CultureInfo.InvariantCulture),
                Description = description,
                Memo = memo,
                Debit = debit,
                Credit = credit,
                Amount = amountValue,
                Balance = balanceValue,
                Category = "Cuenta de cheques"
            });

            // Later derived balances continue from this value, whether printed or derived.
            runningBalance = balanceValue;
        }

        return transactions;
    }

    private static bool LooksLikeCredit(string description)
    {
        // A sent transfer (SPEI ENVIADO, TRANSFERENCIA ENVIADA) leaves the account.
        if (description.Contains("ENVIAD", StringComparison.OrdinalIgnoreCase))
            return false;

        // Any description without one of these keywords is treated as a debit.
        return description.Contains("ABONO", StringComparison.OrdinalIgnoreCase)
            || description.Contains("DEPOSITO", StringComparison.OrdinalIgnoreCase)
            || description.Contains("RECIBIDO", StringComparison.OrdinalIgnoreCase)
            || description.Contains("TRANSFER", StringComparison.OrdinalIgnoreCase)
            || description.Contains("SPEI", StringComparison.OrdinalIgnoreCase);
    }

    private static decimal ParseMoney(string rawValue)
    {
        // Commas are removed before parsing; decimal.Parse throws on text it cannot read.
        return decimal.Parse(rawValue.Replace(",", string.Empty, StringComparison.Ordinal), CultureInfo.InvariantCulture);
    }

    private static decimal? ParseOptionalMoney(string rawValue)
    {
        var value = ParseMoney(rawValue);
        // Mapping zero to null keeps an empty "0.00" column from counting as a movement.
        return value == 0m ? null : value;
    }

    private static DateTime ParseStatementDate(string rawDate, DateTime statementStart, DateTime statementEnd)
    {
        var parts = rawDate.Split('/');
        // Only the day is corrected for OCR letters; the month token is used as read.
        var day = int.Parse(parts[0].Replace('O', '0').Replace('I', '1'), CultureInfo.InvariantCulture);
        var monthToken = parts[1];
        var month = SpanishMonths[monthToken];
        // Trying both years places a day correctly when the period spans December into January:
        // 05/ENE is outside the period in the first year and inside it in the second.
        var years = new[] { statementStart.Year, statementEnd.Year }.Distinct();

        foreach (var year in years)
        {
            var candidate = new DateTime(year, month, day);
            if (candidate >= statementStart && candidate <= statementEnd)
                return candidate;
        }

        // Falls back to the end year when no candidate lies in the period; an impossible day such
        // as 31/FEB throws.
        return new DateTime(statementEnd.Year, month, day);
    }

    private static string NormalizeOcrText(string text)
    {
        // A lone IA word is OCR's reading of LA; IA at the end of a word such as REFERENCIA stays.
        return Regex.Replace(
                Regex.Replace(text.ToUpperInvariant(), @"\bIA ", "LA ")
                    .Replace('Ö', 'O')
                    .Replace('Ó', 'O')
                    .Replace('Å', 'A')
                    .Replace("OI/", "01/", StringComparison.Ordinal)
                    .Replace("| O |", "| 0 |", StringComparison.Ordinal),
                @"\s+",
                " ")
            .Trim();
    }

    /// <summary>
    /// One open record: the pieces of its start line plus the raw continuation lines that follow
    /// it.
    /// </summary>
    private sealed class ParsedBbvaTransaction
    {
        public required DateTime OperationDate { get; init; }
        public List<string> DescriptionParts { get; init; } = [];
        public List<string> ContinuationParts { get; } = [];
        public List<string> AmountTokens { get; init; } = [];

        public void Append(string text) => ContinuationParts.Add(text);
    }
}

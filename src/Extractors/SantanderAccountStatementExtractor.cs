/*
 * Builds one Santander checking account from OCR rows. CanHandle looks for the bank name, the
 * account headings and the table column header. Extract orders the rows, then reads the account
 * name and the opening balance. It cuts the movements table into blocks that each start at a dated
 * row and parses every block into a Transaction. Last, it recomputes each amount and its credit or
 * debit side from consecutive balances. CanHandle and Extract each run OCR on their own.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Bank2Excel;

namespace Bank2Excel.Extractors;

public sealed class SantanderAccountStatementExtractor : PdfStatementExtractorBase
{
    /// <summary>
    /// Matches a date at the start of a row, such as "05-ENE-2024". The month part must be three
    /// uppercase letters that are a key of SpanishMonths, or ParseDate throws.
    /// </summary>
    private static readonly Regex DateRegex = new(@"^\d{2}-[A-Z]{3}-\d{4}", RegexOptions.Compiled);
    private static readonly Regex AccountNumberRegex = new(@"\d{2}-\d{8}-\d", RegexOptions.Compiled);
    private static readonly Dictionary<string, int> SpanishMonths = new()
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

    public override BankType BankType => BankType.Santander;
    public override StatementType StatementType => StatementType.AccountStatement;
    public override string BankName => "Santander";

    public override bool CanHandle(string pdfPath)
    {
        var rows = OcrPdfTextExtractor.ExtractRows(pdfPath)
            .Select(x => NormalizeForMatch(x.Text))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();

        var hasBank = rows.Any(x => x.Contains("SANTANDER", StringComparison.Ordinal));
        var hasAccountIdentity = rows.Any(x =>
            x.Contains("SUPERCUENTA CHEQUES", StringComparison.Ordinal) ||
            x.Contains("SALDO FINAL DEL PERIODO ANTERIOR", StringComparison.Ordinal) ||
            x.Contains("MOVIMIENTOS CUENTA DE CHEQUES", StringComparison.Ordinal));
        var hasMovementBreakdown = rows.Any(x =>
            x.Contains("FECHA", StringComparison.Ordinal) &&
            x.Contains("DESCRIPCION", StringComparison.Ordinal) &&
            x.Contains("SALDO", StringComparison.Ordinal));

        // An account heading alone is enough. Without one, both the bank name and the column
        // header are required.
        return (hasBank || hasAccountIdentity) && (hasAccountIdentity || hasMovementBreakdown);
    }

    public override List<Account> Extract(string pdfPath)
    {
        // Ordering by page and then by Y lets blocks read top to bottom across pages, so
        // continuation lines stay with their transaction.
        var rows = OcrPdfTextExtractor.ExtractRows(pdfPath)
            .Where(x => !string.IsNullOrWhiteSpace(x.Text))
            .OrderBy(x => x.PageNumber)
            .ThenBy(x => x.Y)
            .ToList();

        var accountName = ExtractAccountName(rows);
        var openingBalance = ExtractOpeningBalance(rows);
        var transactions = ExtractTransactionBlocks(rows)
            .Select(ParseTransactionBlock)
            .Where(x => x != null)
            .Cast<Transaction>()
            .ToList();

        // Replaces the amounts parsed from the cells with amounts derived from the balances.
        ApplyRunningBalances(transactions, openingBalance);

        return new List<Account>(1)
        {
            new()
            {
                Name = accountName,
                Transactions = transactions
            }
        };
    }

    private static string ExtractAccountName(List<OcrPageRow> rows)
    {
        var accountHeader = rows.FirstOrDefault(x =>
            x.Text.Replace(" ", "", StringComparison.OrdinalIgnoreCase).Contains("SUPERCUENTACHEQUES", StringComparison.OrdinalIgnoreCase));

        if (accountHeader == null)
            return "Santander Cuenta de Cheques";

        var match = AccountNumberRegex.Match(accountHeader.Text);

        return match.Success
            ? "Santander " + match.Value
            : "Santander Cuenta de Cheques";
    }

    private static decimal ExtractOpeningBalance(List<OcrPageRow> rows)
    {
        var openingRow = rows.FirstOrDefault(x =>
            x.Text.Contains("SALDO FINAL DEL PERIODO ANTERIOR", StringComparison.OrdinalIgnoreCase));

        // With no opening balance row, the whole extraction fails instead of returning partial
        // data.
        if (openingRow == null)
            throw new InvalidOperationException("No se encontró el saldo inicial del periodo anterior en el estado de cuenta de Santander.");

        return ParseMoney(ExtractLastMoneyToken(openingRow.Text));
    }

    /// <summary>
    /// Works as a state machine. It skips rows until the movements heading, then until the
    /// FECHA/DESCRIPCION/SALDO header. It then collects rows until a TOTAL line, this period's
    /// closing balance, or the Dinero Creciente movements section. Undated rows before the first
    /// dated row are discarded.
    /// </summary>
    private static List<List<string>> ExtractTransactionBlocks(List<OcrPageRow> rows)
    {
        var blocks = new List<List<string>>();
        List<string>? currentBlock = null;
        bool inAccountBreakdown = false;
        bool headerFound = false;

        foreach (var row in rows)
        {
            var text = row.Text.Trim();

            if (IsAccountTransactionsHeader(text))
            {
                inAccountBreakdown = true;
                continue;
            }

            if (!inAccountBreakdown)
                continue;

            if (text.Contains("Dinero Creciente Santander", StringComparison.OrdinalIgnoreCase) &&
                text.Contains("movimientos", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            if (!headerFound)
            {
                if (text.Contains("FECHA", StringComparison.OrdinalIgnoreCase) &&
                    text.Contains("DESCRIPCION", StringComparison.OrdinalIgnoreCase) &&
                    text.Contains("SALDO", StringComparison.OrdinalIgnoreCase))
                {
                    headerFound = true;
                }

                continue;
            }

            var normalized = NormalizeForMatch(text);

            if (normalized.StartsWith("TOTAL", StringComparison.OrdinalIgnoreCase))
                break;

            // The previous period's closing balance (SALDO FINAL DEL PERIODO ANTERIOR) may open the
            // table; only this period's closing balance ends it.
            if (normalized.Contains("SALDO FINAL DEL PERIODO", StringComparison.OrdinalIgnoreCase) &&
                !normalized.Contains("ANTERIOR", StringComparison.OrdinalIgnoreCase))
                break;

            // A dated row closes the current block and opens a new one. Undated rows that follow
            // are treated as continuation lines of the description.
            if (DateRegex.IsMatch(text))
            {
                if (currentBlock != null)
                    blocks.Add(currentBlock);

                currentBlock = new List<string> { text };
                continue;
            }

            if (currentBlock != null)
                currentBlock.Add(text);
        }

        if (currentBlock != null)
            blocks.Add(currentBlock);

        return blocks;
    }

    private static Transaction? ParseTransactionBlock(List<string> block)
    {
        // Cells are split on '|'. Fewer than two cells means there is no amount/balance pair, so
        // the block is skipped.
        var firstRowParts = block[0]
            .Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        if (firstRowParts.Length < 2)
            return null;

        var firstRowText = firstRowParts[0];
        var dateMatch = DateRegex.Match(firstRowText);

        if (!dateMatch.Success)
            return null;

        var firstRowDescriptionStart = firstRowText[dateMatch.Length..].Trim();
        // Strips digits stuck to the front of the description, so "05-ENE-2024 123PAGO" becomes
        // "PAGO".
        firstRowDescriptionStart = Regex.Replace(firstRowDescriptionStart, @"^\d+", "");

        var descriptionTail = block.Skip(1);
        var description = string.Join(" ", new[] { firstRowDescriptionStart }.Concat(descriptionTail))
            .Trim();
        description = Regex.Replace(description, @"\s+", " ");

        // The row's last two cells are the amount and the balance: [..., amount, balance]
        var amountToken = firstRowParts.Length >= 2
            ? ExtractLastMoneyToken(firstRowParts[^2])
            : null;

        var balanceCell = firstRowParts[^1];
        // Throws if the balance cell holds no number, which stops Extract.
        var balance = ParseMoney(ExtractLastMoneyToken(balanceCell));
        // This keyword-based side is provisional. Later, only AdjustOpeningBalance reads it, and
        // only for the first transaction.
        var isCredit = IsCreditDescription(description);

        var amount = amountToken != null
            ? ParseMoney(amountToken)
            : (decimal?)null;

        return new Transaction
        {
            Date = ParseDate(dateMatch.Value),
            Description = description,
            Balance = balance,
            Amount = amount,
            Credit = isCredit ? amount : null,
            Debit = isCredit ? null : amount
        };
    }

    /// <summary>
    /// Walks the balances in order. For example, with an opening balance of 1,000.00 and balances
    /// of 1,250.00 then 1,100.00, the first row becomes a credit of 250.00 and the second a debit
    /// of 150.00. An unchanged balance gives an Amount of 0 with neither Credit nor Debit set.
    /// </summary>
    private static void ApplyRunningBalances(List<Transaction> transactions, decimal openingBalance)
    {
        openingBalance = AdjustOpeningBalance(transactions, openingBalance);
        var previousBalance = openingBalance;

        foreach (var transaction in transactions)
        {
            var delta = transaction.Balance - previousBalance;
            var absoluteDelta = Math.Abs(delta);

            transaction.Amount = absoluteDelta;
            transaction.Credit = delta > 0 ? absoluteDelta : null;
            transaction.Debit = delta < 0 ? absoluteDelta : null;

            previousBalance = transaction.Balance;
        }
    }

    /// <summary>
    /// "05-ENE-2024" becomes "01-05-24" in MM-dd-yy. A month missing from SpanishMonths throws
    /// KeyNotFoundException.
    /// </summary>
    private static string ParseDate(string rawDate)
    {
        var parts = rawDate.Split('-');
        var day = int.Parse(parts[0], CultureInfo.InvariantCulture);
        var month = SpanishMonths[parts[1]];
        var year = int.Parse(parts[2], CultureInfo.InvariantCulture);

        return new DateTime(year, month, day)
            .ToString("MM-dd-yy", CultureInfo.InvariantCulture);
    }

    private static string ExtractLastMoneyToken(string text)
    {
        // Changes the letter o/O to 0 first. A token must start and end with a digit, so a lone
        // digit is not a token. When several tokens appear, the last one is taken.
        var normalized = text.Replace("o", "0", StringComparison.OrdinalIgnoreCase);
        var matches = Regex.Matches(normalized, @"[\d][\d,\.]*[\d]");

        if (matches.Count == 0)
            throw new InvalidOperationException("No se encontró un monto válido en la línea: " + text);

        return matches[^1].Value;
    }

    private static decimal ParseMoney(string rawValue)
    {
        var normalized = rawValue
            .Replace("o", "0", StringComparison.OrdinalIgnoreCase)
            .Replace(" ", string.Empty, StringComparison.Ordinal);

        normalized = Regex.Replace(normalized, @"[^\d,\.]", "");

        // The rightmost '.' or ',' is taken as the decimal separator, and every other non-digit
        // before it is removed. For example, "1,234.56" splits into "1234" and "56" and parses as
        // 1234.56. With no separator, the digits parse as a whole number.
        var decimalSeparatorIndex = Math.Max(normalized.LastIndexOf('.'), normalized.LastIndexOf(','));

        if (decimalSeparatorIndex < 0)
            return decimal.Parse(normalized, CultureInfo.InvariantCulture);

        var wholePart = Regex.Replace(normalized[..decimalSeparatorIndex], @"[^\d]", "");
        var decimalPart = Regex.Replace(normalized[(decimalSeparatorIndex + 1)..], @"[^\d]", "");
        var canonical = $"{wholePart}.{decimalPart}";

        return decimal.Parse(canonical, CultureInfo.InvariantCulture);
    }

    private static bool IsAccountTransactionsHeader(string text)
    {
        return text.Contains("movimientos cuenta de cheques", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeForMatch(string text)
    {
        var normalized = Util.Normalize(text);
        // After Util.Normalize, every character that is neither a word character nor whitespace is
        // removed. This is why phrase checks such as "SALDO FINAL DEL PERIODO" still match when
        // punctuation is present.
        return Regex.Replace(normalized, @"[^\w\s]", "");
    }

    private static bool IsCreditDescription(string description)
    {
        return description.Contains("ABONO", StringComparison.OrdinalIgnoreCase) ||
               description.Contains("DEPOSITO", StringComparison.OrdinalIgnoreCase) ||
               description.Contains("RECIBIDO", StringComparison.OrdinalIgnoreCase) ||
               description.Contains("DEVOLUCION", StringComparison.OrdinalIgnoreCase);
    }

    private static decimal AdjustOpeningBalance(List<Transaction> transactions, decimal openingBalance)
    {
        var firstTransaction = transactions.FirstOrDefault();

        // With no transactions, or no amount on the first one, the printed opening balance is
        // kept.
        if (firstTransaction?.Amount == null)
            return openingBalance;

        // When the opening balance worked out from the first row differs by at most 1.00, that
        // worked-out balance is used as the start.
        var inferredOpeningBalance = firstTransaction.Credit != null
            ? firstTransaction.Balance - firstTransaction.Amount.Value
            : firstTransaction.Balance + firstTransaction.Amount.Value;

        // For example, a printed opening balance of 1,000.00 and a first-row debit of 200.00
        // leaving 800.50 give an inferred 1,000.50. That is within 1.00, so 1,000.50 is used, and
        // the first amount stays 200.00.
        if (Math.Abs(inferredOpeningBalance - openingBalance) <= 1.00m)
            return inferredOpeningBalance;

        return openingBalance;
    }
}

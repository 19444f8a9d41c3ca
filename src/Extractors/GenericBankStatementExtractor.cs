/*
 * Turns a bank statement PDF into one Account of transactions without knowing the bank in advance.
 * Rows come from both the PDF text layer and OCR, merged and sorted by page and vertical position.
 * The first-page text and those rows decide whether this is a credit card or an account statement,
 * and which bank name to show. Credit card rows go through a section-aware loop with two line
 * patterns. Account rows are grouped into multi-line candidates, parsed by counting the money
 * tokens at their end, then checked against running balances. When this generic parse yields
 * nothing, a bank-specific extractor chosen by bank and statement type, or by probing each one's
 * CanHandle, supplies the result.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Bank2Excel.Extractors;

/// <summary>
/// Reports AutoDetect for both bank and statement type, so it is not tied to one layout. Every
/// public entry point reads the file again from disk, both as text and through OCR.
/// </summary>
public sealed class GenericBankStatementExtractor : PdfStatementExtractorBase
{
    /// <summary>
    /// Matches a deferred-payment row: a date, a lazy description, then three money columns
    /// (original, pending, payment), each with an optional dollar sign, and a payment-number cell
    /// such as "03/12" or "03 DE 12". The money groups allow inner spaces, so digits split by OCR
    /// still match, and ParseMoney strips those spaces.
    /// </summary>
    private static readonly Regex CreditCardInstallmentRegex = new(
        @"^(?<date>\d{2}(?:[-/ ][A-Z0-9]{2,3})(?:[-/ ]\d{4})?)\s+(?<description>.+?)\s+\$?(?<original>[\d,\.\s]+)\s+\$?(?<pending>[\d,\.\s]+)\s+\$?(?<payment>[\d,\.\s]+)\s+(?<installment>\d{2}(?:/\d{2}|\s+DE\s+\d{2}))",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches a regular card row made of an operation date, a posting date, a description and one
    /// signed amount that must end the line. Only the operation date is used later.
    /// </summary>
    private static readonly Regex CreditCardRegularRegex = new(
        @"^(?<operation>\d{2}(?:[-/ ][A-Z0-9]{2,3})(?:[-/ ]\d{4})?)\s+(?<posting>\d{2}(?:[-/ ][A-Z0-9]{2,3})(?:[-/ ]\d{4})?)\s+(?<description>.+?)\s+(?<amount>[+-]?\$?[\d,\.]+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Recognizes a date only at the start of a row, in the forms day/MMM, day-MMM-year or day MMM
    /// year. A row that passes this test opens a new account candidate.
    /// </summary>
    private static readonly Regex AccountDateRegex = new(
        @"^(?<date>\d{2}(?:[-/][A-Z]{3}[-/]\d{4}|/[A-Z]{3}|[- ][A-Z]{3}[- ]\d{4}))\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// A money token starts and ends with a digit and may hold commas and dots between them. So
    /// "1,234.56." yields "1,234.56", and a lone digit such as "5" is never a money token.
    /// </summary>
    private static readonly Regex MoneyRegex = new(@"\d[\d,\.]*\d", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Maps three-letter month abbreviations, with several alternative spellings for some months,
    /// to month numbers. Lookups ignore case. An abbreviation missing here makes the indexer in
    /// ParseDate throw.
    /// </summary>
    private static readonly Dictionary<string, int> MonthMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ENE"] = 1,
        ["FEB"] = 2,
        ["MAR"] = 3,
        ["ABR"] = 4,
        ["APR"] = 4,
        ["MAY"] = 5,
        ["JUN"] = 6,
        ["JUL"] = 7,
        ["AGO"] = 8,
        ["AUG"] = 8,
        ["SEP"] = 9,
        ["SET"] = 9,
        ["OCT"] = 10,
        ["NOV"] = 11,
        ["DIC"] = 12,
        ["DEC"] = 12,
    };

    public override BankType BankType => BankType.AutoDetect;

    public override StatementType StatementType => StatementType.AutoDetect;

    public override string BankName => "Generic";

    /// <summary>
    /// Accepts the file when any of a few section or balance keywords appears in the first-page
    /// text or in any merged row. Both sources are normalized before the comparison.
    /// </summary>
    public override bool CanHandle(string pdfPath)
    {
        var firstPageText = ReadBestEffortFirstPageText(pdfPath);
        // Rows come from both the text layer and OCR, so a scanned PDF with no text layer can
        // still be accepted.
        var rows = ReadCombinedRows(pdfPath)
            .Select(row => Normalize(row.Text))
            .ToList();

        return firstPageText.Contains("MOVIMIENTOS", StringComparison.Ordinal)
            || firstPageText.Contains("DESGLOSE", StringComparison.Ordinal)
            || firstPageText.Contains("DETALLE DE MOVIMIENTOS", StringComparison.Ordinal)
            || firstPageText.Contains("SALDO", StringComparison.Ordinal)
            || rows.Any(row =>
                row.Contains("MOVIMIENTOS", StringComparison.Ordinal)
                || row.Contains("DESGLOSE", StringComparison.Ordinal)
                || row.Contains("SALDO", StringComparison.Ordinal)
                || row.Contains("TARJETA TITULAR", StringComparison.Ordinal)
                || row.Contains("SUPERCUENTA", StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns exactly one account. The statement type picks the parser, and the bank name is used
    /// only for the account name.
    /// </summary>
    public override List<Account> Extract(string pdfPath)
    {
        var rows = ReadCombinedRows(pdfPath);
        var firstPageText = ReadBestEffortFirstPageText(pdfPath);
        var statementType = InferStatementType(firstPageText, rows);
        var bankName = InferBankName(firstPageText, rows);

        // The credit card parser ignores the first-page text. The account parser needs it to find
        // the statement period used to give short dates a year.
        var transactions = statementType == StatementType.CreditCardStatement
            ? ExtractCreditCardTransactions(rows)
            : ExtractAccountTransactions(rows, firstPageText);

        // A bank-specific extractor is consulted only when the generic parse found nothing. Its
        // first account's name and transactions then replace the generic result entirely.
        if (transactions.Count == 0 && TryExtractWithKnownExtractor(pdfPath, firstPageText, rows, statementType, out var fallbackTransactions, out var fallbackName))
        {
            transactions = fallbackTransactions;
            return [new Account { Name = fallbackName, Transactions = transactions }];
        }

        return
        [
            new Account
            {
                // For example, BBVA with an account statement gives "BBVA Cuenta", and an
                // unrecognized card statement gives "Generic Tarjeta".
                Name = $"{bankName} {(statementType == StatementType.CreditCardStatement ? "Tarjeta" : "Cuenta")}",
                Transactions = transactions,
            },
        ];
    }

    /// <summary>
    /// Prefers the text layer. Both an exception and a blank result fall through to OCR. If OCR
    /// also fails, the empty string makes every keyword check on the first page simply fail.
    /// </summary>
    private static string ReadBestEffortFirstPageText(string pdfPath)
    {
        try
        {
            var text = ReadNormalizedFirstPageText(pdfPath);
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
        }
        catch
        {
        }

        try
        {
            return OcrPdfTextExtractor.ExtractNormalizedFirstPageText(pdfPath);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Each source is wrapped separately, so one failing still leaves the other's rows. If both
    /// fail, the result is an empty list rather than an exception.
    /// </summary>
    private static List<GenericRow> ReadCombinedRows(string pdfPath)
    {
        var rows = new List<GenericRow>();

        try
        {
            rows.AddRange(ReadPdfRows(pdfPath));
        }
        catch
        {
        }

        try
        {
            // OCR rows are added after the text-layer rows and flagged, so the same printed line
            // can appear twice. Deduplicate later drops the copies that come out identical.
            rows.AddRange(OcrPdfTextExtractor.ExtractRows(pdfPath)
                .Select(row => new GenericRow(row.PageNumber, row.Y, row.Text, IsOcr: true)));
        }
        catch
        {
        }

        // Sorts by page, then top to bottom. At equal position a text-layer row comes before the
        // OCR row.
        return rows
            .Where(row => !string.IsNullOrWhiteSpace(row.Text))
            .OrderBy(row => row.PageNumber)
            .ThenBy(row => row.SortY)
            .ThenBy(row => row.IsOcr ? 1 : 0)
            .ToList();
    }

    /// <summary>
    /// Rebuilds text lines from positioned words, because PdfPig returns words, not lines.
    /// </summary>
    private static List<GenericRow> ReadPdfRows(string pdfPath)
    {
        using var document = PdfDocument.Open(pdfPath);
        var rows = new List<GenericRow>();

        for (var pageNumber = 1; pageNumber <= document.NumberOfPages; pageNumber++)
        {
            var page = document.GetPage(pageNumber);
            // Words whose bottom edges round to the same tenth of a point form one line. PDF y
            // grows upward, so the descending sort lists the top of the page first, and each
            // line's words are ordered left to right.
            foreach (var rowWords in page.GetWords()
                .GroupBy(word => Math.Round(word.BoundingBox.Bottom, 1))
                .OrderByDescending(group => group.Key)
                .Select(group => group.OrderBy(word => word.BoundingBox.Left).ToList()))
            {
                var text = string.Join(" ", rowWords.Select(word => word.Text)).Trim();
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                // SortY is the average bottom edge times -10, rounded. For example, a bottom edge
                // of 700.04 gives -7000, so an ascending sort keeps top-to-bottom order.
                rows.Add(new GenericRow(
                    pageNumber,
                    (int)Math.Round(rowWords.Average(word => word.BoundingBox.Bottom) * -10),
                    text,
                    IsOcr: false));
            }
        }

        return rows;
    }

    /// <summary>
    /// Any card-only phrase on the first page, or a "DESGLOSE DE MOVIMIENTOS" row anywhere, marks a
    /// credit card statement. Everything else is treated as an account statement.
    /// </summary>
    private static StatementType InferStatementType(string firstPageText, IReadOnlyList<GenericRow> rows)
    {
        if (firstPageText.Contains("TARJETA DE CREDITO", StringComparison.Ordinal)
            || firstPageText.Contains("PAGO MINIMO", StringComparison.Ordinal)
            || firstPageText.Contains("PAGO PARA NO GENERAR INTERESES", StringComparison.Ordinal)
            || rows.Any(row => Normalize(row.Text).Contains("DESGLOSE DE MOVIMIENTOS", StringComparison.Ordinal)))
        {
            return StatementType.CreditCardStatement;
        }

        return StatementType.AccountStatement;
    }

    /// <summary>
    /// Checks banks in a fixed order and returns the first hit. A statement that mentions both
    /// Banorte and BBVA is named Banorte.
    /// </summary>
    private static string InferBankName(string firstPageText, IReadOnlyList<GenericRow> rows)
    {
        var normalizedRows = rows.Select(row => Normalize(row.Text)).ToList();

        if (firstPageText.Contains("BANORTE", StringComparison.Ordinal)
            || normalizedRows.Any(row => row.Contains("BANORTE", StringComparison.Ordinal)))
        {
            return "Banorte";
        }

        if (firstPageText.Contains("HSBC", StringComparison.Ordinal)
            || normalizedRows.Any(row => row.Contains("HSBC", StringComparison.Ordinal)))
        {
            return "HSBC";
        }

        if (firstPageText.Contains("BBVA", StringComparison.Ordinal)
            || normalizedRows.Any(row => row.Contains("BBVA", StringComparison.Ordinal)))
        {
            return "BBVA";
        }

        if (firstPageText.Contains("SANTANDER", StringComparison.Ordinal)
            || normalizedRows.Any(row => row.Contains("SANTANDER", StringComparison.Ordinal)))
        {
            return "Santander";
        }

        return "Generic";
    }

    /// <summary>
    /// A small state machine. It skips rows until a detail header appears, switches between regular
    /// and installment sections on section headers, and stops at the first summary row. Rows that
    /// match no pattern may extend the last description.
    /// </summary>
    private static List<Transaction> ExtractCreditCardTransactions(IReadOnlyList<GenericRow> rows)
    {
        var transactions = new List<Transaction>();
        var detailStarted = false;
        var currentSection = CreditCardSection.Regular;
        Transaction? current = null;

        foreach (var row in rows)
        {
            var normalized = Normalize(row.Text);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                continue;
            }

            // The header row that starts the detail part is not skipped. It falls through to the
            // section checks below, so a "COMPRAS Y CARGOS DIFERIDOS" header also switches to
            // installments.
            if (!detailStarted)
            {
                if (!normalized.Contains("DESGLOSE DE MOVIMIENTOS", StringComparison.Ordinal)
                    && !normalized.Contains("CARGOS, ABONOS Y COMPRAS REGULARES", StringComparison.Ordinal)
                    && !normalized.Contains("COMPRAS Y CARGOS DIFERIDOS", StringComparison.Ordinal))
                {
                    continue;
                }

                detailStarted = true;
            }

            // These summary rows end the detail area, and every later row is ignored.
            if (normalized.StartsWith("NOTAS:", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("TOTAL ABONOS", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("SALDO SOBRE EL QUE SE CALCULARON LOS INTERESES", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            // A section header clears the current transaction, so text under a new header is never
            // appended to a row from the previous section.
            if (normalized.Contains("COMPRAS Y CARGOS DIFERIDOS", StringComparison.Ordinal)
                || normalized.Contains("MESES SIN INTERESES", StringComparison.Ordinal))
            {
                currentSection = CreditCardSection.Installments;
                current = null;
                continue;
            }

            if (normalized.Contains("CARGOS, ABONOS Y COMPRAS REGULARES", StringComparison.Ordinal)
                || normalized.Contains("NO A MESES", StringComparison.Ordinal))
            {
                currentSection = CreditCardSection.Regular;
                current = null;
                continue;
            }

            // Column-label rows are dropped here. This check runs after the section checks, so a
            // skipped prefix cannot hide a section header.
            if (ShouldSkipCreditCardRow(normalized))
            {
                continue;
            }

            // The installment pattern is tried only inside the installment section. If it fails
            // there, the row still gets a chance with the regular pattern.
            if (currentSection == CreditCardSection.Installments && TryParseCreditCardInstallment(normalized, out var installmentTransaction))
            {
                transactions.Add(installmentTransaction);
                current = installmentTransaction;
                continue;
            }

            if (TryParseCreditCardRegular(normalized, out var regularTransaction))
            {
                transactions.Add(regularTransaction);
                current = regularTransaction;
                continue;
            }

            // Only a row that is not dated, holds no money token and is longer than three
            // characters counts as wrapped description text.
            if (current is not null && LooksLikeCreditCardContinuation(normalized))
            {
                current.Description = $"{current.Description} {normalized}".Trim();
            }
        }

        return Deduplicate(transactions);
    }

    /// <summary>
    /// Collects each dated row plus the undated rows under it as one candidate, then parses the
    /// candidates. Running balances are applied next and duplicates removed last. The order matters
    /// because balance filling needs all transactions in statement order.
    /// </summary>
    private static List<Transaction> ExtractAccountTransactions(IReadOnlyList<GenericRow> rows, string firstPageText)
    {
        var transactions = new List<Transaction>();
        var candidates = new List<AccountCandidate>();
        AccountCandidate? current = null;
        var started = false;
        var statementPeriod = TryExtractStatementPeriod(firstPageText);

        foreach (var row in rows)
        {
            var normalized = Normalize(row.Text);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                continue;
            }

            // Movements begin at a known heading, or at the first row that holds both "FECHA" and
            // "SALDO", which is typically the column header.
            if (!started)
            {
                if (!normalized.Contains("DETALLE DE MOVIMIENTOS REALIZADOS", StringComparison.Ordinal)
                    && !normalized.Contains("MOVIMIENTOS CUENTA DE CHEQUES", StringComparison.Ordinal)
                    && (!normalized.Contains("FECHA", StringComparison.Ordinal) || !normalized.Contains("SALDO", StringComparison.Ordinal)))
                {
                    continue;
                }

                started = true;
            }

            // A totals row or the closing balance ends the listing. The open candidate is saved
            // first, or the last movement would be lost.
            if (normalized.StartsWith("TOTAL", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("SALDO FINAL DEL PERIODO", StringComparison.OrdinalIgnoreCase))
            {
                if (current is not null)
                {
                    candidates.Add(current);
                }

                break;
            }

            if (ShouldSkipAccountRow(normalized))
            {
                continue;
            }

            // A leading date marks a new movement, so the previous candidate is complete and is
            // stored.
            if (TryGetAccountDateToken(normalized, out _))
            {
                if (current is not null)
                {
                    candidates.Add(current);
                }

                current = new AccountCandidate(normalized);
                continue;
            }

            // Undated rows before the first dated one have no candidate and are dropped.
            current?.Append(normalized);
        }

        if (current is not null)
        {
            candidates.Add(current);
        }

        // A candidate whose date or amount cannot be parsed throws inside the parse and is dropped
        // silently, instead of stopping the whole extraction.
        foreach (var candidate in candidates)
        {
            try
            {
                if (TryParseAccountCandidate(candidate, statementPeriod, out var transaction))
                {
                    transactions.Add(transaction);
                }
            }
            catch
            {
            }
        }

        ApplyRunningBalances(transactions);
        return Deduplicate(transactions);
    }

    /// <summary>
    /// Treats the payment due this period as the transaction amount and as a debit. The original
    /// and pending amounts are kept in their own fields.
    /// </summary>
    private static bool TryParseCreditCardInstallment(string normalized, out Transaction transaction)
    {
        transaction = null!;
        var match = CreditCardInstallmentRegex.Match(normalized);
        if (!match.Success)
        {
            return false;
        }

        var original = ParseMoney(match.Groups["original"].Value);
        var pending = ParseMoney(match.Groups["pending"].Value);
        var payment = ParseMoney(match.Groups["payment"].Value);
        // Inner whitespace of the payment cell is collapsed and the cell is appended to the
        // description. For example, "03  DE 12" becomes "03 DE 12", giving a description like
        // "STORE MSI 03 DE 12".
        var paymentCell = Regex.Replace(match.Groups["installment"].Value, @"\s+", " ").Trim().Replace(" D ", " DE ", StringComparison.Ordinal);
        transaction = new Transaction
        {
            Date = ParseDate(match.Groups["date"].Value).ToString("MM-dd-yy", CultureInfo.InvariantCulture),
            Description = $"{CleanupDescription(match.Groups["description"].Value)} MSI {paymentCell}",
            Amount = payment,
            OriginalAmount = original,
            PendingAmount = pending,
            PaymentRequired = payment,
            PaymentNumber = paymentCell,
            Debit = payment,
            Credit = null,
            Balance = 0m,
            Category = "Meses sin intereses",
        };

        return true;
    }

    /// <summary>
    /// Stores the absolute value and uses the side, debit or credit, to carry the direction.
    /// </summary>
    private static bool TryParseCreditCardRegular(string normalized, out Transaction transaction)
    {
        transaction = null!;
        var match = CreditCardRegularRegex.Match(normalized);
        if (!match.Success)
        {
            return false;
        }

        // The sign comes from a '-' anywhere in the amount token. For example, "-$1,200.00" parses
        // as -1200.00.
        var amount = ParseSignedMoney(match.Groups["amount"].Value);
        var absolute = Math.Abs(amount);
        var description = CleanupDescription(match.Groups["description"].Value);
        // A negative amount, or a description with a credit keyword, makes the row a credit. So
        // "-$1,200.00" ends up with Credit 1200.00 and Debit null.
        var isCredit = amount < 0m || LooksLikeCredit(description);
        transaction = new Transaction
        {
            Date = ParseDate(match.Groups["operation"].Value).ToString("MM-dd-yy", CultureInfo.InvariantCulture),
            Description = description,
            Amount = absolute,
            Debit = isCredit ? null : absolute,
            Credit = isCredit ? absolute : null,
            Balance = 0m,
            Category = "Movimiento",
        };

        return true;
    }

    /// <summary>
    /// Reads the date from the first line and the money tokens from the joined text after it, then
    /// removes those tokens from the description. It decides debit, credit and balance from how
    /// many money tokens were found.
    /// </summary>
    private static bool TryParseAccountCandidate(AccountCandidate candidate, (DateTime Start, DateTime End)? statementPeriod, out Transaction transaction)
    {
        transaction = null!;
        if (!TryGetAccountDateToken(candidate.Lines[0], out var rawDate))
        {
            return false;
        }

        // Money tokens are read after the date token, so the date's day or year is never an amount.
        var moneyMatches = MoneyRegex.Matches(candidate.Text[rawDate.Length..])
            .Select(match => match.Value)
            .ToList();
        if (moneyMatches.Count == 0)
        {
            return false;
        }

        var description = candidate.Text[rawDate.Length..].Trim();
        foreach (var money in moneyMatches.OrderByDescending(money => money.Length))
        {
            // Replace blanks every occurrence of a money string, so a number that also appears
            // inside the description text is removed from it as well. Longer strings go first, so
            // a short one such as 0.00 does not cut a piece out of a longer one before it is blanked.
            description = description.Replace(money, " ", StringComparison.Ordinal);
        }

        description = CleanupDescription(description.Replace("|", " ", StringComparison.Ordinal));
        // A row made only of numbers leaves no description and is rejected.
        if (string.IsNullOrWhiteSpace(description))
        {
            return false;
        }

        decimal? debit = null;
        decimal? credit = null;
        decimal? amount = null;
        decimal runningBalance = 0m;
        var hasRunningBalance = false;

        // With three or more tokens, the last three are read as debit, credit and balance, and
        // earlier tokens are ignored. Zero columns become null, so "0.00 500.00 9,000.00" gives
        // Credit 500.00, Amount 500.00 and Balance 9000.00.
        if (moneyMatches.Count >= 3)
        {
            debit = ParseOptionalMoney(moneyMatches[^3]);
            credit = ParseOptionalMoney(moneyMatches[^2]);
            runningBalance = ParseMoney(moneyMatches[^1]);
            hasRunningBalance = true;
            amount = credit ?? debit;
        }
        else if (moneyMatches.Count == 2)
        {
            // With two tokens, the first is the amount and the second the balance. For example,
            // "05/ENE PAGO TARJETA 1,500.00 10,250.30" gives Amount 1500.00 and Balance 10250.30,
            // and "PAGO" makes it a credit.
            amount = ParseMoney(moneyMatches[^2]);
            runningBalance = ParseMoney(moneyMatches[^1]);
            hasRunningBalance = true;
            if (LooksLikeCredit(description))
            {
                credit = amount;
            }
            else
            {
                debit = amount;
            }
        }
        else
        {
            // With a single token there is no balance. Balance stays 0, so ApplyRunningBalances
            // skips this transaction.
            amount = ParseMoney(moneyMatches[0]);
            if (LooksLikeCredit(description))
            {
                credit = amount;
            }
            else
            {
                debit = amount;
            }
        }

        // Only the three-token case can reach this, when both debit and credit columns read as
        // zero.
        if (debit is null && credit is null)
        {
            return false;
        }

        transaction = new Transaction
        {
            Date = ParseDate(rawDate, statementPeriod).ToString("MM-dd-yy", CultureInfo.InvariantCulture),
            Description = description,
            Amount = amount,
            Debit = debit,
            Credit = credit,
            Balance = hasRunningBalance ? runningBalance : 0m,
            Category = "Movimiento",
        };

        return true;
    }

    /// <summary>
    /// Walks the transactions that carry a nonzero balance, in order. For any that has neither
    /// debit nor credit, it fills the direction and amount from the change against the previous
    /// balance. Rows with a zero balance are skipped entirely.
    /// </summary>
    private static void ApplyRunningBalances(List<Transaction> transactions)
    {
        if (transactions.Count == 0 || transactions.All(transaction => transaction.Balance == 0m))
        {
            return;
        }

        decimal? previous = null;
        foreach (var transaction in transactions.Where(transaction => transaction.Balance != 0m))
        {
            if (previous is null)
            {
                // The starting balance is recovered from the first balanced row by undoing its own
                // movement. For example, balance 1000 with Debit 250 gives a previous balance of
                // 1250.
                previous = transaction.Balance - (transaction.Credit ?? 0m) + (transaction.Debit ?? 0m);
            }

            // For example, a previous balance of 1000 and a balance of 750 give delta -250, so
            // Debit becomes 250. A delta of 0 leaves both sides null.
            var delta = transaction.Balance - previous.Value;
            if (transaction.Debit is null && transaction.Credit is null)
            {
                var amount = Math.Abs(delta);
                transaction.Amount = amount;
                transaction.Credit = delta > 0m ? amount : null;
                transaction.Debit = delta < 0m ? amount : null;
            }

            previous = transaction.Balance;
        }
    }

    /// <summary>
    /// Keeps the first of any transactions equal on date, description, amount, debit, credit and
    /// balance, and preserves the original order. Any two such rows collapse, whether they come
    /// from reading the same line twice or not.
    /// </summary>
    private static List<Transaction> Deduplicate(IEnumerable<Transaction> transactions)
    {
        return transactions
            .GroupBy(transaction => $"{transaction.Date}|{transaction.Description}|{transaction.Amount}|{transaction.Debit}|{transaction.Credit}|{transaction.Balance}")
            .Select(group => group.First())
            .ToList();
    }

    /// <summary>
    /// Drops column labels and summary lines inside the card detail. Real movements begin with a
    /// date, so they are not affected by the "PAGO" or "SALDO" prefixes.
    /// </summary>
    private static bool ShouldSkipCreditCardRow(string normalized)
    {
        return normalized.StartsWith("FECHA", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("TARJETA TITULAR", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("DESCRIPCION", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("MONTO", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("SALDO", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("PAGO", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("NUM.", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("TOTAL CARGOS", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drops repeated page headers and column labels that appear between movements on multi-page
    /// statements, so they are not appended to a candidate's description.
    /// </summary>
    private static bool ShouldSkipAccountRow(string normalized)
    {
        return normalized.StartsWith("FECHA", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("OPER | LIQ", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("PAGINA ", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("ESTADO DE CUENTA", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("NO. DE", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("BBVA BANCOMER", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("SUPERCUENTA CHEQUES", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For example, "SERVICIO DIGITAL" is appended to the previous row. "MX 12345" is not appended
    /// because it holds a money token, and "12/MAR ..." is not appended because it starts like a
    /// date.
    /// </summary>
    private static bool LooksLikeCreditCardContinuation(string normalized)
    {
        return !Regex.IsMatch(normalized, @"^\d{2}[-/ ]")
            && !MoneyRegex.IsMatch(normalized)
            && normalized.Length > 3;
    }

    /// <summary>
    /// Decides the side only from keywords, so an unknown wording defaults to debit.
    /// </summary>
    private static bool LooksLikeCredit(string description)
    {
        // A sent transfer (SPEI ENVIADO, TRANSFERENCIA ENVIADA) leaves the account.
        if (description.Contains("ENVIAD", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Because the sent-transfer check above runs first, "SPEI RECIBIDO" is a credit while
        // "SPEI ENVIADO" is a debit, even though both contain SPEI.
        return description.Contains("PAGO", StringComparison.OrdinalIgnoreCase)
            || description.Contains("ABONO", StringComparison.OrdinalIgnoreCase)
            || description.Contains("DEPOSITO", StringComparison.OrdinalIgnoreCase)
            || description.Contains("RECIBIDO", StringComparison.OrdinalIgnoreCase)
            || description.Contains("DEVOLUCION", StringComparison.OrdinalIgnoreCase)
            || description.Contains("BONIFICACION", StringComparison.OrdinalIgnoreCase)
            || description.Contains("SPEI", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For example, "| SPEI  RECIBIDO | BANCO -" first collapses spaces, then loses the edge bar
    /// and dash, then the inner " | " turns into one space, giving "SPEI RECIBIDO BANCO".
    /// </summary>
    private static string CleanupDescription(string description)
    {
        description = Regex.Replace(description, @"\s+", " ").Trim();
        description = description.Trim('|', '$', '-', '+', ' ');
        description = Regex.Replace(description, @"\s+\|\s+", " ");
        return description;
    }

    /// <summary>
    /// Replaces three specific multi-character sequences with plain O or A before the shared
    /// normalization. Every keyword comparison in this class runs on the result.
    /// </summary>
    private static string Normalize(string text)
    {
        return Util.Normalize(text
            .Replace("Ã–", "O", StringComparison.Ordinal)
            .Replace("Ã“", "O", StringComparison.Ordinal)
            .Replace("Ã…", "A", StringComparison.Ordinal));
    }

    /// <summary>
    /// The magnitude comes from ParseMoney, which drops the '-', and the sign is applied
    /// afterwards.
    /// </summary>
    private static decimal ParseSignedMoney(string rawValue)
    {
        var sign = rawValue.Contains('-', StringComparison.Ordinal) ? -1m : 1m;
        return ParseMoney(rawValue) * sign;
    }

    /// <summary>
    /// Reads an amount whose decimal separator may be a dot or a comma by treating the last
    /// separator as the decimal point. Text with no digits left throws FormatException.
    /// </summary>
    private static decimal ParseMoney(string rawValue)
    {
        // Letter O in either case is read as zero. Spaces are removed, and then anything but
        // digits, commas and dots is removed.
        var cleaned = Regex.Replace(rawValue
            .Replace("o", "0", StringComparison.OrdinalIgnoreCase)
            .Replace("O", "0", StringComparison.OrdinalIgnoreCase)
            .Replace(" ", string.Empty, StringComparison.Ordinal), @"[^\d,\.]", "");

        if (string.IsNullOrWhiteSpace(cleaned))
        {
            throw new FormatException($"No se pudo interpretar el monto '{rawValue}'.");
        }

        // For example, "1,234.56" splits at the dot into "1234" and "56", giving 1234.56, and
        // "1.234,5" splits at the comma, giving 1234.5.
        var lastSeparatorIndex = Math.Max(cleaned.LastIndexOf('.'), cleaned.LastIndexOf(','));
        // With no separator at all, the last two digits are taken as cents. So "123456" gives
        // 1234.56, while a two-digit "45" stays 45.
        if (lastSeparatorIndex < 0)
        {
            return cleaned.Length >= 3
                ? decimal.Parse($"{cleaned[..^2]}.{cleaned[^2..]}", CultureInfo.InvariantCulture)
                : decimal.Parse(cleaned, CultureInfo.InvariantCulture);
        }

        var left = Regex.Replace(cleaned[..lastSeparatorIndex], @"[^\d]", "");
        var right = Regex.Replace(cleaned[(lastSeparatorIndex + 1)..], @"[^\d]", "");
        // More than three digits after the last separator... more precisely, three or more digits
        // there mean the separator is not decimal, so all digits are joined and the last two
        // become cents. For example, "1,234" gives 12.34.
        if (right.Length > 2)
        {
            var digitsOnly = Regex.Replace(cleaned, @"[^\d]", "");
            return decimal.Parse($"{digitsOnly[..^2]}.{digitsOnly[^2..]}", CultureInfo.InvariantCulture);
        }

        return decimal.Parse($"{left}.{right}", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A zero amount reads as an empty column, so null means nothing was entered on that side.
    /// </summary>
    private static decimal? ParseOptionalMoney(string rawValue)
    {
        var amount = ParseMoney(rawValue);
        return amount == 0m ? null : amount;
    }

    /// <summary>
    /// Runs the chosen specific extractor and uses only its first account. An exception, no
    /// accounts, or an account with no transactions all count as failure, and the generic result
    /// stands.
    /// </summary>
    private static bool TryExtractWithKnownExtractor(
        string pdfPath,
        string firstPageText,
        IReadOnlyList<GenericRow> rows,
        StatementType inferredStatementType,
        out List<Transaction> transactions,
        out string accountName)
    {
        transactions = [];
        accountName = string.Empty;

        var extractor = ResolveKnownExtractor(pdfPath, firstPageText, rows, inferredStatementType);
        if (extractor is null)
        {
            return false;
        }

        List<Account> accounts;
        try
        {
            accounts = extractor.Extract(pdfPath);
        }
        catch
        {
            return false;
        }

        var account = accounts.FirstOrDefault();
        if (account is null || account.Transactions.Count == 0)
        {
            return false;
        }

        transactions = account.Transactions;
        accountName = account.Name;
        return true;
    }

    /// <summary>
    /// Picks a specific extractor for the inferred bank and statement type only when that extractor
    /// also accepts the file. Otherwise every known extractor is probed in turn.
    /// </summary>
    private static IBankStatementExtractor? ResolveKnownExtractor(
        string pdfPath,
        string firstPageText,
        IReadOnlyList<GenericRow> rows,
        StatementType inferredStatementType)
    {
        var inferredBank = InferBankName(firstPageText, rows);

        // Only these five bank and statement-type pairs have a direct match. Any other
        // combination, such as an HSBC account statement, goes straight to the probing fallback.
        IBankStatementExtractor? extractor = inferredBank switch
        {
            "Banorte" when inferredStatementType == StatementType.AccountStatement => new BanorteExtractor(),
            "Banorte" when inferredStatementType == StatementType.CreditCardStatement => new BanorteCreditCardExtractor(),
            "HSBC" when inferredStatementType == StatementType.CreditCardStatement => new HsbcCreditCardStatementExtractor(),
            "BBVA" when inferredStatementType == StatementType.AccountStatement => new BbvaCheckingAccountStatementExtractor(),
            "Santander" when inferredStatementType == StatementType.AccountStatement => new SantanderAccountStatementExtractor(),
            _ => null,
        };

        if (extractor is not null && extractor.CanHandle(pdfPath))
        {
            return extractor;
        }

        return TryFallbackByCapability(pdfPath);
    }

    /// <summary>
    /// Returns the first extractor in this fixed order whose CanHandle accepts the file, or null if
    /// none does.
    /// </summary>
    private static IBankStatementExtractor? TryFallbackByCapability(string pdfPath)
    {
        IBankStatementExtractor[] candidates =
        [
            new BanorteExtractor(),
            new BanorteCreditCardExtractor(),
            new HsbcCreditCardStatementExtractor(),
            new BbvaCheckingAccountStatementExtractor(),
            new SantanderAccountStatementExtractor(),
        ];

        return candidates.FirstOrDefault(extractor => extractor.CanHandle(pdfPath));
    }

    /// <summary>
    /// On failure, rawDate is the empty string. Callers use only its length, to cut the date off
    /// the candidate text.
    /// </summary>
    private static bool TryGetAccountDateToken(string normalized, out string rawDate)
    {
        var match = AccountDateRegex.Match(normalized);
        rawDate = match.Success ? match.Groups["date"].Value : string.Empty;
        return match.Success;
    }

    /// <summary>
    /// Looks for "PERIODO DEL dd/MM/yyyy AL dd/MM/yyyy" anywhere in the first-page text, ignoring
    /// case. Without a match, short dates fall back to a year in ParseDate.
    /// </summary>
    private static (DateTime Start, DateTime End)? TryExtractStatementPeriod(string firstPageText)
    {
        var match = Regex.Match(
            firstPageText,
            @"PERIODO\s*DEL\s+(?<start>\d{2}/\d{2}/\d{4})\s+AL\s+(?<end>\d{2}/\d{2}/\d{4})",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        if (!match.Success)
        {
            return null;
        }

        return (
            DateTime.ParseExact(match.Groups["start"].Value, "dd/MM/yyyy", CultureInfo.InvariantCulture),
            DateTime.ParseExact(match.Groups["end"].Value, "dd/MM/yyyy", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Accepts a numeric day/month/year date, a day-month-year date with a month abbreviation, or a
    /// day-month date without a year. Any other form throws FormatException, an unknown month
    /// throws from the MonthMap indexer, and a day the month lacks throws from the DateTime
    /// constructor.
    /// </summary>
    private static DateTime ParseDate(string rawDate, (DateTime Start, DateTime End)? statementPeriod = null)
    {
        // A zero typed in place of the letter O in "OCT" is corrected before matching.
        var normalized = rawDate.Trim()
            .Replace("0CT", "OCT", StringComparison.OrdinalIgnoreCase);
        normalized = Regex.Replace(normalized, @"\s+", " ");

        if (Regex.IsMatch(normalized, @"^\d{2}/\d{2}/\d{4}$", RegexOptions.CultureInvariant))
        {
            return DateTime.ParseExact(normalized, "dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        // A two-digit year is placed in the 2000s, so "15-MAR-24" gives year 2024.
        var match = Regex.Match(normalized, @"^(?<day>\d{2})[-/ ](?<month>[A-Z]{2,3})[-/ ](?<year>\d{2,4})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (match.Success)
        {
            var year = int.Parse(match.Groups["year"].Value, CultureInfo.InvariantCulture);
            return new DateTime(
                match.Groups["year"].Value.Length == 2 ? 2000 + year : year,
                MonthMap[match.Groups["month"].Value.ToUpperInvariant()],
                int.Parse(match.Groups["day"].Value.Replace('O', '0').Replace('I', '1'), CultureInfo.InvariantCulture));
        }

        // The day may contain O or I, which are read as 0 and 1, for example "O5/ENE" is read as
        // day 5.
        var shortMatch = Regex.Match(normalized, @"^(?<day>[0-9OI]{2})[-/ ](?<month>[A-Z]{3})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (shortMatch.Success)
        {
            var day = int.Parse(shortMatch.Groups["day"].Value.Replace('O', '0').Replace('I', '1'), CultureInfo.InvariantCulture);
            var month = MonthMap[shortMatch.Groups["month"].Value.ToUpperInvariant()];
            var preferredYear = statementPeriod?.End.Year ?? DateTime.Today.Year;
            if (statementPeriod is not null)
            {
                // Tries the period's start year, then its end year, and keeps the first date that
                // falls inside the period. For a period running from December into January,
                // "05/ENE" fails with the start year and succeeds with the end year.
                foreach (var year in new[] { statementPeriod.Value.Start.Year, statementPeriod.Value.End.Year }.Distinct())
                {
                    var candidate = new DateTime(year, month, day);
                    if (candidate >= statementPeriod.Value.Start && candidate <= statementPeriod.Value.End)
                    {
                        return candidate;
                    }
                }
            }

            // If no period is known, or the date falls outside it in both years, the date takes
            // the period's end year. With no period at all, it takes the current year.
            return new DateTime(preferredYear, month, day);
        }

        throw new FormatException($"No se pudo interpretar la fecha '{rawDate}'.");
    }

    /// <summary>
    /// One reconstructed line. SortY grows downward on the page, and IsOcr breaks ties so that the
    /// text-layer line sorts first.
    /// </summary>
    private sealed record GenericRow(int PageNumber, int SortY, string Text, bool IsOcr);

    /// <summary>
    /// Holds one account movement: the dated row first, then any undated rows that followed it.
    /// Lines is never empty, because the constructor stores the first line.
    /// </summary>
    private sealed class AccountCandidate
    {
        public List<string> Lines { get; } = [];

        public AccountCandidate(string firstLine)
        {
            Lines.Add(firstLine);
        }

        /// <summary>
        /// Joins lines with single spaces, so money tokens and description words from wrapped rows
        /// are read as one line.
        /// </summary>
        public string Text => string.Join(" ", Lines);

        public void Append(string line)
        {
            Lines.Add(line);
        }
    }

    /// <summary>
    /// Regular is the starting section. Installments is the only state in which the installment
    /// pattern is tried.
    /// </summary>
    private enum CreditCardSection
    {
        Regular,
        Installments,
    }
}

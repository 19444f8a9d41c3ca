/*
 * Turns the text of a card statement PDF into one account whose transactions come from two kinds
 * of table rows: regular charges and payments, and interest-free installment plans. Extract reads
 * the pages into text rows and decodes each one. It walks the rows as a small state machine: a
 * capture flag waits for a known heading, and a section value picks which parser handles each row.
 * It also keeps the last transaction, so that wrapped lines can be appended to it, and a merchant
 * line, so that it can name the next row. If the walk finds no installment rows, it rescans every
 * row, and then OCR text, with the installment parser.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Bank2Excel.Extractors;

/// <summary>
/// Builds each Transaction with Balance set to 0. Dates are written as MM-dd-yy strings, and the
/// Category field separates regular rows ("No a meses") from installment rows ("Meses sin
/// intereses").
/// </summary>
public sealed class HsbcCreditCardStatementExtractor : PdfStatementExtractorBase
{
    public override BankType BankType => BankType.Hsbc;
    public override StatementType StatementType => StatementType.CreditCardStatement;
    public override string BankName => "HSBC";

    /// <summary>
    /// Reads the whole PDF once just to detect the layout, so Extract reads it a second time.
    /// </summary>
    public override bool CanHandle(string pdfPath)
        => HsbcPdfSupport.LooksLikeCreditCard(HsbcPdfSupport.ReadNormalizedRows(pdfPath));

    public override List<Account> Extract(string pdfPath)
    {
        // The rows are enumerated up to four times (account name, main walk, installment rescan),
        // so they are held as a list.
        var rows = HsbcPdfSupport.ReadRows(pdfPath);
        var accountName = ExtractAccountName(rows);
        var transactions = new List<Transaction>();
        // Stays false until a start or section heading is seen; rows before that are ignored.
        var capture = false;
        // Decides which parser handles a row; while it is None, rows are skipped even after
        // capture has started.
        var activeSection = HsbcSection.None;
        // The transaction that continuation rows such as exchange-rate lines are appended to. It
        // is reset on every section change so text never spills across sections.
        Transaction? lastRegularTransaction = null;
        // A text-only line held until the next dated row, which uses it only when that row's own
        // description comes out empty or too short.
        string? pendingMerchantDescription = null;

        foreach (var row in rows)
        {
            // OCR rows are already plain text; PDF rows first go through the character map and
            // then get the same whitespace normalization.
            var decoded = row.IsOcr ? HsbcPdfSupport.NormalizeHsbcText(row.Text) : HsbcPdfSupport.NormalizeHsbcText(HsbcPdfSupport.DecodeHsbcText(row.Text));
            if (string.IsNullOrWhiteSpace(decoded))
            {
                continue;
            }

            // Before capture, section headings both start capture and select the section, so a
            // statement without the "DESGLOSE" heading still gets parsed.
            if (!capture)
            {
                if (decoded.Contains("DESGLOSE DE MOVIMIENTOS"))
                {
                    // Starts capture without choosing a section, so rows stay skipped until a
                    // section heading appears.
                    capture = true;
                }
                else if (decoded.Contains("COMPRAS Y CARGOS DIFERIDOS A MESES SIN INTERESES")
                         || (Regex.IsMatch(decoded, @"CARGOS\s+DIFERIDOS", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                             && Regex.IsMatch(decoded, @"(MESES|ESES)\s+SIN\s+INTERESES", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)))
                {
                    // The second regex pair accepts headings whose words were split or lost a
                    // leading letter ("ESES"), so the section is still found.
                    capture = true;
                    activeSection = HsbcSection.Installments;
                    lastRegularTransaction = null;
                    pendingMerchantDescription = null;
                }
                else if (decoded.Contains("CARGOS, ABONOS Y COMPRAS REGULARES")
                         || (Regex.IsMatch(decoded, @"CARGOS,\s*ABONOS", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                             && Regex.IsMatch(decoded, @"(NO\s+A)\s+(MESES|ESES)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)))
                {
                    capture = true;
                    activeSection = HsbcSection.Regular;
                    lastRegularTransaction = null;
                    pendingMerchantDescription = null;
                }
                // Heading rows carry no transaction, so they never reach the parsers.
                continue;
            }

            // These notes and interest-calculation lines come after the transaction tables, so the
            // walk stops here and nothing after them is parsed.
            if (decoded.StartsWith("NOTAS:", StringComparison.OrdinalIgnoreCase)
                || decoded.Contains("SALDO SOBRE EL QUE SE CALCULARON LOS INTERESES", StringComparison.OrdinalIgnoreCase)
                || decoded.Contains("CALCULARON LOS INTERESES DEL PERIODO", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            // Section headings may repeat on later pages; each one switches the parser and clears
            // the continuation state.
            if (decoded.Contains("COMPRAS Y CARGOS DIFERIDOS A MESES SIN INTERESES")
                || (Regex.IsMatch(decoded, @"CARGOS\s+DIFERIDOS", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                    && Regex.IsMatch(decoded, @"(MESES|ESES)\s+SIN\s+INTERESES", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)))
            {
                activeSection = HsbcSection.Installments;
                lastRegularTransaction = null;
                pendingMerchantDescription = null;
                continue;
            }

            if (decoded.Contains("CARGOS, ABONOS Y COMPRAS REGULARES")
                || (Regex.IsMatch(decoded, @"CARGOS,\s*ABONOS", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                    && Regex.IsMatch(decoded, @"(NO\s+A)\s+(MESES|ESES)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)))
            {
                activeSection = HsbcSection.Regular;
                lastRegularTransaction = null;
                pendingMerchantDescription = null;
                continue;
            }

            // Totals, cardholder lines and roman-numeral subsection labels would otherwise be read
            // as merchant or continuation rows.
            if (decoded.StartsWith("TOTAL CARGOS", StringComparison.OrdinalIgnoreCase)
                || decoded.StartsWith("TOTAL ABONOS", StringComparison.OrdinalIgnoreCase)
                || decoded.StartsWith("TARJETA TITULAR", StringComparison.OrdinalIgnoreCase)
                || decoded.StartsWith("I)", StringComparison.OrdinalIgnoreCase)
                || decoded.StartsWith("II)", StringComparison.OrdinalIgnoreCase)
                || decoded.StartsWith("III)", StringComparison.OrdinalIgnoreCase)
                || decoded.StartsWith("IV)", StringComparison.OrdinalIgnoreCase)
                || decoded.StartsWith("V)", StringComparison.OrdinalIgnoreCase)
                || decoded.StartsWith("VI)", StringComparison.OrdinalIgnoreCase)
                || decoded.StartsWith("VII)", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Installment rows are handled entirely inside the switch; only Regular falls through
            // to the code after it.
            switch (activeSection)
            {
                case HsbcSection.Installments:
                    if (TryParseInstallmentTransaction(decoded, out var installmentTransaction))
                    {
                        transactions.Add(installmentTransaction!);
                        // Installment rows also become the append target, but continuation is only
                        // checked in the Regular path, so nothing is ever appended to them.
                        lastRegularTransaction = installmentTransaction;
                    }
                    continue;

                case HsbcSection.Regular:
                    break;

                // Section None: capture started through "DESGLOSE" but no section is known yet.
                default:
                    continue;
            }

            // A dated row with a trailing amount becomes a transaction and uses up any pending
            // merchant line.
            if (TryParseRegularTransaction(decoded, pendingMerchantDescription, out var regularTransaction))
            {
                transactions.Add(regularTransaction!);
                lastRegularTransaction = regularTransaction;
                pendingMerchantDescription = null;
                continue;
            }

            // A line without a leading date that mentions a foreign currency, an exchange rate or
            // "DEL " belongs to the transaction above it.
            if (lastRegularTransaction is not null && IsRegularContinuationRow(decoded))
            {
                lastRegularTransaction.Description = (lastRegularTransaction.Description + " " + decoded).Trim();
                continue;
            }

            // Any other text line with an uppercase word is kept in case the next dated row has no
            // usable description; a later such line replaces it.
            if (LooksLikeMerchantRow(decoded))
            {
                pendingMerchantDescription = decoded;
            }
        }

        // Fallback used when the section walk found no installment rows, for example when the
        // installment heading could not be recognised.
        if (!transactions.Any(tx => tx.Category.Equals("Meses sin intereses", StringComparison.OrdinalIgnoreCase)))
        {
            // Keys hold date, description, amount and category, compared case-insensitively.
            // Regular rows are seeded too, but their category differs, so they never block an
            // installment row.
            var seenInstallments = new HashSet<string>(
                transactions.Select(tx => $"{tx.Date}|{tx.Description}|{tx.Amount}|{tx.Category}"),
                StringComparer.OrdinalIgnoreCase);

            // Scans every row of every page with no section limits, so only the strict installment
            // row shape decides what is added.
            foreach (var row in rows)
            {
                var decoded = row.IsOcr ? HsbcPdfSupport.NormalizeHsbcText(row.Text) : HsbcPdfSupport.NormalizeHsbcText(HsbcPdfSupport.DecodeHsbcText(row.Text));
                if (TryParseInstallmentTransaction(decoded, out var installmentTransaction))
                {
                    var key = $"{installmentTransaction!.Date}|{installmentTransaction.Description}|{installmentTransaction.Amount}|{installmentTransaction.Category}";
                    if (seenInstallments.Add(key))
                    {
                        transactions.Add(installmentTransaction!);
                    }
                }
            }

            // Last resort: OCR text of the same PDF, used only when both earlier passes found no
            // installment rows.
            if (!transactions.Any(tx => tx.Category.Equals("Meses sin intereses", StringComparison.OrdinalIgnoreCase)))
            {
                // Any exception from OCR or parsing is swallowed, and the transactions found so
                // far are still returned.
                try
                {
                    foreach (var ocrRow in OcrPdfTextExtractor.ExtractRows(pdfPath))
                    {
                        var decoded = HsbcPdfSupport.NormalizeHsbcText(ocrRow.Text);
                        if (TryParseInstallmentTransaction(decoded, out var installmentTransaction))
                        {
                            var key = $"{installmentTransaction!.Date}|{installmentTransaction.Description}|{installmentTransaction.Amount}|{installmentTransaction.Category}";
                            if (seenInstallments.Add(key))
                            {
                                transactions.Add(installmentTransaction!);
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        // Exactly one account is returned, even when no transactions were found.
        return new List<Account>
        {
            new()
            {
                Name = accountName,
                Transactions = transactions
            }
        };
    }

    /// <summary>
    /// Takes the first standalone run of 16 digits found in any row as the card number, e.g. "HSBC
    /// " followed by those digits; otherwise it falls back to a fixed name.
    /// </summary>
    private static string ExtractAccountName(IEnumerable<HsbcRow> rows)
    {
        foreach (var row in rows)
        {
            var decoded = row.IsOcr ? HsbcPdfSupport.NormalizeHsbcText(row.Text) : HsbcPdfSupport.NormalizeHsbcText(HsbcPdfSupport.DecodeHsbcText(row.Text));
            var match = Regex.Match(decoded, @"\b\d{16}\b");
            if (match.Success)
            {
                return "HSBC " + match.Value;
            }
        }

        return "HSBC Tarjeta";
    }

    /// <summary>
    /// Returns false without throwing when the row has no date near its start or no amount.
    /// Example: "05-ENE-2024 06-ENE-2024 STORE CENTRO 123.45" gives operation date 01-05-24,
    /// description "STORE CENTRO", and a debit of 123.45.
    /// </summary>
    private static bool TryParseRegularTransaction(string decoded, string? pendingMerchantDescription, out Transaction? transaction)
    {
        transaction = null;

        // The preferred shape is operation date, posting date, then the rest; a month token may
        // contain digits so that OCR mistakes such as "0CT" still match.
        var match = Regex.Match(decoded, @"^(?<operation>\d{2}[- ][A-Za-z0-9]{2,3}[- ]\d{4})\s+(?<posting>\d{2}[- ][A-Za-z0-9]{2,3}[- ]\d{4})\s+(?<rest>.+)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        string operation;
        string rest;
        if (match.Success)
        {
            operation = match.Groups["operation"].Value;
            rest = match.Groups["rest"].Value;
        }
        else
        {
            // Looser path: a date must begin within the first 20 characters, so leading noise such
            // as a stray symbol is tolerated.
            var firstDate = Regex.Match(decoded, @"\d{2}[- ][A-Za-z0-9]{2,3}[- ]\d{4}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!firstDate.Success || firstDate.Index > 20)
            {
                return false;
            }

            // The posting date is optional here; when it is absent, the rest starts right after
            // the first date.
            var secondDate = Regex.Match(decoded[(firstDate.Index + firstDate.Length)..], @"\d{2}[- ][A-Za-z0-9]{2,3}[- ]\d{4}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            operation = firstDate.Value;
            // The second match is relative to the substring that follows the first date, so its
            // index is added to the first date's end.
            var restStart = firstDate.Index + firstDate.Length + (secondDate.Success ? secondDate.Index + secondDate.Length : 0);
            if (restStart >= decoded.Length)
            {
                return false;
            }

            rest = decoded[restStart..].Trim();
        }

        // The last numeric token in the rest is the amount, and everything before it is the
        // description.
        if (!TryExtractAmountAndDescription(rest, out var amount, out var description))
        {
            return false;
        }

        description = CleanupDescription(description);
        // An empty description, a lone "N" or two characters or fewer means the merchant name was
        // on an earlier line.
        if (string.IsNullOrWhiteSpace(description) || description == "N" || description.Length <= 2)
        {
            if (!string.IsNullOrWhiteSpace(pendingMerchantDescription))
            {
                description = CleanupDescription(pendingMerchantDescription);
            }
        }

        // Direction is guessed from keywords in the description; every other row is treated as a
        // charge.
        var isCredit = IsCredit(description);

        // Amount stays positive, and Debit or Credit receives the same value depending on
        // direction.
        transaction = new Transaction
        {
            Date = ParseDate(operation),
            Description = description,
            Amount = amount,
            Debit = isCredit ? null : amount,
            Credit = isCredit ? amount : null,
            Balance = 0m,
            Category = "No a meses"
        };

        return true;
    }

    /// <summary>
    /// Expects date, description, original amount, pending amount, payment, "NN DE NN" and rate.
    /// Example: "10-MAR-2024 TIENDA 12,000.00 8,000.00 1,000.00 04 DE 12 0.00%" gives the
    /// description "TIENDA MSI 04 DE 12" and a payment of 1000.00.
    /// </summary>
    private static bool TryParseInstallmentTransaction(string decoded, out Transaction? transaction)
    {
        transaction = null;

        var match = Regex.Match(decoded,
            @"^(?<date>\d{2}[- ][A-Za-z0-9]{2,3}[- ]\d{4})\s+(?<description>.+?)\s+\$?(?<original>[\d,\.\s]+)\s+\$?(?<pending>[\d,\.\s]+)\s+\$?(?<payment>[\d,\.\s]+)\s+(?<installment>\d{2}\s+DE\s+\d{2})\s+(?<rate>[\d\.\s]+%?)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        if (!match.Success)
        {
            // The same pattern, but it accepts "D" in place of "DE" in the installment counter.
            match = Regex.Match(decoded,
                @"^(?<date>\d{2}[- ][A-Za-z0-9]{2,3}[- ]\d{4})\s+(?<description>.+?)\s+\$?(?<original>[\d,\.\s]+)\s+\$?(?<pending>[\d,\.\s]+)\s+\$?(?<payment>[\d,\.\s]+)\s+(?<installment>\d{2}\s+D\s+\d{2})\s+(?<rate>[\d\.\s]+%?)$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                // When neither strict pattern matches, the fallback looks only for the counter and
                // the three numbers before it.
                return TryParseInstallmentTransactionFallback(decoded, out transaction);
            }
        }

        var description = CleanupDescription(match.Groups["description"].Value);
        var original = ParseMoney(match.Groups["original"].Value);
        var pending = ParseMoney(match.Groups["pending"].Value);
        var payment = ParseMoney(match.Groups["payment"].Value);
        // The counter's spacing is collapsed and "D" is rewritten to "DE", so both patterns give
        // the same PaymentNumber text.
        var installment = Regex.Replace(match.Groups["installment"].Value, @"\s+", " ").Trim();
        installment = installment.Replace(" D ", " DE ", StringComparison.Ordinal);

        // The monthly payment, not the original purchase, is the Amount and the Debit of an
        // installment row.
        transaction = new Transaction
        {
            Date = ParseDate(match.Groups["date"].Value),
            Description = description + " MSI " + installment,
            Amount = payment,
            OriginalAmount = original,
            PendingAmount = pending,
            PaymentRequired = payment,
            PaymentNumber = installment,
            Debit = payment,
            Credit = null,
            Balance = 0m,
            Category = "Meses sin intereses"
        };

        return true;
    }

    /// <summary>
    /// Needs a leading date and an "NN DE NN" counter; the rate and any text after the counter are
    /// ignored.
    /// </summary>
    private static bool TryParseInstallmentTransactionFallback(string decoded, out Transaction? transaction)
    {
        transaction = null;

        var dateMatch = Regex.Match(decoded,
            @"^(?<date>\d{2}[- ][A-Za-z0-9]{2,3}[- ]\d{4})\s+(?<rest>.+)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!dateMatch.Success)
        {
            return false;
        }

        var rest = dateMatch.Groups["rest"].Value;
        // Spaces around DE are optional here, so "04DE12" matches as well; PaymentNumber keeps
        // whatever spacing was matched.
        var installmentMatch = Regex.Match(rest,
            @"\b\d{2}\s*DE\s*\d{2}\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!installmentMatch.Success)
        {
            return false;
        }

        // Only the text before the counter is searched, so numbers in the rate column cannot be
        // taken as amounts.
        var beforeInstallment = rest[..installmentMatch.Index].Trim();
        // Numeric tokens need at least two digits; with fewer than three such tokens, the row is
        // not treated as an installment.
        var amountTokens = Regex.Matches(beforeInstallment, @"\d[\d,\.]*\d");
        if (amountTokens.Count < 3)
        {
            return false;
        }

        // The last three numbers before the counter are read as original, pending and payment, in
        // that order.
        var originalToken = amountTokens[^3].Value;
        var pendingToken = amountTokens[^2].Value;
        var paymentToken = amountTokens[^1].Value;
        // Text before the original amount becomes the description, even if it holds further
        // numbers.
        var descriptionPart = beforeInstallment[..amountTokens[^3].Index].Trim();
        descriptionPart = CleanupDescription(descriptionPart);

        var original = ParseMoney(originalToken);
        var pending = ParseMoney(pendingToken);
        var payment = ParseMoney(paymentToken);
        var installment = Regex.Replace(installmentMatch.Value, @"\s+", " ").Trim();

        transaction = new Transaction
        {
            Date = ParseDate(dateMatch.Groups["date"].Value),
            Description = descriptionPart + " MSI " + installment,
            Amount = payment,
            OriginalAmount = original,
            PendingAmount = pending,
            PaymentRequired = payment,
            PaymentNumber = installment,
            Debit = payment,
            Credit = null,
            Balance = 0m,
            Category = "Meses sin intereses"
        };

        return true;
    }

    /// <summary>
    /// A leading date means a new transaction, so such rows are never continuations.
    /// </summary>
    private static bool IsRegularContinuationRow(string decoded)
        => !Regex.IsMatch(decoded, @"^\d{2}[- ][A-Za-z0-9]{2,3}[- ]\d{4}\b")
           && (decoded.Contains("MONEDA EXTRANJERA", StringComparison.OrdinalIgnoreCase)
               || decoded.Contains("TC:", StringComparison.OrdinalIgnoreCase)
               || decoded.Contains("DEL ", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The three-letter run is case-sensitive, so lowercase-only lines are never held as merchant
    /// names.
    /// </summary>
    private static bool LooksLikeMerchantRow(string decoded)
        => !Regex.IsMatch(decoded, @"^\d{2}[- ][A-Za-z0-9]{2,3}[- ]\d{4}\b")
           && !decoded.Contains("MONEDA EXTRANJERA", StringComparison.OrdinalIgnoreCase)
           && !decoded.Contains("TARJETA", StringComparison.OrdinalIgnoreCase)
           && Regex.IsMatch(decoded, @"[A-Z]{3,}");

    /// <summary>
    /// Example: "$ ABC | N" becomes "ABC". The pipe turns into a space, the leading "$" is trimmed,
    /// and the trailing lone "N" is removed.
    /// </summary>
    private static string CleanupDescription(string description)
    {
        description = Regex.Replace(description, @"\s+", " ").Trim();
        description = description.Replace("|", " ", StringComparison.Ordinal);
        description = Regex.Replace(description, @"\s+", " ").Trim();
        description = description.Trim('$').Trim();
        // The lone trailing "N" is dropped here, which is why a description of just "N" counts as
        // empty in the regular parser.
        description = Regex.Replace(description, @"\s+N$", "", RegexOptions.CultureInvariant);
        return description;
    }

    /// <summary>
    /// Plain substring checks, so any description containing these words, even inside a longer
    /// word, counts as a credit.
    /// </summary>
    private static bool IsCredit(string description)
        => description.Contains("PAGO", StringComparison.OrdinalIgnoreCase)
           || description.Contains("ABONO", StringComparison.OrdinalIgnoreCase)
           || description.Contains("DEVOLUCION", StringComparison.OrdinalIgnoreCase)
           || description.Contains("BONIFICACION", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts "1,234.56", OCR "o" for zero, or digits with no separator. It throws a
    /// FormatException when no digits remain.
    /// </summary>
    private static decimal ParseMoney(string rawValue)
    {
        // The comparison ignores case, so the first Replace already turns both "o" and "O" into
        // "0".
        var normalized = rawValue.Replace("o", "0", StringComparison.OrdinalIgnoreCase)
            .Replace("O", "0", StringComparison.OrdinalIgnoreCase)
            .Replace(" ", string.Empty, StringComparison.Ordinal);
        var cleaned = Regex.Replace(normalized, @"[^\d,\.]", "");
        // The rightmost dot or comma is taken as the decimal separator.
        var decimalIndex = Math.Max(cleaned.LastIndexOf('.'), cleaned.LastIndexOf(','));
        var hasDot = cleaned.Contains('.', StringComparison.Ordinal);
        var hasComma = cleaned.Contains(',', StringComparison.Ordinal);

        // No separator: four digits or more are read as implied cents ("1234" gives 12.34);
        // shorter values are whole numbers ("123" gives 123).
        if (decimalIndex < 0)
        {
            var digitsOnly = Regex.Replace(cleaned, @"[^\d]", "");
            if (digitsOnly.Length >= 4)
            {
                return decimal.Parse(digitsOnly[..^2] + "." + digitsOnly[^2..], CultureInfo.InvariantCulture);
            }

            return decimal.Parse(digitsOnly, CultureInfo.InvariantCulture);
        }

        var integerPart = Regex.Replace(cleaned[..decimalIndex], @"[^\d]", "");
        var fractionalPart = Regex.Replace(cleaned[(decimalIndex + 1)..], @"[^\d]", "");

        // With only one kind of separator and more than two digits after it, that separator was
        // not a decimal point.
        if (fractionalPart.Length > 2 && hasDot ^ hasComma)
        {
            var normalizedDigits = Regex.Replace(cleaned, @"[^\d]", "");
            // Example: "1,234" has a three-digit tail and four digits, so it is read as 1234.
            if (fractionalPart.Length == 3 && normalizedDigits.Length <= 4)
            {
                return decimal.Parse(normalizedDigits, CultureInfo.InvariantCulture);
            }

            // Example: "12,3456" has digits "123456", and the last two become cents, giving
            // 1234.56.
            if (normalizedDigits.Length >= 3)
            {
                var integerDigits = normalizedDigits[..^2];
                var decimalDigits = normalizedDigits[^2..];
                return decimal.Parse(integerDigits + "." + decimalDigits, CultureInfo.InvariantCulture);
            }
        }

        // The common case: "1,234.56" gives an integer part of "1234" and a fraction of "56", so
        // 1234.56.
        return decimal.Parse(integerPart + "." + fractionalPart, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns MM-dd-yy. Example: "05-ENE-2024" gives the month ENE, mapped to JAN, so the result
    /// is "01-05-24".
    /// </summary>
    private static string ParseDate(string rawDate)
    {
        // Fixes an OCR zero in place of the O of Oct before the letters-only month pattern is
        // applied.
        var normalized = NormalizeOcrDates(rawDate);
        var parts = Regex.Match(normalized, @"(?<day>\d{2})[- ](?<month>[A-Za-z]{2,3})[- ](?<year>\d{4})",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // The month still contains digits; ParseExact then throws, and that aborts the whole
        // extraction.
        if (!parts.Success)
        {
            return DateTime.ParseExact(normalized, "dd-MMM-yyyy", CultureInfo.InvariantCulture).ToString("MM-dd-yy", CultureInfo.InvariantCulture);
        }

        var day = parts.Groups["day"].Value;
        var month = NormalizeMonthToken(parts.Groups["month"].Value);
        var year = parts.Groups["year"].Value;
        var parsed = DateTime.ParseExact($"{day}-{month}-{year}", "dd-MMM-yyyy", CultureInfo.InvariantCulture);
        return parsed.ToString("MM-dd-yy", CultureInfo.InvariantCulture);
    }

    private static string NormalizeOcrDates(string rawDate)
        => Regex.Replace(
            Regex.Replace(rawDate.Trim(), @"\s+", " "),
            "(?i)0ct",
            "Oct");

    /// <summary>
    /// Maps Spanish and clipped month tokens to English abbreviations; tokens not listed, such as
    /// FEB or NOV, pass through in upper case.
    /// </summary>
    private static string NormalizeMonthToken(string month)
    {
        var normalized = month.ToUpperInvariant();

        return normalized switch
        {
            "ENE" => "JAN",
            "SE" or "SEP" or "SET" => "SEP",
            "OT" or "OC" or "OCT" => "OCT",
            "MR" or "MAR" => "MAR",
            "AP" or "APR" or "ABR" => "APR",
            "JN" or "JUN" => "JUN",
            "JL" or "JUL" => "JUL",
            "AG" or "AUG" or "AGO" => "AUG",
            "DE" or "DEC" or "DIC" => "DEC",
            _ => normalized
        };
    }

    /// <summary>
    /// Returns false only when no token of two or more digits exists, so a single-digit amount is
    /// never found.
    /// </summary>
    private static bool TryExtractAmountAndDescription(string text, out decimal amount, out string description)
    {
        amount = 0m;
        description = string.Empty;

        var amountMatches = Regex.Matches(text, @"\d[\d,\.]*\d");
        if (amountMatches.Count == 0)
        {
            return false;
        }

        // The rightmost number is the amount, so numbers inside the merchant name stay in the
        // description.
        var lastMatch = amountMatches[^1];
        var amountText = lastMatch.Value;
        amount = ParseMoney(amountText);
        description = text[..lastMatch.Index].Trim();
        // Sign and currency symbols left just before the amount are stripped from the end of the
        // description.
        description = Regex.Replace(description, @"[+\-$]+$", "", RegexOptions.CultureInvariant).Trim();
        return true;
    }

    /// <summary>
    /// Reads the PDF's own text layer with PdfPig; these rows are marked non-OCR, so they go
    /// through the character map.
    /// </summary>
    internal static List<HsbcRow> ReadRows(string pdfPath)
    {
        using var document = PdfDocument.Open(pdfPath);
        var rows = new List<HsbcRow>();

        for (var pageNumber = 1; pageNumber <= document.NumberOfPages; pageNumber++)
        {
            var page = document.GetPage(pageNumber);
            // Words whose bottom edges round to the same tenth of a unit form one row. Rows run
            // from the highest Bottom value down, the top of the page first in PDF coordinates,
            // and words run left to right.
            foreach (var lineWords in page.GetWords()
                         .GroupBy(x => Math.Round(x.BoundingBox.Bottom, 1))
                         .OrderByDescending(x => x.Key)
                         .Select(x => x.OrderBy(w => w.BoundingBox.Left).ToList()))
            {
                rows.Add(new HsbcRow
                {
                    PageNumber = pageNumber,
                    Text = string.Join(" ", lineWords.Select(x => x.Text)),
                    IsOcr = false
                });
            }
        }

        return rows;
    }

    /// <summary>
    /// A per-character substitution table used by DecodeHsbcText for text taken from the PDF's text
    /// layer.
    /// </summary>
    private static readonly Dictionary<char, string> HsbcCharacterMap = new()
    {
        ['@'] = " ",
        ['Ä'] = "D",
        ['Å'] = "E",
        ['â'] = "S",
        ['Ç'] = "G",
        ['Ó'] = "L",
        ['Ö'] = "O",
        ['Ô'] = "M",
        ['å'] = "V",
        ['É'] = "I",
        ['Õ'] = "N",
        ['ã'] = "T",
        ['×'] = "P",
        ['Ù'] = "R",
        ['Á'] = "A",
        ['Ã'] = "C",
        ['Â'] = "B",
        ['æ'] = "W",
        ['ä'] = "U",
        ['è'] = "Y",
        ['Æ'] = "F",
        ['Þ'] = "U",
        ['Ø'] = "Q",
        ['ç'] = "X",
        ['Ñ'] = "J",
        ['é'] = "Z",
        ['î'] = "O",
        ['q'] = "E",
        ['?'] = "C",
        ['£'] = "T",
        ['?'] = "D",
        ['?'] = "H",
        ['\u0081'] = "A",
        ['?'] = "R",
        ['?'] = "I",
        ['?'] = "O",
        ['?'] = "L",
        ['¢'] = "S",
        ['?'] = "M",
        ['?'] = "P",
        ['¥'] = "X",
        ['¦'] = "W",
        ['?'] = "Q",
        ['§'] = "E",
        ['?'] = "F",
        ['?'] = "B",
        ['?'] = "G",
        ['?'] = "N",
        ['ð'] = "0",
        ['ñ'] = "1",
        ['ò'] = "2",
        ['ó'] = "3",
        ['ô'] = "4",
        ['õ'] = "5",
        ['ö'] = "6",
        ['÷'] = "7",
        ['ø'] = "8",
        ['ù'] = "9",
        ['k'] = ",",
        ['K'] = ".",
        ['l'] = "%",
        ['`'] = "-",
        ['['] = "$",
        [']'] = ")",
        ['z'] = ":",
        ['M'] = "(",
        ['\\'] = "/",
        ['i'] = "#",
        ['¤'] = "U",
        ['þ'] = "U",
        ['¨'] = "Y",
        ['È'] = "H",
        ['Ò'] = "K"
    };

    /// <summary>
    /// One reconstructed line of page text, together with where it came from.
    /// </summary>
    internal sealed class HsbcRow
    {
        public int PageNumber { get; set; }
        /// <summary>
        /// Selects whether the character map is applied before normalization.
        /// </summary>
        public bool IsOcr { get; set; }
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>
    /// Removes the space after a percent sign and collapses whitespace; it is used for both PDF and
    /// OCR rows.
    /// </summary>
    internal static string NormalizeHsbcText(string text)
    {
        text = text.Replace("% ", "%");
        text = Regex.Replace(text, @"\s+", " ").Trim();
        return text;
    }

    /// <summary>
    /// Characters found in the map are replaced, other control characters are dropped, and
    /// everything else is copied unchanged.
    /// </summary>
    internal static string DecodeHsbcText(string rawText)
    {
        var builder = new System.Text.StringBuilder(rawText.Length);

        foreach (var @char in rawText)
        {
            if (HsbcCharacterMap.TryGetValue(@char, out var mapped))
            {
                builder.Append(mapped);
                continue;
            }

            if (!char.IsControl(@char))
            {
                builder.Append(@char);
            }
        }

        var decoded = builder.ToString();
        decoded = Regex.Replace(decoded, @"\s+", " ");
        // Repairs month tokens that came out spaced or split, so the date patterns can match them.
        decoded = Regex.Replace(decoded, @"(\d{2})-S\s*P-(\d{4})", "$1-SEP-$2");
        decoded = Regex.Replace(decoded, @"(\d{2})-O C T-(\d{4})", "$1-OCT-$2");
        return decoded.Replace("  ", " ").Trim();
    }

    /// <summary>
    /// The table currently being parsed during the walk in Extract.
    /// </summary>
    private enum HsbcSection
    {
        None = 0,
        Installments = 1,
        Regular = 2
    }
}

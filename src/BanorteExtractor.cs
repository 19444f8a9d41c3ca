/*
 * Turns Banorte account-statement PDFs into named accounts with transactions by reading PdfPig
 * words as positioned rows and columns. CanHandle accepts a file whose first-page text has an
 * issuer marker plus statement wording, trying OcrPdfTextExtractor when the first text source
 * throws or does not match. Extract works page by page: it groups words into rows, clusters the
 * left edges of dated rows into date, description, amount and balance columns, and ignores rows
 * until a FECHA/DESCRIPCIÓN/MONTO/SALDO header appears. Rows then gather into blocks that open at
 * a dated row with a balance or at an opening-balance row, take later rows as continuation text,
 * and are filed under the account name read just above the latest header. Each block yields one
 * Transaction, and once all pages are read each account's amounts are rederived from consecutive
 * balances; ExtractTransactionsFromPage and ParseTransaction instead split flat text character by
 * character into records using dates and trailing amounts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Bank2Excel
{
    public class BanorteExtractor : PdfStatementExtractorBase
    {
        public BanorteExtractor() { }

        /// <summary>
        /// Matches text that contains SALDO ANTERIOR in any case and ends in an amount, e.g. "SALDO
        /// ANTERIOR 12,345.67"; the text path uses it to close a buffer.
        /// </summary>
        private static readonly Regex EndOfSaldoAnteriorPattern =
        new Regex(@"SALDO ANTERIOR.*\d{1,3}(?:,\d{3})*\.\d{2}$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Matches a buffer ending in two amounts separated by whitespace, such as "... 1,250.00
        /// 283,188.75", read as the amount and balance that end a record.
        /// </summary>
        private static readonly Regex EndOfTransactionPattern =
            new Regex(@"\d{1,3}(?:,\d{3})*\.\d{2}\s+\d{1,3}(?:,\d{3})*\.\d{2}$");

        /// <summary>
        /// Keys are the uppercase abbreviations found in dd-MMM-yy dates such as 05-ENE-24; lookup
        /// is case-sensitive, and a key outside the table makes the indexer throw
        /// KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, int> SpanishMonths = new()
        {
            { "ENE", 1 }, { "FEB", 2 }, { "MAR", 3 }, { "ABR", 4 },
            { "MAY", 5 }, { "JUN", 6 }, { "JUL", 7 }, { "AGO", 8 },
            { "SEP", 9 }, { "OCT", 10 }, { "NOV", 11 }, { "DIC", 12 }
        };

        private bool started = false;

        const double DATE_MAX_X = 100;
        const double DESC_MAX_X = 400;
        const double AMOUNT_MAX_X = 520;

        public override BankType BankType => BankType.Banorte;

        public override StatementType StatementType => StatementType.AccountStatement;

        public override string BankName => "Banorte";

        /// <summary>
        /// An exception from the first text source is swallowed so the second source is tried; an
        /// exception from the second yields false.
        /// </summary>
        public override bool CanHandle(string pdfPath)
        {
            try
            {
                if (LooksLikeBanorteAccountStatement(ReadNormalizedFirstPageText(pdfPath)))
                    return true;
            }
            catch { }

            try
            {
                return LooksLikeBanorteAccountStatement(OcrPdfTextExtractor.ExtractNormalizedFirstPageText(pdfPath));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Normalize uppercases the row, so the words match in any case; all four must appear
        /// somewhere in the text, in any order, and both spellings of DESCRIPCIÓN count, unlike
        /// Util.IsHeaderLine.
        /// </summary>
        private bool ContainsHeader(string text)
        {
            string line = Util.Normalize(text);
            return line.Contains("FECHA")
                && (line.Contains("DESCRIPCIÓN") || line.Contains("DESCRIPCION"))
                && line.Contains("MONTO")
                && line.Contains("SALDO");
        }

        /// <summary>
        /// Comparisons are case-sensitive, so uppercase text is expected. Example: "CTA ENLACE
        /// PERSONAL" with "ESTADO DE CUENTA" passes, while "BANORTE" alone fails for lack of a
        /// document-shape marker.
        /// </summary>
        private static bool LooksLikeBanorteAccountStatement(string normalizedText)
        {
            if (string.IsNullOrWhiteSpace(normalizedText))
                return false;

            bool hasIssuer =
                normalizedText.Contains("BANORTE") ||
                normalizedText.Contains("CTA ENLACE PERSONAL") ||
                normalizedText.Contains("INVERSION ENLACE PERSONAL");

            bool hasDocumentShape =
                normalizedText.Contains("RESUMEN INTEGRAL") ||
                normalizedText.Contains("ESTADO DE CUENTA") ||
                (normalizedText.Contains("FECHA") &&
                 normalizedText.Contains("SALDO") &&
                 (normalizedText.Contains("DESCRIPCION") || normalizedText.Contains("MONTO")));

            return hasIssuer && hasDocumentShape;
        }

        /// <summary>
        /// PDF y grows upward, so descending Bottom orders rows top to bottom. Words share a row
        /// only when Bottom rounds to the same tenth: 700.04 and 700.06 become 700.0 and 700.1 and
        /// land in separate rows.
        /// </summary>
        List<List<Word>> GroupWordsIntoRows(List<Word> words)
        {
            return words
                        .GroupBy(w => Math.Round(w.BoundingBox.Bottom, 1))
                        .OrderByDescending(g => g.Key)
                        .Select(g => g.OrderBy(w => w.BoundingBox.Left).ToList())
                        .ToList();
        }

        /// <summary>
        /// The pattern is unanchored, so "12345.67" matches through its "345.67" part.
        /// </summary>
        bool RowHasAmount(List<Word> row)
        {
            var rowText = string.Join(" ", row.Select(w => w.Text));

            return Regex.IsMatch(
                rowText,
                @"\d{1,3}(?:,\d{3})*\.\d{2}"
            );
        }

        string BuildRowText(List<Word> row)
        {
            return string.Join(" ", row.Select(w => w.Text));
        }

        (string date, string description, string amount, string balance)
        ExtractRowColumns(
            List<Word> row,
            double dateMax,
            double descMax,
            double amountMax)
        {
            // Words left of descMax go to description, left of amountMax to amount, the rest to
            // balance. The date is found by text, not position: the first word starting with
            // dd-MMM-yy (uppercase month) becomes the date, and text glued after it, as in
            // "05-ENE-24DEPOSITO", starts the description.
            string date = "";
            string description = "";
            string amount = "";
            string balance = "";

            foreach (var w in row)
            {
                var text = w.Text;
                var x = w.BoundingBox.Left;

                // Detect merged date prefix
                if (string.IsNullOrEmpty(date))
                {
                    var match = Regex.Match(text, @"^(\d{2}-[A-Z]{3}-\d{2})(.*)");
                    if (match.Success)
                    {
                        date = match.Groups[1].Value;
                        var remainder = match.Groups[2].Value;

                        // Skipping the position test keeps a bare date word out of the description
                        // column, where its x would otherwise place it.
                        if (string.IsNullOrWhiteSpace(remainder))
                            continue;

                        // Treat remainder as description start
                        description += remainder + " ";
                        continue;
                    }
                }

                if (x < descMax)
                    description += text + " ";
                else if (x < amountMax)
                    amount += text + " ";
                else
                    balance += text + " ";
            }

            return (
                date.Trim(),
                description.Trim(),
                amount.Trim(),
                balance.Trim()
            );
        }

        /// <summary>
        /// Returns null when the balance column is empty or not a number, or no date is present;
        /// such rows do not become transactions.
        /// </summary>
        Transaction? ParseTransactionFromColumns(
            string dateText,
            string desc,
            string amountText,
            string balanceText)
        {
            if (string.IsNullOrWhiteSpace(balanceText))
                return null; // page continuation of accounts.

            // ---- Date ----
            // Parse merged date first
            var dateMatch = Regex.Match(dateText, @"\d{2}-[A-Z]{3}-\d{2}");

            // Only the first date is used; an impossible day such as 31-FEB-24 makes the DateTime
            // constructor throw ArgumentOutOfRangeException.
            if (!dateMatch.Success)
                return null;

            var parts = dateMatch.Value.Split('-');

            int day = int.Parse(parts[0]);
            int month = SpanishMonths[parts[1]];
            // Two-digit years map into 2000-2099, so 24 gives 2024.
            int year = 2000 + int.Parse(parts[2]);

            // Example: 05-ENE-24 becomes 2024-01-05, written as 01-05-24; the hyphens in the
            // format are literal.
            string normalizedDate =
                new DateTime(year, month, day)
                    .ToString("MM-dd-yy");

            // ---- Balance ----
            // Read with "." as the decimal point whatever the machine's culture.
            if (!decimal.TryParse(
                balanceText.Replace(",", ""),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var balance))
                return null;

            // ---- Amount ----
            decimal? amount = null;

            // Only the first amount-shaped match is kept, commas stripped, so "1,250.00" gives
            // 1250.00; with no match Amount stays null.
            if (!string.IsNullOrWhiteSpace(amountText))
            {
                var m = Regex.Match(
                    amountText,
                    @"\d{1,3}(?:,\d{3})*\.\d{2}"
                );

                if (m.Success)
                {
                    amount = decimal.Parse(
                        m.Value.Replace(",", ""),
                        CultureInfo.InvariantCulture
                    );
                }
            }

            return new Transaction
            {
                Date = normalizedDate,
                Description = desc,
                Amount = amount,
                Balance = balance
            };
        }

        /// <summary>
        /// Blocks from every page merge into accounts by name, so an account spanning pages gets
        /// one Account with transactions in page and row order; the parsed amounts are then
        /// overwritten by ValidateAndFixAmounts.
        /// </summary>
        public override List<Account> Extract(string pdfPath)
        {
            // Reset to false at the end of each processed page, so every page must show its own
            // header row before its rows are read.
            bool started = false;

            var accountsDict = new Dictionary<string, Account>();

            using var document = PdfDocument.Open(pdfPath);

            for (int i = 1; i <= document.NumberOfPages; i++)
            {
                var words = document.GetPage(i).GetWords().ToList();

                var rows = GroupWordsIntoRows(words);

                // Only rows containing a dd-MMM-yy date contribute x positions, so the columns
                // come from the transaction rows rather than from other page text.
                var candidateXs = CollectCandidateXPositions(rows);

                var clusters = ClusterXPositions(candidateXs, 15);

                var cols = DetectColumns(clusters);

                // A page with fewer than four clusters is skipped entirely, including any header
                // or account name on it.
                if (cols == null)
                    continue;

                var (xDate, xDesc, xAmount, xBalance) = cols.Value;

                var (dateMax, descMax, amountMax) =
                    BuildColumnBoundaries(
                        xDate,
                        xDesc,
                        xAmount,
                        xBalance
                    );

                Console.WriteLine("---- PAGE TEXT ----");
                Console.WriteLine(words);
                Console.WriteLine("----- END --------------");

                // Stays empty when the header is the page's first row; blocks under an empty name
                // are dropped below.
                var accountName = "";

                var transactionBlocks = new List<TransactionBlock>();

                TransactionBlock? currentBlock = null;

                for (int r = 0; r < rows.Count; r++)
                {
                    var row = rows[r];
                    var rowText = BuildRowText(rows[r]);

                    //setup the initial value
                    if (!started)
                    {
                        // Rows above the first header are skipped. The header row itself then
                        // reaches the header branch below, which reads the same account name again
                        // and has no block to close.
                        if (!ContainsHeader(rowText))
                            continue;

                        started = true;
                        if (r > 0)
                        {
                            accountName = BuildRowText(rows[r - 1]).Trim();
                        }
                    }

                    var rowColumns = ExtractRowColumns(
                        row,
                        dateMax,
                        descMax,
                        amountMax
                    );

                    string dateText = rowColumns.date;
                    string description = rowColumns.description;
                    string balanceText = rowColumns.balance;

                    // Rows whose words all fall in the amount or balance columns have neither date
                    // nor description and never join a block.
                    if (string.IsNullOrWhiteSpace(dateText) &&
                        string.IsNullOrWhiteSpace(description))
                    {
                        continue;
                    }
                    // if it has sin movimientos finish the transaction block
                    if (rowText.Contains("SIN MOVIMIENTOS", StringComparison.OrdinalIgnoreCase))
                    {
                        // The marker closes the open block without opening another, so following
                        // rows are dropped until the next row that starts a block.
                        if (currentBlock != null)
                        {
                            transactionBlocks.Add(currentBlock);
                            currentBlock = null;
                        }
                        continue;
                    }

                    bool hasSaldoAnterior = IsSaldoAnterior(description);
                    // A dated row without anything in the balance column does not start a
                    // transaction; it is appended to the open block as continuation text.
                    bool hasTransactionStart =
                        !string.IsNullOrWhiteSpace(dateText) &&
                        !string.IsNullOrWhiteSpace(balanceText)

                        ;

                    if (hasSaldoAnterior || hasTransactionStart)
                    {
                        if (currentBlock != null)
                        {
                            transactionBlocks.Add(currentBlock);
                        }

                        // The block records the account name current at its first row, so later
                        // header changes do not rename it.
                        currentBlock = new TransactionBlock
                        {
                            Rows = new List<List<Word>> { row },
                            AccountName = accountName
                        };
                    }
                    else if (ContainsHeader(rowText))//lets trace if a logo was presented within transactions
                    {
                        // Closing the open block keeps rows below this header from being appended
                        // to the previous account's transaction.
                        if (r > 0)
                        {
                            accountName = BuildRowText(rows[r - 1]).Trim();
                        }
                        //close current transaction as we can change "accountName"
                        if (currentBlock != null)
                        {
                            // The row above the header, just taken as the account name, may
                            // already sit at the end of the block; the last row is dropped when
                            // its first word starts right of the first row's first word, e.g. x
                            // 120 against 40. Single-row blocks are never trimmed.
                            if (currentBlock.Rows.Count >= 2)
                            {
                                var firstRow = currentBlock.Rows.First();
                                var lastRow = currentBlock.Rows.Last();

                                // detect bank noise
                                // compare X position instead of text
                                var firstX = firstRow[0].BoundingBox.Left;
                                var lastX = lastRow[0].BoundingBox.Left;

                                if (lastX > firstX)
                                {
                                    currentBlock.Rows.RemoveAt(currentBlock.Rows.Count - 1);
                                }
                            }
                            //lets keep the transaction
                            transactionBlocks.Add(currentBlock);
                            currentBlock = null;
                        }
                    }
                    else if (currentBlock != null)
                    {
                        currentBlock.Rows.Add(row);
                    }
                }

                // A block still open at page end is closed here, so no block continues onto the
                // next page.
                if (currentBlock != null)
                {
                    transactionBlocks.Add(currentBlock);
                }

                foreach (var block in transactionBlocks)
                {
                    if (string.IsNullOrWhiteSpace(block.AccountName))
                        continue;

                    // Names must match exactly, so one account across pages merges only when the
                    // row above each header reads identically.
                    if (!accountsDict.ContainsKey(block.AccountName))
                    {
                        accountsDict[block.AccountName] =
                            new Account { Name = block.AccountName };
                    }

                    var account = accountsDict[block.AccountName];

                    // build full text from ALL rows
                    var firstRow = block.Rows[0];

                    // Date, amount and balance come only from the block's first row; continuation
                    // rows add description text only.
                    var firstCols = ExtractRowColumns(
                        firstRow,
                        dateMax,
                        descMax,
                        amountMax
                    );

                    string dateText = firstCols.date;
                    string amountText = firstCols.amount;
                    string balanceText = firstCols.balance;

                    // Every word of every row is joined, then a dd-MMM-yy date is dropped only at
                    // the very start, which also strips a glued prefix as in "05-ENE-24DEPOSITO".
                    string fullDescription = string.Join(
                       " ",
                       block.Rows
                           .SelectMany(r => r.Select(w => w.Text))
                   );

                    // now clean it
                    fullDescription = Regex.Replace(
                        fullDescription,
                        @"^\d{2}-[A-Z]{3}-\d{2}",
                        ""
                    ).Trim();

                    // Every amount-shaped number is removed wherever it appears: "PAGO 1,250.00
                    // 283,188.75" leaves "PAGO", and same-shaped figures inside the description go
                    // too.
                    fullDescription = Regex.Replace(
                        fullDescription,
                        @"\d{1,3}(?:,\d{3})*\.\d{2}",
                        ""
                    ).Trim();

                    // A block whose first row has no date, such as an undated opening-balance row,
                    // yields no transaction.
                    if (!Regex.Match(dateText, @"\d{2}-[A-Z]{3}-\d{2}").Success)
                        continue;

                    var tx = ParseTransactionFromColumns(
                        dateText,
                        fullDescription,
                        amountText,
                        balanceText
                    );

                    if (tx != null)
                        account.Transactions.Add(tx);
                }
                started = false;
            }

            // final list
            var accounts = accountsDict.Values.ToList();

            Console.WriteLine("Finish Extraction..");

            foreach (var account in accounts)
            {
                // Runs per account after all pages, so consecutive balances are compared across
                // page boundaries as well.
                ValidateAndFixAmounts(account.Transactions);
            }

            return accounts;
        }

        /// <summary>
        /// Case-insensitive match anywhere in the description, so such rows open a block even
        /// without a date or balance.
        /// </summary>
        bool IsSaldoAnterior(string description)
        {
            return description.Contains("SALDO ANTERIOR", StringComparison.OrdinalIgnoreCase) ||
                description.Contains("SALDO INICIAL", StringComparison.OrdinalIgnoreCase);
        }

        // cluster nearby x positions
        List<double> ClusterXPositions(List<double> positions, double tolerance = 15)
        {
            // Positions are visited in ascending order; each joins the first cluster whose current
            // mean is less than tolerance away, else starts one. Means shift as members join, so
            // order matters. With tolerance 15: 40 starts a cluster, 48 joins (mean 44), 60 is 16
            // away and starts another, giving [44, 60].
            var clusters = new List<List<double>>();

            foreach (var x in positions.OrderBy(x => x))
            {
                var cluster = clusters.FirstOrDefault(c =>
                    Math.Abs(c.Average() - x) < tolerance
                );

                if (cluster == null)
                {
                    clusters.Add(new List<double> { x });
                }
                else
                {
                    cluster.Add(x);
                }
            }

            return clusters.Select(c => c.Average()).OrderBy(x => x).ToList();
        }

        (double dateMax, double descMax, double amountMax)
        BuildColumnBoundaries(
            double dateX,
            double descX,
            double amountX,
            double balanceX)
        {
            // Each boundary is the midpoint between neighbouring centres: centres 40, 100, 450 and
            // 530 give dateMax 70, descMax 275 and amountMax 490.
            return (
                dateMax: (dateX + descX) / 2,
                descMax: (descX + amountX) / 2,
                amountMax: (amountX + balanceX) / 2
            );
        }

        (double xDate, double xDesc, double xAmount, double xBalance)?
        DetectColumns(List<double> clusterCenters)
        {
            // Fewer than four centres cannot supply four columns; the caller then skips the page.
            if (clusterCenters.Count < 4)
                return null;

            var sorted = clusterCenters
                .OrderBy(x => x)
                .ToList();

            // Usually:
            // date
            // description
            // amount
            // balance

            var xDate = sorted[0];
            var xDesc = sorted[1];

            // Amount and balance are the two rightmost centres and date and description the two
            // leftmost; centres between, such as later words of long descriptions, are ignored, so
            // with six only indexes 0, 1, 4 and 5 are used.
            var xBalance = sorted[sorted.Count - 1];
            var xAmount = sorted[sorted.Count - 2];

            return (xDate, xDesc, xAmount, xBalance);
        }

        List<double> CollectCandidateXPositions(List<List<Word>> rows)
        {
            var candidateXs = new List<double>();

            foreach (var row in rows)
            {
                var rowText = string.Join(" ", row.Select(w => w.Text));

                // A date anywhere in the row makes it table-like, and then every word's left edge
                // is collected, so multi-word descriptions add centres between the outer columns.
                var isTableLike =
                    Regex.IsMatch(
                        rowText,
                        @"\d{2}-[A-Z]{3}-\d{2}"
                    );

                if (!isTableLike)
                    continue;

                foreach (var w in row)
                {
                    candidateXs.Add(w.BoundingBox.Left);
                }
            }

            return candidateXs;
        }

        /// <summary>
        /// Null or whitespace input is returned as given. Only all-zero IVA entries go, e.g. "IVA:
        /// 0.00" or "iva:000.00"; "IVA: 16.00" stays.
        /// </summary>
        private string CleanBanorteNoise(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return text;

            // Remove repeated IVA noise blocks like:
            // IVA: 0.00 IVA: 0.00 IVA: 0.00
            text = Regex.Replace(
                text,
                @"IVA:\s*0+\.00",
                "",
                RegexOptions.IgnoreCase
            );

            // Remove duplicate spaces
            text = Regex.Replace(text, @"\s{2,}", " ");

            return text.Trim();
        }

        /// <summary>
        /// Case-insensitive and also accepts dd/dd/yy or dd/dd/yyyy, so it can spot the date that
        /// starts the next record.
        /// </summary>
        private bool IsNewDateAtEnd(string text)
        {
            return Regex.IsMatch(
                text,
                @"(\d{2}-[A-Z]{3}-\d{2}|\d{2}/\d{2}/\d{2,4})$",
                RegexOptions.IgnoreCase
            );
        }

        /// <summary>
        /// Looks only at the first 25 characters and needs an uppercase month, so "05-ene-24" does
        /// not count.
        /// </summary>
        private bool HasDateNearStart(string text)
        {
            return Regex.IsMatch(
                text.Substring(0, Math.Min(25, text.Length)),
                @"\d{2}-[A-Z]{3}-\d{2}"
            );
        }

        /// <summary>
        /// Parses only text holding at least one amount and a date near its start; tx is null
        /// whenever false is returned.
        /// </summary>
        private bool TryParseIfComplete(string text, out Transaction? tx)
        {
            tx = null;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            if (Regex.Matches(text, @"\d{1,3}(?:,\d{3})*\.\d{2}").Count == 0)
                return false;

            if (!HasDateNearStart(text))
                return false;

            tx = ParseTransaction(text);

            return tx != null;
        }

        /// <summary>
        /// Returns the trailing date as written, or an empty string when the text does not end in
        /// one.
        /// </summary>
        private string ExtractLastDate(string text)
        {
            var m = Regex.Match(
                text,
                @"(\d{2}-[A-Z]{3}-\d{2}|\d{2}/\d{2}/\d{2,4})$",
                RegexOptions.IgnoreCase
            );

            if (!m.Success)
                return "";

            return m.Value;
        }

        /// <summary>
        /// Null or whitespace input is returned as given. Example: "05-ENE-24 PAGO 06-ENE-24
        /// 100.00" keeps the first date and leaves blanks where the second was.
        /// </summary>
        private string NormalizeDates(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return text;

            // Find all dates
            var matches = Regex.Matches(
                text,
                @"\d{2}-[A-Z]{3}-\d{2}",
                RegexOptions.IgnoreCase
            );

            // Keep first, remove others
            if (matches.Count > 1)
            {
                // Each removal swaps a date for one space, so the dates are removed from the last
                // back to the second and the earlier match indexes stay correct.
                for (int i = matches.Count - 1; i >= 1; i--)
                {
                    var m = matches[i];
                    text = text.Remove(m.Index, m.Length).Insert(m.Index, " ");
                }
            }

            return text;
        }

        /// <summary>
        /// Example: "1,250.00283,188.75" becomes "1,250.00 283,188.75", since the first amount ends
        /// at its two decimals.
        /// </summary>
        private string FixAmountBoundaries(string text)
        {
            // separate the valid amount from the extra amount
            text = Regex.Replace(
                text,
                @"(\d{1,3}(?:,\d{3})*\.\d{2})(\d{1,3}(?:,\d{3})*\.\d{2})",
                "$1 $2"
            );

            return text;
        }

        /// <summary>
        /// Whitespace runs are collapsed, then characters are added to buffer one at a time; buffer
        /// is passed by reference, so an unfinished record carries into the next call. A record
        /// ends at a new trailing date once an amount is present, or at a trailing amount and
        /// balance or opening-balance amount.
        /// </summary>
        private void ExtractTransactionsFromPage(
            string text,
            List<Transaction> transactions,
            ref string buffer)
        {
            // Normalize junk
            text = Regex.Replace(text, @"\s+", " ");

            for (int i = 0; i < text.Length; i++)
            {
                buffer += text[i];

                var cleanedBuffer = CleanBanorteNoise(buffer);

                // Detect start of next date chunk
                if (IsNewDateAtEnd(cleanedBuffer))
                {
                    // The first date of a record also ends the buffer but has no amount yet, so
                    // accumulation continues; this path bypasses the 2000-character cap below.
                    if (Regex.Matches(
                            cleanedBuffer,
                            @"\d{1,3}(?:,\d{3})*\.\d{2}"
                        ).Count == 0)
                    {
                        continue;
                    }

                    var nextDate = ExtractLastDate(cleanedBuffer);

                    // Everything before the new date is the finished record, and the buffer
                    // restarts from that date alone.
                    var txt = cleanedBuffer
                        .Substring(0, cleanedBuffer.Length - nextDate.Length)
                        .Trim();

                    // extra safety
                    txt = CleanBanorteNoise(txt);

                    txt = NormalizeDates(txt);

                    txt = FixAmountBoundaries(txt);

                    if (TryParseIfComplete(txt, out var tx))
                    {
                        transactions.Add(tx);
                    }

                    buffer = nextDate;
                }
                else
                {
                    // Once a transaction has been collected, SALDO ANTERIOR clears the buffer and
                    // stops processing the rest of this text.
                    if (cleanedBuffer.Contains(
                            "SALDO ANTERIOR",
                            StringComparison.OrdinalIgnoreCase
                        ) && transactions.Count > 0)
                    {
                        buffer = "";
                        return;
                    }

                    // A closing record is parsed only when a date lies in its first 25 characters;
                    // the buffer is cleared either way.
                    bool endTx = EndOfTransactionPattern.IsMatch(cleanedBuffer);
                    bool endSaldo = EndOfSaldoAnteriorPattern.IsMatch(cleanedBuffer);

                    if (endTx || endSaldo)
                    {
                        if (HasDateNearStart(cleanedBuffer))
                        {
                            var tx = ParseTransaction(cleanedBuffer.Trim());

                            if (tx != null)
                            {
                                transactions.Add(tx);
                            }
                        }

                        buffer = "";
                    }

                    // fallback prevents infinite growth
                    if (buffer.Length > 2000)
                    {
                        buffer = "";
                    }
                }
            }
        }

        /// <summary>
        /// Amounts come from the balance change against the previous transaction, ignoring the
        /// parsed amount; the first keeps its parsed Amount. Example: 1,000.00 then 850.00 gives
        /// diff -150.00, so Amount and Debit 150.00; a rise to 1,100.00 gives Credit 100.00.
        /// </summary>
        private void ValidateAndFixAmounts(List<Transaction> transactions)
        {
            Console.WriteLine("Verifying amounts...");
            for (int i = 1; i < transactions.Count; i++)
            {
                var prev = transactions[i - 1];
                var current = transactions[i];

                var diff = current.Balance - prev.Balance;
                var actualAmount = Math.Abs(diff);

                // Reversal keywords override the sign of the change: diff +150.00 still yields
                // Amount and Debit -150.00.
                if (IsDebitReversal(current.Description))
                {
                    // Debit reversals are normalized into the debit side
                    // with a negative amount.
                    current.Amount = -actualAmount;
                    current.Debit = -actualAmount;
                    current.Credit = null;
                }
                else if (diff > 0)
                {
                    current.Amount = actualAmount;
                    current.Credit = actualAmount;
                    current.Debit = null;
                }
                else
                {
                    // An unchanged balance, diff 0, lands here as a debit of 0.
                    current.Amount = actualAmount;
                    current.Debit = actualAmount;
                    current.Credit = null;
                }
            }
            Console.WriteLine("Verifying amounts complete!");
        }

        /// <summary>
        /// Case-insensitive substring checks; null or whitespace is never a reversal.
        /// </summary>
        private static bool IsDebitReversal(string? description)
        {
            if (string.IsNullOrWhiteSpace(description))
                return false;

            return description.Contains("DEV.SPEI", StringComparison.OrdinalIgnoreCase) ||
                description.Contains("MOT DEV", StringComparison.OrdinalIgnoreCase) ||
                description.Contains("DEVOLUCION", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The second split needs the glued balance to have exactly one thousands group, so
        /// "480.0012.50" or a balance of a million or more is not split.
        /// </summary>
        private static string FixBrokenAmounts(string text)
        {
            // Fix merged time + amount:
            // 00:00:00480.00
            // -> 00:00:00 480.00
            text = Regex.Replace(
                text,
                @"(\d{2}:\d{2}:\d{2})(\d{1,3}(?:,\d{3})*\.\d{2})",
                "$1 $2"
            );

            // Fix merged amount + balance:
            // 9,599.80283,188.75
            // -> 9,599.80 283,188.75
            text = Regex.Replace(
                text,
                @"(\d{1,3}(?:,\d{3})*\.\d{2})(\d{1,3},\d{3}\.\d{2})",
                "$1 $2"
            );

            return text;
        }

        /// <summary>
        /// Text before the first date is discarded and times and "$" are removed. Returns null
        /// without a date or a qualifying amount; an unknown month throws.
        /// </summary>
        private static Transaction? ParseTransaction(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            text = FixBrokenAmounts(text);

            text = text.Trim();

            // ---- DATE ----
            var dateMatch = Regex.Match(text, @"\d{2}-[A-Z]{3}-\d{2}");

            if (!dateMatch.Success)
                return null;

            var dateParts = dateMatch.Value.ToUpper().Split('-');

            int day = int.Parse(dateParts[0]);
            int month = SpanishMonths[dateParts[1]];
            int year = 2000 + int.Parse(dateParts[2]);

            var parsedDate = new DateTime(year, month, day);

            // normalize to MM-dd-yy
            var normalizedDate = parsedDate.ToString("MM-dd-yy");

            // remove date from text
            text = text.Substring(dateMatch.Index + dateMatch.Length).Trim();

            // ---- CLEAN TIME ----
            text = Regex.Replace(text, @"\d{2}:\d{2}:\d{2}", "");

            // Remove currency
            text = text.Replace("$", "");

            // ---- EXTRACT NUMS ----
            var matches = Regex.Matches(
                text,
                @"\d{1,3}(,\d{3})*\.\d{2}"
            );

            var filtered = new List<Match>();
            var values = new List<decimal>();

            foreach (Match m in matches)
            {
                var raw = m.Value.Replace(",", "");

                // Numbers over 10 characters after comma removal, or starting with 0000, are
                // skipped: "0,000.00" becomes "0000.00" and is dropped, staying in the
                // description.
                if (raw.Length <= 10 &&
                    !Regex.IsMatch(raw, @"^0{4,}\.\d{2}$") &&
                    !raw.StartsWith("0000") &&
                    decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal val))
                {
                    filtered.Add(m);
                    values.Add(val);
                }
            }

            if (values.Count == 0)
                return null;

            decimal? amount = null;
            decimal balance;

            // Only one number → balance only
            if (values.Count == 1)
            {
                balance = values[0];
                text = text.Replace(filtered[0].Value, "");
            }
            else
            {
                // take last value as balance
                var balanceMatch = filtered[filtered.Count - 1];
                // Earlier numbers stay in the description: "PAGO 12.00 1,250.00 283,188.75" gives
                // amount 1,250.00, balance 283,188.75 and description "PAGO 12.00".
                balance = values[values.Count - 1];

                // amount is the number before the balance
                var amountMatch = filtered[filtered.Count - 2];
                amount = values[values.Count - 2];
           
                // remove amount and balance values
                text = text.Replace(balanceMatch.Value, "");
                // Replace removes every occurrence of each value's text, so a description
                // repeating that figure loses it too.
                text = text.Replace(amountMatch.Value, "");
            }
            // ---- DESCRIPTION ----
            var desc = text.Trim();

            return new Transaction
            {
                Date = normalizedDate,
                Description = desc,
                Balance = balance,
                Amount = amount,
                Credit = null, // set later by ValidateAndFixAmounts
                Debit = null   // set later by ValidateAndFixAmounts
            };
        }
    }
}

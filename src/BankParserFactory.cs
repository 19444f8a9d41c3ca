/*
 * Picks a PDF statement extractor for a bank and statement-type selection, where either may be
 * AutoDetect. Create first infers a bank and type from first-page text, falling back to OCR, by
 * matching fixed uppercase keywords. It then filters a fixed list of specific extractors by the
 * selection. An inferred match that passes CanHandle returns at once; otherwise each candidate is
 * probed, and a generic extractor is the last resort. Ambiguity or no match ends in an exception
 * with a Spanish message.
 */
using Bank2Excel.Extractors;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bank2Excel
{
    /// <summary>
    /// Thrown only when a bank was chosen but the type was AutoDetect, and detection either found
    /// two or more extractors or none; it carries the chosen bank with a message asking for the
    /// type.
    /// </summary>
    public sealed class StatementTypeDetectionRequiredException : Exception
    {
        public StatementTypeDetectionRequiredException(BankType bankType, string message)
            : base(message)
        {
            BankType = bankType;
        }

        public BankType BankType { get; }
    }

    public static class BankParserFactory
    {
        /// <summary>
        /// Kept out of Extractors so it is tried only after every specific candidate has failed
        /// CanHandle.
        /// </summary>
        private static readonly GenericBankStatementExtractor GenericExtractor = new GenericBankStatementExtractor();

        /// <summary>
        /// Order matters only in TryGetFastMatch, where FirstOrDefault takes the first extractor
        /// matching the resolved bank and type.
        /// </summary>
        private static readonly IReadOnlyList<IBankStatementExtractor> Extractors = new IBankStatementExtractor[]
        {
            new BanorteExtractor(),
            new BanorteCreditCardExtractor(),
            new BbvaCheckingAccountStatementExtractor(),
            new HsbcCreditCardStatementExtractor(),
            new SantanderAccountStatementExtractor(),
        };

        public static IBankStatementExtractor Create(BankType bankType, StatementType statementType, string pdfPath)
        {
            // Runs even when both selections are explicit, so the first page may be read, and OCR
            // may run, before any extractor is probed.
            var inferredSelection = TryInferSelectionFromFirstPage(pdfPath);

            // AutoDetect acts as a wildcard, so AutoDetect/AutoDetect keeps all five extractors,
            // while a bank with AutoDetect type keeps every extractor of that bank.
            var candidatesForInitialSelection = Extractors
                .Where(x => MatchesBank(bankType, x.BankType) && MatchesStatementType(statementType, x.StatementType))
                .ToList();

            // A null result means "no shortcut", not failure; control falls through to probing
            // every candidate.
            var fastCandidate = TryGetFastMatch(candidatesForInitialSelection, bankType, statementType, inferredSelection, pdfPath);
            if (fastCandidate != null)
                return fastCandidate;

            // Each remaining candidate's CanHandle reads the PDF, so this is the costly path the
            // fast match avoids.
            var candidates = candidatesForInitialSelection
                .Where(x => x.CanHandle(pdfPath))
                .ToList();

            if (candidates.Count == 1)
                return candidates[0];

            if (candidates.Count > 1)
            {
                // Two or more extractors accepted the file for a known bank, which the message
                // treats as not telling checking from card apart.
                if (statementType == StatementType.AutoDetect && bankType != BankType.AutoDetect)
                {
                    throw new StatementTypeDetectionRequiredException(
                        bankType,
                        $"No se pudo distinguir automáticamente si el PDF de {ToDisplayName(bankType)} es cuenta o tarjeta. Selecciona el tipo de estado de cuenta.");
                }

                throw new NotSupportedException(
                    $"Se detectaron múltiples parsers compatibles para {ToDisplayName(bankType)} / {ToDisplayName(statementType)}.");
            }

            // Reached only when no specific candidate accepted the file, including when the
            // selection filtered every extractor out.
            if (GenericExtractor.CanHandle(pdfPath))
                return GenericExtractor;

            // Same exception as above but for zero matches, so the caller gets it whether
            // detection was ambiguous or empty.
            if (statementType == StatementType.AutoDetect && bankType != BankType.AutoDetect)
            {
                throw new StatementTypeDetectionRequiredException(
                    bankType,
                    $"No se pudo detectar automáticamente el tipo de estado de cuenta para {ToDisplayName(bankType)}. Selecciona manualmente cuenta o tarjeta.");
            }

            throw new NotSupportedException(BuildNotSupportedMessage(bankType, statementType));
        }

        /// <summary>
        /// Returns an extractor only when inference narrows the candidates to one that also passes
        /// CanHandle; null sends Create to full probing.
        /// </summary>
        private static IBankStatementExtractor TryGetFastMatch(
            IReadOnlyList<IBankStatementExtractor> candidates,
            BankType selectedBank,
            StatementType selectedStatementType,
            (BankType? Bank, StatementType? StatementType) inferredSelection,
            string pdfPath)
        {
            // With nothing inferred there is nothing to narrow by.
            if (!inferredSelection.Bank.HasValue && !inferredSelection.StatementType.HasValue)
                return null;

            // An inferred value that is missing does not filter; for example inferred (Hsbc, null)
            // with AutoDetect/AutoDetect keeps just the Hsbc extractors.
            var exactInferredCandidates = candidates
                .Where(x =>
                    (!inferredSelection.Bank.HasValue || x.BankType == inferredSelection.Bank.Value) &&
                    (!inferredSelection.StatementType.HasValue || x.StatementType == inferredSelection.StatementType.Value))
                .ToList();

            if (exactInferredCandidates.Count == 1)
            {
                // If the single match refuses the file, no other candidate is tried here; Create
                // probes them all.
                return exactInferredCandidates[0].CanHandle(pdfPath)
                    ? exactInferredCandidates[0]
                    : null;
            }

            // An explicit user choice wins over the inferred value; inference only fills in
            // AutoDetect.
            var resolvedBank = selectedBank == BankType.AutoDetect ? inferredSelection.Bank : selectedBank;
            var resolvedStatementType = selectedStatementType == StatementType.AutoDetect
                ? inferredSelection.StatementType
                : selectedStatementType;

            // Without both a bank and a type there is no single pair to look up.
            if (!resolvedBank.HasValue || !resolvedStatementType.HasValue)
                return null;

            // Searching only the inferred list means a choice that contradicts inference finds
            // nothing; choosing Bbva while Banorte is inferred leaves this list empty.
            var candidate = exactInferredCandidates.FirstOrDefault(x =>
                x.BankType == resolvedBank.Value && x.StatementType == resolvedStatementType.Value);

            return candidate != null && candidate.CanHandle(pdfPath) ? candidate : null;
        }

        /// <summary>
        /// Never throws: read or OCR failures become empty text and end as (null, null).
        /// </summary>
        private static (BankType? Bank, StatementType? StatementType) TryInferSelectionFromFirstPage(string pdfPath)
        {
            string firstPageText;
            try
            {
                // Text that fails to read is treated as empty, which yields no inference and moves
                // on to OCR.
                firstPageText = PdfStatementExtractorBase.ReadNormalizedFirstPageText(pdfPath) ?? string.Empty;
            }
            catch
            {
                firstPageText = string.Empty;
            }

            var inferred = InferSelection(firstPageText);
            // OCR runs only when plain text gave neither a bank nor a type, since a partial match
            // already counts.
            if (inferred.Bank.HasValue || inferred.StatementType.HasValue)
                return inferred;

            try
            {
                // A null or blank OCR result is handled by InferSelection's whitespace check.
                var ocrText = OcrPdfTextExtractor.ExtractNormalizedFirstPageText(pdfPath);
                return InferSelection(ocrText);
            }
            catch
            {
                return (null, null);
            }
        }

        /// <summary>
        /// Specific pairings are tested in a fixed order and the first hit wins; the separate bank
        /// and type guesses are used only when none hits.
        /// </summary>
        private static (BankType? Bank, StatementType? StatementType) InferSelection(string firstPageText)
        {
            if (string.IsNullOrWhiteSpace(firstPageText))
                return (null, null);

            var bankType = InferBankType(firstPageText);
            var statementType = InferStatementType(firstPageText);

            // Tested before Banorte checking because a card page may also contain "ESTADO DE
            // CUENTA", which would satisfy the checking test.
            if (LooksLikeBanorteCreditCard(firstPageText))
                return (BankType.Banorte, StatementType.CreditCardStatement);

            if (LooksLikeBanorteChecking(firstPageText))
                return (BankType.Banorte, StatementType.AccountStatement);

            if (LooksLikeBbvaChecking(firstPageText))
                return (BankType.Bbva, StatementType.AccountStatement);

            if (LooksLikeHsbcCreditCard(firstPageText))
                return (BankType.Hsbc, StatementType.CreditCardStatement);

            if (LooksLikeSantanderChecking(firstPageText))
                return (BankType.Santander, StatementType.AccountStatement);

            return (bankType, statementType);
        }

        /// <summary>
        /// Matching is ordinal and case-sensitive, so lowercase text never matches; text naming
        /// several banks takes the first in this order, e.g. BANORTE over BBVA.
        /// </summary>
        private static BankType? InferBankType(string firstPageText)
        {
            if (firstPageText.Contains("BANORTE", StringComparison.Ordinal) ||
                firstPageText.Contains("CTA ENLACE PERSONAL", StringComparison.Ordinal) ||
                firstPageText.Contains("INVERSION ENLACE PERSONAL", StringComparison.Ordinal))
                return BankType.Banorte;

            if (firstPageText.Contains("BBVA", StringComparison.Ordinal))
                return BankType.Bbva;

            if (firstPageText.Contains("HSBC", StringComparison.Ordinal))
                return BankType.Hsbc;

            if (firstPageText.Contains("SANTANDER", StringComparison.Ordinal))
                return BankType.Santander;

            return null;
        }

        /// <summary>
        /// Card keywords are tested first because card text can also contain the account phrase
        /// "ESTADO DE CUENTA".
        /// </summary>
        private static StatementType? InferStatementType(string firstPageText)
        {
            if (firstPageText.Contains("TARJETA DE CREDITO", StringComparison.Ordinal) ||
                firstPageText.Contains("PAGO MINIMO", StringComparison.Ordinal) ||
                firstPageText.Contains("PAGO PARA NO GENERAR INTERESES", StringComparison.Ordinal))
                return StatementType.CreditCardStatement;

            if (firstPageText.Contains("ESTADO DE CUENTA", StringComparison.Ordinal) ||
                firstPageText.Contains("DETALLE DE MOVIMIENTOS", StringComparison.Ordinal) ||
                firstPageText.Contains("MOVIMIENTOS CUENTA DE CHEQUES", StringComparison.Ordinal) ||
                firstPageText.Contains("RESUMEN INTEGRAL", StringComparison.Ordinal))
                return StatementType.AccountStatement;

            return null;
        }

        /// <summary>
        /// Needs the literal "BANORTE"; text with only the ENLACE product names cannot be classed
        /// as a Banorte card.
        /// </summary>
        private static bool LooksLikeBanorteCreditCard(string firstPageText)
        {
            return firstPageText.Contains("BANORTE", StringComparison.Ordinal) &&
                   (firstPageText.Contains("TARJETA DE CREDITO", StringComparison.Ordinal) ||
                    firstPageText.Contains("PAGO PARA NO GENERAR INTERESES", StringComparison.Ordinal) ||
                    firstPageText.Contains("PAGO MINIMO", StringComparison.Ordinal));
        }

        private static bool LooksLikeBanorteChecking(string firstPageText)
        {
            var isBanorte = firstPageText.Contains("BANORTE", StringComparison.Ordinal) ||
                            firstPageText.Contains("CTA ENLACE PERSONAL", StringComparison.Ordinal) ||
                            firstPageText.Contains("INVERSION ENLACE PERSONAL", StringComparison.Ordinal);

            // Besides the headings, a table header is enough: "FECHA" plus "MONTO" plus "SALDO"
            // passes with no title at all.
            var looksLikeAccount = firstPageText.Contains("RESUMEN INTEGRAL", StringComparison.Ordinal) ||
                                   firstPageText.Contains("ESTADO DE CUENTA", StringComparison.Ordinal) ||
                                   (firstPageText.Contains("FECHA", StringComparison.Ordinal) &&
                                    (firstPageText.Contains("DESCRIPCION", StringComparison.Ordinal) ||
                                     firstPageText.Contains("MONTO", StringComparison.Ordinal)) &&
                                    firstPageText.Contains("SALDO", StringComparison.Ordinal));

            return isBanorte && looksLikeAccount;
        }

        /// <summary>
        /// All three phrases are required, so a BBVA page lacking the movements detail heading
        /// falls back to the keyword guesses.
        /// </summary>
        private static bool LooksLikeBbvaChecking(string firstPageText)
        {
            return firstPageText.Contains("BBVA", StringComparison.Ordinal) &&
                   firstPageText.Contains("DETALLE DE MOVIMIENTOS REALIZADOS", StringComparison.Ordinal) &&
                   firstPageText.Contains("PERIODO", StringComparison.Ordinal);
        }

        /// <summary>
        /// Needs the movements breakdown heading plus at least one of three card-only phrases.
        /// </summary>
        private static bool LooksLikeHsbcCreditCard(string firstPageText)
        {
            return firstPageText.Contains("HSBC", StringComparison.Ordinal) &&
                   firstPageText.Contains("DESGLOSE DE MOVIMIENTOS", StringComparison.Ordinal) &&
                   (firstPageText.Contains("TARJETA TITULAR", StringComparison.Ordinal) ||
                    firstPageText.Contains("PAGO PARA NO GENERAR INTERESES", StringComparison.Ordinal) ||
                    firstPageText.Contains("NIVEL DE USO DE TU TARJETA", StringComparison.Ordinal));
        }

        private static bool LooksLikeSantanderChecking(string firstPageText)
        {
            return firstPageText.Contains("SANTANDER", StringComparison.Ordinal) &&
                   (firstPageText.Contains("SUPERCUENTA CHEQUES", StringComparison.Ordinal) ||
                    firstPageText.Contains("MOVIMIENTOS CUENTA DE CHEQUES", StringComparison.Ordinal) ||
                    firstPageText.Contains("SALDO FINAL DEL PERIODO ANTERIOR", StringComparison.Ordinal));
        }

        /// <summary>
        /// AutoDetect matches every extractor bank.
        /// </summary>
        private static bool MatchesBank(BankType selectedBank, BankType extractorBankType)
            => selectedBank == BankType.AutoDetect || selectedBank == extractorBankType;

        private static bool MatchesStatementType(StatementType selectedStatementType, StatementType extractorStatementType)
            => selectedStatementType == StatementType.AutoDetect || selectedStatementType == extractorStatementType;

        /// <summary>
        /// The generic wording is used only when both selections were AutoDetect, since there is no
        /// named pair to report.
        /// </summary>
        private static string BuildNotSupportedMessage(BankType bankType, StatementType statementType)
        {
            if (bankType == BankType.AutoDetect && statementType == StatementType.AutoDetect)
                return "No se pudo detectar automáticamente un parser compatible para este estado de cuenta.";

            return $"No hay un parser disponible para {ToDisplayName(bankType)} / {ToDisplayName(statementType)}.";
        }

        /// <summary>
        /// Enum values not listed fall back to their enum name instead of throwing.
        /// </summary>
        private static string ToDisplayName(BankType bankType)
        {
            return bankType switch
            {
                BankType.AutoDetect => "detección automática",
                BankType.Banorte => "Banorte",
                BankType.Bbva => "BBVA",
                BankType.Hsbc => "HSBC",
                BankType.Santander => "Santander",
                _ => bankType.ToString(),
            };
        }

        private static string ToDisplayName(StatementType statementType)
        {
            return statementType switch
            {
                StatementType.AutoDetect => "detección automática",
                StatementType.AccountStatement => "estado de cuenta",
                StatementType.CreditCardStatement => "estado de cuenta de tarjeta",
                _ => statementType.ToString(),
            };
        }
    }
}

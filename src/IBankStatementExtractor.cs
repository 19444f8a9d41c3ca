/*
 * Defines the bank and statement-type identifiers and the extractor contract: CanHandle tests a
 * PDF path, and Extract returns its accounts.
 */
namespace Bank2Excel;

public enum BankType
{
    AutoDetect = 0,
    Banorte = 1,
    Bbva = 2,
    Hsbc = 3,
    Santander = 4,
}

public enum StatementType
{
    AutoDetect = 0,
    AccountStatement = 1,
    CreditCardStatement = 2
}

public interface IBankStatementExtractor
{
    BankType BankType { get; }
    StatementType StatementType { get; }
    string BankName { get; }

    bool CanHandle(string pdfPath);

    List<Account> Extract(string pdfPath);
}

/*
 * Checks what BankParserFactory.Create does when no reader fits: with a letter that has no
 * statement wording, and with a file that is not a PDF.
 */
using Xunit;

namespace Bank2Excel.Tests;

public class BankParserFactoryTests
{
    /// <summary>
    /// Static, so the letter PDF is written once and shared by every test in this class.
    /// </summary>
    private static readonly string Letter = StatementPdf.Write(new double[] { 40 }, new[]
    {
        "ESTIMADO CLIENTE",
        "LE INFORMAMOS QUE SU SUCURSAL CAMBIA DE DOMICILIO.",
        "ATENTAMENTE",
    });

    [Fact]
    public void ChosenBankWithTypeThatCannotBeToldAsksForTheType()
    {
        // Naming Banorte but leaving the type on AutoDetect, for a page that shows no statement
        // type, throws rather than picking a type, and the exception keeps the bank.
        var error = Assert.Throws<StatementTypeDetectionRequiredException>(
            () => BankParserFactory.Create(BankType.Banorte, StatementType.AutoDetect, Letter));

        Assert.Equal(BankType.Banorte, error.BankType);
    }

    [Fact]
    public void DocumentThatNoReaderTakesIsNotSupported()
    {
        var error = Assert.Throws<NotSupportedException>(
            () => BankParserFactory.Create(BankType.AutoDetect, StatementType.AutoDetect, Letter));

        Assert.Equal("No se pudo detectar automáticamente un parser compatible para este estado de cuenta.", error.Message);
    }

    [Fact]
    public void FileThatIsNoPdfRaisesAnErrorInsteadOfAReader()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("bank2excel").FullName, "estado.pdf");
        File.WriteAllText(path, "esto no es un PDF");

        Assert.Throws<UglyToad.PdfPig.Core.PdfDocumentFormatException>(
            () => BankParserFactory.Create(BankType.AutoDetect, StatementType.AutoDetect, path));
    }
}

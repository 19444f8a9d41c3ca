/*
 * Builds an HSBC credit card statement whose text layer is written in the statement's font map,
 * converts it to a workbook and checks the rows. The workbook is expected to have one sheet named
 * after the card, with installment purchases first and regular charges and payments after them.
 * The text after the notes heading yields no row.
 */
using Xunit;

namespace Bank2Excel.Tests;

public class HsbcTests
{
    /// <summary>
    /// Plain and FontMap are both 45 characters long and pair by index. Characters not in Plain,
    /// such as the space and "+", pass through InFontMap unchanged.
    /// </summary>
    private const string Plain = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789,.%-$:/()";
    private const string FontMap = "ÁÂÃÄÅÆÇÈÉÑÒÓÔÕÖ×ØÙâãäåæçèéðñòóôõö÷øùkKl`[z\\M]";

    /// <summary>
    /// Writes a line in the statement's own font map, the way its text layer holds it.
    /// </summary>
    private static string InFontMap(string line)
        => new(line.Select(character => Plain.IndexOf(character) is var index and >= 0 ? FontMap[index] : character).ToArray());

    /// <summary>
    /// Every line is a single cell at x = 40, so the layout carries no columns and each row has to
    /// be read from its text alone.
    /// </summary>
    [Fact]
    public void CreditCardTextLayerInItsFontMapGivesInstallmentsAndRegularRows()
    {
        var pdf = StatementPdf.Write(new double[] { 40 }, new[]
        {
            "HSBC",
            "ESTADO DE CUENTA",
            "TARJETA TITULAR 4000123412341234",
            "DESGLOSE DE MOVIMIENTOS",
            "COMPRAS Y CARGOS DIFERIDOS A MESES SIN INTERESES",
            "05-NOV-2024 TIENDA DEPARTAMENTAL $12,000.00 $8,000.00 $1,000.00 04 DE 12 0.00%",
            "06-NOV-2024 MUEBLERIA CENTRO 6,000.00 4,000.00 500.00 03 DE 12",
            "CARGOS, ABONOS Y COMPRAS REGULARES (NO A MESES)",
            "12-NOV-2024 13-NOV-2024 SUPERMERCADO LA ESQUINA +$450.50",
            "15-NOV-2024 15-NOV-2024 SU PAGO GRACIAS -$3,000.00",
            "02-DIC-2024 02-DIC-2024 GASOLINERA 0457 850.00",
            "NOTAS:",
            "20-NOV-2024 21-NOV-2024 AFTER THE NOTES +$1.00",
        }.Select(InFontMap).ToArray());

        using var workbook = StatementPdf.Convert(pdf);

        var sheet = Assert.Single(workbook.Worksheets);
        Assert.Equal("HSBC 4000123412341234", sheet.Name);
        // Row 1 holds the headers, so 6 means five transactions. The line after "NOTAS:" is not
        // among them.
        Assert.Equal(6, sheet.LastRowUsed().RowNumber());
        // "05-NOV-2024" is expected as "11-05-24", which is month, day and two-digit year.
        Assert.Equal("11-05-24", sheet.TransactionCell(0, "Date").GetString());
        Assert.Equal("TIENDA DEPARTAMENTAL MSI 04 DE 12", sheet.TransactionCell(0, "Description").GetString());
        // For an installment row the three amounts go to OriginalAmount, PendingAmount and Debit
        // in that order: 12,000, 8,000 and 1,000.
        Assert.Equal(1000.00, sheet.TransactionCell(0, "Debit").GetDouble());
        Assert.Equal(12000.00, sheet.TransactionCell(0, "OriginalAmount").GetDouble());
        Assert.Equal(8000.00, sheet.TransactionCell(0, "PendingAmount").GetDouble());
        Assert.Equal("MUEBLERIA CENTRO MSI 03 DE 12", sheet.TransactionCell(1, "Description").GetString());
        // The second installment line has no "$" and no rate, and it is still expected to parse
        // the same way.
        Assert.Equal(6000.00, sheet.TransactionCell(1, "OriginalAmount").GetDouble());
        Assert.Equal(500.00, sheet.TransactionCell(1, "Debit").GetDouble());
        // Regular rows carry two dates, and the first one, 12-NOV, is the one expected.
        Assert.Equal("11-12-24", sheet.TransactionCell(2, "Date").GetString());
        Assert.Equal("SUPERMERCADO LA ESQUINA", sheet.TransactionCell(2, "Description").GetString());
        Assert.Equal(450.50, sheet.TransactionCell(2, "Debit").GetDouble());
        Assert.Equal("SU PAGO GRACIAS", sheet.TransactionCell(3, "Description").GetString());
        // A "-" amount lands in Credit and leaves Debit blank. A "+" amount, or one with no sign,
        // lands in Debit.
        Assert.Equal(3000.00, sheet.TransactionCell(3, "Credit").GetDouble());
        Assert.True(sheet.TransactionCell(3, "Debit").IsEmpty());
        Assert.Equal("12-02-24", sheet.TransactionCell(4, "Date").GetString());
        Assert.Equal("GASOLINERA 0457", sheet.TransactionCell(4, "Description").GetString());
        Assert.Equal(850.00, sheet.TransactionCell(4, "Debit").GetDouble());
    }
}

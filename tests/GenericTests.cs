/*
 * Converts statements from a bank that has no reader of its own, one account and one credit card,
 * through the generic readers. The account test runs twice, once on the generated PDF and once on
 * StatementPdf.Scan of it, and expects the same sheet both times.
 */
using Xunit;

namespace Bank2Excel.Tests;

public class GenericTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AccountStatementOfAnotherBankTakesNoAmountFromTheDate(bool scanned)
    {
        var pdf = StatementPdf.Write(new double[] { 40, 95, 300, 380, 460 }, new[]
        {
            "BANCO EJEMPLO",
            "ESTADO DE CUENTA",
            "PERIODO DEL 01/04/2024 AL 30/04/2024",
            "FECHA\tDESCRIPCION\tCARGOS\tABONOS\tSALDO",
            "03/ABR\tDEPOSITO EN EFECTIVO\t$0.00\t$3,000.00\t$8,000.00",
            "09/ABR\tCOMISION MANEJO DE CUENTA\t$150.00\t\t$7,850.00",
            "12/ABR\tSPEI ENVIADO BANCO\t500.00 7,350.00",
            "TOTAL\t\t$150.00",
        });
        if (scanned)
            pdf = StatementPdf.Scan(pdf);

        using var workbook = StatementPdf.Convert(pdf);

        var sheet = Assert.Single(workbook.Worksheets);
        Assert.Equal("Generic Cuenta", sheet.Name);
        // Header plus three rows; the TOTAL line gives none.
        Assert.Equal(4, sheet.LastRowUsed().RowNumber());
        // 03/ABR, in a period of April 2024, gives 04-03-24, and its digits 03 are not read as an
        // amount.
        Assert.Equal("04-03-24", sheet.TransactionCell(0, "Date").GetString());
        Assert.Equal("DEPOSITO EN EFECTIVO", sheet.TransactionCell(0, "Description").GetString());
        Assert.Equal(3000.00, sheet.TransactionCell(0, "Credit").GetDouble());
        // The $0.00 in CARGOS leaves Debit empty instead of writing a zero.
        Assert.True(sheet.TransactionCell(0, "Debit").IsEmpty());
        Assert.Equal(8000.00, sheet.TransactionCell(0, "Balance").GetDouble());
        Assert.Equal("COMISION MANEJO DE CUENTA", sheet.TransactionCell(1, "Description").GetString());
        Assert.Equal(150.00, sheet.TransactionCell(1, "Debit").GetDouble());
        Assert.True(sheet.TransactionCell(1, "Credit").IsEmpty());
        Assert.Equal(7850.00, sheet.TransactionCell(1, "Balance").GetDouble());
        Assert.Equal("SPEI ENVIADO BANCO", sheet.TransactionCell(2, "Description").GetString());
        // The last row has 500.00 7,350.00 in one cell, yet it still splits into a 500 debit and a
        // 7,350 balance, which is 7,850 − 500.
        Assert.Equal(500.00, sheet.TransactionCell(2, "Debit").GetDouble());
        Assert.True(sheet.TransactionCell(2, "Credit").IsEmpty());
        Assert.Equal(7350.00, sheet.TransactionCell(2, "Balance").GetDouble());
    }

    [Fact]
    public void CreditCardStatementOfAnotherBankGivesInstallmentsChargesAndPayments()
    {
        var pdf = StatementPdf.Write(new double[] { 40 }, new[]
        {
            "BANCO EJEMPLO",
            "TARJETA DE CREDITO",
            "DESGLOSE DE MOVIMIENTOS",
            "COMPRAS Y CARGOS DIFERIDOS A MESES SIN INTERESES",
            "05-ENE-2024 TIENDA DEPARTAMENTAL $1,200.00 $800.00 $100.00 04/12 0.00%",
            "CARGOS, ABONOS Y COMPRAS REGULARES (NO A MESES)",
            "10-ENE 11-ENE SUPERMERCADO LA ESQUINA +$450.50",
            "15-ENE-2024 15-ENE-2024 PAGO RECIBIDO GRACIAS -$2,000.00",
            "16-ENE-2024 16-ENE-2024 GASOLINERA 0457 850.00",
            "TOTAL ABONOS $2,000.00",
        });

        using var workbook = StatementPdf.Convert(pdf);

        var sheet = Assert.Single(workbook.Worksheets);
        Assert.Equal("Generic Tarjeta", sheet.Name);
        // Header plus four rows: the installment, the two signed rows and the unsigned GASOLINERA
        // row; TOTAL ABONOS gives none.
        Assert.Equal(5, sheet.LastRowUsed().RowNumber());
        Assert.Equal("01-05-24", sheet.TransactionCell(0, "Date").GetString());
        Assert.Equal("TIENDA DEPARTAMENTAL MSI 04/12", sheet.TransactionCell(0, "Description").GetString());
        Assert.Equal(100.00, sheet.TransactionCell(0, "Debit").GetDouble());
        Assert.Equal(800.00, sheet.TransactionCell(0, "PendingAmount").GetDouble());
        // 10-ENE has no year and the page has no period, so the expected year is the current one,
        // taken from today's date.
        Assert.Equal($"01-10-{DateTime.Today:yy}", sheet.TransactionCell(1, "Date").GetString());
        Assert.Equal("SUPERMERCADO LA ESQUINA", sheet.TransactionCell(1, "Description").GetString());
        Assert.Equal(450.50, sheet.TransactionCell(1, "Debit").GetDouble());
        Assert.Equal("01-15-24", sheet.TransactionCell(2, "Date").GetString());
        Assert.Equal(2000.00, sheet.TransactionCell(2, "Credit").GetDouble());
        Assert.True(sheet.TransactionCell(2, "Debit").IsEmpty());
        // With no sign, 850.00 counts as a Debit, and 0457 stays in the description instead of
        // being taken for an amount.
        Assert.Equal("GASOLINERA 0457", sheet.TransactionCell(3, "Description").GetString());
        Assert.Equal(850.00, sheet.TransactionCell(3, "Debit").GetDouble());
    }
}

/*
 * Converts generated Banorte statements end to end and checks the workbook: one account statement
 * whose accounts continue onto a second page, and one credit card statement with installment,
 * regular and payment rows. Dates come out month first, so 03-ENE-24 becomes 01-03-24.
 */
using System.Globalization;
using Xunit;

namespace Bank2Excel.Tests;

public class BanorteTests
{
    [Fact]
    public void AccountStatementGivesOneSheetPerAccountAcrossPages()
    {
        var columns = new double[] { 40, 110, 380, 470 };
        // The second array repeats the first account's heading, so its rows must join that
        // account's sheet rather than open a third one.
        var pdf = StatementPdf.Write(columns,
            new[]
            {
                "BANORTE",
                "ESTADO DE CUENTA",
                "\tCUENTA ENLACE PERSONAL 0123456789",
                "FECHA\tDESCRIPCIÓN\tMONTO\tSALDO",
                "01-ENE-24\tSALDO ANTERIOR\t\t5,000.00",
                "03-ENE-24\tDEPOSITO EN EFECTIVO\t3,000.00\t8,000.00",
                "04-ENE-24\tCARGO DOMICILIADO\t250.00\tPENDIENTE",
                "\tINVERSION ENLACE PERSONAL 9876543210",
                "FECHA\tDESCRIPCIÓN\tMONTO\tSALDO",
                "01-ENE-24\tSALDO ANTERIOR\t\t10,000.00",
                "05-ENE-24\tRETIRO CAJERO\t1,000.00\t9,000.00",
            },
            new[]
            {
                "\tCUENTA ENLACE PERSONAL 0123456789",
                "FECHA\tDESCRIPCIÓN\tMONTO\tSALDO",
                "09-ENE-24\tPAGO DE SERVICIO\t1,500.00\t6,500.00",
            });

        // A culture with comma decimals, as on a machine set to Spanish (Spain), reads the same amounts.
        var culture = CultureInfo.CurrentCulture;
        // Under es-ES, a parse that depends on the culture would take the comma in 3,000.00 for
        // the decimal point, yet the checks below still expect 3000. The culture is put back right
        // after Convert.
        CultureInfo.CurrentCulture = new CultureInfo("es-ES");
        using var workbook = StatementPdf.Convert(pdf);
        CultureInfo.CurrentCulture = culture;

        // Both names are cut to 31 characters: the first is 33 long and keeps 8 of its 10 digits,
        // the second keeps 5.
        Assert.Equal(new[] { "CUENTA ENLACE PERSONAL 01234567", "INVERSION ENLACE PERSONAL 98765" },
            workbook.Worksheets.Select(sheet => sheet.Name));
        var first = workbook.Worksheet(1);
        // Header plus three rows: the CARGO DOMICILIADO row, whose balance reads PENDIENTE, is not
        // among them, so transaction 2 is the payment from page two.
        Assert.Equal(4, first.LastRowUsed().RowNumber());
        Assert.Equal("SALDO ANTERIOR", first.TransactionCell(0, "Description").GetString());
        Assert.True(first.TransactionCell(0, "Debit").IsEmpty());
        Assert.Equal("01-03-24", first.TransactionCell(1, "Date").GetString());
        Assert.Equal("DEPOSITO EN EFECTIVO", first.TransactionCell(1, "Description").GetString());
        // The single MONTO column is split by direction: 3,000.00 goes to Credit for the deposit
        // and 1,500.00 to Debit for the payment, in line with 8,000 − 1,500 = 6,500.
        Assert.Equal(3000.00, first.TransactionCell(1, "Credit").GetDouble());
        Assert.Equal(8000.00, first.TransactionCell(1, "Balance").GetDouble());
        Assert.Equal("PAGO DE SERVICIO", first.TransactionCell(2, "Description").GetString());
        Assert.Equal(1500.00, first.TransactionCell(2, "Debit").GetDouble());
        Assert.True(first.TransactionCell(2, "Credit").IsEmpty());
        var second = workbook.Worksheet(2);
        Assert.Equal("RETIRO CAJERO", second.TransactionCell(1, "Description").GetString());
        Assert.Equal(1000.00, second.TransactionCell(1, "Debit").GetDouble());
        Assert.Equal(9000.00, second.TransactionCell(1, "Balance").GetDouble());
    }

    [Fact]
    public void CreditCardStatementConvertsInstallmentsChargesAndPayments()
    {
        var pdf = StatementPdf.Write(new double[] { 40 }, new[]
        {
            "BANORTE ESTADO DE CUENTA TARJETA DE CREDITO",
            "NÚMERO DE TARJETA: 1234-5678-9012-3456",
            "PAGO MINIMO $500.00",
            "DESGLOSE DE MOVIMIENTOS",
            "COMPRAS Y CARGOS DIFERIDOS A MESES SIN INTERESES",
            "FECHA DE OPERACION DESCRIPCION MONTO ORIGINAL SALDO PENDIENTE PAGO REQUERIDO NUM. DE PAGO TASA",
            "05-ENE-2024 TIENDA DEPARTAMENTAL $1,200.00 $800.00 $100.00 04/12 0.00%",
            "CARGOS, ABONOS Y COMPRAS REGULARES (NO A MESES)",
            "10-ENE-2024 11-ENE-2024 SUPERMERCADO LA ESQUINA +$450.50",
            "15-ENE-2024 15-ENE-2024 PAGO RECIBIDO GRACIAS -$2,000.00",
            "TOTAL ABONOS -$2,000.00",
            "20-ENE-2024 21-ENE-2024 AFTER TOTALS +$1.00",
        });

        using var workbook = StatementPdf.Convert(pdf);

        var sheet = Assert.Single(workbook.Worksheets);
        // The sheet is named after the card number on the NÚMERO DE TARJETA line.
        Assert.Equal("Banorte 1234-5678-9012-3456", sheet.Name);
        // Header plus three rows: neither the line after TOTAL ABONOS nor the PAGO MINIMO amount
        // becomes a row.
        Assert.Equal(4, sheet.LastRowUsed().RowNumber());
        Assert.Equal("01-05-24", sheet.TransactionCell(0, "Date").GetString());
        // An installment row takes its required payment, 100, as Debit, keeps 1,200 and 800 as
        // original and pending amounts, and adds MSI and the payment number to the description.
        Assert.Equal("TIENDA DEPARTAMENTAL MSI 04/12", sheet.TransactionCell(0, "Description").GetString());
        Assert.Equal(100.00, sheet.TransactionCell(0, "Debit").GetDouble());
        Assert.Equal(1200.00, sheet.TransactionCell(0, "OriginalAmount").GetDouble());
        Assert.Equal(800.00, sheet.TransactionCell(0, "PendingAmount").GetDouble());
        Assert.Equal("04/12", sheet.TransactionCell(0, "PaymentNumber").GetString());
        // In the regular section a plus sign gives a Debit and a minus sign a Credit; of the two
        // dates, the first is the one kept, as 01-15-24 for the payment shows.
        Assert.Equal("SUPERMERCADO LA ESQUINA", sheet.TransactionCell(1, "Description").GetString());
        Assert.Equal(450.50, sheet.TransactionCell(1, "Debit").GetDouble());
        Assert.True(sheet.TransactionCell(1, "Credit").IsEmpty());
        Assert.Equal("01-15-24", sheet.TransactionCell(2, "Date").GetString());
        Assert.Equal(2000.00, sheet.TransactionCell(2, "Credit").GetDouble());
        Assert.True(sheet.TransactionCell(2, "Debit").IsEmpty());
    }
}

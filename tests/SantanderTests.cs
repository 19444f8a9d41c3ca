/*
 * Builds a Santander checking statement with deposit, withdrawal and balance cells in their own
 * columns, converts it and checks the transaction rows.
 */
using Xunit;

namespace Bank2Excel.Tests;

public class SantanderTests
{
    [Fact]
    public void CheckingAccountIsReadByOcrWithAmountsFromTheBalance()
    {
        // These are x positions for the description, deposit, withdrawal and balance cells.
        // Tab-separated cells fill them in that order.
        var columns = new double[] { 40, 330, 420, 510 };
        var pdf = StatementPdf.Write(columns, new[]
        {
            "SANTANDER",
            "SUPERCUENTA CHEQUES 65-12345678-9",
            "MOVIMIENTOS CUENTA DE CHEQUES",
            "FECHA FOLIO DESCRIPCION\tDEPOSITO\tRETIRO\tSALDO",
            "SALDO FINAL DEL PERIODO ANTERIOR\t\t\t5,000.00",
            "03-ENE-2024 0012345 DEPOSITO EN EFECTIVO\t3,000.00\t\t8,000.00",
            "REF 8821 SUCURSAL CENTRO",
            "09-ENE-2024 0012346 PAGO DE SERVICIO LUZ\t\t1,500.00\t6,500.00",
            "12-ENE-2024 0012347 RETIRO CAJERO\t\t500.00 6,000.00",
            "TOTAL\t3,000.00\t1,500.00\t6,500.00",
        });

        using var workbook = StatementPdf.Convert(pdf);

        var sheet = Assert.Single(workbook.Worksheets);
        Assert.Equal("Santander 65-12345678-9", sheet.Name);
        // Row 1 is the header, so three transactions are expected. The opening-balance and TOTAL
        // lines give no row.
        Assert.Equal(4, sheet.LastRowUsed().RowNumber());
        Assert.Equal("01-03-24", sheet.TransactionCell(0, "Date").GetString());
        // The untabbed "REF 8821" line has no date of its own and is expected joined to the
        // deposit's description.
        Assert.Equal("DEPOSITO EN EFECTIVO REF 8821 SUCURSAL CENTRO", sheet.TransactionCell(0, "Description").GetString());
        Assert.Equal(3000.00, sheet.TransactionCell(0, "Credit").GetDouble());
        Assert.True(sheet.TransactionCell(0, "Debit").IsEmpty());
        // The expected balance of 8,000 is the prior 5,000 plus the 3,000 deposit.
        Assert.Equal(8000.00, sheet.TransactionCell(0, "Balance").GetDouble());
        Assert.Equal("PAGO DE SERVICIO LUZ", sheet.TransactionCell(1, "Description").GetString());
        Assert.Equal(1500.00, sheet.TransactionCell(1, "Debit").GetDouble());
        Assert.Equal(6500.00, sheet.TransactionCell(1, "Balance").GetDouble());
        // Here 500.00 and 6,000.00 share one cell at x = 420, split only by a space. They are
        // still expected as a debit of 500 and a balance of 6,000.
        Assert.Equal(500.00, sheet.TransactionCell(2, "Debit").GetDouble());
        Assert.Equal(6000.00, sheet.TransactionCell(2, "Balance").GetDouble());
    }
}

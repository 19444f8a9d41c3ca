/*
 * Converts a generated BBVA checking statement and checks that dates without a year take it from
 * the statement period, that a continuation line joins its transaction, and that the Saldo
 * Anterior and total lines give no rows.
 */
using Xunit;

namespace Bank2Excel.Tests;

public class BbvaTests
{
    [Fact]
    public void CheckingAccountIsReadByOcrWithDatesAcrossTheYearEnd()
    {
        var columns = new double[] { 40, 95, 150, 330, 400, 470, 540 };
        var pdf = StatementPdf.Write(columns, new[]
        {
            "BBVA",
            "ESTADO DE CUENTA",
            "PERIODO DEL 15/12/2023 AL 14/01/2024",
            "Saldo Anterior\t\t\t\t\t5,000.00",
            "DETALLE DE MOVIMIENTOS REALIZADOS",
            "FECHA\t\tDESCRIPCION\tCARGOS\tABONOS\tOPERACION\tLIQUIDACION",
            "20/DIC\t20/DIC\tDEPOSITO EN EFECTIVO\t\t3,000.00\t8,000.00\t8,000.00",
            "\t\tREFERENCIA 0012345",
            "05/ENE\t05/ENE\tPAGO DE SERVICIO LUZ\t1,500.00\t\t6,500.00\t6,500.00",
            "10/ENE\t10/ENE\tSPEI ENVIADO BANAMEX\t1,000.00\t\t5,500.00\t5,500.00",
            "TOTAL DE MOVIMIENTOS",
        });

        using var workbook = StatementPdf.Convert(pdf);

        var sheet = Assert.Single(workbook.Worksheets);
        Assert.Equal("BBVA Cuenta de Cheques", sheet.Name);
        Assert.Equal(4, sheet.LastRowUsed().RowNumber());
        // The period runs from 15/12/2023 to 14/01/2024, so 20/DIC is read as 2023 and 05/ENE as
        // 2024.
        Assert.Equal("12-20-23", sheet.TransactionCell(0, "Date").GetString());
        // The indented REFERENCIA line has no date, so it is added to the description above it and
        // also kept on its own as the Memo.
        Assert.Equal("DEPOSITO EN EFECTIVO REFERENCIA 0012345", sheet.TransactionCell(0, "Description").GetString());
        Assert.Equal("REFERENCIA 0012345", sheet.TransactionCell(0, "Memo").GetString());
        Assert.Equal(3000.00, sheet.TransactionCell(0, "Credit").GetDouble());
        // The OPERACION and LIQUIDACION balances are both 8,000.00 here, so this check does not
        // show which column feeds Balance.
        Assert.Equal(8000.00, sheet.TransactionCell(0, "Balance").GetDouble());
        Assert.Equal("01-05-24", sheet.TransactionCell(1, "Date").GetString());
        Assert.Equal("PAGO DE SERVICIO LUZ", sheet.TransactionCell(1, "Description").GetString());
        Assert.Equal(1500.00, sheet.TransactionCell(1, "Debit").GetDouble());
        Assert.Equal(6500.00, sheet.TransactionCell(1, "Balance").GetDouble());
        Assert.Equal(1000.00, sheet.TransactionCell(2, "Debit").GetDouble());
        Assert.True(sheet.TransactionCell(2, "Credit").IsEmpty());
    }
}

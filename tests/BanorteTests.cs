using Xunit;

namespace Bank2Excel.Tests;

public class BanorteTests
{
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
        Assert.Equal("Banorte 1234-5678-9012-3456", sheet.Name);
        Assert.Equal(4, sheet.LastRowUsed().RowNumber());
        Assert.Equal("01-05-24", sheet.TransactionCell(0, "Date").GetString());
        Assert.Equal("TIENDA DEPARTAMENTAL MSI 04/12", sheet.TransactionCell(0, "Description").GetString());
        Assert.Equal(100.00, sheet.TransactionCell(0, "Debit").GetDouble());
        Assert.Equal(1200.00, sheet.TransactionCell(0, "OriginalAmount").GetDouble());
        Assert.Equal(800.00, sheet.TransactionCell(0, "PendingAmount").GetDouble());
        Assert.Equal("04/12", sheet.TransactionCell(0, "PaymentNumber").GetString());
        Assert.Equal("SUPERMERCADO LA ESQUINA", sheet.TransactionCell(1, "Description").GetString());
        Assert.Equal(450.50, sheet.TransactionCell(1, "Debit").GetDouble());
        Assert.True(sheet.TransactionCell(1, "Credit").IsEmpty());
        Assert.Equal("01-15-24", sheet.TransactionCell(2, "Date").GetString());
        Assert.Equal(2000.00, sheet.TransactionCell(2, "Credit").GetDouble());
        Assert.True(sheet.TransactionCell(2, "Debit").IsEmpty());
    }
}

/*
 * Exports five accounts with no transactions and checks the sheet names that BuildSheetName
 * produces and the header row.
 */
using ClosedXML.Excel;
using Xunit;

namespace Bank2Excel.Tests;

public class ExcelExporterTests
{
    [Fact]
    public void SheetNamesFollowExcelRulesAndStayUnique()
    {
        var names = new[] { "CTA: 12/34 [NOMINA]?*", "cta  12 34  nomina", "", "'AHORRO'", "INVERSION ENLACE PERSONAL 9876543210" };
        var outputPath = Path.Combine(Directory.CreateTempSubdirectory("bank2excel").FullName, "cuentas.xlsx");

        ExcelExporter.Export(names.Select(name => new Account { Name = name }).ToList(), outputPath);

        using var workbook = new XLWorkbook(outputPath);
        // The second name becomes the first one in a different case and gets (2), so the
        // workbook's name check ignores case; the empty name becomes Cuenta.
        Assert.Equal(new[] { "CTA 12 34 NOMINA", "cta 12 34 nomina (2)", "Cuenta", "AHORRO", "INVERSION ENLACE PERSONAL 98765" },
            workbook.Worksheets.Select(sheet => sheet.Name));
        Assert.Equal(typeof(Transaction).GetProperties().Select(property => property.Name),
            workbook.Worksheet(1).Row(1).CellsUsed().Select(cell => cell.GetString()));
    }
}

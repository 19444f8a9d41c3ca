using System.Diagnostics;
using ClosedXML.Excel;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace Bank2Excel.Tests;

/// <summary>
/// Makes statement PDFs in code and converts them as "Convertir a Excel" does.
/// </summary>
internal static class StatementPdf
{
    private const double Top = 750;
    private const double LineSpacing = 18;
    private const string DejaVuSans = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    /// <summary>
    /// Writes one page per string array, in DejaVuSans. Each line is one row; its cells, split by
    /// tabs, stand at the given column positions, and an empty cell leaves its column blank.
    /// </summary>
    public static string Write(double[] columns, params string[][] pages)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddTrueTypeFont(File.ReadAllBytes(DejaVuSans));

        foreach (var lines in pages)
        {
            var page = builder.AddPage(PageSize.Letter);
            for (int row = 0; row < lines.Length; row++)
            {
                var cells = lines[row].Split('\t');
                for (int column = 0; column < cells.Length; column++)
                {
                    if (cells[column].Length > 0)
                        page.AddText(cells[column], 10, new PdfPoint(columns[column], Top - row * LineSpacing), font);
                }
            }
        }

        var path = Path.Combine(Directory.CreateTempSubdirectory("bank2excel").FullName, "estado.pdf");
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    /// <summary>
    /// The same statement scanned: each page rendered by pdftoppm and written back as an image
    /// only, with no text layer.
    /// </summary>
    public static string Scan(string pdfPath)
    {
        var folder = Path.GetDirectoryName(pdfPath)!;
        using (var render = Process.Start("pdftoppm", new[] { "-png", "-r", "300", pdfPath, Path.Combine(folder, "scan") }))
            render.WaitForExit();

        var builder = new PdfDocumentBuilder();
        foreach (var png in Directory.GetFiles(folder, "scan*.png").Order())
            builder.AddPage(PageSize.Letter).AddPng(File.ReadAllBytes(png), new PdfRectangle(0, 0, 612, 792));

        var path = Path.Combine(folder, "escaneado.pdf");
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    /// <summary>
    /// Detection, extraction and export as MainWindow joins them, then the workbook read back.
    /// </summary>
    public static XLWorkbook Convert(string pdfPath, BankType bank = BankType.AutoDetect, StatementType type = StatementType.AutoDetect)
    {
        var extractor = BankParserFactory.Create(bank, type, pdfPath);
        var outputPath = Path.ChangeExtension(pdfPath, ".xlsx");
        ExcelExporter.Export(extractor.Extract(pdfPath), outputPath);
        return new XLWorkbook(outputPath);
    }

    /// <summary>
    /// The cell of a transaction (0 is the first) under the named header.
    /// </summary>
    public static IXLCell TransactionCell(this IXLWorksheet sheet, int transaction, string header)
    {
        var column = sheet.Row(1).CellsUsed().Single(cell => cell.GetString() == header).Address.ColumnNumber;
        return sheet.Cell(transaction + 2, column);
    }
}

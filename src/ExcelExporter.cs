using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace Bank2Excel
{
    /// <summary>
    /// Writes one worksheet per account, in order: a header row with the Transaction property
    /// names, then one row per transaction.
    /// </summary>
    public static class ExcelExporter
    {
        private const int MaxSheetNameLength = 31;

        public static void Export(List<Account> accounts, string outputPath)
        {
            var properties = typeof(Transaction).GetProperties();
            using var workbook = new XLWorkbook();

            foreach (var account in accounts)
            {
                var worksheet = workbook.Worksheets.Add(BuildSheetName(account.Name, workbook));

                for (int column = 0; column < properties.Length; column++)
                    worksheet.Cell(1, column + 1).Value = properties[column].Name;

                for (int row = 0; row < account.Transactions.Count; row++)
                {
                    for (int column = 0; column < properties.Length; column++)
                    {
                        // Date stays the text it holds, decimals are numbers and a null is left empty.
                        XLCellValue value = properties[column].GetValue(account.Transactions[row]) switch
                        {
                            null => Blank.Value,
                            decimal number => number,
                            var other => other.ToString(),
                        };
                        worksheet.Cell(row + 2, column + 1).Value = value;
                    }
                }
            }

            workbook.SaveAs(outputPath);
        }

        /// <summary>
        /// An account name can be a whole text row, so it is fitted to Excel's sheet name rules: no
        /// : \ / ? * [ ], no apostrophe at either end, at most 31 characters, not blank and unique
        /// in the workbook (a repeated name gets " (2)", " (3)" and so on).
        /// </summary>
        private static string BuildSheetName(string accountName, XLWorkbook workbook)
        {
            var name = Regex.Replace(accountName ?? string.Empty, @"[:\\/?*\[\]]", " ");
            name = Regex.Replace(name, @"\s+", " ").Trim().Trim('\'').Trim();
            if (name.Length == 0)
                name = "Cuenta";
            if (name.Length > MaxSheetNameLength)
                name = name[..MaxSheetNameLength].TrimEnd().TrimEnd('\'');

            var candidate = name;
            for (int copy = 2; workbook.Worksheets.Contains(candidate); copy++)
            {
                var suffix = $" ({copy})";
                candidate = name[..Math.Min(name.Length, MaxSheetNameLength - suffix.Length)].TrimEnd() + suffix;
            }

            return candidate;
        }
    }
}

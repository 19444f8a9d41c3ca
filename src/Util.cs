/*
 * Normalize uppercases text, collapses every whitespace run to one space and trims; IsHeaderLine
 * then requires FECHA, the accented DESCRIPCIÓN, MONTO and SALDO anywhere in the normalized line.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UglyToad.PdfPig.Content;

namespace Bank2Excel
{
    internal class Util
    {

        internal static bool IsHeaderLine(string line)
        {
            var text = Normalize(line);
            return
                text.Contains("FECHA") &&
                text.Contains("DESCRIPCIÓN") &&
                text.Contains("MONTO") &&
                text.Contains("SALDO");
        }

        internal static string Normalize(string text)
        {
            return Regex.Replace(text.ToUpper(), @"\s+", " ").Trim();
        }
    }
}

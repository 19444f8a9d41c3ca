/*
 * Consecutive word rows forming one transaction, tagged with the account name current when it
 * opened.
 */
using System.Collections.Generic;
using UglyToad.PdfPig.Content;

namespace Bank2Excel
{
    public class TransactionBlock
    {
        public List<List<Word>> Rows { get; set; } = new();
        public string AccountName { get; set; } = "";
    }
}

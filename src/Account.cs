/*
 * Holds one named account and its parsed transactions; BanorteExtractor keys accounts by Name.
 */
using System.Collections.Generic;

namespace Bank2Excel
{
    public class Account 
    {
        public string Name { get; set; } = "";
        public List<Transaction> Transactions { get; set; } = new();
    }
}

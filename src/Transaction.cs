/*
 * One statement line: BanorteExtractor fills Date as MM-dd-yy text, Description, Balance, Amount,
 * Debit and Credit, where Debit and Credit come from balance differences; other properties keep
 * their empty or null defaults there.
 */
namespace Bank2Excel
{
    public class Transaction
    {
        public string Date { get; set; } = "";
        public string Description { get; set; } = "";
        public decimal? Debit { get; set; }
        public decimal? Credit { get; set; }
        public decimal Balance { get; set; }
        public string PaymentNumber { get; set; } = "";
        public decimal? Amount { get; set; }
        public string Memo { get; set; } = "";
        public string Category { get; set; } = "";

        public string Tag { get; set; } = "";

        public decimal? OriginalAmount { get; set; }

        public decimal? PendingAmount { get; set; }
        public decimal? PaymentRequired { get; set; }
    }
}

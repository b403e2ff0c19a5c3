/*
 * Holds one row of a discount report: a transaction number and customer, provider and date text,
 * with multipack, loyalty and total discounts carried as display text.
 */
namespace Dormetor.Admin
{
    public sealed class DiscountReportRow
    {
        public int TransactionNumber { get; set; }
        public string DateText { get; set; } = string.Empty;
        public string CustomerDisplay { get; set; } = string.Empty;
        public string Provider { get; set; } = string.Empty;
        public string MultipackDiscountText { get; set; } = string.Empty;
        public string LoyaltyDiscountText { get; set; } = string.Empty;
        public string TotalDiscountText { get; set; } = string.Empty;
    }
}

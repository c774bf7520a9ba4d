/*
 * Plain data holders without behaviour: a named line with quantity and sum, and an order status
 * change with optional payment details.
 */
namespace CYLABEX.Courier.Core
{
    public sealed class BridgeLine
    {
        public string Name { get; set; } = "";
        public int Qty { get; set; }
        public decimal Sum { get; set; }
    }

    public sealed class StatusRequest
    {
        public int OrderId { get; set; }
        /// <summary>
        /// Like Name, Status starts as an empty string rather than null.
        /// </summary>
        public string Status { get; set; } = "";
        public string? PaymentType { get; set; }
        public decimal? Amount { get; set; }
    }
}

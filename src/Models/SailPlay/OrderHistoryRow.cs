/*
 * One order-history row: id, timestamp with offset (also given converted to local time), order
 * number and price kept as text.
 */
using System;

namespace Plugin.App.Models.SailPlay
{
    public class OrderHistoryRow
    {
        public int Id { get; set; }
        public DateTimeOffset DateTime { get; set; }
        public DateTime LocalDateTime => DateTime.ToLocalTime().LocalDateTime;

        public string OrderNum { get; set; }
        public string OrderPrice { get; set; }
    }
}

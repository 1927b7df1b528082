// Stand-in for the SailPlay API client (outside code): one purchase in a guest's orders history.
using System;
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
    /// <summary>
    /// Покупка в истории заказов гостя.
    /// </summary>
    public class PurchaseHistoryItem
    {
        /// <summary>Id покупки в SailPlay.</summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>Номер заказа.</summary>
        [JsonProperty("order_num")]
        public string OrderNum { get; set; }

        /// <summary>Дата покупки.</summary>
        [JsonProperty("date")]
        public DateTimeOffset DateTime { get; set; }

        /// <summary>Сумма покупки после скидок.</summary>
        [JsonProperty("price")]
        public decimal Price { get; set; }
    }
}

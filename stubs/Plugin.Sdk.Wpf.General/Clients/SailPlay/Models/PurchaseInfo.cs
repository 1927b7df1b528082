// Stand-in for the SailPlay API client (outside code): a purchase as SailPlay stores it.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
    /// <summary>
    /// Покупка в SailPlay.
    /// </summary>
    public class PurchaseInfo
    {
        /// <summary>Id покупки в SailPlay.</summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>Номер заказа.</summary>
        [JsonProperty("order_num")]
        public string OrderNum { get; set; }

        /// <summary>Состояние: 1 — подтверждена, 0 — не подтверждена.</summary>
        [JsonProperty("state")]
        public int State { get; set; }

        /// <summary>Дата создания.</summary>
        [JsonProperty("created")]
        public DateTimeOffset CreatedAt { get; set; }

        /// <summary>Сумма после скидок.</summary>
        [JsonProperty("price")]
        public decimal Price { get; set; }

        /// <summary>Списанные баллы.</summary>
        [JsonProperty("points_spent")]
        public decimal PointsSpent { get; set; }

        /// <summary>Начисляемые баллы.</summary>
        [JsonProperty("points_earned")]
        public decimal PointsEarned { get; set; }

        /// <summary>Применённые промокоды.</summary>
        [JsonProperty("promo_codes")]
        public List<string> PromoCodes { get; set; } = new List<string>();
    }
}

// Stand-in for the SailPlay API client (outside code): one points operation of a guest.
using System;
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
    /// <summary>
    /// Операция с баллами гостя.
    /// </summary>
    public class PointsHistoryItem
    {
        /// <summary>Id операции.</summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>Дата и время операции.</summary>
        [JsonProperty("date")]
        public DateTime DateTime { get; set; }

        /// <summary>Тип операции (например, purchase, points_spent, purchase_deleted).</summary>
        [JsonProperty("action")]
        public string Action { get; set; }

        /// <summary>Номер заказа, если операция связана с покупкой.</summary>
        [JsonProperty("order_num", NullValueHandling = NullValueHandling.Ignore)]
        public string OrderNum { get; set; }

        /// <summary>Изменение баллов: отрицательное — списание, положительное — начисление.</summary>
        [JsonProperty("points_delta")]
        public decimal DeltaPoints { get; set; }

        /// <summary>Название операции.</summary>
        [JsonProperty("title")]
        public string Title { get; set; }

        /// <summary>Описание операции.</summary>
        [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
        public string Description { get; set; }

        /// <summary>Подтверждённый баланс сразу после операции.</summary>
        [JsonProperty("balance")]
        public decimal Balance { get; set; }
    }
}

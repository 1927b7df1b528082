using Newtonsoft.Json;
using System;

namespace Plugin.App.Models.Vtb
{
    /// <summary>
    /// Запрос для проведения CheckIn
    /// </summary>
    public class CheckinRequest
    {
        /// <summary>
        /// Id заказа во фронте.
        /// </summary>
        [JsonProperty("orderId")]
        public Guid OrderId { get; set; }

        /// <summary>
        /// Тип идентификатора.
        /// </summary>
        [JsonProperty("type")]
        public CheckinIdentifierType Type { get; set; }

        /// <summary>
        /// Номер идентификатора.
        /// </summary>
        [JsonProperty("number")]
        public string Number { get; set; }
    }
}

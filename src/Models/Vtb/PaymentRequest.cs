using Newtonsoft.Json;
using System;

namespace Plugin.App.Models.Vtb
{
    /// <summary>
    /// Запрос на Проведения оплаты.
    /// </summary>
    public class PaymentRequest
    {
        /// <summary>
        /// Id заказа.
        /// </summary>
        [JsonProperty("orderId")]
        public Guid OrderId { get; set; }

        /// <summary>
        /// Сумма для списания.
        /// </summary>
        [JsonProperty("sum")]
        public decimal Sum { get; set; }
    }
}

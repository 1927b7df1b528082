using Newtonsoft.Json;
using System;

namespace Plugin.App.Models.Vtb
{
    /// <summary>
    /// Request body that carries only the front order id, serialized as orderId.
    /// </summary>
    public class LoyaltyStatusRequest
    {
        /// <summary>
        /// ID заказа во фронт-офисе.
        /// </summary>
        [JsonProperty("orderId")]
        public Guid OrderId { get; set; }
    }
}

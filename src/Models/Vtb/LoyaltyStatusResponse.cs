using Newtonsoft.Json;

namespace Plugin.App.Models.Vtb
{
    /// <summary>
    /// Ответ на запрос LoyaltyStatus
    /// </summary>
    public class LoyaltyStatusResponse
    {

        /// <summary>
        /// Информация о клиенте.
        /// </summary>
        [JsonProperty("client", NullValueHandling = NullValueHandling.Ignore)]
        public ClientInfo Client { get; set; }

        /// <summary>
        /// Информация о балансе клиента.
        /// </summary>
        [JsonProperty("balance", NullValueHandling = NullValueHandling.Ignore)]
        public BalanceInfo Balance { get; set; }

        /// <summary>
        /// Размер скидки в рублях которую можно применить к чеку.
        /// </summary>
        [JsonProperty("discount", NullValueHandling = NullValueHandling.Ignore)]
        public decimal? Discount { get; set; }
    }
}

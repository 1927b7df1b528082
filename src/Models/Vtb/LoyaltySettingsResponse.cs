using Newtonsoft.Json;

namespace Plugin.App.Models.Vtb
{
    /// <summary>
    /// Доступные опции Loyalty.
    /// </summary>
    public class LoyaltySettingsResponse
    {
        /// <summary>
        /// Доступна ли идентификация по телефону.
        /// </summary>
        [JsonProperty("phone")]
        public bool Phone { get; set; } = true;

        /// <summary>
        /// Доступна ли идентификация по карте лояльности.
        /// </summary>
        [JsonProperty("card")]
        public bool Card { get; set; } = true;

        /// <summary>
        /// Отображаемое название программы лояльности.
        /// </summary>
        [JsonProperty("loyalty_name")]
        public string LoyaltyName { get; set; } = "Sailplay";
    }
}

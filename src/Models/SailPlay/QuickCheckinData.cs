using Newtonsoft.Json;
using Plugin.App.Extensions;
using Plugin.App.Services.SailPlay;

namespace Plugin.App.Models.SailPlay
{
    /// <summary>
    /// Данные для отправки быстрой регистрации
    /// </summary>
    public class QuickCheckinData
    {
        /// <summary>
        /// Гость
        /// </summary>
        [JsonProperty("gst")]
        public GuestInfo GuestInfo { get; set; }

        /// <summary>
        /// Промокод
        /// </summary>
        [JsonProperty("p_code")]
        public string Promocode { get; set; }

        /// <summary>
        /// Заказ
        /// </summary>
        [JsonProperty("order")]
        public string Order { get; set; }
    }
}

// Stand-in for the SailPlay API client (outside code): answer of a promo-code search.
using System.Collections.Generic;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;
using Newtonsoft.Json;

namespace Clients.SailPlay.ResponceContent
{
    /// <summary>
    /// Ответ поиска промокодов.
    /// </summary>
    public class PromocodesResponceContent
    {
        /// <summary>Статус поиска.</summary>
        [JsonProperty("status")]
        public StatusContent Status { get; set; }

        /// <summary>Сообщение сервиса.</summary>
        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
        public string Message { get; set; }

        /// <summary>Найденные промокоды.</summary>
        [JsonProperty("promocodes")]
        public List<Promocode> Promocodes { get; set; } = new List<Promocode>();
    }
}

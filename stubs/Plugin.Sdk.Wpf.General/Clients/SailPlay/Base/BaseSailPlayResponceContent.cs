// Stand-in for the SailPlay API client (outside code): common part of every SailPlay answer body.
using Clients.SailPlay.Enums;
using Newtonsoft.Json;

namespace Clients.SailPlay.Base
{
    /// <summary>
    /// Общая часть ответа SailPlay: статус, код ошибки и сообщение.
    /// </summary>
    public class BaseSailPlayResponceContent
    {
        /// <summary>Статус ответа.</summary>
        [JsonProperty("status")]
        public ResponceStatus Status { get; set; }

        /// <summary>Код ошибки; null при успехе.</summary>
        [JsonProperty("status_code", NullValueHandling = NullValueHandling.Ignore)]
        public ResponceStatusCode? StatusCode { get; set; }

        /// <summary>Сообщение сервиса.</summary>
        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
        public string Message { get; set; }
    }
}

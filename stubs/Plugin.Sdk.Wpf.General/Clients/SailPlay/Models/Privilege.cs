// Stand-in for the SailPlay API client (outside code): a guest's privilege (surprise).
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
    /// <summary>
    /// Привилегия (сюрприз) гостя.
    /// </summary>
    public class Privilege
    {
        /// <summary>Описание.</summary>
        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>Количество.</summary>
        [JsonProperty("count")]
        public int Count { get; set; }

        /// <summary>Постфикс количества (например, «шт.»).</summary>
        [JsonProperty("count_postfix")]
        public string CountPostfix { get; set; }
    }
}

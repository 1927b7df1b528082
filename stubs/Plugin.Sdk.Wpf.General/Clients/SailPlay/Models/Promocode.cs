// Stand-in for the SailPlay API client (outside code): a promo code as SailPlay returns it.
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
    /// <summary>
    /// Промокод SailPlay.
    /// </summary>
    public class Promocode
    {
        /// <summary>Id промокода.</summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>Номер (текст) промокода.</summary>
        [JsonProperty("number")]
        public string Number { get; set; }

        /// <summary>Название предложения.</summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>Описание предложения.</summary>
        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>Может ли гость из запроса применить промокод.</summary>
        [JsonProperty("can_be_applied")]
        public bool CanBeApplied { get; set; }

        /// <summary>Названия маркетинговых акций промокода.</summary>
        [JsonProperty("marketing_actions_names")]
        public string[] MarketingActionsNames { get; set; }
    }
}

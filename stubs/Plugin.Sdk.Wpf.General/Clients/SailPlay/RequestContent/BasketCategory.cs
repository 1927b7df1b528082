// Stand-in for the SailPlay API client (outside code): a product category sent to the SailPlay catalogue.
using Newtonsoft.Json;

namespace Clients.SailPlay.RequestContent
{
    /// <summary>
    /// Категория каталога SailPlay.
    /// </summary>
    public class BasketCategory
    {
        /// <summary>Артикул категории.</summary>
        [JsonProperty("sku")]
        public string Sku { get; set; }

        /// <summary>Название.</summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>Артикул родительской категории; null — корневая.</summary>
        [JsonProperty("parent_sku", NullValueHandling = NullValueHandling.Ignore)]
        public string ParentSku { get; set; }
    }
}

// Stand-in for the SailPlay API client (outside code): a product sent to the SailPlay catalogue.
using Newtonsoft.Json;

namespace Clients.SailPlay.RequestContent
{
    /// <summary>
    /// Товар каталога SailPlay.
    /// </summary>
    public class BasketProduct
    {
        /// <summary>Артикул товара.</summary>
        [JsonProperty("sku")]
        public string Sku { get; set; }

        /// <summary>Название.</summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>Артикул категории.</summary>
        [JsonProperty("category_sku", NullValueHandling = NullValueHandling.Ignore)]
        public string CategorySku { get; set; }

        /// <summary>Цена.</summary>
        [JsonProperty("price")]
        public decimal Price { get; set; }
    }
}

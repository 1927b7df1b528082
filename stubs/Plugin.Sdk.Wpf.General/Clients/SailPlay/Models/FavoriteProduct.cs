// Stand-in for the SailPlay API client (outside code): a guest's favourite product.
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
    /// <summary>
    /// Любимый товар гостя.
    /// </summary>
    public class FavoriteProduct
    {
        /// <summary>Артикул (SKU) товара.</summary>
        [JsonProperty("sku")]
        public string Sku { get; set; }
    }
}

// Stand-in for the SailPlay API client (outside code): answer of a favourite products request.
using System.Collections.Generic;
using Clients.SailPlay.Base;
using Clients.SailPlay.Models;
using Newtonsoft.Json;

namespace Clients.SailPlay.ResponceContent
{
    /// <summary>
    /// Любимые товары гостя.
    /// </summary>
    public class FavoriteProductsResponceContent : BaseSailPlayResponceContent
    {
        /// <summary>Товары, самые любимые первыми.</summary>
        [JsonProperty("products")]
        public List<FavoriteProduct> Products { get; set; } = new List<FavoriteProduct>();
    }
}

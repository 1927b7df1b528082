// Stand-in for the SailPlay API client (outside code): answer of a purchase request.
using Clients.SailPlay.Base;
using Clients.SailPlay.Models;
using Newtonsoft.Json;

namespace Clients.SailPlay.ResponceContent
{
    /// <summary>
    /// Ответ на создание, изменение, подтверждение или запрос покупки.
    /// </summary>
    public class PurchaseResponceContent : BaseSailPlayResponceContent
    {
        /// <summary>Корзина покупки; null при ошибке.</summary>
        [JsonProperty("cart", NullValueHandling = NullValueHandling.Ignore)]
        public CartData Cart { get; set; }
    }
}

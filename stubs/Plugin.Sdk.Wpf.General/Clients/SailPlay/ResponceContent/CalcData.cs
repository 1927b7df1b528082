// Stand-in for the SailPlay API client (outside code): answer of a cart calculation.
using Clients.SailPlay.Base;
using Clients.SailPlay.Models;
using Newtonsoft.Json;

namespace Clients.SailPlay.ResponceContent
{
    /// <summary>
    /// Результат расчёта корзины.
    /// </summary>
    public class CalcData : BaseSailPlayResponceContent
    {
        /// <summary>Рассчитанная корзина.</summary>
        [JsonProperty("cart")]
        public CartData Cart { get; set; }
    }
}

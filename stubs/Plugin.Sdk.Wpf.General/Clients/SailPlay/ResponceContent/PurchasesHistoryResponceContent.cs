// Stand-in for the SailPlay API client (outside code): answer of an orders history request.
using System.Collections.Generic;
using Clients.SailPlay.Base;
using Clients.SailPlay.Models;
using Newtonsoft.Json;

namespace Clients.SailPlay.ResponceContent
{
    /// <summary>
    /// История покупок гостя (новые первыми).
    /// </summary>
    public class PurchasesHistoryResponceContent : BaseSailPlayResponceContent
    {
        /// <summary>Покупки.</summary>
        [JsonProperty("purchases")]
        public List<PurchaseHistoryItem> Purchases { get; set; } = new List<PurchaseHistoryItem>();
    }
}

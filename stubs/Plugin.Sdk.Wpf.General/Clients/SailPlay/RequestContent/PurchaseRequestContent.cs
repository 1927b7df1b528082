// Stand-in for the SailPlay API client (outside code): body of a purchase create/edit request.
using System.Collections.Generic;
using Clients.SailPlay.Params;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Clients.SailPlay.RequestContent
{
    /// <summary>
    /// Тело запроса создания или изменения покупки.
    /// </summary>
    public class PurchaseRequestContent : CartRequestContent
    {
        /// <summary>Номер заказа.</summary>
        [JsonProperty("order_num")]
        public string OrderNum { get; set; }

        /// <summary>Состояние: 1 — подтверждена, 0 — не подтверждена.</summary>
        [JsonProperty("state")]
        public int State { get; set; }

        /// <summary>Атрибуты заказа.</summary>
        [JsonProperty("attributes", NullValueHandling = NullValueHandling.Ignore)]
        public JToken Attributes { get; set; }

        /// <summary>
        /// Собирает тело из параметров запроса; баллы — из <see cref="CreatePurchaseParam.Payload"/>. State по умолчанию 1 (подтверждена).
        /// </summary>
        public static PurchaseRequestContent FromParameters(
            IReadOnlyDictionary<CreatePurchaseParam, object> parameters,
            KeyValuePair<UserIdParam, object> user)
        {
            var content = FromParameters<PurchaseRequestContent, CreatePurchaseParam>(
                parameters, CreatePurchaseParam.Cart, CreatePurchaseParam.PromoCodes, CreatePurchaseParam.Payload, user);
            content.OrderNum = RequestValues.ReadString(RequestValues.Get(parameters, CreatePurchaseParam.Id));
            content.State = (int)(RequestValues.ReadDecimal(RequestValues.Get(parameters, CreatePurchaseParam.State)) ?? 1m);
            content.Attributes = RequestValues.ReadJson(RequestValues.Get(parameters, CreatePurchaseParam.ClosedOrderAttributes));
            return content;
        }
    }
}

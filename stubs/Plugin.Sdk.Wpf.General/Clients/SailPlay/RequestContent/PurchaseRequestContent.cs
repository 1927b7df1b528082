// Stand-in for the SailPlay API client (outside code): body of a purchase create/edit request.
using System.Collections.Generic;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Clients.SailPlay.RequestContent
{
    /// <summary>
    /// Тело запроса создания или изменения покупки.
    /// </summary>
    public class PurchaseRequestContent
    {
        /// <summary>Номер заказа.</summary>
        [JsonProperty("order_num")]
        public string OrderNum { get; set; }

        /// <summary>Позиции корзины.</summary>
        [JsonProperty("cart")]
        public List<Product> Positions { get; set; } = new List<Product>();

        /// <summary>Промокоды.</summary>
        [JsonProperty("promo_codes")]
        public List<string> PromoCodes { get; set; } = new List<string>();

        /// <summary>Баллы к списанию.</summary>
        [JsonProperty("points")]
        public decimal Points { get; set; }

        /// <summary>Состояние: 1 — подтверждена, 0 — не подтверждена.</summary>
        [JsonProperty("state")]
        public int State { get; set; }

        /// <summary>Атрибуты заказа.</summary>
        [JsonProperty("attributes", NullValueHandling = NullValueHandling.Ignore)]
        public JToken Attributes { get; set; }

        /// <summary>Способ указать гостя; null — покупка без гостя.</summary>
        [JsonProperty("user_id_type", NullValueHandling = NullValueHandling.Ignore)]
        public UserIdParam? UserIdType { get; set; }

        /// <summary>Телефон или карта гостя.</summary>
        [JsonProperty("user_id", NullValueHandling = NullValueHandling.Ignore)]
        public string UserIdValue { get; set; }

        /// <summary>
        /// Собирает тело из параметров запроса. State по умолчанию 1 (подтверждена).
        /// </summary>
        public static PurchaseRequestContent FromParameters(
            IReadOnlyDictionary<CreatePurchaseParam, object> parameters,
            KeyValuePair<UserIdParam, object> user)
        {
            var (type, value) = RequestValues.ReadUser(user);
            return new PurchaseRequestContent
            {
                OrderNum = RequestValues.ReadString(RequestValues.Get(parameters, CreatePurchaseParam.Id)),
                Positions = RequestValues.ReadCart(RequestValues.Get(parameters, CreatePurchaseParam.Cart)),
                PromoCodes = RequestValues.ReadStrings(RequestValues.Get(parameters, CreatePurchaseParam.PromoCodes)),
                Points = RequestValues.ReadDecimal(RequestValues.Get(parameters, CreatePurchaseParam.Payload)) ?? 0m,
                State = (int)(RequestValues.ReadDecimal(RequestValues.Get(parameters, CreatePurchaseParam.State)) ?? 1m),
                Attributes = RequestValues.ReadJson(RequestValues.Get(parameters, CreatePurchaseParam.ClosedOrderAttributes)),
                UserIdType = type,
                UserIdValue = value
            };
        }
    }
}

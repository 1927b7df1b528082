// Stand-in for the SailPlay API client (outside code): body of a cart calculation request.
using System.Collections.Generic;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Newtonsoft.Json;

namespace Clients.SailPlay.RequestContent
{
    /// <summary>
    /// Тело запроса расчёта корзины.
    /// </summary>
    public class CalcRequestContent
    {
        /// <summary>Позиции корзины.</summary>
        [JsonProperty("cart")]
        public List<Product> Positions { get; set; } = new List<Product>();

        /// <summary>Промокоды.</summary>
        [JsonProperty("promo_codes")]
        public List<string> PromoCodes { get; set; } = new List<string>();

        /// <summary>Баллы, которые гость хочет списать.</summary>
        [JsonProperty("points")]
        public decimal Points { get; set; }

        /// <summary>Способ указать гостя; null — расчёт без гостя.</summary>
        [JsonProperty("user_id_type", NullValueHandling = NullValueHandling.Ignore)]
        public UserIdParam? UserIdType { get; set; }

        /// <summary>Телефон или карта гостя.</summary>
        [JsonProperty("user_id", NullValueHandling = NullValueHandling.Ignore)]
        public string UserIdValue { get; set; }

        /// <summary>Собирает тело из параметров запроса.</summary>
        public static CalcRequestContent FromParameters(
            IReadOnlyDictionary<CalcParam, object> parameters,
            KeyValuePair<UserIdParam, object> user)
        {
            var (type, value) = RequestValues.ReadUser(user);
            return new CalcRequestContent
            {
                Positions = RequestValues.ReadCart(RequestValues.Get(parameters, CalcParam.Cart)),
                PromoCodes = RequestValues.ReadStrings(RequestValues.Get(parameters, CalcParam.PromoCodes)),
                Points = RequestValues.ReadDecimal(RequestValues.Get(parameters, CalcParam.Points)) ?? 0m,
                UserIdType = type,
                UserIdValue = value
            };
        }
    }
}

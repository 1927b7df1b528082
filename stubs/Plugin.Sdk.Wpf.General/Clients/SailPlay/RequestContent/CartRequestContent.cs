// Stand-in for the SailPlay API client (outside code): the common part of the cart calculation and purchase request bodies.
using System.Collections.Generic;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Newtonsoft.Json;

namespace Clients.SailPlay.RequestContent
{
    /// <summary>
    /// Общая часть тел запросов с корзиной: позиции, промокоды, баллы и гость.
    /// </summary>
    public abstract class CartRequestContent
    {
        /// <summary>Позиции корзины.</summary>
        [JsonProperty("cart")]
        public List<Product> Positions { get; set; } = new List<Product>();

        /// <summary>Промокоды.</summary>
        [JsonProperty("promo_codes")]
        public List<string> PromoCodes { get; set; } = new List<string>();

        /// <summary>Баллы к списанию.</summary>
        [JsonProperty("points")]
        public decimal Points { get; set; }

        /// <summary>Способ указать гостя; null — без гостя.</summary>
        [JsonProperty("user_id_type", NullValueHandling = NullValueHandling.Ignore)]
        public UserIdParam? UserIdType { get; set; }

        /// <summary>Телефон или карта гостя.</summary>
        [JsonProperty("user_id", NullValueHandling = NullValueHandling.Ignore)]
        public string UserIdValue { get; set; }

        /// <summary>Собирает общую часть тела из параметров запроса по ключам корзины, промокодов и баллов.</summary>
        protected static T FromParameters<T, TKey>(
            IReadOnlyDictionary<TKey, object> parameters,
            TKey cart,
            TKey promoCodes,
            TKey points,
            KeyValuePair<UserIdParam, object> user)
            where T : CartRequestContent, new()
        {
            var (type, value) = RequestValues.ReadUser(user);
            return new T
            {
                Positions = RequestValues.ReadCart(RequestValues.Get(parameters, cart)),
                PromoCodes = RequestValues.ReadStrings(RequestValues.Get(parameters, promoCodes)),
                Points = RequestValues.ReadDecimal(RequestValues.Get(parameters, points)) ?? 0m,
                UserIdType = type,
                UserIdValue = value
            };
        }
    }
}

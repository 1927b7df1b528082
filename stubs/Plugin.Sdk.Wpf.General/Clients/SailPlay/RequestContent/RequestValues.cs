// Stand-in for the SailPlay API client (outside code): reads the loosely typed request parameters the plugin passes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Newtonsoft.Json.Linq;

namespace Clients.SailPlay.RequestContent
{
    /// <summary>
    /// Приводит значения параметров запроса (object) к типам тела запроса.
    /// </summary>
    internal static class RequestValues
    {
        /// <summary>
        /// Корзина: словарь «номер позиции — товар», список товаров (номер берётся из Id) или JSON.
        /// </summary>
        public static List<Product> ReadCart(object value)
        {
            switch (value)
            {
                case null:
                    return new List<Product>();
                case IEnumerable<KeyValuePair<int, Product>> pairs:
                    return pairs.Where(x => x.Value != null).Select(x => Copy(x.Value, x.Key)).ToList();
                case IEnumerable<Product> products:
                    return products.Where(x => x != null).Select(x => Copy(x, x.Id)).ToList();
                default:
                    var token = value as JToken ?? JToken.FromObject(value);
                    if (token is JArray)
                        return token.ToObject<List<Product>>() ?? new List<Product>();
                    return (token.ToObject<Dictionary<int, Product>>() ?? new Dictionary<int, Product>())
                        .Select(x => Copy(x.Value, x.Key)).ToList();
            }
        }

        /// <summary>Промокоды: строка, массив или список строк; пустые отбрасываются.</summary>
        public static List<string> ReadStrings(object value)
        {
            IEnumerable<string> items = value switch
            {
                null => Enumerable.Empty<string>(),
                string single => new[] { single },
                IEnumerable<string> strings => strings,
                JToken token => token.Type == JTokenType.Array ? token.Values<string>() : new[] { token.ToString() },
                IEnumerable objects => objects.Cast<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)),
                _ => new[] { Convert.ToString(value, CultureInfo.InvariantCulture) }
            };

            return items.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList();
        }

        /// <summary>Число; null, если значения нет.</summary>
        public static decimal? ReadDecimal(object value)
        {
            if (value == null) return null;
            if (value is JToken token) return token.ToObject<decimal?>();
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        /// <summary>Строка; null, если значения нет.</summary>
        public static string ReadString(object value)
            => value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim();

        /// <summary>Любой объект как JSON; если объект не сериализуется, его текст.</summary>
        public static JToken ReadJson(object value)
        {
            if (value == null) return null;
            try
            {
                return value as JToken ?? JToken.FromObject(value);
            }
            catch (Exception)
            {
                return new JValue(value.ToString());
            }
        }

        /// <summary>Значение параметра словаря или null.</summary>
        public static object Get<TKey>(IReadOnlyDictionary<TKey, object> parameters, TKey key)
            => parameters != null && parameters.TryGetValue(key, out var value) ? value : null;

        /// <summary>Гость из пары «способ — значение»; пустое значение — гость не указан.</summary>
        public static (UserIdParam? Type, string Value) ReadUser(KeyValuePair<UserIdParam, object> user)
        {
            var value = ReadString(user.Value);
            return string.IsNullOrEmpty(value) ? (null, null) : (user.Key, value);
        }

        private static Product Copy(Product source, int num) => new Product
        {
            Id = num,
            Sku = source.Sku,
            Name = source.Name,
            Quantity = source.Quantity,
            Price = source.Price,
            Discount = source.Discount,
            IsModifer = source.IsModifer,
            ParentPositionNum = source.ParentPositionNum
        };
    }
}

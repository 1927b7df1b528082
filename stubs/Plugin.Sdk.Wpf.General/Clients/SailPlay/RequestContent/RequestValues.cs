// Stand-in for the SailPlay API client (outside code): reads the loosely typed request parameters the plugin passes.
using System;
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
        /// <summary>Корзина: словарь «номер позиции — товар»; нет значения — пустая.</summary>
        public static List<Product> ReadCart(object value)
            => value is IEnumerable<KeyValuePair<int, Product>> pairs
                ? pairs.Select(x => Copy(x.Value, x.Key)).ToList()
                : new List<Product>();

        /// <summary>Промокоды: массив или список строк; пустые отбрасываются.</summary>
        public static List<string> ReadStrings(object value)
            => (value as IEnumerable<string> ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList();

        /// <summary>Число; null, если значения нет.</summary>
        public static decimal? ReadDecimal(object value)
            => value == null ? null : Convert.ToDecimal(value, CultureInfo.InvariantCulture);

        /// <summary>Строка; null, если значения нет.</summary>
        public static string ReadString(object value)
            => value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim();

        /// <summary>Объект как JSON; null, если значения нет.</summary>
        public static JToken ReadJson(object value)
            => value == null ? null : JToken.FromObject(value);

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

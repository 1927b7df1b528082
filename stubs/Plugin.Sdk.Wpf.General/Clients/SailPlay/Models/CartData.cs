// Stand-in for the SailPlay API client (outside code): a cart as SailPlay calculated it.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
    /// <summary>
    /// Рассчитанная корзина: позиции с новыми ценами и итоги по баллам.
    /// </summary>
    public class CartData
    {
        /// <summary>Позиции корзины.</summary>
        [JsonProperty("positions")]
        public List<CartPosition> Positions { get; set; } = new List<CartPosition>();

        /// <summary>Сумма до скидок SailPlay.</summary>
        [JsonProperty("total_price")]
        public decimal TotalPrice { get; set; }

        /// <summary>Сумма после скидок по промокодам и списания баллов.</summary>
        [JsonProperty("total_new_price")]
        public decimal TotalNewPrice { get; set; }

        /// <summary>Списываемые баллы.</summary>
        [JsonProperty("total_discount_points")]
        public decimal TotalDiscountPoints { get; set; }

        /// <summary>Сколько баллов гость может списать за эту корзину.</summary>
        [JsonProperty("total_discount_points_max")]
        public decimal TotalDiscountPointsMax { get; set; }

        /// <summary>Баллы, которые гость получит за эту корзину.</summary>
        [JsonProperty("total_earned_points")]
        public decimal TotalEarnedPoints { get; set; }

        /// <summary>Названия применённых маркетинговых акций (по промокодам).</summary>
        [JsonProperty("marketing_actions")]
        public List<string> MarketingActions { get; set; } = new List<string>();
    }

    /// <summary>
    /// Позиция рассчитанной корзины.
    /// </summary>
    public class CartPosition
    {
        /// <summary>Номер позиции (ключ корзины из запроса).</summary>
        [JsonProperty("num")]
        public int Num { get; set; }

        /// <summary>Артикул (SKU).</summary>
        [JsonProperty("sku")]
        public string Sku { get; set; }

        /// <summary>Название.</summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>Количество.</summary>
        [JsonProperty("quantity")]
        public decimal Quantity { get; set; }

        /// <summary>Сумма строки до скидок SailPlay.</summary>
        [JsonProperty("price")]
        public decimal Price { get; set; }

        /// <summary>Сумма строки после скидок по промокодам и списания баллов.</summary>
        [JsonProperty("new_price")]
        public decimal NewPrice { get; set; }

        /// <summary>Баллы, списанные на эту строку.</summary>
        [JsonProperty("discount_points")]
        public decimal DiscountPoints { get; set; }
    }
}

// Stand-in for the SailPlay API client (outside code): one cart position sent to SailPlay.
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
    /// <summary>
    /// Позиция корзины, отправляемая в SailPlay. Price — сумма строки до скидок SailPlay.
    /// </summary>
    public class Product
    {
        /// <summary>Номер позиции в корзине.</summary>
        [JsonProperty("num")]
        public int Id { get; set; }

        /// <summary>Артикул (SKU).</summary>
        [JsonProperty("sku")]
        public string Sku { get; set; }

        /// <summary>Название.</summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>Количество.</summary>
        [JsonProperty("quantity")]
        public decimal Quantity { get; set; }

        /// <summary>Сумма строки.</summary>
        [JsonProperty("price")]
        public decimal Price { get; set; }

        /// <summary>Скидка SailPlay, уже применённая к строке.</summary>
        [JsonProperty("discount")]
        public decimal Discount { get; set; }

        /// <summary>Позиция — модификатор.</summary>
        [JsonProperty("is_modifier")]
        public bool IsModifer { get; set; }

        /// <summary>Номер родительской позиции (для модификаторов и частей составных блюд).</summary>
        [JsonProperty("parent_num", NullValueHandling = NullValueHandling.Ignore)]
        public int? ParentPositionNum { get; set; }
    }
}

using Newtonsoft.Json;
using System.Collections.Generic;

namespace Plugin.App.Models.GuestScreen
{
    /// <summary>
    /// Рекомендации.
    /// </summary>
    public class Recomendation
    {
        /// <summary>
        /// Имя.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Список тегов.
        /// </summary>
        [JsonProperty("tags")]
        public List<string> Tags { get; set; }

        /// <summary>
        /// URL картинки.
        /// </summary>
        [JsonProperty("imageUrl")]
        public string ImageUrl { get; set; }

        /// <summary>
        /// Сумма скидки.
        /// </summary>
        [JsonProperty("price")]
        public decimal Price { get; set; }

        /// <summary>
        /// Вес/Объем/Кол-во.
        /// </summary>
        [JsonProperty("weight")]
        public string Weight { get; set; }

        /// <summary>
        /// Тип единицы измерения веса,объема,кол-во.
        /// gr,kg,l,pi
        /// </summary>
        [JsonProperty("weightType")]
        public string WeightType { get; set; }
    }
}

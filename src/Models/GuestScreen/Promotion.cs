using Newtonsoft.Json;
using System.Collections.Generic;

namespace Plugin.App.Models.GuestScreen
{
    /// <summary>
    /// Подборка.
    /// </summary>
    public class Promotion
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
    }
}

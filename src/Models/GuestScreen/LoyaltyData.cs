using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Plugin.App.Models.GuestScreen
{
    /// <summary>
    /// Данные лояльности для гостя.
    /// </summary>
    public class LoyaltyData
    {
        /// <summary>
        /// Подборка.
        /// </summary>
        [JsonProperty("promotions")]
        public List<Promotion> Promotions;

        /// <summary>
        /// Список URL для заставки.
        /// </summary>
        [JsonProperty("greetingPromoImages")]
        public List<string> GreetingPromoImages;

        /// <summary>
        /// Рекомендации.
        /// </summary>
        [JsonProperty("recommendations")]
        public List<Recomendation> Recomendations { get; set; }

        /// <summary>
        /// Количество балов гостя.
        /// </summary>
        [JsonProperty("clientPointsTotal")]
        public int ClientPointsTotal { get; set; }

        /// <summary>
        /// Количество доступных балов гостя.
        /// </summary>
        [JsonProperty("clientPointsAvailable")]
        public int ClientPointsAvailable { get; set; }

        /// <summary>
        /// Списание бонусного счета внешней системы лояльности.
        /// </summary>
        [JsonProperty("externalLoyaltyBonusSpent")]
        public decimal ExternalLoyaltyBonusSpent { get; set; }

        /// <summary>
        /// Кол-во начисленных баллов.
        /// </summary>
        [JsonProperty("orderPointsEarned")]
        public int OrderPointsEarned { get; set; }

        /// <summary>
        /// Кол-во примененных подборок.
        /// </summary>
        [JsonProperty("promotionsApplied")]
        public int PromotionsApplied { get; set; }

        /// <summary>
        /// Список примененных подборок.
        /// </summary>
        [JsonProperty("promotionsAppliedNames")]
        public List<string> PromotionsAppliedNames { get; set; }

        /// <summary>
        /// Включена ли программа лояльности.
        /// </summary>
        [JsonProperty("loyaltyEnabled")]
        public bool LoyaltyEnabled { get; set; }

        /// <summary>
        /// Есть ли возможность списывать бонусные баллы.
        /// </summary>
        [JsonProperty("bonusSpendEnabled")]
        public bool BonusSpendEnabled { get; set; }

        /// <summary>
        /// Есть ли возможность начислять бонусные баллы.
        /// </summary>
        [JsonProperty("bonusEarnEnabled")]
        public bool BonusEarnEnabled { get; set; }

        /// <summary>
        /// Ожидаемая скидка.
        /// </summary>
        [JsonProperty("exceptedDiscount")]
        public decimal ExpectedDiscount { get; set; }

        /// <summary>
        /// Список ID продуктов которые не влияют на подборки.
        /// </summary>
        [JsonProperty("ignoredProductsIds")]
        public List<Guid> IgnoredProductsIds { get; set; }
    }
}

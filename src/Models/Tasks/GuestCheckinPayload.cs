using Newtonsoft.Json;
using System;

namespace Plugin.App.Models.Tasks
{
    /// <summary>
    /// Параметры для проведения регистрации пользователя и скидки.
    /// </summary>
    public class GuestCheckinPayload
    {
        /// <summary>
        /// Id не закрытого заказа.
        /// </summary>
        [JsonProperty("order_id")]
        public Guid OrderId { get; set; }

        /// <summary>
        /// Телефон гостя.
        /// </summary>
        [JsonProperty("guest_phone")]
        public string GuestPhone { get; set; }

        /// <summary>
        /// Карта гостя.
        /// </summary>
        [JsonProperty("guest_card")]
        public string GuestCard { get; set; }

        /// <summary>
        /// Бонусы для списания
        /// </summary>
        [JsonProperty("bonuses_spend")]
        public decimal BonusesSpend { get; set; }

        /// <summary>
        /// Признак что пользователь уточнил хочет он потратить все бонусу у гостя.
        /// </summary>
        [JsonProperty("is_bonuses_spend_max")]
        public bool IsBonusesSpendMax { get; set; }
    }
}

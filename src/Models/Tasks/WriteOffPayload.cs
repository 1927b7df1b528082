using Newtonsoft.Json;
using System;

namespace Plugin.App.Models.Tasks
{
    /// <summary>
    /// Payload for a bonus write-off task. A BonusesSpend of zero writes nothing off.
    /// IsBonusesSpendMax records that the user confirmed spending all the guest's bonuses.
    /// </summary>
    public class WriteOffPayload
    {
        /// <summary>
        /// Id заказа.
        /// </summary>
        [JsonProperty("order_id")]
        public Guid OrderId { get; set; }

        /// <summary>
        /// Количество бонусов для списания.
        /// Если 0 - проигнориурется (списано не будет)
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

using Newtonsoft.Json;

namespace Plugin.App.Models.Vtb
{
    /// <summary>
    /// Информация о балансе клиента.
    /// </summary>
    public class BalanceInfo
    {
        /// <summary>
        /// Общее количество доступных бонусов у клиента.
        /// </summary>
        [JsonProperty("bonus")]
        public decimal Bonus { get; set; }

        /// <summary>
        /// Максимально можно применить бонусов к чеку.
        /// </summary>
        [JsonProperty("max_to_apply")]
        public decimal MaxToApply { get; set; }

        /// <summary>
        /// Требуется ли подтверждение для списания бонусов
        /// </summary>
        [JsonProperty("sms_confirmation")]
        public bool SmsConfirmation { get; set; }
    }
}

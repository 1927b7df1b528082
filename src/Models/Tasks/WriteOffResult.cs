using Clients.SailPlay.ResponceContent;
using Newtonsoft.Json;

namespace Plugin.App.Models.Tasks
{
    /// <summary>
    /// Результат Задачи.
    /// Результат попытки списать бонусы.
    /// </summary>
    public class WriteOffResult
    {
        /// <summary>
        /// Результат попытки списать бонусы (если 0 - не удалось списать).
        /// </summary>
        [JsonProperty("bonuses_spend")]
        public decimal BonusesSpend { get; set; }

        /// <summary>
        /// Предупреждающие сообщение
        /// </summary>
        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
        public string WarnMessage { get; set; }
    }
}

using Clients.SailPlay.ResponceContent;
using Newtonsoft.Json;

namespace Plugin.App.Models.Tasks
{
    /// <summary>
    /// Результат Задачи.
    /// Проведения регистрацию заказа и определения скидки.
    /// </summary>
    public class GuestCheckinResult
    {
        /// <summary>
        /// Вычисленные результаты скидки, баллов скидки на заказ.
        /// </summary>
        [JsonProperty("calc_data")]
        public CalcData CalcData { get; set; }

        /// <summary>
        /// Результат попытки списать бонусы (если 0 - не удалось списать).
        /// </summary>
        [JsonProperty("write_off_result", NullValueHandling= NullValueHandling.Ignore)]
        public WriteOffResult WriteOffResult { get; set; }

        /// <summary>
        /// Предупреждающие сообщение
        /// </summary>
        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
        public string WarnMessage { get; set; }
    }
}

using Newtonsoft.Json;

namespace Plugin.App.Models.Vtb
{
    /// <summary>
    /// Ответ API при ошибке.
    /// </summary>
    public class ErrorResponse
    {
        /// <summary>
        /// Был ли вызов вернул ошибку.
        /// </summary>
        [JsonProperty("error")]
        public bool Error { get; set; }

        /// <summary>
        /// Ошибка произошедшая при работе метода.
        /// </summary>
        [JsonProperty("error_message", NullValueHandling = NullValueHandling.Ignore)]
        public string ErrorMessage { get; set; }
    }
}

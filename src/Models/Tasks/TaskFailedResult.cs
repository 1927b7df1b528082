using Newtonsoft.Json;

namespace Plugin.App.Models.Tasks
{
    /// <summary>
    /// Result of a failed task. The message is serialized under error_message.
    /// </summary>
    public class TaskFailedResult
    {
        /// <summary>
        /// Сообщение об ошибке.
        /// </summary>
        [JsonProperty("error_message")]
        public string ErrorMessage { get; set; }
    }
}

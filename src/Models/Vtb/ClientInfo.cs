using Newtonsoft.Json;
using System;

namespace Plugin.App.Models.Vtb
{
    /// <summary>
    /// Модель данных клиента.
    /// </summary>
    public class ClientInfo
    {
        /// <summary>
        /// Фамилия клиента.
        /// </summary>
        [JsonProperty("surname")]
        public string Surname { get; set; }

        /// <summary>
        /// Имя клиента.
        /// </summary>
        /// <remarks>
        /// ПриСоздании может быть равным NULL - во время создания пользователя.
        /// </remarks>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// День рождения.
        /// </summary>
        [JsonProperty("birthday")]
        public DateTime? Birthday { get; set; }

        /// <summary>
        /// Номер телефона клиента в формате 7XXXXXXXXXX.
        /// </summary>
        [JsonProperty("phone")]
        public string Phone { get; set; }
    }
}

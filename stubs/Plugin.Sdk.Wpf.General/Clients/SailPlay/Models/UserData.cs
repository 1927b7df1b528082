// Stand-in for the SailPlay API client (outside code): guest profile as SailPlay returns it.
using System;
using System.Collections.Generic;
using Clients.SailPlay.Base;
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
    /// <summary>
    /// Данные гостя SailPlay. При ошибке (например, гость не найден) заполнены только статус,
    /// код и сообщение.
    /// </summary>
    public class UserData : BaseSailPlayResponceContent
    {
        /// <summary>Id гостя в SailPlay.</summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>Телефон (только цифры).</summary>
        [JsonProperty("phone")]
        public string Phone { get; set; }

        /// <summary>Номер карты гостя (origin user id).</summary>
        [JsonProperty("origin_user_id")]
        public string OriginUserId { get; set; }

        /// <summary>Имя.</summary>
        [JsonProperty("first_name")]
        public string FirstName { get; set; }

        /// <summary>Отчество.</summary>
        [JsonProperty("middle_name")]
        public string MiddleName { get; set; }

        /// <summary>Фамилия.</summary>
        [JsonProperty("last_name")]
        public string LastName { get; set; }

        /// <summary>Дата рождения, если указана.</summary>
        [JsonProperty("birth_date")]
        public DateTime? BirthDate { get; set; }

        /// <summary>Баллы гостя.</summary>
        [JsonProperty("points")]
        public UserPoints Points { get; set; }

        /// <summary>Теги гостя.</summary>
        [JsonProperty("tags")]
        public List<string> Tags { get; set; }

        /// <summary>История баллов за запрошенное число дней; null, если история не запрашивалась.</summary>
        [JsonProperty("history", NullValueHandling = NullValueHandling.Ignore)]
        public List<PointsHistoryItem> History { get; set; }
    }

    /// <summary>
    /// Баллы гостя.
    /// </summary>
    public class UserPoints
    {
        /// <summary>Подтверждённые баллы, доступные для списания.</summary>
        [JsonProperty("confirmed")]
        public decimal Confirmed { get; set; }

        /// <summary>Баллы за неподтверждённые покупки.</summary>
        [JsonProperty("unconfirmed")]
        public decimal Unconfirmed { get; set; }
    }
}

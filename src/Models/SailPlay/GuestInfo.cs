using Plugin.App.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.App.Models.Configs;
using Plugin.App.Services.SailPlay;
using Plugin.Sdk.Interfaces;
using FluentValidation.Results;

namespace Plugin.App.Models.SailPlay
{
    /// <summary>
    /// The short JSON names are the wire format, so changing an attribute breaks existing payloads.
    /// PhoneNumberNormalize has no attribute and is recomputed from PhoneNumber on every read.
    /// </summary>
    public class GuestInfo
    {
        /// <summary>
        /// Номер телефона участника программы лояльности
        /// </summary>
        [JsonProperty("p_n")]
        public string PhoneNumber { get; set; }

        /// <summary>
        /// Номер телефона участника программы лояльности(Нормализованный). Добавление или коррекция кода страны в номере телефона для нормализации
        /// </summary>
        public string PhoneNumberNormalize => PhoneNumber.NormalizePhoneNumber();

        /// <summary>
        /// Номер карты лояльности участника программы лояльности
        /// </summary>
        [JsonProperty("c_n")]
        public string CodeNumber { get; set; }
        /// <summary>
        /// Сертификат Yandex Pay
        /// </summary>
        [JsonProperty("yap_t")]
        public string CpqrPayload { get; set; }
    }

}

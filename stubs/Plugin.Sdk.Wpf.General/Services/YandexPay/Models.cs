// Stand-in for the YandexPay SDK (outside code): session data, settings, API version and the failed-payment event.
using System;
using Newtonsoft.Json;
using YandexPay.Sdk.Enums;

namespace YandexPay.Sdk.Enums
{
    /// <summary>
    /// Версия API Яндекс Пэй.
    /// </summary>
    public enum YPayApiVersion
    {
        /// <summary>Первая версия.</summary>
        V1 = 1
    }
}

namespace YandexPay.Sdk.Models
{
    /// <summary>
    /// Данные сессии оплаты Яндекс Пэй по заказу.
    /// </summary>
    public class YPayData
    {
        /// <summary>Заказ.</summary>
        public Guid OrderId { get; set; }

        /// <summary>Гость заказа (пустой Guid, если неизвестен).</summary>
        public Guid ClientId { get; set; }

        /// <summary>Платёжные данные из QR-кода гостя: <c>YAQR&lt;версия&gt;,&lt;токен&gt;,&lt;телефон&gt;[,...]</c>.</summary>
        public string CpqrPayload { get; set; }

        /// <summary>Спрашивать кассира перед автоматическим добавлением оплаты.</summary>
        public bool IsShowNotificationBeforeAddPayment { get; set; }

        /// <summary>Добавлять оплату автоматически при переходе на экран оплаты.</summary>
        public bool IsAddPaymentAutomatically { get; set; }
    }

    /// <summary>
    /// Настройки Яндекс Пэй.
    /// </summary>
    public class YPayConfiguration
    {
        /// <summary>COM-порт сканера QR-кодов.</summary>
        [JsonProperty("serial_port_name")]
        public string SerialPortName { get; set; }

        /// <summary>Звук успешной оплаты.</summary>
        [JsonProperty("sound_url")]
        public string SoundUrl { get; set; }

        /// <summary>Версия API.</summary>
        [JsonProperty("api_version")]
        public YPayApiVersion ApiVersion { get; set; } = YPayApiVersion.V1;
    }
}

namespace YandexPay.Sdk.Models.Events
{
    /// <summary>
    /// Неудача быстрой оплаты Яндекс Пэй.
    /// </summary>
    public class YandexQuickPayFailedPaymentEvent
    {
        /// <summary>Заказ.</summary>
        public Guid OrderId { get; set; }

        /// <summary>Код причины, например <c>YPAY.INVALID_PAYLOAD</c>.</summary>
        public string FailedReasonCode { get; set; }
    }
}

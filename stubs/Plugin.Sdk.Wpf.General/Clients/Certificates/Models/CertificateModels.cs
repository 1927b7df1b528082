// Stand-in for the gift certificates service client (outside code): the answers of the certificates service.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Clients.Certificates.Models
{
    /// <summary>
    /// Сертификат в ответе сервиса.
    /// </summary>
    public class CertificateInfo
    {
        /// <summary>Id сертификата.</summary>
        public Guid Id { get; set; }

        /// <summary>Номер сертификата с разделителями (1234-5678-9012).</summary>
        public string CodeFormatted { get; set; }

        /// <summary>Доступный баланс (без захолдированных сумм).</summary>
        public decimal Balance { get; set; }
    }

    /// <summary>
    /// Сертификаты гостя.
    /// </summary>
    public class GuestCertificatesInfo
    {
        /// <summary>Сертификаты, владелец которых — гость с этим телефоном.</summary>
        public List<CertificateInfo> Certificates { get; set; } = new List<CertificateInfo>();
    }

    /// <summary>
    /// Состояние холда заказа.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum HoldStatus
    {
        /// <summary>Сумма захолдирована.</summary>
        Held,

        /// <summary>Списание подтверждено.</summary>
        Captured,

        /// <summary>Холд отменён, сумма вернулась на сертификаты.</summary>
        Released,

        /// <summary>Сумма возвращена на сертификаты после подтверждения или холда.</summary>
        Refunded
    }

    /// <summary>
    /// Холд заказа в ответе сервиса; при ошибке заполнены только OrderId и Message.
    /// </summary>
    public class CertificateHoldInfo
    {
        /// <summary>Id заказа.</summary>
        public string OrderId { get; set; }

        /// <summary>Состояние холда.</summary>
        public HoldStatus? Status { get; set; }

        /// <summary>Сумма холда.</summary>
        public decimal Amount { get; set; }

        /// <summary>Сколько взято с каждого сертификата.</summary>
        public List<CertificateHoldPart> Parts { get; set; } = new List<CertificateHoldPart>();

        /// <summary>Сообщение об ошибке.</summary>
        public string Message { get; set; }
    }

    /// <summary>
    /// Часть холда, взятая с одного сертификата.
    /// </summary>
    public class CertificateHoldPart
    {
        /// <summary>Id сертификата.</summary>
        public Guid CertificateId { get; set; }

        /// <summary>Сумма, взятая с сертификата.</summary>
        public decimal Amount { get; set; }
    }
}

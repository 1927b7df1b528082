// Stand-in for the gift certificates service client (outside code): the calls the plugin makes.
using System.Collections.Generic;
using Clients.Certificates.Models;
using RestSharp;

namespace Clients.Certificates.Interfaces
{
    /// <summary>
    /// Клиент сервиса сертификатов.
    /// </summary>
    public interface ICertificatesClient
    {
        /// <summary>
        /// Сертификат по номеру и CVC: 200, либо 404, если номер неизвестен или CVC не совпал.
        /// </summary>
        RestResponse<CertificateInfo> GetCertificateByCode(string code, string cvc);

        /// <summary>
        /// Сертификаты гостя по телефону (сравниваются только цифры): 200.
        /// </summary>
        RestResponse<GuestCertificatesInfo> GetGuestCertificates(string phone);

        /// <summary>
        /// Холдирует сумму заказа на сертификатах (по порядку списка): 200; 404 — сертификат
        /// неизвестен; 409 — не хватает баланса или у заказа уже есть действующий холд.
        /// </summary>
        RestResponse<CertificateHoldInfo> CreateHold(List<string> certificates, decimal sum, string orderId,
            string groupId, string groupName);

        /// <summary>
        /// Отменяет холд заказа и возвращает сумму на сертификаты: 200; 404 — холда нет;
        /// 409 — холд уже подтверждён или отменён.
        /// </summary>
        RestResponse<CertificateHoldInfo> Release(string orderId);

        /// <summary>
        /// Подтверждает списание холда заказа: 200; 404 — холда нет; 409 — холд уже отменён,
        /// возвращён или подтверждён.
        /// </summary>
        RestResponse<CertificateHoldInfo> Capture(string orderId, string groupId, string groupName);

        /// <summary>
        /// Возвращает захолдированную или списанную сумму заказа на сертификаты: 200; 404 — холда нет;
        /// 409 — уже отменён или возвращён.
        /// </summary>
        RestResponse<CertificateHoldInfo> Refund(string orderId);
    }
}

// Stand-in for the gift certificates service client (outside code): answers from the in-memory certificates store.
using System;
using System.Collections.Generic;
using Clients.Certificates.Interfaces;
using Clients.Certificates.Models;
using Clients.Certificates.Services;
using Clients.Common;
using RestSharp;

namespace Clients.Certificates.Clients
{
    /// <summary>
    /// Клиент сервиса сертификатов; сервис — <see cref="CertificatesStore"/>.
    /// </summary>
    public class CertificatesClient : ICertificatesClient
    {
        private static readonly Uri BaseUri = new Uri("https://certificates.local/api/");
        private static readonly TimeSpan RequestTimeout = SimulatedHttp.Timeout(null, 30);

        /// <inheritdoc />
        public RestResponse<CertificateInfo> GetCertificateByCode(string code, string cvc)
            => Send(Method.Get, $"certificates/{code}", () => CertificatesStore.GetByCode(code, cvc));

        /// <inheritdoc />
        public RestResponse<GuestCertificatesInfo> GetGuestCertificates(string phone)
            => Send(Method.Get, $"guests/{phone}/certificates", () => CertificatesStore.GetByPhone(phone));

        /// <inheritdoc />
        public RestResponse<CertificateHoldInfo> CreateHold(List<string> certificates, decimal sum, string orderId,
            string groupId, string groupName)
            => Send(Method.Post, $"holds/{orderId}",
                () => CertificatesStore.CreateHold(certificates, sum, orderId));

        /// <inheritdoc />
        public RestResponse<CertificateHoldInfo> Release(string orderId)
            => Send(Method.Post, $"holds/{orderId}/release", () => CertificatesStore.Release(orderId));

        /// <inheritdoc />
        public RestResponse<CertificateHoldInfo> Capture(string orderId, string groupId, string groupName)
            => Send(Method.Post, $"holds/{orderId}/capture", () => CertificatesStore.Capture(orderId));

        /// <inheritdoc />
        public RestResponse<CertificateHoldInfo> Refund(string orderId)
            => Send(Method.Post, $"holds/{orderId}/refund", () => CertificatesStore.Refund(orderId));

        /// <summary>
        /// Every call goes through SimulatedHttp to the in-memory CertificatesStore and never over
        /// the network, and the groupId and groupName passed to CreateHold and Capture are not sent
        /// on.
        /// </summary>
        private static RestResponse<T> Send<T>(Method method, string resource,
            Func<(System.Net.HttpStatusCode, T)> handle)
            => SimulatedHttp.Send(BaseUri, method, resource, RequestTimeout, handle, CertificatesStore.Online);
    }
}

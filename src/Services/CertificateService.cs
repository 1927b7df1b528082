/*
 * Keeps track of gift certificates for an order. Certificates entered by hand are stored as a JSON
 * list in the order's external data. The guest's own certificates are fetched from the
 * certificates API by the phone of the order's user and held in LazyCache. Flags for payment
 * intent and capture also live in the order's external data as "True"/"False" strings, and they
 * read back as false when missing or unparseable. UpdateCertificatePayment ties these together:
 * when the intent flag is set, it forces fresh balances from the API, passes the total to the
 * payment service and clears the captured flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicData;
using LazyCache;
using Clients.Certificates.Interfaces;
using Clients.Certificates.Models;
using Newtonsoft.Json;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Services
{
    /// <summary>
    ///     Сервис для работы с сертификатами
    /// </summary>
    public sealed class CertificateService : ICertificateService
    {
        /// <summary>
        /// Used only as the fallback operation service when EnableCertificatePayment or
        /// DisableCertificatePayment is called without one.
        /// </summary>
        private readonly IOperationService _operationService;
        private readonly IExternalDataService _externalDataService;
        private readonly IOrderPaymentService _paymentService;
        private readonly IOrderUserService _orderUserService;

        private readonly ICertificatesClient _certificatesClient;
        /// <summary>
        /// Lifetime of a successful API lookup in the cache; failed lookups are kept for 10 ms
        /// instead, so the next call asks the API again.
        /// </summary>
        private readonly TimeSpan _cacheExpiration = TimeSpan.FromMinutes(5);
        private readonly IAppCache _appCache;
        private readonly ILogger _logger;

        /// <summary>
        ///     Инициализирует новый экземпляр класса CertificateService.
        /// </summary>
        /// <param name="certificatesClient">Клиент для работы с API сертификатов</param>
        /// <param name="orderPaymentService">Сервис проведения оплаты</param>
        /// <param name="orderUserService">Сервис для работы с пользователями</param>
        /// <param name="externalDataService">Сохранение расширенных свойств</param>
        /// <param name="operationService">Сервис iiko</param>
        /// <param name="appCache">Кэш приложения</param>
        /// <param name="logger">Логгер</param>
        public CertificateService(IOperationService operationService,
            IOrderPaymentService orderPaymentService,
            IOrderUserService orderUserService,
            IExternalDataService externalDataService,
            ICertificatesClient certificatesClient,
            IAppCache appCache,
            ILogger logger)
        {
            _operationService = operationService;
            _paymentService = orderPaymentService;
            _orderUserService = orderUserService;
            _externalDataService = externalDataService;
            _certificatesClient = certificatesClient;
            _appCache = appCache;
            _logger = logger;
        }

        /// <summary>
        ///     Проверяет, фиксирована ли оплата сертификатом.
        /// </summary>
        public bool IsPaymentCaptured(IOrder order)
        {
            // A missing value, or anything that is not a parsable bool, reads as not captured. The
            // key is the constant "cert-captured", with no customer id in it, unlike the list and
            // intent keys.
            return bool.TryParse(
                       _externalDataService.TryGetOrderExternalData(CapturedCacheKey, order), out var isCaptured) &&
                   isCaptured;
        }

        /// <summary>
        ///     Отмечает оплату сертификатом как зафиксированную.
        /// </summary>
        public void MarkPaymentCaptured(IOrder order)
        {
            // Written as "True", which bool.TryParse in IsPaymentCaptured reads
            // case-insensitively; the entry is stored with IsPublic set to false.
            _externalDataService.SetOrderExternalData(CapturedCacheKey, true.ToString(), order,
                new ExternalDataCacheOptions { IsPublic = false });
        }

        /// <summary>
        ///     Отмечает оплату сертификатом как НЕ зафиксированную.
        /// </summary>
        public void MarkPaymentUncaptured(IOrder order)
        {
            // UpdateCertificatePayment calls this after changing the payment amount, so a changed
            // payment reads as not yet captured.
            _externalDataService.SetOrderExternalData(CapturedCacheKey, false.ToString(), order,
                new ExternalDataCacheOptions { IsPublic = false });
        }

        /// <inheritdoc />
        public List<Certificate> GetClientCertificatesFromCache(IOrder order)
        {
            // Reads only the cache and never calls the API; returns null when
            // GetClientCertificates has not cached a list for this phone or the entry has expired.
            var phone = _orderUserService.GetUserPhone(order);
            phone = NormalizePhoneNumber(phone);
            return _appCache.Get<List<Certificate>>(ClientCertificates(phone));
        }

        /// <inheritdoc />
        public List<Certificate> GetClientCertificates(IOrder order, bool forceRequest = false)
        {
            var phone = _orderUserService.GetUserPhone(order);
            phone = NormalizePhoneNumber(phone);
            // No phone, or a phone with no digits (normalized to an empty string), means no guest
            // certificates: the result is null, not an empty list.
            if (string.IsNullOrEmpty(phone)) return null;
            if (forceRequest)
            {
                // The forced path bypasses GetOrAdd. A successful result overwrites the cached
                // list with no expiration set here; a failed one (null) leaves any old entry
                // untouched.
                var searchCertificates = GetClientCertificates(phone);
                if (searchCertificates != null)
                    _appCache.Add(ClientCertificates(phone), searchCertificates);

                return searchCertificates;
            }

            // GetOrAdd runs the factory only on a miss. A null from a failed request is cached for
            // just 10 ms, so the caller sees null now and the next call retries.
            return _appCache.GetOrAdd(ClientCertificates(phone),
                entry =>
                {
                    var searchCertificates = GetClientCertificates(phone);
                    entry.AbsoluteExpirationRelativeToNow = searchCertificates != null
                        ? _cacheExpiration
                        : 10.Milliseconds();

                    return searchCertificates;
                });
        }

        /// <inheritdoc />
        public void ApplyCertificateToOrder(IOrder order, Certificate certificate)
        {
            // The list is freshly deserialized from order data, so edits below have no effect
            // until the list is serialized and written back.
            var certificates = GetAppliedCertificates(order);

            // Certificates are matched by Code here, while GetOrderCertificates and the balance
            // sum match by Id.
            if (certificates.Any(c => c.Code == certificate.Code))
            {
                _logger.WithoutSentry()
                    .Warning("Сертификат {Code} уже применён к заказу {Num}:{Id}", certificate.Code, order.Number,
                        order.Id);
                var cert = certificates.First(c => c.Code == certificate.Code);
                // The same code with the same balance changes nothing and writes nothing. A new
                // balance replaces the stored entry in place, keeping its position, and the whole
                // list is saved again; GetOrderCertificatesBalance relies on this to persist
                // refreshed balances.
                if (cert.Balance != certificate.Balance)
                {
                    _logger.WithoutSentry()
                        .Warning("Баланс сертификата {Code} прикрепленного к заказу {Num}:{Id} изменился. Он будет обновлен в памяти.",
                            certificate.Code, order.Number,
                            order.Id);
                    certificates.Replace(cert, certificate);

                    var updatedSearchedCertificatesJson = JsonConvert.SerializeObject(certificates);
                    _externalDataService.SetOrderExternalData(CetrificateListKey(order), updatedSearchedCertificatesJson,
                        order);
                }

                return;
            }

            // A new code is appended, and the list is saved under the key built from the order's
            // first customer id.
            certificates.Add(certificate);
            var searchedCertificatesJson = JsonConvert.SerializeObject(certificates);
            _externalDataService.SetOrderExternalData(CetrificateListKey(order), searchedCertificatesJson, order);
        }

        /// <inheritdoc />
        public List<Certificate> GetOrderCertificates(IOrder order)
        {
            var explicitCertificates = GetAppliedCertificates(order) ?? new List<Certificate>();
            // On a cache miss this may call the certificates API for the user's phone.
            var clientCertificates = GetClientCertificates(order) ?? new List<Certificate>();
            // Client certificates come first, then applied ones; a certificate in both lists (by Id)
            // is taken once, from the client list.
            return clientCertificates.Concat(explicitCertificates).GroupBy(x => x.Id).Select(x => x.First()).ToList();
        }

        /// <inheritdoc />
        public List<Certificate> GetAppliedCertificates(IOrder order)
        {
            // Never returns null: missing data, an empty string or the JSON "null" all give an
            // empty list, so callers may add to the result directly.
            var certificatesJson = _externalDataService.TryGetOrderExternalData(CetrificateListKey(order), order);
            return !string.IsNullOrEmpty(certificatesJson)
                ? JsonConvert.DeserializeObject<List<Certificate>>(certificatesJson) ?? new List<Certificate>()
                : new List<Certificate>();
        }

        /// <summary>
        ///     Обновляет оплату сертификатом
        /// </summary>
        /// <param name="order">Заказ для обновления оплаты</param>
        /// <param name="operationService">Сервис iiko</param>
        public void UpdateCertificatePayment(IOrder order, IOperationService operationService)
        {
            // Without the intent flag set by EnableCertificatePayment, the payment is left alone.
            if (!IsCertificatePaymentEnabled(order))
                return;

            // Forces fresh API lookups for applied and guest certificates, so the amount reflects
            // current balances rather than cached ones.
            var balance = GetOrderCertificatesBalance(order, forceRequest: true);
            if (balance > 0)
            {
                // Example: an applied certificate of 500 and a guest certificate of 300 give 800,
                // which is passed on as the payment amount; the captured flag is then cleared so
                // the new amount counts as not captured.
                _paymentService.UpdateCertificatePayment(order, balance, operationService);
                MarkPaymentUncaptured(order);
            }
            else
            {
                // A total of zero or below changes neither the payment nor the captured flag.
                _logger.Warning("Было намерение списать с сертификата в заказе {Num}:{Id}, но баланс равен нулю",
                    order.Number, order.Id);
            }
        }

        /// <summary>
        ///     Ищет сертификат по номеру и CVC
        /// </summary>
        /// <param name="code">Номер сертификата</param>
        /// <param name="cvc">CVC код</param>
        /// <param name="forceRequest">Принудительная отправка запроса</param>
        /// <returns>Найденный сертификат или null</returns>
        public Certificate SearchCertificate(string code, string cvc, bool forceRequest = false)
        {
            // The forced path skips the cache entirely and does not store its result.
            if (forceRequest) return SearchCertificate(code, cvc);

            // The cache key uses the code and the CVC. A failed search is held for 10 ms, as for
            // client certificates.
            return _appCache.GetOrAdd($"certificate-{code}-{cvc}",
                entry =>
                {
                    var certificate = SearchCertificate(code, cvc);
                    entry.AbsoluteExpirationRelativeToNow = certificate != null
                        ? _cacheExpiration
                        : 10.Milliseconds();

                    return certificate;
                });
        }

        /// <inheritdoc />
        public decimal GetOrderCertificatesBalance(IOrder order, bool forceRequest = false)
        {
            // Applied certificates go first, so when a certificate is both applied and the
            // client's, the applied entry's balance is the one summed.
            var certificates = GetAppliedCertificates(order) ?? new List<Certificate>();

            if (forceRequest)
            {
                // Guest certificates are skipped here; they carry no CVC and are refreshed by
                // phone below. For every other certificate, a changed balance is set on the
                // in-memory entry, which the final sum uses. It is also saved through
                // ApplyCertificateToOrder, which re-reads the stored list, finds the same code
                // with a different balance and replaces it.
                certificates.ForEach(x =>
                {
                    if (x.IsGuest) return;

                    // forceRequest is true on this path, so each call goes to the API; a failed
                    // lookup (null) keeps the stored balance.
                    var searchedCertificate = SearchCertificate(x.CodeOnlyDigits, x.Cvc, forceRequest);

                    if (searchedCertificate != null && x.Balance != searchedCertificate?.Balance)
                    {
                        _logger.Information("Баланс сертификата {Cert} будет обновлен на {Balance}", x.Code,
                            searchedCertificate.Balance);
                        x.Balance = searchedCertificate.Balance;
                        ApplyCertificateToOrder(order, x);
                    }
                });
            }

            var phone = _orderUserService.GetUserPhone(order);
            phone = NormalizePhoneNumber(phone);
            if (!string.IsNullOrEmpty(phone))
            {
                // Passing forceRequest through refreshes guest certificates too; a failed request
                // yields null and adds nothing.
                var clientCertificates = GetClientCertificates(order, forceRequest);
                if (clientCertificates != null)
                    certificates.AddRange(clientCertificates);
            }

            // Example: applied certificates of 500, plus client certificates of 300 and 200, give
            // a total of 1000. A certificate both applied and the client's (by Id) counts once.
            return certificates.GroupBy(x => x.Id).Sum(x => x.First().Balance);
        }

        /// <summary>
        ///     Проверяет, включен ли платеж сертификатом для заказа.
        /// </summary>
        public bool IsCertificatePaymentEnabled(IOrder order)
        {
            // The intent flag is stored under a key built from the order's first customer id; a
            // missing or unparseable value means disabled.
            return bool.TryParse(
                       _externalDataService.TryGetOrderExternalData(CetrificatePaymentIntentKey(order), order),
                       out var isIntent) && isIntent;
        }

        /// <summary>
        ///     Включает намерения платежа сертификатом для заказа.
        /// </summary>
        public void EnableCertificatePayment(IOrder order, IOperationService operationService = null)
        {
            // The flag is written with an operation service: the caller's, or else the injected
            // one.
            _externalDataService.SetOrderExternalData(CetrificatePaymentIntentKey(order), true.ToString(), order,
                new ExternalDataCacheOptions
                    { OperationService = operationService ?? _operationService });
        }

        /// <summary>
        ///     Отключает намерения платежа сертификатом для заказа.
        /// </summary>
        public void DisableCertificatePayment(IOrder order, IOperationService operationService = null)
        {
            _externalDataService.SetOrderExternalData(CetrificatePaymentIntentKey(order), false.ToString(), order,
                new ExternalDataCacheOptions
                    { OperationService = operationService ?? _operationService });
        }

        /// <summary>
        /// Every certificate from this call is marked IsGuest and carries no CVC. An OK response
        /// with no data or no certificate list gives an empty list; any other status is logged and
        /// gives null, which callers treat as a failed lookup.
        /// </summary>
        private List<Certificate> GetClientCertificates(string phone)
        {
            var response = _certificatesClient.GetGuestCertificates(phone);
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                var data = response.Data;
                var res = data?.Certificates?.Select(c => new Certificate
                    { Id = c.Id, Code = c.CodeFormatted, Balance = c.Balance, IsGuest = true }).ToList();
                return res ?? new List<Certificate>();
            }

            _logger.Error(
                $"Failed to get client certificates for phone {phone}. Status code: {response.StatusCode}, Content: {response.Content}");
            return null;
        }

        /// <summary>
        ///     Выполняет запрос на получения сертификата
        /// </summary>
        /// <param name="code">Код сертификата</param>
        /// <param name="cvc">CVC код сертификата</param>
        /// <returns>Сертификат</returns>
        private Certificate SearchCertificate(string code, string cvc)
        {
            // The CVC passed in is kept on the result, so a later forced balance refresh can query
            // the same certificate again.
            var responce = _certificatesClient.GetCertificateByCode(code, cvc);
            if (responce.StatusCode == System.Net.HttpStatusCode.OK)
                return new Certificate
                {
                    Id = responce.Data.Id, Code = responce.Data.CodeFormatted, Balance = responce.Data.Balance,
                    IsGuest = false, Cvc = cvc
                };

            _logger.Error(
                $"Failed to get certificate balance for code {code}. Status code: {responce.StatusCode}, Content: {responce.Content}");
            return null;
        }

        private string NormalizePhoneNumber(string phoneNumber)
        {
            // Keeps only digits: "+7 (900) 000-00-00" becomes "79000000000". Null or whitespace
            // gives null, and text with no digits gives an empty string.
            if (string.IsNullOrWhiteSpace(phoneNumber)) return null;

            return new string(phoneNumber.Where((c, idx) => char.IsDigit(c)).ToArray());
        }

        private string CetrificatePaymentIntentKey(IOrder order)
        {
            // The intent and list keys use only the first entry of CustomerIds, so orders sharing
            // that customer id share these entries' keys.
            return $"cert-intent-{order.CustomerIds?.FirstOrDefault()}";
        }

        private string CetrificateListKey(IOrder order)
        {
            return $"cert-list-{order.CustomerIds?.FirstOrDefault()}";
        }

        private string CapturedCacheKey => "cert-captured";
        /// <summary>
        /// Cache key shared by GetClientCertificates and GetClientCertificatesFromCache for one
        /// normalized phone.
        /// </summary>
        private string ClientCertificates(string phone) => $"certificates-{phone}";
    }
}

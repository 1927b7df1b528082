/*
 * Replaces certificate and bonus-point payments on an order through the Resto front API. Each
 * update method first removes an existing payment of that type and returns without adding anything
 * if that removal throws. It then opens an edit session, adds an external payment item with a
 * fresh Guid as custom data, and submits it under the injected credentials. The submit runs inside
 * a retry wrapper that re-reads the order by id on each attempt. Payment types are looked up by
 * system key or by name, and the Yandex Quick Pay type is held in the app cache.
 */
using System;
using System.Linq;
using Clients.SailPlay.Enums;
using LazyCache;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Serilog;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Работа с оплатой заказа |
    /// The order payment service
    /// </summary>
    public sealed class OrderPaymentService : IOrderPaymentService
    {
        /// <summary>
        /// Used by the payment-type lookups; the update methods call the operationService passed to
        /// them instead.
        /// </summary>
        private readonly IOperationService _operationService;
        /// <summary>
        /// Credentials under which payment items are deleted and edit sessions are submitted.
        /// </summary>
        private readonly ICredentials _credentials;

        /// <summary>
        /// Holds the Yandex Quick Pay payment type between calls.
        /// </summary>
        private readonly IAppCache _appCache;

        private readonly ILogger _logger;

        /// <summary>
        /// Конструктор |
        /// Ctor
        /// </summary>
        public OrderPaymentService(IOperationService operationService, ICredentials credentials, IAppCache appCache, ILogger logger)
        {
            _operationService = operationService;
            _credentials = credentials;
            _appCache = appCache;
            _logger = logger;
        }

        /// <inheritdoc/>
        public void UpdateCertificatePayment(IOrder order, decimal sum, IOperationService operationService)
        {
            // Re-reads the order by id so the certificate check and the paid total below use its
            // current payments rather than the caller's copy.
            order = operationService.GetOrderById(order.Id);

            if (GetCertificateCount(order) > 0)
            {
                var certificateType = GetCertificatePaymentType();
                // GetCertificateCount has just returned a positive total for this type, so at
                // least one matching payment exists for First to find; only the first such payment
                // is removed.
                var payment = order.Payments.First(item => item.Type.Id == certificateType.Id);
                try
                {
                    // Deletion runs through RetryIfEntityModified with 3 as its second argument;
                    // if it still throws, the method returns and no new certificate payment is
                    // added.
                    EntityModifiedHelper.RetryIfEntityModified(() => operationService.DeletePaymentItem(payment, order, _credentials), 3);
                }
                catch (ConstraintViolationException exc)
                {
                    // Constraint violations are logged through WithoutSentry(), while other
                    // failures go through the plain logger below.
                    _logger.WithoutSentry().Error(exc, "Не удалось удалить оплату сертификатом из заказа {Number}{Id}: {ErMsg}", order.Number, order.Id, exc.Message);
                    return;
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Не удалось удалить оплату сертификатом из заказа {Number}{Id}: {ErMsg}", order.Number, order.Id, exception.Message);
                    return;
                }

                // Read again, so the removed payment no longer counts as paid below.
                order = operationService.GetOrderById(order.Id);
            }

            // Caps the new payment at what is still unpaid: with ResultSum 1000, existing payments
            // totalling 700 and sum 500, sum becomes 300; a fully paid order gives 0 or less, and
            // nothing is added.
            sum = Math.Min(sum, order.ResultSum - order.Payments.Sum(item => item.Sum));

            _logger.Information("Добавление оплаты сертификатом в заказ {Number}:{Id} на сумму {CertificateSum}", order.Number, order.Id, sum);
            if (sum > 0)
            {
                try
                {
                    EntityModifiedHelper.RetryIfEntityModified(() =>
                    {
                        // Re-read at the start of every attempt so that a retried run builds its
                        // session against the latest order version.
                        order = operationService.GetOrderById(order.Id);
                        var createdSession = operationService.CreateEditSession();

                        var paymentType = GetCertificatePaymentType();

                        // Each added item gets a new Guid string as CustomData, so no two
                        // certificate payment items added here share it.
                        var newPaymentItem = createdSession.AddPaymentItem(sum, new ExternalPaymentItemAdditionalData { CustomData = Guid.NewGuid().ToString() }, paymentType, order);
                        createdSession.ChangePaymentItemSum(sum, 0M, sum, newPaymentItem, order);

                        try
                        {
                            // An InvalidOperationException from submitting is logged at
                            // Information level and swallowed, so it reaches neither the retry
                            // wrapper nor the outer error log.
                            operationService.SubmitChanges(createdSession, _credentials);
                            _logger.Information("В заказ добавлена оплата сертификатом на сумму {CertificateSum}", sum);
                        }
                        catch (InvalidOperationException exc)
                        {
                            _logger.Information("В заказ не удалось добавить оплату сертификатом на сумму  {Number}{Id}: {ErMsg}", order.Number, order.Id, exc.Message);
                        }
                    }, 3);
                }
                catch (Exception exception)
                {
                    // Any exception that escapes the retry wrapper is logged as an error, and the
                    // caller gets no signal of the failure.
                    _logger.Error(exception, "Не удалось добавить оплату сертификатом в заказ {Number}{Id}: {ErrorMessage}", order.Number, order.Id, exception.Message);
                }
            }
        }

        /// <summary>
        /// Удаление и добавление заказу баллов |
        /// Remove and add points from order
        /// </summary>
        /// <param name="order">Заказ, изменить|
        /// Order, change</param>
        /// <param name="points">Количество баллов|
        /// Points count</param>
        /// <param name="operationService">Апи ресто |
        /// Resto API</param>
        public void UpdatePoints(IOrder order, decimal points, IOperationService operationService)
        {
            // Unlike the certificate path, the points total is checked on the order as passed in,
            // and the order is re-read only once a points payment is found.
            if (GetPointsCount(order) > 0)
            {
                order = operationService.GetOrderById(order.Id);
                var pointsType = GetPointPaymentType();
                var payment = order.Payments.First(item => item.Type.Id == pointsType.Id);

                try
                {
                    // A failed delete returns early, so the old points payment is not followed by
                    // a second one.
                    EntityModifiedHelper.RetryIfEntityModified(() => operationService.DeletePaymentItem(payment, order, _credentials), 3);
                }
                catch (ConstraintViolationException exc)
                {
                    _logger.WithoutSentry().Error(exc, "Не удалось удалить бонусы из заказа {Number}:{Id}: {ErMsg}", order.Number, order.Id, exc.Message);
                    return;
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Не удалось удалить бонусы из заказа {Number}:{Id}: {ErMsg}", order.Number, order.Id, exception.Message);
                    return;
                }
            }

            // оплата баллами
            // количество баллов > 0
            if (points > 0)
            {
                // Unlike the certificate path, points are not capped by the unpaid remainder; the
                // full value becomes the payment amount.
                try
                {
                    EntityModifiedHelper.RetryIfEntityModified(() =>
                    {
                        // As in the certificate path, the order is re-read inside the retried
                        // action so that each attempt sees its current state.
                        order = operationService.GetOrderById(order.Id);
                        var createdSession = operationService.CreateEditSession();

                        var paymentType = GetPointPaymentType();

                        var newPaymentItem = createdSession.AddPaymentItem(points, new ExternalPaymentItemAdditionalData { CustomData = Guid.NewGuid().ToString() }, paymentType, order);
                        createdSession.ChangePaymentItemSum(points, 0M, points, newPaymentItem, order);

                        try
                        {
                            operationService.SubmitChanges(createdSession, _credentials);
                            _logger.Information("A bonus type has been added to the order {Number}:{Id} in the amount of: {Points}", order.Number, order.Id, points);
                        }
                        catch (InvalidOperationException exc)
                        {
                            _logger.Information("A bonus type has not been added to the order {Number}:{Id}: {ErMsg}", order.Number, order.Id, exc.Message);
                        }
                    }, 3);
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Failed to add bonus points to the order {Number}:{Id}: {ErrorMessage}", order.Number, order.Id, exception.Message);
                }
            }
        }

        /// <summary>
        /// Получить сумму оплаты сертификатами
        /// </summary>
        public decimal GetCertificateCount(IOrder order)
        {
            var paymentType = GetCertificatePaymentType();
            if (paymentType is null) return 0;
            // Returns the total amount paid with this type, not a number of payments; the result
            // is 0 when no certificate type is configured or the order has no such payment.
            return order.Payments.Where(item => item.Type.Id == paymentType.Id).Sum(item => item.Sum);
        }

        /// <summary>
        /// Получить PaymentType для оплаты сертификатами
        /// </summary>
        public IPaymentType GetCertificatePaymentType()
        {
            // Matches the system key certificate_pay with exact, case-sensitive equality and
            // returns null when no type carries it.
            return _operationService.GetPaymentTypes().FirstOrDefault(item => _operationService.GetPaymentSystemKey(item) == "certificate_pay");
        }

        /// <summary>
        /// Получить тип оплаты по ключу |
        /// Obtaining a payment type by key
        /// </summary>
        /// <returns>Тип оплаты |
        /// Type of payment</returns>
        public IPaymentType GetPointPaymentType()
        {
            // A type named SailPlay, in any letter case, is preferred over the system-key lookup.
            var type = _operationService.GetPaymentTypes().FirstOrDefault(i => i.Name.Equals("SailPlay", StringComparison.OrdinalIgnoreCase));

            // дефолтный вариант не найден - ищем существующий по системному ключу
            if (type is null)
            {
                try
                {
                    // SingleOrDefault throws InvalidOperationException when two or more types
                    // carry sp_points; that case is logged and treated as not found.
                    type = _operationService.GetPaymentTypes().SingleOrDefault(item => _operationService.GetPaymentSystemKey(item) == "sp_points");
                }
                catch (InvalidOperationException ex)
                {
                    type = null;
                    // The null-conditional call skips logging if no logger was supplied.
                    _logger?.WithoutSentry().Error(ex, "Ошибка получения бонусного типа оплаты. По ключу бонусного типа оплаты настроено более одного платежа в iikoOffice");
                }
            }

            return type;
        }

        /// <summary>
        /// Получить PaymentType для оплаты Yandex Quick Pay
        /// </summary>
        public IPaymentType GetYandexQuickPayPaymentType()
        {
            try
            {
                // LazyCache keys the entry by the method name, so all callers share one cached
                // result.
                return _appCache.GetOrAdd(nameof(GetYandexQuickPayPaymentType), cxt =>
                {
                    var type = _operationService.GetPaymentTypes().FirstOrDefault(i => _operationService.GetPaymentSystemKey(i).Equals("YandexPay_QuickPayment", StringComparison.OrdinalIgnoreCase));
                    // A found type stays cached for a sliding hour, while a null result expires
                    // after one second, so a type configured later is picked up almost at once.
                    cxt.SlidingExpiration = type is not null ? 1.Hours() : 1.Seconds();
                    return type;
                });
            }
            catch (Exception e)
            {
                // Failures are logged at Information level with an [ERROR] tag and turned into a
                // null result.
                _logger.Information(e, "[ERROR] [{0}] Не удалось получить тип оплаты для {1}, проверьте что данный тип оплаты настроен в Iiko Office", nameof(GetYandexQuickPayPaymentType), "YPayPaymentProcessor");
                return null;
            }
        }

        /// <summary>
        /// Получить сумму оплаты бонусами
        /// </summary>
        public decimal GetPointsCount(IOrder order)
        {
            var paymentType = GetPointPaymentType();
            if (paymentType is null) return 0;
            // Uses the same summing as GetCertificateCount, applied to the points type from
            // GetPointPaymentType.
            return order.Payments.Where(item => item.Type.Id == paymentType.Id).Sum(item => item.Sum);
        }
    }
}

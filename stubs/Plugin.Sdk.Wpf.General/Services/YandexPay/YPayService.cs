// Stand-in for the YandexPay SDK (outside code): in-memory quick-pay sessions per order and the Yandex Pay payment item.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using Serilog;
using YandexPay.Sdk.Events;
using YandexPay.Sdk.Interfaces;
using YandexPay.Sdk.Models;

namespace YandexPay.Sdk.Services
{
    /// <summary>
    /// Сервис быстрой оплаты Яндекс Пэй. Сессии хранятся в памяти по заказам; отказы публикуются
    /// в <see cref="RxYandexPayEvents.QuickPayFailedPaymentEvents"/>.
    /// </summary>
    public sealed class YPayService : IYPayService
    {
        /// <summary>Системный ключ типа оплаты Яндекс Пэй.</summary>
        private const string PaymentSystemKey = "YandexPay_QuickPayment";

        private readonly ConcurrentDictionary<Guid, YPayData> _sessions = new ConcurrentDictionary<Guid, YPayData>();
        private readonly IReadOnlyList<IStringTransformer> _transformers;
        private readonly ExternalLoyaltyValidationSuccess _externalLoyaltyValidation;
        private readonly ICredentials _credentials;
        private readonly ILogger _logger;

        /// <summary>
        /// Создаёт сервис.
        /// </summary>
        /// <param name="transformers">Преобразователи входящих платёжных данных.</param>
        /// <param name="externalLoyaltyValidation">Проверка платёжных данных внешней лояльностью.</param>
        /// <param name="credentials">Учётные данные для изменения заказов.</param>
        /// <param name="logger">Журнал.</param>
        public YPayService(
            IEnumerable<IStringTransformer> transformers,
            ExternalLoyaltyValidationSuccess externalLoyaltyValidation,
            ICredentials credentials,
            ILogger logger)
        {
            _transformers = transformers.ToList();
            _externalLoyaltyValidation = externalLoyaltyValidation;
            _credentials = credentials;
            _logger = logger;
        }

        /// <inheritdoc />
        public bool StartSession(YPayData data, IOperationService operationService, bool isSilent)
        {
            var payload = Transform(data.CpqrPayload);

            if (!IsYaqrPayload(payload))
            {
                return Refuse(data.OrderId, "YPAY.INVALID_PAYLOAD", "Некорректные платёжные данные Яндекс Пэй", operationService, isSilent);
            }

            if (!_externalLoyaltyValidation(data.OrderId, payload, operationService))
            {
                return Refuse(data.OrderId, "YPAY.VALIDATION_FAILED", "Платёжные данные Яндекс Пэй не прошли проверку", operationService, isSilent);
            }

            var order = operationService.TryGetOrderById(data.OrderId);
            if (order == null)
            {
                return Refuse(data.OrderId, "YPAY.ORDER_NOT_FOUND", "Заказ для оплаты Яндекс Пэй не найден", operationService, isSilent);
            }

            if (order.Status >= OrderStatus.Closed)
            {
                return Refuse(data.OrderId, "YPAY.ORDER_CLOSED", $"Заказ {order.Number} уже закрыт", operationService, isSilent);
            }

            var session = new YPayData
            {
                OrderId = data.OrderId,
                ClientId = data.ClientId,
                CpqrPayload = payload,
                IsShowNotificationBeforeAddPayment = data.IsShowNotificationBeforeAddPayment,
                IsAddPaymentAutomatically = data.IsAddPaymentAutomatically
            };
            _sessions[session.OrderId] = session;

            _logger.Information("[YandexPay] Начата сессия оплаты заказа {Num}:{OrderId}, гость {ClientId}, автодобавление {Auto}",
                order.Number, order.Id, session.ClientId, session.IsAddPaymentAutomatically);
            return true;
        }

        /// <inheritdoc />
        public bool StartSession(IOrder order, string cpqrPayload, IOperationService operationService, bool isShowNotificationBeforeAddPayment, bool isAddPaymentAutomatically)
        {
            var data = new YPayData
            {
                OrderId = order.Id,
                ClientId = GetSession(order.Id)?.ClientId ?? Guid.Empty,
                CpqrPayload = cpqrPayload,
                IsShowNotificationBeforeAddPayment = isShowNotificationBeforeAddPayment,
                IsAddPaymentAutomatically = isAddPaymentAutomatically
            };

            return StartSession(data, operationService, false);
        }

        /// <inheritdoc />
        public bool AddYPaymentItem(IOrder order, IOperationService operationService)
        {
            if (!_sessions.TryGetValue(order.Id, out var session))
            {
                _logger.Warning("[YandexPay] Нет сессии оплаты для заказа {Num}:{OrderId}", order.Number, order.Id);
                RxYandexPayEvents.Publish(RxYandexPayEvents.QuickPayFailedPaymentEvents, order.Id, "YPAY.SESSION_NOT_FOUND");
                return false;
            }

            var paymentType = GetPaymentType(operationService);
            if (paymentType == null)
            {
                _logger.Error("[YandexPay] Не настроен тип оплаты с ключом {Key}", PaymentSystemKey);
                RxYandexPayEvents.Publish(RxYandexPayEvents.QuickPayFailedPaymentEvents, order.Id, "YPAY.PAYMENT_TYPE_NOT_FOUND");
                return false;
            }

            try
            {
                // The current state of the order decides the sum, not the caller's copy.
                var current = operationService.GetOrderById(order.Id);
                var rest = current.ResultSum - current.Payments.Sum(item => item.Sum);

                if (rest <= 0)
                {
                    var alreadyAdded = current.Payments.Any(item => item.Type.Id == paymentType.Id);
                    _logger.Information("[YandexPay] Заказ {Num}:{OrderId} уже оплачен, оплата Яндекс Пэй {State}",
                        current.Number, current.Id, alreadyAdded ? "уже есть" : "не нужна");
                    return alreadyAdded;
                }

                var editSession = operationService.CreateEditSession();
                editSession.AddPaymentItem(rest, new ExternalPaymentItemAdditionalData { CustomData = session.CpqrPayload }, paymentType, current);
                operationService.SubmitChanges(editSession, _credentials);

                _logger.Information("[YandexPay] В заказ {Num}:{OrderId} добавлена оплата Яндекс Пэй на сумму {Sum}", current.Number, current.Id, rest);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[YandexPay] Не удалось добавить оплату Яндекс Пэй в заказ {Num}:{OrderId}", order.Number, order.Id);
                RxYandexPayEvents.Publish(RxYandexPayEvents.QuickPayFailedPaymentEvents, order.Id, "YPAY.ADD_PAYMENT_FAILED");
                return false;
            }
        }

        /// <inheritdoc />
        public void NavigatingToPaymentScreenHandle((IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context) args)
        {
            var order = args.order;
            if (order == null || !_sessions.TryGetValue(order.Id, out var session) || !session.IsAddPaymentAutomatically)
            {
                return;
            }

            var current = args.operationService.GetOrderById(order.Id);
            var rest = current.ResultSum - current.Payments.Sum(item => item.Sum);
            if (rest <= 0)
            {
                return;
            }

            if (session.IsShowNotificationBeforeAddPayment &&
                !args.viewManager.ShowYesNoPopup("Яндекс Пэй", $"Гость оплачивает заказ через Яндекс Пэй.\nДобавить оплату на сумму {rest:0.00}?", null, null))
            {
                _logger.Information("[YandexPay] Кассир отказался добавлять оплату Яндекс Пэй в заказ {Num}:{OrderId}", current.Number, current.Id);
                return;
            }

            AddYPaymentItem(current, args.operationService);
        }

        /// <inheritdoc />
        public YPayData GetSession(Guid orderId)
        {
            if (!_sessions.TryGetValue(orderId, out var session))
            {
                return null;
            }

            return new YPayData
            {
                OrderId = session.OrderId,
                ClientId = session.ClientId,
                CpqrPayload = session.CpqrPayload,
                IsShowNotificationBeforeAddPayment = session.IsShowNotificationBeforeAddPayment,
                IsAddPaymentAutomatically = session.IsAddPaymentAutomatically
            };
        }

        private string Transform(string payload)
        {
            foreach (var transformer in _transformers)
            {
                payload = transformer.Transform(payload);
            }

            return payload?.Trim();
        }

        /// <summary>
        /// The guest QR form: "YAQR&lt;version&gt;,&lt;token&gt;,&lt;phone&gt;[,...]" with a non-blank token and phone.
        /// </summary>
        private static bool IsYaqrPayload(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload) || !payload.StartsWith("YAQR", StringComparison.Ordinal))
            {
                return false;
            }

            var segments = payload.Split(',');
            return segments.Length >= 3
                   && !string.IsNullOrWhiteSpace(segments[1])
                   && !string.IsNullOrWhiteSpace(segments[2]);
        }

        private static IPaymentType GetPaymentType(IOperationService operationService) =>
            operationService.GetPaymentTypes().FirstOrDefault(type =>
                string.Equals(operationService.GetPaymentSystemKey(type), PaymentSystemKey, StringComparison.OrdinalIgnoreCase));

        private bool Refuse(Guid orderId, string code, string message, IOperationService operationService, bool isSilent)
        {
            _logger.Warning("[YandexPay] Сессия оплаты заказа {OrderId} не начата: {Reason} ({Code})", orderId, message, code);
            RxYandexPayEvents.Publish(RxYandexPayEvents.QuickPayFailedPaymentEvents, orderId, code);

            if (!isSilent)
            {
                operationService.AddWarningMessage(message);
            }

            return false;
        }
    }
}

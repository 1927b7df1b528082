/*
 * Pays orders without a cashier from codes read on a serial scanner. A scan must be "cpqr:"
 * followed by JSON that names an order and a payload. The matching open order is found, its
 * removable payments are deleted, and a Yandex Pay session and payment item are added when the
 * remaining payments don't cover the total. The order is then paid, and a sound and an on-screen
 * notification follow. Each stage returns null or false to stop the chain, and most failures
 * publish a coded event on RxYandexPayEvents and are logged rather than thrown. The order is
 * re-read by id before later steps so they act on its current state.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Plugin.App.Interfaces;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Newtonsoft.Json;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using Serilog;
using YandexPay.Sdk.Events;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using YandexPay.Sdk.Interfaces;

namespace Plugin.App.EventsHandlers
{
    [Precreation]
    public class CashierlessPaymentHandler : IEventsHandler
    {
        /// <summary>
        /// Shape of the JSON after the "cpqr:" prefix: the order or delivery id and the payload
        /// passed to the Yandex Pay session.
        /// </summary>
        private class CashierlessQr
        {
            [JsonProperty("order_id")]
            public Guid OrderId { get; set; }

            [JsonProperty("cpqr_payload")]
            public string CpqrPayload { get; set; }
        }

        #region Fields

        private readonly ILogger _logger;
        private readonly IComScannerService _deviceService;
        private readonly ISoundService _soundService;
        private readonly IYPayService _yPayService;
        private readonly IOperationService _operationService;
        private readonly IOrderPaymentService _orderPaymentService;
        private readonly IDialogService _dialogService;
        private readonly ICredentials _credentials;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

        /// <summary>
        /// The only subscription held; Dispose ends it.
        /// </summary>
        private readonly IDisposable _scanSubscription;

        #endregion
        public CashierlessPaymentHandler(
            ILogger logger,
            IComScannerService deviceService,
            IDialogService dialogService,
            IYPayService yPayService,
            IOperationService operationService,
            IOrderPaymentService orderPaymentService,
            ICredentials credentials,
            ISoundService soundService,
            RemoteConfigurationService<SailPlayPluginConfig> configurationService)
        {
            _logger = logger;
            _deviceService = deviceService;
            _yPayService = yPayService;
            _operationService = operationService;
            _configurationService = configurationService;
            _orderPaymentService = orderPaymentService;
            _dialogService = dialogService;
            _credentials = credentials;
            _soundService = soundService;

            // Throttle passes on only the last scan of a burst, after 175 ms of quiet, so a code
            // read twice in quick succession is processed once. In Rx an error from the scanner
            // stream goes to OnError and ends the subscription.
            _scanSubscription = _deviceService.ScanReceived
                .Throttle(TimeSpan.FromMilliseconds(175))
                .Subscribe(CashierlessPaymentScanned, OnError);
        }

        /// <summary>
        /// Обработка считывания штрих-кода из окна оплаты
        /// </summary>
        /// <param name="scan">Данные с устройства</param>
        public void CashierlessPaymentScanned(string scan)
        {
            // Every exception is caught and logged here, so none escapes into the scanner
            // subscription.
            try
            {
                _logger.Information("[Оплата без кассира] Отсканирован код: {Scan}", scan);
                // A null result covers a missing prefix, unparsable JSON and a blank payload
                // alike.
                var qrData = ValidateScan(scan);
                if (qrData == null)
                {
                    _logger.Verbose("[Оплата без кассира] Код не прошел валидацию");
                    return;
                }
                    

                var order = TryFindOrder(qrData);
                if (order is null)
                    return;
                
                // Payments are corrected before paying. A false result means the failure was
                // already logged and, where relevant, published.
                if (!TryCorrectOrderPayments(order, qrData))
                    return;

                ProcessOrderPayment(order);
            }
            catch (Exception e)
            {
                _logger.Fatal(e,"[Оплата без кассира] Ошибка при обработке сканирования кода: {Scan}", scan);
            }
        }

        private IOrder TryFindOrder(CashierlessQr qrData)
        {
            // The QR id may match either the order id or, for delivery orders, the delivery id.
            // The first order that matches wins.
            var order = _operationService.GetOrders().FirstOrDefault(x =>
                x.Id == qrData.OrderId || (x is IDeliveryOrder deliveryOrder && deliveryOrder.DeliveryId == qrData.OrderId));

            if (order is null)
            {
                RxYandexPayEvents.Publish(RxYandexPayEvents.QuickPayFailedPaymentEvents, qrData.OrderId, "PLUGIN.ORDER_NOT_FOUND");
                _logger.Error("[Оплата без кассира] Не найден заказ для оплаты без кассира {Id}", qrData.OrderId);
                return null;
            }
            // Compares enum order, so Closed and every later status are rejected. Unlike the
            // not-found case, no failure event is published here.
            if (order.Status >= OrderStatus.Closed)
            {
                _logger.Information("[Оплата без кассира] Заказ {Num}:{Id} не будет закрыт т.к. имеет статус {Status}", order.Number, order.Id, order.Status);
                return null;
            }

            _logger.Information("[Оплата без кассира] Найден заказ для оплаты без кассира {Num}:{Id}. {Delivery}. Payments: {Payments}", 
                order.Number, order.Id, order is IDeliveryOrder delivery ? $"DeliveryId: {delivery.DeliveryId}" : "Заказ зала",
                order.Payments.Select(x => $"Type name: {x.Type.Name}, Sum: {x.Sum}, Status: {x.Status}, IsTypeProcessAsDiscount: {x.Type.ProcessAsDiscount}"));
            return order;
        }

        private bool TryCorrectOrderPayments(IOrder order, CashierlessQr qrData)
        {
            // Deletion comes first, and its failure stops the payment.
            if (!TryDeletePayments(order))
                return false;
            // Re-read because deleting payments changed the order. The sum below must see only the
            // payments that remain.
            order = _operationService.TryGetOrderById(order.Id);

            // Example: ResultSum 1000 with a kept bonus payment of 300 gives 300 < 1000, so a
            // Yandex Pay session and item are added. If kept payments total 1000 or more, Yandex
            // Pay is skipped and the order goes straight to closing.
            var paid = order.Payments.Sum(x => x.Sum);
            if (paid >= order.ResultSum)
            {
                _logger.Information("[Оплата без кассира] Заказ уже покрыт оплатами на сумму {Sum}. Будет произведена попытка закрытия без участия ЯПей.", paid);
            }
            else 
            {
                if (!_yPayService.StartSession(order, qrData.CpqrPayload, _operationService, false, false))
                {
                    _logger.Warning("[Оплата без кассира] Не удалось начать сессию оплаты");
                    RxYandexPayEvents.Publish(RxYandexPayEvents.QuickPayFailedPaymentEvents, order.Id, "PLUGIN.START_YAPAY_SESSION_FAILED");
                    return false;
                }
                // The payment item is added only after the session starts; either failure
                // publishes its own code and stops the chain.
                if (!_yPayService.AddYPaymentItem(order, _operationService))
                {
                    _logger.Warning("[Оплата без кассира] Не удалось добавить тип оплаты");
                    RxYandexPayEvents.Publish(RxYandexPayEvents.QuickPayFailedPaymentEvents, order.Id, "PLUGIN.ADD_YAPAY_PAYMENT_FAILED");
                    return false;
                }
            }
            return true;
        }

        private void ProcessOrderPayment(IOrder order)
        {
            try
            {
                // Re-read so PayOrder receives the order with the payment item added above.
                order = _operationService.TryGetOrderById(order.Id);
                // Проводка оплаты в доступную сессию
                _operationService.PayOrder(order, true, _credentials);

                // Sound errors are shown to the user as a warning for three seconds instead of
                // being thrown.
                _soundService.PlaySound(_configurationService.Get().YaPayConfig.SoundUrl,
                    message => { _operationService.AddWarningMessage(message, TimeSpan.FromSeconds(3)); });
                
                _dialogService.ShowNotification("Заказ оплачен",
                    $"Заказ {order.Number} оплачен в зоне Я.Пэй\r\nВыдайте заказ");
            }
            catch (PaymentActionCancelledException e)
            {
                // Cancelled and failed payment actions are only logged. Only the general catch
                // below publishes PAYMENT_FAILED.
                _logger.Error(e, "[Оплата без кассира] Не удалось оплатить заказ. {Inner}",
                    e.InnerException?.Message);
            }
            catch (PaymentActionFailedException e)
            {
                _logger.Error(e, "[Оплата без кассира] Не удалось оплатить заказ. {Inner}",
                    e.InnerException?.Message);
            }
            catch (Exception e)
            {
                RxYandexPayEvents.Publish(RxYandexPayEvents.QuickPayFailedPaymentEvents, order.Id, "PLUGIN.PAYMENT_FAILED");
                _logger.Error(e, "[Оплата без кассира] Не удалось оплатить заказ. {Inner}",
                    e.InnerException?.Message);
            }
        }

        /// <summary>
        /// Walks the payments of the order passed in and deletes every payment that none of the
        /// four rules below keeps. On the first failed deletion it publishes DELETE_PAYMENTS_FAILED
        /// and returns false, and deletions already made stay in place.
        /// </summary>
        private bool TryDeletePayments(IOrder order)
        {
            foreach (var orderPayment in order.Payments)
            {
                // A missing config, section or id list counts as not allowed, through the final ??
                // false.
                if (_configurationService.Get()?.CashierlessPaymentConfiguration?.CombineAllowedPaymentTypeIds
                    ?.Contains(orderPayment.Type.Id) ?? false)
                {
                    _logger.Information("[Оплата без кассира] В заказе остается тип оплаты {Item} на сумму {Sum}",
                        orderPayment.Type?.Name, orderPayment.Sum);
                    continue;
                }
                
                // The point payment type is re-read for each payment; if it returns null, no
                // payment matches this rule.
                if (orderPayment.Type.Id == _orderPaymentService.GetPointPaymentType()?.Id)
                {
                    _logger.Information(
                        "[Оплата без кассира] В заказе остается бонусный тип оплаты {Item} на сумму {Sum}",
                        orderPayment.Type?.Name, orderPayment.Sum);
                    continue;
                }

                // Processed payments are kept, as are payments whose type is processed as a
                // discount.
                if (orderPayment.Status == PaymentStatus.Processed)
                {
                    _logger.Information(
                        "[Оплата без кассира] В заказе остается проведённый тип оплаты {Item} на сумму {Sum}",
                        orderPayment.Type?.Name, orderPayment.Sum);
                    continue;
                }

                if (orderPayment.Type.ProcessAsDiscount)
                {
                    _logger.Information(
                        "[Оплата без кассира] В заказе остается ProcessAsDiscount тип оплаты {Item} на сумму {Sum}",
                        orderPayment.Type?.Name, orderPayment.Sum);
                    continue;
                }

                try
                {
                    // Re-read before each deletion so the delete call gets the current order. The
                    // foreach still walks the Payments collection it took from the order at the
                    // start of the loop, not the re-read one.
                    order = _operationService.TryGetOrderById(order.Id);
                    // External payments need their own delete call; the rest use the regular one.
                    if (orderPayment.IsExternal)
                    {
                        _logger.Information("[Оплата без кассира] Удаляем внешний тип оплаты: {Item}", orderPayment.Type?.Name);
                        _operationService.DeleteExternalPaymentItem(orderPayment, order, _credentials);
                    }
                    else
                    {
                        _logger.Information("[Оплата без кассира] Удаляем тип оплаты: {Item}", orderPayment.Type?.Name);
                        _operationService.DeletePaymentItem(orderPayment, order, _credentials);
                    }


                }
                catch (Exception e)
                {
                    RxYandexPayEvents.Publish(RxYandexPayEvents.QuickPayFailedPaymentEvents, order.Id, "PLUGIN.DELETE_PAYMENTS_FAILED");
                    _logger.Error(e, "[Оплата без кассира] Не удалось удалить тип оплаты из заказа: {Item} {Sum} {Status} {IsExternal}", orderPayment.Type?.Name, orderPayment.Sum, orderPayment.Status, orderPayment.IsExternal);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Requires the literal "cpqr:" prefix, strips it and deserializes the rest, for example
        /// cpqr:{"order_id":"&lt;guid&gt;","cpqr_payload":"abc"}. It returns null when the prefix
        /// is missing, when parsing yields null, when the payload is blank or when any exception
        /// occurs. OrderId itself is not checked here.
        /// </summary>
        private CashierlessQr ValidateScan(string scan)
        {
            try
            {
                if (scan.StartsWith("cpqr:"))
                {
                    scan = scan.Substring("cpqr:".Length);
                }
                else
                {
                    return null;
                }
                
                var qrData = scan.GetObjectFromJson<CashierlessQr>();
                
                if (qrData == null)
                    return null;
                if (string.IsNullOrWhiteSpace(qrData?.CpqrPayload))
                    return null;

                return qrData;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to validate scan: {Scan}", scan);
                return null;
            }
        }

        /// <summary>
        /// Logs without Sentry and names the configured serial port.
        /// </summary>
        private void OnError(Exception ex)
        {
            _logger.WithoutSentry()
                .Error(ex, "Failed to connect to the scanner for port {0}",
                    _configurationService.Get().YaPayConfig.SerialPortName);
        }

        public void Dispose()
        {
            _scanSubscription?.Dispose();
        }
    }
}

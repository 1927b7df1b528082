// Stand-in for the YandexPay SDK (outside code): the front payment processor of the Yandex Pay quick-pay type (in-memory payments).
using System;
using System.Collections.Concurrent;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;
using YandexPay.Sdk.Events;
using YandexPay.Sdk.Interfaces;
using YandexPay.Sdk.Services;

namespace YandexPay.Sdk.Processors
{
    /// <summary>
    /// Обработчик типа оплаты Яндекс Пэй (ключ <c>YandexPay_QuickPayment</c>). Оплата принимается только
    /// при сессии заказа в <see cref="IYPayService"/> и завершает её; принятые оплаты хранятся в памяти для возврата.
    /// </summary>
    public sealed class YPayPaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        private readonly ConcurrentDictionary<Guid, TakenPayment> _payments = new ConcurrentDictionary<Guid, TakenPayment>();
        private readonly IYPayService _yPayService;
        private readonly ILogger _logger;

        /// <summary>
        /// Создаёт обработчик.
        /// </summary>
        public YPayPaymentProcessor(IYPayService yPayService, ILogger logger)
        {
            _yPayService = yPayService ?? throw new ArgumentNullException(nameof(yPayService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc />
        public string PaymentSystemKey => YPayService.PaymentSystemKey;

        /// <inheritdoc />
        public string PaymentSystemName => "Yandex Pay (быстрая оплата)";

        /// <summary>
        /// Unlimited remoting lease, so the front's proxy is never disconnected.
        /// </summary>
        public override object InitializeLifetimeService() => null;

        /// <summary>
        /// Ручное добавление возможно только при сессии оплаты заказа.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            if (_yPayService.GetSession(orderId) == null)
            {
                throw new PaymentActionFailedException("Оплата Яндекс Пэй добавляется по QR-коду гостя.", false);
            }
        }

        /// <inheritdoc />
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.Information("[YandexPay] В заказ {Num}:{OrderId} добавлена оплата на сумму {Sum}", order.Number, order.Id, paymentItem.Sum);
        }

        /// <summary>
        /// Сумму оплаты Яндекс Пэй менять нельзя.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Принимает оплату заказа; без сессии оплаты — <see cref="PaymentActionFailedException"/>.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            TakePayment(sum, order, transactionId);
        }

        /// <summary>
        /// Тихая оплата возможна при сессии оплаты заказа.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return orderId.HasValue && sum > 0 && _yPayService.GetSession(orderId.Value) != null;
        }

        /// <summary>
        /// Принимает оплату заказа без интерфейса, как <see cref="Pay"/>.
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            TakePayment(sum, order, transactionId);
        }

        /// <summary>
        /// Отменяет принятую оплату (откат оплаты фронтом).
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            CancelPayment(orderId, transactionId);
        }

        /// <summary>
        /// Отменяет принятую оплату без интерфейса.
        /// </summary>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            CancelPayment(orderId, transactionId);
        }

        /// <summary>
        /// Возвращает принятую оплату; неизвестная оплата — <see cref="PaymentActionFailedException"/>.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            Refund(sum, orderId, transactionId);
        }

        /// <summary>
        /// Возвращает принятую оплату без интерфейса.
        /// </summary>
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            Refund(sum, orderId, transactionId);
        }

        /// <summary>
        /// Возврат без заказа невозможен: оплата Яндекс Пэй всегда связана с заказом.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            _logger.Warning("[YandexPay] Отклонён возврат без заказа на сумму {Sum}", sum);
            throw new PaymentActionFailedException("Возврат оплаты Яндекс Пэй без заказа невозможен.", false);
        }

        /// <inheritdoc />
        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.Information("[YandexPay] Из заказа {Num}:{OrderId} удаляется оплата на сумму {Sum}", order.Number, order.Id, paymentItem.Sum);
        }

        private void TakePayment(decimal sum, IOrder order, Guid transactionId)
        {
            var session = _yPayService.GetSession(order.Id);
            if (session == null)
            {
                _logger.Warning("[YandexPay] Оплата заказа {Num}:{OrderId} отклонена: нет сессии оплаты", order.Number, order.Id);
                RxYandexPayEvents.Publish(RxYandexPayEvents.QuickPayFailedPaymentEvents, order.Id, "YPAY.SESSION_NOT_FOUND");
                throw new PaymentActionFailedException("Нет сессии оплаты Яндекс Пэй для заказа.", false);
            }

            if (sum <= 0)
            {
                _logger.Warning("[YandexPay] Оплата заказа {Num}:{OrderId} отклонена: сумма {Sum}", order.Number, order.Id, sum);
                RxYandexPayEvents.Publish(RxYandexPayEvents.QuickPayFailedPaymentEvents, order.Id, "YPAY.INVALID_SUM");
                throw new PaymentActionFailedException("Сумма оплаты Яндекс Пэй должна быть больше нуля.", false);
            }

            _payments[transactionId] = new TakenPayment(order.Id, session.ClientId, sum);
            _yPayService.CloseSession(order.Id);
            _logger.Information("[YandexPay] Принята оплата заказа {Num}:{OrderId} на сумму {Sum}, транзакция {TransactionId}",
                order.Number, order.Id, sum, transactionId);
        }

        private void CancelPayment(Guid? orderId, Guid transactionId)
        {
            if (TryRemovePayment(orderId, transactionId, out var payment))
            {
                _logger.Warning("[YandexPay] Отменена оплата заказа {OrderId} на сумму {Sum}", payment.OrderId, payment.Sum);
            }
            else
            {
                _logger.Warning("[YandexPay] Нечего отменять: оплата заказа {OrderId}, транзакция {TransactionId} не принималась", orderId, transactionId);
            }
        }

        private void Refund(decimal sum, Guid? orderId, Guid transactionId)
        {
            if (!TryRemovePayment(orderId, transactionId, out var payment))
            {
                _logger.Warning("[YandexPay] Возврат отклонён: оплата заказа {OrderId}, транзакция {TransactionId} не найдена", orderId, transactionId);
                throw new PaymentActionFailedException("Оплата Яндекс Пэй для возврата не найдена.", false);
            }

            _logger.Information("[YandexPay] Возвращена оплата заказа {OrderId} гостю {ClientId} на сумму {Sum} (запрошено {Requested})",
                payment.OrderId, payment.ClientId, payment.Sum, sum);
        }

        /// <summary>
        /// Finds the payment by transaction id, or else any payment taken for the order.
        /// </summary>
        private bool TryRemovePayment(Guid? orderId, Guid transactionId, out TakenPayment payment)
        {
            if (_payments.TryRemove(transactionId, out payment))
            {
                return true;
            }

            if (orderId.HasValue)
            {
                var key = _payments.FirstOrDefault(item => item.Value.OrderId == orderId.Value).Key;
                if (key != Guid.Empty && _payments.TryRemove(key, out payment))
                {
                    return true;
                }
            }

            payment = null;
            return false;
        }

        private sealed class TakenPayment
        {
            public TakenPayment(Guid orderId, Guid clientId, decimal sum)
            {
                OrderId = orderId;
                ClientId = clientId;
                Sum = sum;
            }

            public Guid OrderId { get; }

            public Guid ClientId { get; }

            public decimal Sum { get; }
        }
    }
}

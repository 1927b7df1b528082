/*
 * Implements a front-office payment processor for paying with SailPlay points. CollectData refuses
 * a payment that carries no custom data, so this type can't be added by hand. Pay is the step that
 * sends the order to SailPlay: it sends the order as unconfirmed, recreates it if SailPlay says
 * the receipt already exists, and cancels the payment if neither works. An emergency cancel
 * deletes the order from SailPlay. Returns and deletion only write a log line, and the silent
 * handlers do nothing.
 */
using Clients.SailPlay.Base;
using FluentValidation.Results;
using Newtonsoft.Json;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Extensions;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Services.SailPlay;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using System;
using System.Windows;
using Clients.SailPlay.Enums;
using LazyCache;
using Newtonsoft.Json.Linq;
using WinForms = System.Windows.Forms;
using ReactiveUI;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Data.Common;
using Serilog;

namespace Plugin.App.Processors
{
    [PrecreationAttribute]
    public sealed class PointProcessor : MarshalByRefObject, Resto.Front.Api.IPaymentProcessor
    {
        /// <summary>
        /// The front office identifies this payment system by this key and shows it under this
        /// name; PaymentSystemKey and PaymentSystemName return these constants.
        /// </summary>
        public const string PointSystemKey = "sp_points";
        public const string PointSystemName = "Points (SailPlay)";

        public string PaymentSystemKey => PointSystemKey;

        public string PaymentSystemName => PointSystemName;

        /// <summary>
        /// Pay reads the configuration to decide whether an order is handled at all. The purchase
        /// service sends, recreates and deletes orders in SailPlay. The external data service finds
        /// a parent order. The operation service looks up orders during an emergency cancel. The
        /// cache lets the screen helper tell which screen is current.
        /// </summary>
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly ISailPlayPurchaseService _purchaseService;
        private readonly IExternalDataService _externalDataService;
        private readonly Resto.Front.Api.IOperationService _operationService;
        private readonly IAppCache _appCache;
        private readonly ILogger _logger;

        /// <summary>
        /// Dependencies are stored as given, with no null checks.
        /// </summary>
        public PointProcessor(RemoteConfigurationService<SailPlayPluginConfig> configurationService, ISailPlayPurchaseService purchaseService, IExternalDataService externalDataService, Resto.Front.Api.IOperationService operationService, LazyCache.IAppCache appCache, ILogger logger)
        {
            _purchaseService = purchaseService;
            _configurationService = configurationService;
            _externalDataService = externalDataService;
            _operationService = operationService;
            _appCache = appCache;
            _logger = logger;
        }

        /// <summary>
        /// Returning null gives the remoting proxy an unlimited lease, so this MarshalByRefObject
        /// is not released while the front office still holds it across the domain boundary.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// A payment without custom data is rejected here. Any other error is logged and swallowed,
        /// so collection still goes on.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.IReceiptPrinter printer, Resto.Front.Api.UI.IViewManager viewManager, Resto.Front.Api.IPaymentDataContext context)
        {
            try
            {
                var data = context.GetCustomData();

                if (String.IsNullOrWhiteSpace(data))
                {
                    throw new Resto.Front.Api.Exceptions.PaymentActionFailedException("Данный тип оплаты не может быть добавлен вручную.", false);
                }
            }
            catch (Resto.Front.Api.Exceptions.PaymentActionFailedException)
            {
                // Rethrown so the rejection reaches the front office; the general catch below
                // would otherwise swallow it.
                throw;
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, e.Message);
            }
        }
      
        /// <summary>
        /// Adding the payment needs no action; the points are sent to SailPlay in Pay.
        /// </summary>
        public void OnPaymentAdded(Resto.Front.Api.Data.Orders.IOrder order, Resto.Front.Api.Data.Payments.IPaymentItem paymentItem, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.IOperationService operationService, Resto.Front.Api.IReceiptPrinter printer, Resto.Front.Api.UI.IViewManager viewManager, Resto.Front.Api.IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(Resto.Front.Api.Data.Orders.IOrder order, Resto.Front.Api.Data.Payments.IPaymentItem paymentItem, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.IOperationService operationService, Resto.Front.Api.IReceiptPrinter printer, Resto.Front.Api.UI.IViewManager viewManager, Resto.Front.Api.IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Deletes the order from SailPlay when a processed points payment is cancelled in an
        /// emergency. With no order id, or when the order can no longer be found, nothing is sent.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.IReceiptPrinter printer, Resto.Front.Api.UI.IViewManager viewManager, Resto.Front.Api.IPaymentDataContext context)
        {
            _logger.WithoutSentry().Warning("Сработало событие {Name} для заказа {Id}.", nameof(EmergencyCancelPayment), orderId);
            if(orderId == null) return;
            var order = _operationService.TryGetOrderById(orderId.Value);
            if (order != null)
            {
                _logger.WithoutSentry().Warning("Заказ {Num}:{Id} будет удален из СП, т.к. из заказа удалили проведённую оплату", order.Number, order.Id);
                _purchaseService.DeleteOrder(order);
            }
        }

        /// <summary>
        /// Unlike EmergencyCancelPayment, this silent variant does not delete the order from
        /// SailPlay.
        /// </summary>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.IReceiptPrinter printer, Resto.Front.Api.IPaymentDataContext context)
        {

        }

        /// <summary>
        /// Only writes a log line; no return is sent to SailPlay.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.IReceiptPrinter printer, Resto.Front.Api.UI.IViewManager viewManager, Resto.Front.Api.IPaymentDataContext context)
        {
            _logger.Information("Отработал ReturnPayment для бонусного типа оплаты в заказе {Id}", orderId);
        }

        /// <summary>
        /// The silent path is refused only while the order pay screen is current, as the cache
        /// records it. The sum, order and payment type do not affect the answer.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, Resto.Front.Api.IPaymentDataContext context)
        {
            if (IikoScreenHelper.IsCurrent<Resto.Front.Api.Data.Screens.IOrderPayScreen>(_appCache)) return false;
            return true;
        }

        /// <summary>
        /// Sends the order to SailPlay so that points can be written off; a thrown exception makes
        /// the front office cancel the payment.
        /// </summary>
        public void Pay(decimal sum, Resto.Front.Api.Data.Orders.IOrder order, Resto.Front.Api.Data.Payments.IPaymentItem paymentItem, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.IOperationService operationService, Resto.Front.Api.IReceiptPrinter printer, Resto.Front.Api.UI.IViewManager viewManager, Resto.Front.Api.IPaymentDataContext context)
        {
            _logger.Information("Отработал Pay для бонусного типа оплаты в заказе {Num}:{Id}", order.Number, order.Id);

            // A child order, one that has a parent id, returns without sending anything, and its
            // payment goes through.
            var parentId= order.GetParentId(_externalDataService);
            if (parentId != null)
                return;


            // When the configured handling rules exclude the order, Pay returns without error and
            // the payment succeeds without touching SailPlay.
            bool isUsingThisOrder = order.IsUseOrder(_configurationService.Get());

            if (!isUsingThisOrder)
                return;

            // An Ok status means SailPlay accepted the unconfirmed order, so the payment is done.
            var result = _purchaseService.SendUnconfirmedOrder(order);
            //результат выполнения внутри Sailplay plugin, то есть ответ пришел операция выполнена
            if (result != null && result.Status == ResponceStatus.Ok)
                return;

            //если чек был уже пробит на SailPlay, то пересоздаем его
            if (result != null && result.StatusCode == ResponceStatusCode.ThisReceiptAlreadyExists)
            {
                // A receipt that already exists in SailPlay is recreated, and the payment succeeds
                // only if the recreate call returns Ok.
                result = _purchaseService.RecreateOrder(order, false);
                if (result != null && result.Status == ResponceStatus.Ok)
                    return;
            }
            // A null result or any other status cancels the payment. For example, a failed
            // recreate after ThisReceiptAlreadyExists ends here.
            throw new PaymentActionCancelledException("Не удалось списать бонусы в SailPlay.", false);
        }

        /// <summary>
        /// Only writes a log line; nothing is sent to SailPlay.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.IReceiptPrinter printer, Resto.Front.Api.UI.IViewManager viewManager)
        {
            _logger.Information("Отработал ReturnPaymentWithoutOrder для бонусного типа оплаты в заказе {Id}", orderId);
        }

        /// <summary>
        /// Empty, so a silent payment does not send the order to SailPlay; in this class only Pay
        /// calls SendUnconfirmedOrder.
        /// </summary>
        public void PaySilently(decimal sum, Resto.Front.Api.Data.Orders.IOrder order, Resto.Front.Api.Data.Payments.IPaymentItem paymentItem, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.IReceiptPrinter printer, Resto.Front.Api.IPaymentDataContext context)
        {

        }

        /// <summary>
        /// Empty: a silent return changes nothing in SailPlay.
        /// </summary>
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.IReceiptPrinter printer, Resto.Front.Api.IPaymentDataContext context)
        {

        }

        /// <summary>
        /// Deleting the payment only writes a log line. EmergencyCancelPayment is the handler that
        /// removes the order from SailPlay.
        /// </summary>
        public void OnPaymentDeleting(Resto.Front.Api.Data.Orders.IOrder order, Resto.Front.Api.Data.Payments.IPaymentItem paymentItem, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.IOperationService operationService, Resto.Front.Api.IReceiptPrinter printer, Resto.Front.Api.UI.IViewManager viewManager, Resto.Front.Api.IPaymentDataContext context)
        {
            _logger.Information("Отработал OnPaymentDeleting для бонусного типа оплаты в заказе {Id}", order.Id);
        }
    }
}

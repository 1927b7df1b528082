/*
 * Reacts to cash-register UI and order events for the loyalty plugin. The constructor resolves its
 * services from the lifetime scope and subscribes to three notification streams: navigation to the
 * payment screen, screen changes, and order changes filtered to closed orders. On a screen change
 * it records the current screen name, drops a positive loyalty discount when an order edit screen
 * opens, and warns when processed points or certificate payments remain. Before the payment screen
 * opens it tries to attach loyalty to delivery orders or opens the loyalty dialogs, recalculates
 * payments with a retry loop, and then updates certificate and quick-pay payments. Each closed
 * order is reported as a purchase.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.Remoting;
using Autofac;
using Plugin.Sdk.Services;
using LazyCache;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Interfaces;
using Plugin.App.Models.SailPlay;
using Plugin.App.Models;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Services.SailPlay;
using FluentValidation;
using Polly;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using Serilog;
using YandexPay.Sdk.Interfaces;

namespace Plugin.App.EventsHandlers
{
    [PrecreationAttribute]
    public sealed class ScreenChangedHandler : IEventsHandler
    {
        /// <summary>
        /// Holds the three subscriptions made in the constructor; Dispose releases them together.
        /// </summary>
        private readonly CompositeDisposable _subscription = new();
        private readonly IOperationService _operations;

        private readonly IViewService _viewService;
        private readonly INotificationService _notificationService;
        private readonly IOrderDiscountService _orderDiscountService;

        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly ILogger _logger;
        private readonly IAppCache _appCache;
        private readonly IOrderUserService _orderUserService;
        private readonly IExternalDataService _externalDataService;
        private readonly ILifetimeScope _scope;
        private readonly ISailPlayPurchaseService _purchaseService;
        private readonly IDeliveryOrderCheckinService _deliveryOrderCheckinService;
        private readonly ICertificateService _certificateService;
        private readonly IDialogService _dialogService;
        private readonly IOrderPaymentService _paymentService;
        private readonly IYPayService _yPayService;

        /// <summary>
        /// This is resolved from the scope on every access, not once in the constructor, so each
        /// AddOrUpdatePayments call uses whatever instance the scope gives at that moment.
        /// </summary>
        private ILoyaltySailPlayService LoyaltyService => _scope.Resolve<ILoyaltySailPlayService>();

        public ScreenChangedHandler(ILifetimeScope lifetimeScope)
        {
            _operations = lifetimeScope.Resolve<IOperationService>();
            _viewService = lifetimeScope.Resolve<IViewService>();
            _notificationService = lifetimeScope.Resolve<INotificationService>();
            _orderDiscountService = lifetimeScope.Resolve<IOrderDiscountService>();
            _configurationService = lifetimeScope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
            _logger = lifetimeScope.Resolve<ILogger>();
            _appCache = lifetimeScope.Resolve<IAppCache>();
            _externalDataService = lifetimeScope.Resolve<IExternalDataService>();
            _orderUserService = lifetimeScope.Resolve<IOrderUserService>();
            _purchaseService = lifetimeScope.Resolve<ISailPlayPurchaseService>();
            _deliveryOrderCheckinService = lifetimeScope.Resolve<IDeliveryOrderCheckinService>();
            _certificateService = lifetimeScope.Resolve<ICertificateService>();
            _dialogService = lifetimeScope.Resolve<IDialogService>();
            _paymentService = lifetimeScope.Resolve<IOrderPaymentService>();
            _yPayService = lifetimeScope.Resolve<IYPayService>();
            // The scope is kept only for the LoyaltyService lookup above.
            _scope = lifetimeScope;

            _notificationService.NavigatingToPaymentScreen
                .Subscribe(OnNavigatingToPaymentScreen)
                .DisposeWith(_subscription);
            _notificationService.ScreenChanged
                .Subscribe(OnScreenChanged)
                .DisposeWith(_subscription);
            // Закрытие заказа: событие изменения заказа в статусе Closed, один раз на каждое закрытие.
            _notificationService.OrderChanged
                .Where(x => x.Entity.Status == OrderStatus.Closed)
                .Distinct(x => (x.Entity.Id, x.Entity.CloseTime))
                .Subscribe(x => OnOrderClosed(x.Entity))
                .DisposeWith(_subscription);
        }

        #region private methods

        private void OnScreenChanged(IScreen screen)
        {
            var screenName = screen.GetType().Name;
            // The entry is overwritten on every screen change, and this happens before the
            // plugin-disabled check, so the key tracks the current screen even when the plugin is
            // off.
            _appCache.Add(Constants.IikoCurrentScreenKey, screenName);
            _logger.Debug("Current Screen: {0}", screenName);

            if (_configurationService.Get().PluginDisabled)
                return;

            // Everything below runs only for order edit screens.
            if (screen is not IOrderEditScreen s) return;
            // A SailPlay discount with a positive sum is removed by editing the current order. A
            // discount of zero, or no discount at all, is left in place.
            if (_orderDiscountService.GetAppliedSailPlayDiscount(s.Order) is
                {
                    DiscountSum: > decimal.Zero
                })
                _operations.TryEditCurrentOrder(OnOpenOrderEditScreen);

            // Only open non-delivery orders are checked. A Processed points payment means bonuses
            // are already written off, so the cashier is told to remove that payment on the
            // payment screen to return them.
            if (s.Order.Status < OrderStatus.Closed && s.Order is not IDeliveryOrder)
            {
                var pointsPayment = s.Order.Payments.FirstOrDefault(x => x.Type.Id == _paymentService.GetPointPaymentType().Id);
                if (pointsPayment?.Status == PaymentStatus.Processed)
                {
                    _logger.Warning("Для заказа {Num}:{Id} отработало событие открытия экрана редактирования заказа",
                        s.Order.Number, s.Order.Id);
                    _dialogService.ShowNotification("БОНУСЫ СПИСАНЫ",
                        "Бонусы списались со счета клиента. Вернитесь на экран выбора оплаты и удалите оплату бонусами для возврата бонусов клиенту.",
                        "OK");
                }
            }
            // The same check runs for a processed certificate payment, so one order can show both
            // notifications.
            if (s.Order.Status < OrderStatus.Closed && s.Order is not IDeliveryOrder)
            {
                var certificatesPayment = s.Order.Payments.FirstOrDefault(x => x.Type.Id == _paymentService.GetCertificatePaymentType().Id);
                if (certificatesPayment?.Status == PaymentStatus.Processed)
                {
                    _logger.Warning("Для заказа {Num}:{Id} отработало событие открытия экрана редактирования заказа",
                        s.Order.Number, s.Order.Id);
                    _dialogService.ShowNotification("ОПЛАТА СЕРТИФИКАТОМ ПРОШЛА",
                        "Оплата списалась со счета сертификата. Вернитесь на экран выбора оплаты и удалите оплату сертификатом для возврата средств на сертификат.",
                        "OK");
                }
            }
        }

        /// <summary>
        /// Сообщает SailPlay о закрытом заказе гостя, если правило OrderHandlingRule его обрабатывает:
        /// покупка заказа с проведённой оплатой баллами уже отправлена неподтверждённой при оплате и
        /// подтверждается, любой другой заказ отправляется. Ошибки пишутся в лог.
        /// </summary>
        private void OnOrderClosed(IOrder order)
        {
            // This runs once per distinct pair of order id and close time. Rx Distinct remembers
            // every pair for the life of the subscription, so a reopened order that closes again
            // with a new close time is reported again.
            try
            {
                // An order that the rule does not cover, or that has no guest data, is not
                // reported.
                if (!order.IsUseOrder(_configurationService.Get()) || _orderUserService.GetUserData(order) == null)
                    return;

                // If no point payment type is configured, the id is null, no payment matches it,
                // and the order goes through SendOrder.
                var pointTypeId = _paymentService.GetPointPaymentType()?.Id;
                var result = order.Payments.Any(x => x.Type.Id == pointTypeId && x.Status == PaymentStatus.Processed)
                    ? _purchaseService.Confirm(order)
                    : _purchaseService.SendOrder(order);
                // If the result is null, the log shows a null status.
                _logger.Information("Закрытый заказ {Num}:{Id} передан в SailPlay: {Status}",
                    order.Number, order.Id, result?.Status);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Не удалось передать закрытый заказ {Num}:{Id} в SailPlay", order.Number, order.Id);
            }
        }

        /// <summary>
        /// Runs inside TryEditCurrentOrder, which supplies the operation service used to delete the
        /// discount.
        /// </summary>
        private void OnOpenOrderEditScreen((IOrder order, IOperationService operationService, IViewManager viewManager) args) =>
            _orderDiscountService.DeleteDiscount(args.order, args.operationService);

        // В заказ доставки нельзя применить программу лояльности
        private bool IsShowLoyalty(IOrder order)
        {
            if (order is IDeliveryOrder) return false;

            // Если сумма оплаты равна 0, то не нужно показывать окно лояльности
            // Например, если у заказчика присутствуют бонусы, и он этим полнстью рассчитывается
            if (order.ResultSum <= decimal.Zero) return false;
            // Example: an order in Bill status with a positive sum and AutoShowLoyalty on still
            // returns false.
            return _configurationService.Get().AutoShowLoyalty && order.Status != OrderStatus.Bill;
        }

        private void OnNavigatingToPaymentScreen((IOrder order, IPointOfSale, IOperationService operationService,
            IViewManager viewManager,
            INavigatingToPaymentScreenOperationContext context) arg)
        {
            // When the plugin is disabled, all loyalty handling is skipped, but the certificate
            // and quick-pay updates below still run.
            try
            {
                if (!_configurationService.Get().PluginDisabled)
                {
                    _logger.Information("Старт обработки NavigatingToPaymentScreen для заказа {OrderNumber}:{OrderId}. Сумма {ResultSum}, статус {Status}",
                        arg.order.Number, arg.order.Id, arg.order.ResultSum, arg.order.Status);

                    // Delivery orders only try to attach loyalty data. Other orders may show a
                    // loyalty dialog first. Both cases then go on to the payment recalculation.
                    switch (arg.order)
                    {
                        case IDeliveryOrder dOrder:
                            _deliveryOrderCheckinService.TryApplyLoyaltyToDelivery(dOrder,
                                arg.operationService);
                            _logger.Information("Для заказа доставки {Num}:{Id} отработало событие перехода на экран оплаты",
                                arg.order.Number, arg.order.Id);
                            break;

                        default:
                            _logger.Information("Для заказа {Num}:{Id} отработало событие перехода на экран оплаты",
                                arg.order.Number, arg.order.Id);
                            if (IsShowLoyalty(arg.order))
                            {
                                // показываем диалог выбора опроса клиенте
                                if (_configurationService.Get().SkipActionChoice &&
                                    _orderUserService.OrderHasClient(arg.order, arg.operationService))
                                {
                                    // With SkipActionChoice on and a client already on the order,
                                    // the loyalty window opens without the action choice.
                                    // Otherwise the cashier picks an action first.
                                    _viewService.ShowOrNavigateToLoyalty(
                                        null,
                                        arg.order,
                                        arg.viewManager,
                                        arg.operationService,
                                        new WindowOptions { OpenKind = OpenKind.WithoutActionChoice });
                                }
                                else
                                {
                                    _viewService.ShowActionChoiceDialog(arg.viewManager, arg.operationService,
                                        arg.order);
                                }
                            }

                            break;
                    }

                    // Обновляем оплаты в заказе
                    Policy
                        .HandleInner<TimeoutException>()
                        .WaitAndRetry(25, _ => 10.Milliseconds(), (ex, _, _, _) => { })
                        .Execute(() =>
                        {
                            // WaitAndRetry(25, 10 ms) allows up to 25 retries after the first
                            // attempt, 10 ms apart, and its retry callback does nothing.
                            try
                            {
                                // Обновляем оплаты по расчету SailPlay
                                LoyaltyService.AddOrUpdatePayments(arg.order, arg.operationService);
                            }
                            catch (TimeoutException)
                            {
                                // Answering Yes rethrows the timeout out of the lambda, where the
                                // retry policy handles it, or else the outer catch. Answering No
                                // swallows it and ends the recalculation without an error.
                                if (arg.viewManager.ShowYesNoPopup("Ошибка SailPlay",
                                        "При расчете скидки SailPlay произошла ошибка.\nПовторить расчет?", null, null))
                                    throw;
                            }
                        });
                }

                // Runs whether the plugin is enabled or disabled, after any loyalty payment
                // update.
                _certificateService.UpdateCertificatePayment(arg.order, arg.operationService);
                _yPayService.NavigatingToPaymentScreenHandle(arg);

                _logger.Information("Завершена обработка NavigatingToPaymentScreen для заказа {OrderNumber}:{OrderId}",
                    arg.order.Number, arg.order.Id);
            }
            catch (OperationCanceledException) // отменили расчет скидки
            {
                // Cancellation is the only exception that is logged and then rethrown to the
                // caller.
                _logger.Warning("Обработка NavigatingToPaymentScreen отменена для заказа {OrderNumber}:{OrderId}",
                    arg.order.Number, arg.order.Id);
                throw;
            }
            catch (RemotingException e)
            {
                // A RemotingException, like any other exception below, is only logged and never
                // rethrown.
                _logger?.Error(e, e.Message);
            }
            catch (Exception e)
            {
                _logger?.Error(e, e.Message);
            }
        }

        #endregion

        public void Dispose()
        {
            // Ends all three subscriptions made in the constructor.
            _subscription?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}

/*
 * Tags the loyalty profile of a guest whose quick payment failed. The constructor subscribes to a
 * static stream of failed quick-pay events. The handler logs each event, finds the order by its
 * id, reads the guest from it and adds a tag that carries the failure reason code. The
 * subscription is held in a composite disposable that Dispose releases.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using ReactiveUI;
using Resto.Front.Api;
using Serilog;
using YandexPay.Sdk.Events;
using YandexPay.Sdk.Models.Events;

namespace Plugin.App.EventsHandlers;

[Precreation]
public sealed class PaymentErrorEventHandler : IEventsHandler
{
    private readonly IOperationService _operationService;
    private readonly ISailPlayUserService _userService;
    private readonly IOrderUserService _orderUserService;
    private readonly ILogger _logger;
    private readonly CompositeDisposable _disposable = new();

    public PaymentErrorEventHandler(IOperationService operationService, ISailPlayUserService userService,  IOrderUserService orderUserService, ILogger logger)
    {
        _operationService = operationService;
        _userService = userService;
        _orderUserService = orderUserService;
        _logger = logger;
        
        // Throttle passes an event on only after 500 ms with no newer one, so from a burst of
        // failures only the last event is handled.
        RxYandexPayEvents.QuickPayFailedPaymentEvents
                     .WhereNotNull()
                     .Throttle(500.Milliseconds())
                     .Subscribe(ErrorHandler)
                     .DisposeWith(_disposable);
    }

    private void ErrorHandler(YandexQuickPayFailedPaymentEvent e)
    {
        // Запишем в журнал
        _logger.Information("QuickPay Failed Payment Event: {@e}", e);
        // Получим данные о пользователе из заказа
        var order = _operationService.TryGetOrderById(e.OrderId);
        // An unknown order id is ignored silently, and so is an order without guest data below.
        if (order == null) return;
        var userData = _orderUserService.GetUserData(order);
        // Запишем метку в профиль Sailplay
        if (userData != null) _userService.TryAddTagsToUser(new() {$"YA.PAY.ERROR.{e.FailedReasonCode}"}, userData.Phone, userData.OriginUserId);
    }

    public void Dispose() => _disposable?.Dispose();
}

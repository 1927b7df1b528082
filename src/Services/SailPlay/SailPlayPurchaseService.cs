/*
 * Turns a front-end order into a purchase dictionary and sends it to the loyalty purchase client
 * as a create, an edit followed by a confirm, a delete, or a delete followed by a create.
 * BuildPurchase takes one of two paths. An order with no parent id is reloaded and read on its
 * own. An order with a parent id is read through its split record, summing points and promo codes
 * over the child orders, and it proceeds only once every child is closed. SendOrder adds the user
 * key from GetUserData and, after a create that returns data, cancels the check-in by card or
 * phone. The purchase Id matches the id DeleteOrder uses, so RecreateOrder replaces the same
 * purchase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Base;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Params;
using Clients.SailPlay.RequestContent;
using Clients.SailPlay.ResponceContent;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Services.SailPlay;

public sealed class SailPlayPurchaseService : ISailPlayPurchaseService
{
    private readonly IOrderPaymentService _paymentService;
    private readonly IOrderUserService _orderUserService;
    private readonly IOperationService _operationService;
    private readonly IPurchaseClient _purchaseClient;
    private readonly ISailPlayAttributesService _attributesService;
    private readonly IOrderPromocodeService _promocodeService;
    private readonly IOrderDiscountService _orderDiscountService;
    private readonly IExternalDataService _externalDataService;
    private readonly ISailPlayBasketService _sailPlayBasketService;
    private readonly ISailPlayUserService _sailPlayUserService;
    private readonly IOrderSplitService _orderService;
    private readonly ILogger _logger;

    public SailPlayPurchaseService(
        IOrderPaymentService paymentService,
        IOrderUserService orderUserService,
        IOperationService operationService,
        IPurchaseClient purchaseClient,
        ISailPlayAttributesService attributesService,
        IOrderPromocodeService promocodeService,
        IOrderDiscountService orderDiscountService,
        IExternalDataService externalDataService,
        ISailPlayBasketService sailPlayBasketService,
        ISailPlayUserService sailPlayUserService,
        IOrderSplitService orderService,
        ILogger logger)
    {
        _paymentService = paymentService;
        _orderUserService = orderUserService;
        _operationService = operationService;
        _purchaseClient = purchaseClient;
        _attributesService = attributesService;
        _promocodeService = promocodeService;
        _orderDiscountService = orderDiscountService;
        _externalDataService = externalDataService;
        _sailPlayBasketService = sailPlayBasketService;
        _sailPlayUserService = sailPlayUserService;
        _orderService = orderService;
        _logger = logger;
    }
        
    /// <summary>
    /// This is a two-step confirm. The purchase is first edited with state 0, then confirmed by its
    /// id. If the edit fails, the failed response data is returned, or null when there was no
    /// response. Null is also returned when no purchase can be built, as in SendOrder.
    /// </summary>
    public PurchaseResponceContent? Confirm(IOrder order)
    {
        _logger.Information("Вызвано подтверждение заказа {Num}:{Id}", order.Number, order.Id);
        
        var purchase = BuildPurchase(order, false);
        if (purchase == null)
            return null;

        // The purchase built above carries state 0. A null response, null Data or any status other
        // than Success returns here, so ConfirmPurchase is reached only after a successful edit.
        var response = _purchaseClient.EditPurchase(purchase);
        if (response?.Data?.Status != ResponceStatus.Success)
        {
            _logger.Error("Не удалось подтвердить заказ {Num}:{Id} в sailplay", order.Number, order.Id);
            return response?.Data;
        }

        // Both BuildPurchase paths add Id, so this lookup succeeds whenever a purchase was built.
        // The confirm response then replaces the edit response as the result.
        if (purchase.TryGetValue(CreatePurchaseParam.Id, out var id))
        {
            response = _purchaseClient.ConfirmPurchase(id.ToString()!);
        }
        
        return response?.Data;
    }

    public PurchaseResponceContent? SendUnconfirmedOrder(IOrder order)
    {
        return SendOrder(order, false);
    }

    public DeletedPurchaseResponceContent? DeleteOrder(IOrder order)
    {
        // This id is built the same way as the Id in BuildPurchase, the split number for a split
        // order, so delete targets the purchase that create sent.
        var response = _purchaseClient.DeletePurchase(order.GetParentId(_externalDataService) == null
            ? OrderNumSailPlayHelper.GetOrderNum(order.Id, order.Number)
            : _orderService.GetSailPlayOrder(order)?.Number);
        return response?.Data;
    }

    public PurchaseResponceContent? SendOrder(IOrder order, bool confirmed = true)
    {
        var purchase = BuildPurchase(order, confirmed);
        if (purchase == null)
            return null;

        // The user key goes with the create request.
        var (checkInType, card, phone, userKeyValue) = GetUserData(order);

        // The user key pair is sent with the create. It stays default when the check-in type is
        // neither Card nor Phone.
        var response = _purchaseClient.CreatePurchase(purchase, userKeyValue);
        if (response?.Data == null)
            return null;
            
        // The check-in is cancelled only after a create that returned data. A null response
        // returns earlier and leaves the check-in as it was.
        CancelCheckIn(checkInType, card, phone);

        return response.Data;
    }

    public PurchaseResponceContent? RecreateOrder(IOrder order, bool confirmed = true)
    {
        var deletedPurchase = DeleteOrder(order);
        
        // The create runs only after a successful delete. Otherwise a new response carries the
        // delete's status and code, or Error when the delete returned nothing.
        return deletedPurchase?.Status == ResponceStatus.Success
            ? SendOrder(order, confirmed)
            : new PurchaseResponceContent
            {
                Status = deletedPurchase?.Status ?? ResponceStatus.Error,
                StatusCode = deletedPurchase?.StatusCode
            };
    }
    
    private Dictionary<CreatePurchaseParam, object>? BuildPurchase(IOrder order, bool confirmed)
    {
        var purchase = new Dictionary<CreatePurchaseParam, object>();
            
        string? phone = null;
        string? card = null;
        
        // Получаем скидки sail play для конкретных позиций
        var appliedSailPlayDiscount = _orderDiscountService.GetAppliedSailPlayDiscount(order);
        // This is null when no applied discount is found. The map is passed to GetCart only on the
        // non-split path, because the split path takes its cart ready-made from the split record.
        var discountSumByOrderItem = appliedSailPlayDiscount?.DiscountSumByOrderItemId;
        
        if (order.GetParentId(_externalDataService) == null)
        {
            // Replaces the passed order with the one the operation service returns for its id, and
            // everything below reads that instance.
            order = _operationService.TryGetOrderById(order.Id);
                
            // The int cast drops any fractional part of the points count.
            purchase.Add(CreatePurchaseParam.Payload, (int)_paymentService.GetPointsCount(order));
            purchase.Add(CreatePurchaseParam.Id, OrderNumSailPlayHelper.GetOrderNum(order.Id, order.Number));
            purchase.Add(CreatePurchaseParam.PromoCodes, _promocodeService.GetPromocodes(order).ToArray());
            purchase.Add(CreatePurchaseParam.Cart, order.Items.GetCart(_sailPlayBasketService.GetSendingSettings(), discountSumByOrderItem));
            purchase.Add(CreatePurchaseParam.ClosedOrderAttributes, _attributesService.GetClosedOrderAttributes(order));

            phone = _orderUserService.GetUserPhone(order);
            card = _orderUserService.GetUserCard(order);
        
            order.GetCheckinType(phone, card, _externalDataService, _logger);
        }
        else
        {
            var splitOrderData = _orderService.GetSailPlayOrder(order);

            if (splitOrderData == null)
                return null;
            
            // Child orders are found by filtering the orders the operation service returns against
            // the split record's ChildOrderIds.
            var orders = _operationService.GetOrders(false, false)
                .Where(o => splitOrderData.ChildOrderIds.Contains(o.Id))
                .ToList();

            // Any child that is not Closed stops the build with null. An empty child list passes
            // this check.
            if (orders.Any(o => o.Status != OrderStatus.Closed))
                return null;
            
            // Each child's points are cast to int before summing. For example, children with 3.7
            // and 2.5 points give 3 + 2 = 5.
            purchase.Add(CreatePurchaseParam.Payload, orders.Sum(o => (int)_paymentService.GetPointsCount(o)));
            purchase.Add(CreatePurchaseParam.Id, splitOrderData.Number);
            purchase.Add(CreatePurchaseParam.PromoCodes, orders.SelectMany(o => _promocodeService.GetPromocodes(o)).ToArray());
            purchase.Add(CreatePurchaseParam.Cart, splitOrderData.Products);
            purchase.Add(CreatePurchaseParam.ClosedOrderAttributes, _attributesService.GetSplitOrderAttributes(orders, splitOrderData));
        
            // Phone and card come from the first child only. With no children, FirstOrDefault
            // passes null to the user service.
            phone = _orderUserService.GetUserPhone(orders.FirstOrDefault());
            card = _orderUserService.GetUserCard(orders.FirstOrDefault());
            
            order.GetCheckinType(phone, card, _externalDataService, _logger);
        }

        // Confirm builds with false here, sending state 0, and then confirms by id. SendOrder's
        // default of true sends state 1.
        purchase.Add(CreatePurchaseParam.State, confirmed ? 1 : 0);

        return purchase;
    }
    /// <summary>
    /// Возвращает тип чекина пользователя, номер карты, номер телефона, и объект пары ключ значения, для передачи в запрос.
    /// </summary>
    private (CheckInType CheckInType, string? Card, string? Phone, KeyValuePair<UserIdParam, object?> UserKeyValue) GetUserData(IOrder order)
    {
        // When no branch below sets this, the pair keeps the enum's default key and a null value.
        KeyValuePair<UserIdParam, object?> userKeyValue = default;
        string? phone = null;
        string? card = null;
        CheckInType checkInType;
        
        if (order.GetParentId(_externalDataService) == null)
        {
            phone = _orderUserService.GetUserPhone(order);
            card = _orderUserService.GetUserCard(order);
            checkInType = order.GetCheckinType(phone, card, _externalDataService, _logger);
        }
        else
        {
            // Repeats the split lookup from BuildPurchase, again taking phone and card from the
            // first child order.
            var splitOrderData = _orderService.GetSailPlayOrder(order);
            var orders = _operationService.GetOrders(false, false)
                .Where(o => splitOrderData.ChildOrderIds.Contains(o.Id))
                .ToList();
        
            phone = _orderUserService.GetUserPhone(orders.FirstOrDefault());
            card = _orderUserService.GetUserCard(orders.FirstOrDefault());
            checkInType = order.GetCheckinType(phone, card, _externalDataService, _logger);
        }
        
        if (checkInType == CheckInType.Card)
        {
            userKeyValue = new KeyValuePair<UserIdParam, object?>(UserIdParam.CardNumber, card);
        }
        else if (checkInType == CheckInType.Phone)
        {
            userKeyValue = new KeyValuePair<UserIdParam, object?>(UserIdParam.Phone, phone);
        }

        return (checkInType, card, phone, userKeyValue);
    }
    
    private void CancelCheckIn(CheckInType checkInType, string? card, string? phone)
    {
        // Card and phone are passed with the null-forgiving operator. The check-in type was chosen
        // by GetCheckinType from these same values.
        if (checkInType == CheckInType.Card)
        {
            _sailPlayUserService.CancelCheckInByCard(card!);
        }
        else if (checkInType == CheckInType.Phone)
        {
            _sailPlayUserService.CancelCheckInByPhone(phone!);
        }
    }
}

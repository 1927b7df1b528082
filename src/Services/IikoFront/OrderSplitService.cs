/*
 * Rebuilds one SailPlay order from all the orders a parent order was split into. The parent's id
 * and number come from the given order's external data, and the child ids from the parent or,
 * failing that, from the order itself. Child orders that still exist give the cart, the applied
 * SailPlay discounts, the first guest and the child id list. Any exception is logged and turns
 * into a null result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.App.Extensions;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Services.IikoFront;

/// <summary>
/// Собирает заказ SailPlay из заказов, на которые разделили родительский заказ
/// </summary>
public sealed class OrderSplitService : IOrderSplitService
{
    private readonly IOperationService _operationService;
    private readonly IExternalDataService _externalDataService;
    private readonly ISailPlayAttributesService _attributesService;
    private readonly ISailPlayBasketService _basketService;
    private readonly IOrderDiscountService _discountService;
    private readonly ILogger _logger;

    public OrderSplitService(
        IOperationService operationService,
        IExternalDataService externalDataService,
        ISailPlayAttributesService attributesService,
        ISailPlayBasketService basketService,
        IOrderDiscountService discountService,
        ILogger logger)
    {
        _operationService = operationService;
        _externalDataService = externalDataService;
        _attributesService = attributesService;
        _basketService = basketService;
        _discountService = discountService;
        _logger = logger;
    }

    /// <summary>
    /// Заказ SailPlay всего разделения: id и номер родителя, корзина дочерних заказов, их id, баллы из
    /// предварительных баллов родителя, атрибуты. Null, если заказ не отделён от родителя или данных не хватает.
    /// </summary>
    public SailPlayOrder GetSailPlayOrder(IOrder order, decimal? requestedPointsAmount = null)
    {
        try
        {
            var parentId = order?.GetParentId(_externalDataService);
            var parentNumber = order?.GetParentNumber(_externalDataService);
            // A missing parent id or number means the order was not split off from a parent, so
            // there is nothing to build.
            if (parentId == null || parentNumber == null)
                return null;

            // Дочерние заказы записаны на родителе; если родителя уже нет, берутся записанные на самом заказе.
            var parent = _operationService.TryGetOrderById(parentId.Value);
            var childIds = parent?.GetChildIds(_externalDataService);
            if (childIds == null || childIds.Count == 0)
                childIds = order.GetChildIds(_externalDataService);
            // When no child ids are recorded anywhere, the order alone stands in for the whole
            // split.
            if (childIds.Count == 0)
                childIds = new[] { order.Id };

            // Ids whose order cannot be found are dropped; if none are left, the result is null.
            var children = childIds
                .Select(id => _operationService.TryGetOrderById(id))
                .Where(o => o != null)
                .ToList();
            if (children.Count == 0)
                return null;

            // Discount sums from all children are merged into one map keyed by order item id,
            // which the cart builder below receives.
            var discounts = children
                .Select(o => _discountService.GetAppliedSailPlayDiscount(o)?.DiscountSumByOrderItemId)
                .Where(d => d != null)
                .SelectMany(d => d)
                .ToDictionary(p => p.Key, p => p.Value);

            var sailPlayOrder = new SailPlayOrder
            {
                ParentOrderId = parentId.Value,
                Number = OrderNumSailPlayHelper.GetOrderNum(parentId.Value, parentNumber.Value),
                CheckInGuest = children.SelectMany(o => o.CustomerIds).FirstOrDefault(),
                DiscountPoints = requestedPointsAmount ?? order.GetParentProvisionalPoints(_externalDataService) ?? decimal.Zero,
                Products = children.SelectMany(o => o.Items).GetCart(_basketService.GetSendingSettings(), discounts),
                ChildOrderIds = children.Select(o => o.Id).ToList()
            };
            // Attributes are set after construction because GetSplitOrderAttributes receives the
            // built order itself.
            sailPlayOrder.Attributes = _attributesService.GetSplitOrderAttributes(children, sailPlayOrder);
            return sailPlayOrder;
        }
        catch (Exception e)
        {
            _logger.Error(e, "Не удалось собрать заказ SailPlay для разделённого заказа {Num}:{Id}", order?.Number, order?.Id);
            return null;
        }
    }
}

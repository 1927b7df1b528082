/*
 * Builds OrderAttributes for a closed order, for an open order with an optional requested points
 * amount, or for several orders combined with a SailPlayOrder.
 */
using System.Collections.Generic;
using Plugin.App.Services.SailPlay;
using Plugin.App.Models;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces;

public interface ISailPlayAttributesService
{
    OrderAttributes GetClosedOrderAttributes(IOrder order);
    OrderAttributes GetOrderAttributes(IOrder order, decimal? requestedPointsAmount = null);
    OrderAttributes GetSplitOrderAttributes(ICollection<IOrder> orders, SailPlayOrder sailPlayOrder);
}

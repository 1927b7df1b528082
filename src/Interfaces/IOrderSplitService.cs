/*
 * Builds a SailPlayOrder from an order, optionally for a requested points amount.
 */
using Plugin.App.Models;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces;

public interface IOrderSplitService
{
    SailPlayOrder GetSailPlayOrder(IOrder order, decimal? requestedPointsAmount = null);
}

using Clients.SailPlay.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces;

/// <summary>
/// The screen handler uses GetAppliedSailPlayDiscount and DeleteDiscount to clear a positive plugin
/// discount when the order edit screen opens.
/// </summary>
public interface IOrderDiscountService
{
    string DiscountName { get; }
    
    /// <summary>
    /// Обновить скидку
    /// </summary>
    /// <param name="order"></param>
    /// <param name="cartData"></param>
    /// <param name="operationService"></param>
    /// <param name="forceUpdateForBill">
    /// Нужно ли принудительно обновить скидку при открытом счете.
    /// Это надо для того, чтобы можно было наверняка сбросить скидку, чтобы потом попробовать заново списать бонусы.
    /// </param>
    void UpdateDiscount(IOrder order, CartData cartData, IOperationService operationService, bool forceUpdateForBill = false);
    
    /// <summary>
    /// Получить скидку для заказа
    /// </summary>
    /// <param name="order"></param>
    /// <returns></returns>
    decimal GetOrderDiscount(IOrder order);
    
    /// <summary>
    /// Получить фейковую скидку - используется для корректного расчета для позиций без SailPlayId
    /// </summary>
    /// <param name="order"></param>
    /// <param name="cart"></param>
    /// <returns></returns>
    decimal GetSailPlayDiscount(IOrder order, CartData cart);

    /// <summary>
    /// Получить любую примененную плагином скидку для заказа
    /// </summary>
    /// <param name="order"></param>
    /// <returns></returns>
    IAppliedDiscountItem GetAppliedSailPlayDiscount(IOrder order);

    /// <summary>
    /// Get discount type for payment, that is used to retrieve commission info
    /// </summary>
    /// <returns>Payment type</returns>
    IDiscountType GetDiscountType();

    /// <summary>
    /// Called from inside TryEditCurrentOrder, so it receives the operation service of that edit.
    /// </summary>
    void DeleteDiscount(IOrder order, IOperationService operationService);
}

using Clients.SailPlay.ResponceContent;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces;

/// <summary>
/// Интерфейс сервиса, создающего Purchase в SailPlay
/// </summary>
public interface ISailPlayPurchaseService
{
    /// <summary>
    /// Удаление заказа из SailPlay
    /// </summary>
    /// <param name="order">Текущий заказ</param>
    DeletedPurchaseResponceContent DeleteOrder(IOrder order);

    /// <summary>
    /// Отправка заказа в SailPlay
    /// </summary>
    /// <param name="order">Текущий заказ</param>
    /// <param name="confirmed">Подтвердить продажу сразу после создания</param>
    PurchaseResponceContent SendOrder(IOrder order, bool confirmed = true);
    
    /// <summary>
    /// Отправка неподтвержденного заказа
    /// </summary>
    /// <param name="order"></param>
    PurchaseResponceContent SendUnconfirmedOrder(IOrder order);
    /// <summary>
    /// Подтверждение заказа в SailPlay
    /// </summary>
    /// <param name="order">Текущий заказ</param>
    PurchaseResponceContent Confirm(IOrder order);
    
    /// <summary>
    /// Пересоздать заказ в SailPlay
    /// </summary>
    /// <param name="order">Текущий заказ</param>
    /// <param name="confirmed">Подтверждение заказа после создания</param>
    PurchaseResponceContent RecreateOrder(IOrder order, bool confirmed = true);
}
